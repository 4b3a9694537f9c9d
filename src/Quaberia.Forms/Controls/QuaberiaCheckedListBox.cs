using System.ComponentModel;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls
{
    // A one-line item list drawn in an owner-draw ListBox: the whole surface in the layer colour,
    // an accent check mark in the checked state, a subtle hover per item. It replaces the look of
    // the native CheckedListBox, whose check-on-the-left, oversized text and grey background take
    // no theme colours.
    [ToolboxBitmap(typeof(QuaberiaCheckedListBox), "QuaberiaCheckedListBox.png")]
    public class QuaberiaCheckedListBox : CheckedListBox
    {
        /// <summary>
        /// Native list box message that changes the height stored for items already in the list.
        /// </summary>
        private const int LB_SETITEMHEIGHT = 0x1A0;

        private int _hotIndex = -1;

        public QuaberiaCheckedListBox()
        {
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
            CheckOnClick = true;
            Font = QuaberiaTheme.BodyFont;
            ThemeBinder.Bind(this, ApplyTheme);
        }

        // ── Item height ─────────────────────────────────────────────

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override int ItemHeight
        {
            // Always 32 logical units scaled to the current monitor, so 40 pixels at 125%. The
            // setter ignores writes, so neither the designer nor callers can change it.
            get => DpiScale.Scale(this, 32);
            set { }
        }

        [DefaultValue(BorderStyle.None)]
        public new BorderStyle BorderStyle
        {
            get => base.BorderStyle;
            set => base.BorderStyle = value;
        }

        [DefaultValue(false)]
        public new bool IntegralHeight
        {
            get => base.IntegralHeight;
            set => base.IntegralHeight = value;
        }

        [DefaultValue(true)]
        public new bool CheckOnClick
        {
            get => base.CheckOnClick;
            set => base.CheckOnClick = value;
        }

        // ── Designer non-pollution ──────────────────────────────────

        private bool ShouldSerializeFont() => false;
        public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

        private bool ShouldSerializeBackColor() => false;
        public override void ResetBackColor() => ApplyTheme();

        private bool ShouldSerializeForeColor() => false;
        public override void ResetForeColor() => ApplyTheme();

        // ── Theming ─────────────────────────────────────────────────

        private void ApplyTheme()
        {
            var p = QuaberiaTheme.Palette;
            BackColor = p.BackgroundLayer;
            ForeColor = p.TextPrimary;
            if (IsHandleCreated)
            {
                UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
                Invalidate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
        }

        // Items keep the height they had when inserted; the new monitor
        // would only count for what is yet to be drawn.
        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            if (IsHandleCreated)
            {
                // The native list keeps the height each item had when it was inserted. Reading
                // ItemHeight here gives the height at the new DPI, which is then sent to the
                // existing items.
                User32.SendMessage(Handle, LB_SETITEMHEIGHT, IntPtr.Zero, (nint)ItemHeight);
                Invalidate();
            }
        }

        // ── Hover ───────────────────────────────────────────────────

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexFromPoint(e.Location);
            if (index != _hotIndex)
            {
                // The old hot row is invalidated before the index moves, so its highlight is
                // erased. Then the new row is invalidated. A value of -1, meaning no row, is
                // skipped by InvalidateItem.
                InvalidateItem(_hotIndex);
                _hotIndex = index;
                InvalidateItem(_hotIndex);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            InvalidateItem(_hotIndex);
            _hotIndex = -1;
        }

        private void InvalidateItem(int index)
        {
            // Guards -1 and indexes that are stale after items were removed, since
            // GetItemRectangle rejects out-of-range indexes.
            if (index >= 0 && index < Items.Count)
            {
                Invalidate(GetItemRectangle(index));
            }
        }

        // ── Selection / check: the native ListBox does not repaint the
        // selection row — the whole control is repainted. ───────────

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // Repaints the whole control, because the native list does not repaint the rows whose
            // selection changed.
            Invalidate();
        }

        protected override void OnItemCheck(ItemCheckEventArgs ice)
        {
            base.OnItemCheck(ice);
            Invalidate();
        }

        // ── Draw ────────────────────────────────────────────────────

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // A draw request can arrive for an index that no longer exists after the items change.
            // Drawing it would throw.
            if (e.Index < 0 || e.Index >= Items.Count) return; // the item itself may be gone by the redraw

            Graphics g = e.Graphics;
            var p = QuaberiaTheme.Palette;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool hot = e.Index == _hotIndex;
            // Indeterminate also draws as checked. Only Unchecked shows the empty box.
            bool isChecked = GetItemCheckState(e.Index) != CheckState.Unchecked; // even Indeterminate counts

            // BackgroundLayer background, the page's partner surface
            using (var back = new SolidBrush(p.BackgroundLayer))
            {
                // The full row is painted first so that the inset highlight below leaves a
                // BackgroundLayer margin around it.
                g.FillRectangle(back, e.Bounds);
            }

            // Hover and selection are kept apart: selection = FillHover;
            // hover without selection = FillPressed, both composited over BackgroundLayer.
            if (selected || hot)
            {
                var highlight = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
                // Insets the highlight 4 units from each side and 2 from the top and bottom, so
                // neighbouring rows' highlights never touch.
                highlight.Inflate(-DpiScale.Scale(this, 4), -DpiScale.Scale(this, 2));
                Color fill = selected
                    ? QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover)
                    : QuaberiaRenderer.Over(p.BackgroundLayer, p.FillPressed);
                QuaberiaRenderer.FillRoundedRect(g, fill, highlight, DpiScale.ScaleF(this, 4f));
            }

            // Check box: a square of radius 4 with a 1px border; checked = accent + ✓
            int cb = DpiScale.Scale(this, 18);
            // The checkbox sits 10 units from the left edge and is centred vertically. At 100%, a
            // 32-pixel row and an 18-pixel box give a top offset of 7.
            var checkRect = new Rectangle(
                e.Bounds.X + DpiScale.Scale(this, 10),
                e.Bounds.Y + (e.Bounds.Height - cb) / 2,
                cb, cb);
            float radius = DpiScale.ScaleF(this, 4f);
            if (isChecked)
            {
                QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, checkRect, radius);
                GlyphFont.Draw(g, GlyphFont.CheckMark, 8f, checkRect, p.TextOnAccent);
            }
            else
            {
                QuaberiaRenderer.FillRoundedRect(g, p.BackgroundLayer, checkRect, radius);
                QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, checkRect, radius);
            }

            // One-line item text
            var textRect = e.Bounds;
            int textX = checkRect.Right + DpiScale.Scale(this, 10);
            // Text starts 10 units after the checkbox. The width shrinks by the same shift, so the
            // right edge of the text stays at the row's right edge.
            textRect.Width -= textX - textRect.X;
            textRect.X = textX;
            Color textColor = Enabled ? p.TextPrimary : p.TextDisabled;
            TextRenderer.DrawText(g, GetItemText(Items[e.Index]), Font, textRect, textColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis
                                               | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}
