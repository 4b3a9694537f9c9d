/*
 * Draws and drives a horizontal slider holding an integer Value within Minimum..Maximum. Property
 * writes, mouse drags and keys all funnel through SetValue, which clamps, repaints and raises
 * events; its fromUser flag decides whether Scroll fires along with ValueChanged. Geometry is
 * recomputed from the control size on each call: TrackRect gives the bar, Fraction maps Value onto
 * it, and ThumbCenter and MoveToPoint convert between fraction and pixels in opposite directions.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quaberia.Forms.Controls
{
    /// <summary>
    /// A slider for choosing a value from a range.
    /// </summary>
    [DefaultEvent("ValueChanged")]
    [DefaultProperty("Value")]
    [ToolboxBitmap(typeof(QuaberiaTrackBar), "QuaberiaTrackBar.png")]
    public class QuaberiaTrackBar : Control
    {
        private int _minimum;
        private int _maximum = 10;
        private int _value;
        private int _smallChange = 1;
        private int _largeChange = 5;
        /// <summary>
        /// True between a left-button press and the next button release; it drives MoveToPoint on
        /// mouse move and shrinks the thumb dot in OnPaint.
        /// </summary>
        private bool _dragging;

        public QuaberiaTrackBar()
        {
            // ResizeRedraw matters because all geometry is computed from Width and Height;
            // SupportsTransparentBackColor must be set before the transparent BackColor below,
            // which WinForms otherwise rejects.
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.UserPaint,
                true);
            BackColor = Color.Transparent;
            TabStop = true;
            ThemeBinder.Bind(this, Invalidate);
        }

        // ---- events ------------------------------------------------------

        /// <summary>Raised when <see cref="Value"/> changes, from any source.</summary>
        public event EventHandler ValueChanged;

        /// <summary>Raised only for a change the user made through the control.</summary>
        public event EventHandler Scroll;

        // ---- inherited-property hygiene ----------------------------------

        protected override Size DefaultSize => new Size(200, 32);

        /// <summary>
        /// BackColor and ForeColor are never written by the designer; reset returns BackColor to
        /// transparent.
        /// </summary>
        private bool ShouldSerializeBackColor() => false;
        public override void ResetBackColor() => BackColor = Color.Transparent;
        private bool ShouldSerializeForeColor() => false;

        // ---- range -------------------------------------------------------

        [DefaultValue(0)]
        public int Minimum
        {
            get => _minimum;
            set
            {
                // Raising Minimum past Maximum drags Maximum along, then SetValue re-clamps Value:
                // with 0..10 and Value 3, setting Minimum to 20 gives 20..20 and Value 20, raising
                // ValueChanged but not Scroll.
                _minimum = value;
                if (_maximum < value)
                {
                    _maximum = value;
                }
                SetValue(_value, false);
                Invalidate();
            }
        }

        [DefaultValue(10)]
        public int Maximum
        {
            get => _maximum;
            set
            {
                // The mirror case: lowering Maximum below Minimum drags Minimum down, and with
                // Value 8, setting Maximum to 5 clamps Value to 5.
                _maximum = value;
                if (_minimum > value)
                {
                    _minimum = value;
                }
                SetValue(_value, false);
                Invalidate();
            }
        }

        [DefaultValue(0)]
        public int Value
        {
            get => _value;
            set => SetValue(value, false);
        }

        [DefaultValue(1)]
        public int SmallChange
        {
            get => _smallChange;
            set => _smallChange = Math.Max(1, value);
        }

        [DefaultValue(5)]
        public int LargeChange
        {
            get => _largeChange;
            set => _largeChange = Math.Max(1, value);
        }

        private void SetValue(int value, bool fromUser)
        {
            // Clamping comes first, so callers may pass out-of-range values such as _value -
            // _largeChange near Minimum.
            value = Math.Max(_minimum, Math.Min(_maximum, value));
            if (value == _value)
            {
                // A user action that does not move the value, such as Right at Maximum, still
                // raises Scroll but not ValueChanged.
                if (fromUser) Scroll?.Invoke(this, EventArgs.Empty);
                return;
            }
            _value = value;
            Invalidate();
            // Scroll, when raised, precedes ValueChanged, and both come after the new value is
            // stored and a repaint is queued.
            if (fromUser) Scroll?.Invoke(this, EventArgs.Empty);
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- geometry ----------------------------------------------------

        private int ThumbSize => DpiScale.Scale(this, 20);

        private RectangleF TrackRect()
        {
            // Inset by half the thumb so the endpoints stay visible.
            int height = DpiScale.Scale(this, 4);
            int inset = ThumbSize / 2;
            return new RectangleF(inset, (Height - height) / 2f, Width - inset * 2, height);
        }

        /// <summary>
        /// Zero when the range is empty, which avoids a divide by zero; with 0..10 and Value 4 it
        /// is 0.4.
        /// </summary>
        private float Fraction => _maximum <= _minimum
            ? 0f
            : (float)(_value - _minimum) / (_maximum - _minimum);

        private PointF ThumbCenter()
        {
            RectangleF track = TrackRect();
            return new PointF(track.X + track.Width * Fraction, Height / 2f);
        }

        private void MoveToPoint(int x)
        {
            RectangleF track = TrackRect();
            // If ThumbSize comes out as 20 on a 200-wide control, the track starts at 10 and is
            // 180 wide, so a click at x 100 gives 0.5 and, for 0..10, Value 5.
            float fraction = (x - track.X) / track.Width;
            fraction = Math.Max(0f, Math.Min(1f, fraction));
            // Math.Round rounds halves to even, so a fraction worth 2.5 steps lands on 2.
            SetValue(_minimum + (int)Math.Round(fraction * (_maximum - _minimum)), true);
        }

        // ---- input -------------------------------------------------------

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a drag; other buttons do nothing beyond the base
            // handling.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            // Taking focus lets the keyboard keys work afterwards and shows the focus ring.
            Focus();
            _dragging = true;
            MoveToPoint(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                MoveToPoint(e.X);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Animates the "thumb" value toward 1 for the hover effect read in OnPaint; leaving
            // animates it back toward 0.
            AnimationEngine.Animate(this, "thumb", 1f, 120);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            AnimationEngine.Animate(this, "thumb", 0f, 160);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Matches keyData exactly, so these keys with modifiers fall to the base; unmodified
            // ones reach OnKeyDown instead of moving focus.
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                // Left and Down decrease, Right and Up increase, PageDown and PageUp move by
                // LargeChange, and Home and End jump to the range ends; all count as user changes.
                case Keys.Left:
                case Keys.Down:
                    SetValue(_value - _smallChange, true);
                    e.Handled = true;
                    break;
                case Keys.Right:
                case Keys.Up:
                    SetValue(_value + _smallChange, true);
                    e.Handled = true;
                    break;
                case Keys.PageDown:
                    SetValue(_value - _largeChange, true);
                    e.Handled = true;
                    break;
                case Keys.PageUp:
                    SetValue(_value + _largeChange, true);
                    e.Handled = true;
                    break;
                case Keys.Home:
                    SetValue(_minimum, true);
                    e.Handled = true;
                    break;
                case Keys.End:
                    SetValue(_maximum, true);
                    e.Handled = true;
                    break;
            }
        }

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

        // ---- paint -------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            QuaberiaPalette palette = QuaberiaTheme.Palette;
            float thumbHover = AnimationEngine.Value(this, "thumb", 0f);
            // Fills the whole surface with the colour QuaberiaRenderer.BackdropOf gives for this
            // control before anything else is drawn.
            g.Clear(QuaberiaRenderer.BackdropOf(this));

            RectangleF track = TrackRect();
            float radius = track.Height / 2f;
            // The empty track uses the alternate layer on dark palettes and the subtle stroke on
            // light ones.
            QuaberiaRenderer.FillRoundedRect(g, palette.IsDark ? palette.BackgroundLayerAlt : palette.StrokeSubtle, track, radius);

            RectangleF filled = new RectangleF(track.X, track.Y, track.Width * Fraction, track.Height);
            // At Fraction 0 the filled part has zero width and is skipped.
            if (filled.Width > 0f)
            {
                QuaberiaRenderer.FillRoundedRect(g, Enabled ? palette.AccentDefault : palette.TextDisabled, filled, radius);
            }

            PointF center = ThumbCenter();
            float diameter = ThumbSize;
            RectangleF thumb = new RectangleF(center.X - diameter / 2f, center.Y - diameter / 2f, diameter, diameter);

            // Antialiasing is switched on only for the round thumb and restored afterwards, so the
            // Graphics is back in its prior state for the focus ring.
            SmoothingMode previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush fill = new SolidBrush(palette.BackgroundLayerAlt))
            {
                g.FillEllipse(fill, thumb);
            }
            using (Pen stroke = new Pen(palette.StrokeDefault, 1f))
            {
                g.DrawEllipse(stroke, thumb);
            }
            // In scaled units, the dot diameter is 10 at rest and up to 14 at full hover, and it
            // is 2 smaller while dragging, so 12 when hovered and dragged.
            float dot = DpiScale.ScaleF(this, 10f) + DpiScale.ScaleF(this, 4f) * thumbHover + (_dragging ? DpiScale.ScaleF(this, -2f) : 0f);
            RectangleF dotRect = new RectangleF(center.X - dot / 2f, center.Y - dot / 2f, dot, dot);
            using (SolidBrush fill = new SolidBrush(Enabled ? palette.AccentDefault : palette.TextDisabled))
            {
                g.FillEllipse(fill, dotRect);
            }
            g.SmoothingMode = previous;

            if (Focused)
            {
                Rectangle ring = Rectangle.Round(thumb);
                // Inflated by a fixed 3 pixels on each side and rounded with half its width, so
                // the ring is a circle around the thumb.
                ring.Inflate(3, 3);
                QuaberiaRenderer.DrawFocusRing(g, ring, ring.Width / 2f);
            }
        }
    }
}
