/*
 * Provides a tool strip whose font and colours come from the Quaberia theme, with the grip hidden,
 * and a factory for glyph buttons to place on it. ApplyTheme is handed to ThemeBinder.Bind and
 * also serves as the reset for BackColor and ForeColor.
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
    /// A <see cref="ToolStrip"/> fed by the active Quaberia palette.
    /// </summary>
    [ToolboxBitmap(typeof(QuaberiaToolStrip), "QuaberiaToolStrip.png")]
    public class QuaberiaToolStrip : ToolStrip
    {
        public QuaberiaToolStrip()
        {
            Font = QuaberiaTheme.BodyFont;
            GripStyle = ToolStripGripStyle.Hidden;
            ThemeBinder.Bind(this, ApplyTheme);
        }

        protected override Padding DefaultPadding => new Padding(8, 2, 8, 2);

        [DefaultValue(ToolStripGripStyle.Hidden)]
        public new ToolStripGripStyle GripStyle
        {
            get => base.GripStyle;
            set => base.GripStyle = value;
        }

        /// <summary>A flat button whose text is an icon-font glyph.</summary>
        public static ToolStripButton GlyphButton(string glyph, string toolTip, EventHandler onClick = null)
        {
            ToolStripButton button = new ToolStripButton(GlyphFont.Text(glyph));
            button.Font = GlyphFont.Get(9f);
            // Text-only display, because the glyph is the button's text and there is no image.
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            button.ToolTipText = toolTip;
            // With AutoToolTip off, a null or empty toolTip gives no tooltip instead of falling
            // back to the glyph text.
            button.AutoToolTip = false;
            // The handler is optional; the button is returned unattached, and the caller adds it
            // to a strip.
            if (onClick != null)
            {
                button.Click += onClick;
            }
            return button;
        }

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
            ForeColor = palette.TextPrimary;
            Invalidate();
        }
    }
}
