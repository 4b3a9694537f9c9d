/*
 * Provides a status strip whose font, background and secondary text colour come from the Quaberia
 * theme, with the sizing grip off and rendering left to the tool strip manager. Also provides a
 * glyph label whose colour follows a severity. The strip hands ApplyTheme to ThemeBinder.Bind,
 * while the glyph subscribes to QuaberiaTheme.ThemeChanged itself and recolours each time it is
 * raised.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Quaberia.Forms.Controls
{
    /// <summary>
    /// A <see cref="StatusStrip"/> fed by the active Quaberia palette.
    /// </summary>
    [ToolboxBitmap(typeof(QuaberiaStatusStrip), "QuaberiaStatusStrip.png")]
    public class QuaberiaStatusStrip : StatusStrip
    {
        protected override Padding DefaultPadding => new Padding(12, 4, 12, 4);

        public QuaberiaStatusStrip()
        {
            Font = QuaberiaTheme.BodyFont;
            SizingGrip = false;
            RenderMode = ToolStripRenderMode.ManagerRenderMode;
            ThemeBinder.Bind(this, ApplyTheme);
        }

        /// <summary>
        /// The pass-through redeclaration carries a DefaultValue matching the constructor, so the
        /// designer writes SizingGrip only when it is set to true.
        /// </summary>
        [DefaultValue(false)]
        public new bool SizingGrip
        {
            get => base.SizingGrip;
            set => base.SizingGrip = value;
        }

        [DefaultValue(ToolStripRenderMode.ManagerRenderMode)]
        public new ToolStripRenderMode RenderMode
        {
            get => base.RenderMode;
            set => base.RenderMode = value;
        }

        /// <summary>
        /// Returning false keeps the designer from writing the font into generated code, so the
        /// constructor's theme font applies at run time.
        /// </summary>
        private bool ShouldSerializeFont() => false;
        public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

        private bool ShouldSerializeBackColor() => false;
        public override void ResetBackColor() => ApplyTheme();

        private bool ShouldSerializeForeColor() => false;
        public override void ResetForeColor() => ApplyTheme();

        private void ApplyTheme()
        {
            QuaberiaPalette palette = QuaberiaTheme.Palette;
            BackColor = palette.BackgroundBase;
            // Secondary text colour, unlike the primary text used by the menu and tool strips.
            ForeColor = palette.TextSecondary;
            Invalidate();
        }
    }

    /// <summary>A glyph <see cref="ToolStripStatusLabel"/> colour-coded by severity.</summary>
    public class QuaberiaToolStripStatusGlyph : ToolStripStatusLabel
    {
        private readonly QuaberiaInfoBarSeverity _severity;

        public QuaberiaToolStripStatusGlyph(string glyph, QuaberiaInfoBarSeverity severity) : base(GlyphFont.Text(glyph))
        {
            _severity = severity;
            Font = GlyphFont.Get(8f);
            ApplyColor();
            // The event is static, so this subscription would keep the item reachable; the
            // Disposed handler removes it.
            QuaberiaTheme.ThemeChanged += OnThemeChanged;
            Disposed += (s, e) => QuaberiaTheme.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            ApplyColor();
        }

        private void ApplyColor()
        {
            QuaberiaPalette palette = QuaberiaTheme.Palette;
            switch (_severity)
            {
                case QuaberiaInfoBarSeverity.Success: ForeColor = palette.Success; break;
                case QuaberiaInfoBarSeverity.Warning: ForeColor = palette.Warning; break;
                case QuaberiaInfoBarSeverity.Error: ForeColor = palette.Error; break;
                // Any severity other than Success, Warning or Error falls back to the accent
                // colour.
                default: ForeColor = palette.AccentDefault; break;
            }
        }
    }
}
