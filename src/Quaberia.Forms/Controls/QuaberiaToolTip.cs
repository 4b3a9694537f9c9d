/*
 * A tooltip that sizes and paints itself. Popup measures the text and sets the window size, then
 * Draw fills it with the palette's alternate layer, outlines it and centres the text. Both
 * handlers use the theme body font and NoPrefix, so the measured size matches what is drawn.
 */
using Quaberia.Forms.Theming;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Quaberia.Forms.Controls
{
    /// <summary>
    /// A <see cref="System.Windows.Forms.ToolTip"/> fed by the active Quaberia
    /// palette through owner-drawn <c>Popup</c> / <c>Draw</c>.
    /// </summary>
    [ToolboxBitmap(typeof(QuaberiaToolTip), "QuaberiaToolTip.png")]
    public class QuaberiaToolTip : ToolTip
    {
        public QuaberiaToolTip()
        {
            OwnerDraw = true;
            Popup += OnPopup;
            Draw += OnDraw;
        }

        public QuaberiaToolTip(IContainer container) : this()
        {
            container.Add(this);
        }

        [DefaultValue(true)]
        public new bool OwnerDraw
        {
            get => base.OwnerDraw;
            set => base.OwnerDraw = value;
        }

        private void OnPopup(object sender, PopupEventArgs e)
        {
            Control associated = e.AssociatedControl;
            Size text = TextRenderer.MeasureText(GetToolTip(associated), QuaberiaTheme.BodyFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
            // Padding is scaled to the associated control's DPI; with no associated control the
            // raw 16 and 12 are used, so text measuring 100 by 20 gives a 116 by 32 popup.
            int horizontalPad = associated != null ? DpiScale.Scale(associated, 16) : 16;
            int verticalPad = associated != null ? DpiScale.Scale(associated, 12) : 12;
            e.ToolTipSize = new Size(text.Width + horizontalPad, text.Height + verticalPad);
        }

        private void OnDraw(object sender, DrawToolTipEventArgs e)
        {
            QuaberiaPalette palette = QuaberiaTheme.Palette;
            Graphics g = e.Graphics;
            using (SolidBrush fill = new SolidBrush(palette.BackgroundLayerAlt))
            {
                g.FillRectangle(fill, e.Bounds);
            }
            using (Pen stroke = new Pen(palette.StrokeDefault))
            {
                // Width and height are one less because DrawRectangle with a one-pixel pen covers
                // the right and bottom edges inclusively, which would fall outside the bounds.
                g.DrawRectangle(stroke, new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
            }
            TextRenderer.DrawText(g, e.ToolTipText, QuaberiaTheme.BodyFont, e.Bounds, palette.TextPrimary, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
