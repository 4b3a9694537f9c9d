/*
 * Draws a drop-down picker whose closed body and popup rows are painted in theme colours instead
 * of the native look. On Windows, WndProc takes WM_PAINT and paints the closed body into one
 * buffer through PaintClosedControl. Off Windows, OnPaint calls the same method, while OnDrawItem
 * paints popup rows and the edit part. Theme changes arrive through ApplyTheme, which also
 * re-themes the native popup list once a handle exists; OnHandleCreated repeats that theming for a
 * handle created later. ItemHeight holds a logical height that ApplyDpiMetrics turns into the
 * scaled base value whenever the height, the monitor or the handle changes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls
{
    // Picker: closed = a BackgroundLayer box of radius 4 + border + caret;
    // focused = the shared focus underline. Popup themed through UxTheme (dark in dark mode),
    // corner preference set directly.
    [ToolboxBitmap(typeof(QuaberiaComboBox), "QuaberiaComboBox.png")]
    public class QuaberiaComboBox : ComboBox
    {
        public QuaberiaComboBox()
        {
            // ResizeRedraw repaints the whole closed body on every resize, because the caret cell
            // and rounded border are placed from Width and Height.
            SetStyle(ControlStyles.ResizeRedraw, true);
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            Font = QuaberiaTheme.BodyFont;
            // This early call sets a base height before any handle exists; OnHandleCreated applies
            // it again once the control sits on a monitor.
            ApplyDpiMetrics();
            ThemeBinder.Bind(this, ApplyTheme);
        }

        [DefaultValue(DrawMode.OwnerDrawFixed)]
        public new DrawMode DrawMode
        {
            get => base.DrawMode;
            set => base.DrawMode = value;
        }

        [DefaultValue(ComboBoxStyle.DropDownList)]
        public new ComboBoxStyle DropDownStyle
        {
            get => base.DropDownStyle;
            set => base.DropDownStyle = value;
        }

        [DefaultValue(FlatStyle.Flat)]
        public new FlatStyle FlatStyle
        {
            get => base.FlatStyle;
            set => base.FlatStyle = value;
        }

        // Logical height, scaled per monitor.
        [DefaultValue(24)]
        public new int ItemHeight
        {
            get => _itemHeight;
            set { _itemHeight = value; ApplyDpiMetrics(); }
        }
        /// <summary>
        /// The logical value set by code or the designer; it is stored unscaled and only ever
        /// turned into pixels by ApplyDpiMetrics.
        /// </summary>
        private int _itemHeight = QuaberiaMetrics.ComboItemHeight;

        /// <summary>
        /// The metric value the current default was taken from; ApplyTheme compares it with the
        /// live metric to tell an untouched default from a height set on purpose.
        /// </summary>
        private int _appliedItemHeight = QuaberiaMetrics.ComboItemHeight;

        private void ApplyDpiMetrics() => base.ItemHeight = DpiScale.Scale(this, _itemHeight);

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            ApplyDpiMetrics();
        }

        // ── Designer non-pollution ──────────────────────────────────

        private bool ShouldSerializeFont() => false;
        public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

        private bool ShouldSerializeBackColor() => false;
        public override void ResetBackColor() => ApplyTheme();

        private bool ShouldSerializeForeColor() => false;
        public override void ResetForeColor() => ApplyTheme();

        // ── Theming — SetWindowTheme OUTSIDE WM_PAINT ──

        private void ApplyTheme()
        {
            int current = QuaberiaMetrics.ComboItemHeight;
            // Example: with 24 applied and the metric now 28, an _itemHeight of 24 becomes 28
            // through the ItemHeight setter, which also rescales, while an _itemHeight of 30 stays
            // 30; _appliedItemHeight becomes 28 in both cases.
            if (current != _appliedItemHeight)
            {
                if (_itemHeight == _appliedItemHeight) ItemHeight = current; // a default follows the metric…
                _appliedItemHeight = current;                                // …a height of its own is kept
            }
            var p = QuaberiaTheme.Palette;
            BackColor = p.BackgroundLayer;
            ForeColor = p.TextPrimary;
            // Without a handle the native theme calls are skipped; OnHandleCreated makes them when
            // the handle appears.
            if (IsHandleCreated)
            {
                UxTheme.SetComboBoxTheme(Handle, QuaberiaTheme.IsDark);
                ThemeDropDownList();
                Invalidate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UxTheme.SetComboBoxTheme(Handle, QuaberiaTheme.IsDark);
            ThemeDropDownList();
            ApplyDpiMetrics(); // the drawn item starts at the monitor's scale, not the design-time one
        }

        // Popup list: small rounded corners and the Explorer theme.
        private void ThemeDropDownList()
        {
            // cbSize must hold the struct size before GetComboBoxInfo fills it in; hwndList is the
            // popup list window, left untouched when the call fails or reports none.
            var info = new User32.COMBOBOXINFO { cbSize = Marshal.SizeOf<User32.COMBOBOXINFO>() };
            if (User32.GetComboBoxInfo(Handle, ref info) && info.hwndList != IntPtr.Zero)
            {
                Dwm.SetCornerPreference(info.hwndList, DwmWindowCornerPreference.RoundSmall);
                UxTheme.SetExplorerTheme(info.hwndList, QuaberiaTheme.IsDark);
            }
        }

        // ── Popup: the system animation is off only while the popup opens. ──
        protected override void OnDropDown(EventArgs e)
        {
            bool animate = false;
            // The setting is only toggled when it is currently on, so a system with the animation
            // already off is left alone.
            if (User32.SystemParametersInfo(User32.SPI_GETCOMBOBOXANIMATION, 0, ref animate, 0) && animate)
            {
                // A last argument of 0 changes the setting for the session without writing it to
                // the user profile.
                User32.SystemParametersInfo(User32.SPI_SETCOMBOBOXANIMATION, 0, (nint)0, 0);
                // BeginInvoke queues the re-enable until the current message has been handled, so
                // the popup opens with the animation off and the setting comes back right after.
                BeginInvoke(new Action(() =>
                    User32.SystemParametersInfo(User32.SPI_SETCOMBOBOXANIMATION, 0, (nint)1, 0)));
            }
            base.OnDropDown(e);
        }

        // OwnerDrawFixed: the popup items and the edit part are drawn here.
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            base.OnDrawItem(e);

            Graphics g = e.Graphics;
            var p = QuaberiaTheme.Palette;
            // ComboBoxEdit marks the call that draws the closed selection area rather than a popup
            // row.
            bool closedPart = (e.State & DrawItemState.ComboBoxEdit) == DrawItemState.ComboBoxEdit;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            using (var back = new SolidBrush(p.BackgroundLayer))
            {
                g.FillRectangle(back, e.Bounds);
            }

            string text = e.Index >= 0
                ? GetItemText(Items[e.Index])
                : (Text ?? string.Empty); // index -1: the control's current text

            // Popup selection indicator: a FillHover pill + a SOLID accent bar.
            if (!closedPart && selected && e.Index >= 0)
            {
                var pill = e.Bounds;
                pill.Inflate(-DpiScale.Scale(this, 4), -DpiScale.Scale(this, 1));
                QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover),
                    pill, DpiScale.ScaleF(this, 4f));

                // Example: a 24-pixel row gives a 12-pixel bar starting 6 pixels down, so it is
                // centred vertically; a radius of half the bar width rounds both ends fully.
                int bar = e.Bounds.Height / 2;
                var indicator = new RectangleF(e.Bounds.X + DpiScale.Scale(this, 5),
                    e.Bounds.Y + (e.Bounds.Height - bar) / 2f,
                    DpiScale.ScaleF(this, 3f), bar);
                QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, indicator, indicator.Width / 2f);
            }

            var textRect = e.Bounds;
            // Popup text moves further right so it clears the pill inset and the accent bar; the
            // closed part needs only a small inset.
            int shift = DpiScale.Scale(this, closedPart ? 6 : 14);
            textRect.X += shift;
            textRect.Width -= shift;
            Color textColor = Enabled ? p.TextPrimary : p.TextDisabled;
            TextRenderer.DrawText(g, text, Font, textRect, textColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        // ── CLOSED WM_PAINT: ONE buffer, clear + fill + text painted together ──
        // WM_ERASEBKGND is swallowed; the closed body is painted whole inside WM_PAINT.
        protected override void WndProc(ref Message m)
        {
            // Simple style keeps the native painting path untouched.
            if (DropDownStyle != ComboBoxStyle.Simple)
            {
                if (m.Msg == WindowMessages.WM_ERASEBKGND)
                {
                    // Returning 1 reports the background as erased, so nothing is cleared between
                    // erase and paint and the body does not flicker.
                    m.Result = (nint)1;
                    return;
                }
                // Off Windows there is no BeginPaint: the toolkit's paint pass runs and OnPaint
                // paints the same closed body.
                if (m.Msg == WindowMessages.WM_PAINT && Platform.IsWindows)
                {
                    var ps = new User32.PAINTSTRUCT();
                    // EndPaint in the finally block pairs with BeginPaint even when painting
                    // throws.
                    nint hdc = User32.BeginPaint(Handle, ref ps);
                    try
                    {
                        // A zero-sized client area cannot back a buffer, so painting is skipped
                        // while EndPaint still runs.
                        if (hdc != IntPtr.Zero && ClientRectangle.Width > 0 && ClientRectangle.Height > 0)
                        {
                            using (var buffer = BufferedGraphicsManager.Current.Allocate(hdc, ClientRectangle))
                            {
                                PaintClosedControl(buffer.Graphics);
                                buffer.Render();
                            }
                        }
                    }
                    finally { User32.EndPaint(Handle, ref ps); }
                    // Returning without base.WndProc keeps the native control from painting over
                    // the buffered body.
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The base paint runs first and the closed body is then painted over it.
            if (!Platform.IsWindows && DropDownStyle != ComboBoxStyle.Simple) PaintClosedControl(e.Graphics);
        }

        // Painting of the closed body: a box of radius 4, the caret, the focus
        // underline, the background of the exact surface. The DrawMode is fixed at OwnerDrawFixed
        // for the open popup; this path looks after the closed body.
        private void PaintClosedControl(Graphics g)
        {
            var p = QuaberiaTheme.Palette;
            float radius = DpiScale.ScaleF(this, 4f);
            var bounds = new RectangleF(0f, 0f, Width, Height);
            bool focused = Focused || ContainsFocus;

            // Clearing with the backdrop colour fills the corners outside the rounded box with the
            // surface behind the control.
            g.Clear(QuaberiaRenderer.BackdropOf(this));
            Color fill = Enabled ? p.BackgroundLayer : QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover);
            QuaberiaRenderer.FillRoundedRect(g, fill, bounds, radius);

            int caretWidth = DpiScale.Scale(this, 26);
            if (DropDownStyle == ComboBoxStyle.DropDownList)
            {
                // Only DropDownList has no native edit box, so its text is painted here; Math.Max
                // keeps the width at 10 or more when the control is narrower than the caret cell
                // plus margins.
                var textRect = new Rectangle(DpiScale.Scale(this, 7), 0,
                    Math.Max(10, Width - caretWidth - DpiScale.Scale(this, 9)), Height);
                TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? p.TextPrimary : p.TextDisabled,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }

            // The caret cell spans the rightmost scaled 26 pixels, inset by 1 pixel so the glyph
            // stays inside the border.
            var caretRect = new Rectangle(Width - caretWidth, 1, caretWidth - 1, Height - 2);
            GlyphFont.Draw(g, GlyphFont.ChevronDown, 6.5f, caretRect, Enabled ? p.TextSecondary : p.TextDisabled);

            // The border follows the fill and the underline follows the border, so each stays
            // visible on top of the last.
            QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, bounds, radius);
            if (focused && Enabled)
            {
                QuaberiaRenderer.DrawFocusUnderline(g, bounds, radius, DpiScale.Scale(this, 2));
            }
        }

        /// <summary>
        /// The closed body shows Text, so a new selection needs a full repaint.
        /// </summary>
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Focus changes repaint the body so the underline appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
