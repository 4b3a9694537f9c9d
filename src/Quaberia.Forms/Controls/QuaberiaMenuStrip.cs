using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System.Drawing;
using System.Windows.Forms;

namespace Quaberia.Forms.Controls
{
    /// <summary>
    /// A <see cref="MenuStrip"/> fed by the active Quaberia palette.
    /// </summary>
    [ToolboxBitmap(typeof(QuaberiaMenuStrip), "QuaberiaMenuStrip.png")]
    public class QuaberiaMenuStrip : MenuStrip
    {
        public QuaberiaMenuStrip()
        {
            Font = QuaberiaTheme.BodyFont;
            // ApplyTheme sets colours from the current palette, so both BackColor and ForeColor
            // follow the theme.
            ThemeBinder.Bind(this, ApplyTheme);
        }

        /// <summary>
        /// Geometry comes from a design constant, not <see cref="DpiScale"/>:
        /// <see cref="DefaultPadding"/> is evaluated by <c>DefaultMargin</c>
        /// while the strip is still being constructed, when it has no DPI
        /// context yet.
        /// </summary>
        protected override Padding DefaultPadding => new Padding(8, 4, 0, 4);

        /// <summary>
        /// The designer never writes Font, so a form picks up the theme font from this constructor.
        /// Reset restores that font rather than the ambient one.
        /// </summary>
        private bool ShouldSerializeFont() => false;
        public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

        private bool ShouldSerializeBackColor() => false;
        /// <summary>
        /// Reset reapplies the palette colour instead of clearing to the inherited value.
        /// </summary>
        public override void ResetBackColor() => ApplyTheme();

        private bool ShouldSerializeForeColor() => false;
        public override void ResetForeColor() => ApplyTheme();

        private void ApplyTheme()
        {
            QuaberiaPalette palette = QuaberiaTheme.Palette;
            BackColor = palette.BackgroundBase;
            ForeColor = palette.TextPrimary;
            Invalidate();
        }
    }
}
