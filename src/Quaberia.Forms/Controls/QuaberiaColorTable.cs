/*
 * Supplies the colours the WinForms professional tool strip renderer asks for, taking each one
 * from the Quaberia palette at the moment it is read rather than storing any. Strip and panel
 * backgrounds use the base background, drop-downs and the image margin use the alternate layer,
 * and separators, grips and the menu border use the default stroke. Hover and pressed items use
 * QuaberiaRenderer.Over results, while selected borders and check backgrounds are transparent.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System.Drawing;
using System.Windows.Forms;

namespace Quaberia.Forms.Controls
{
    /// <summary>
    /// A <see cref="ProfessionalColorTable"/> that feeds menu / tool strips
    /// from the active Quaberia palette.
    /// </summary>
    public class QuaberiaColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Re-reads QuaberiaTheme.Palette on every access, so a palette swap shows up in the next
        /// colour query without rebuilding the table.
        /// </summary>
        private static QuaberiaPalette P => QuaberiaTheme.Palette;

        /// <summary>
        /// Begin and end get the same colour, so the gradient collapses to a flat fill; every
        /// gradient pair below follows the same pattern.
        /// </summary>
        public override Color MenuStripGradientBegin => P.BackgroundBase;
        public override Color MenuStripGradientEnd => P.BackgroundBase;
        public override Color ToolStripGradientBegin => P.BackgroundBase;
        public override Color ToolStripGradientMiddle => P.BackgroundBase;
        public override Color ToolStripGradientEnd => P.BackgroundBase;
        public override Color ToolStripDropDownBackground => P.BackgroundLayerAlt;
        public override Color ImageMarginGradientBegin => P.BackgroundLayerAlt;
        public override Color ImageMarginGradientMiddle => P.BackgroundLayerAlt;
        public override Color ImageMarginGradientEnd => P.BackgroundLayerAlt;

        public override Color MenuItemSelected => QuaberiaRenderer.Over(P.BackgroundLayerAlt, P.FillHover);
        public override Color MenuItemSelectedGradientBegin => QuaberiaRenderer.Over(P.BackgroundBase, P.FillHover);
        public override Color MenuItemSelectedGradientEnd => QuaberiaRenderer.Over(P.BackgroundBase, P.FillHover);
        public override Color MenuItemPressedGradientBegin => QuaberiaRenderer.Over(P.BackgroundBase, P.FillPressed);
        public override Color MenuItemPressedGradientEnd => QuaberiaRenderer.Over(P.BackgroundBase, P.FillPressed);
        /// <summary>
        /// Transparent, so a highlighted item shows only its fill and no outline.
        /// </summary>
        public override Color MenuItemBorder => Color.Transparent;

        public override Color MenuBorder => P.StrokeDefault;
        public override Color SeparatorDark => P.StrokeDefault;
        public override Color SeparatorLight => P.StrokeDefault;
        public override Color StatusStripGradientBegin => P.BackgroundBase;
        public override Color StatusStripGradientEnd => P.BackgroundBase;
        /// <summary>
        /// Same colour as the strip background, so the border blends in and no edge line is
        /// visible.
        /// </summary>
        public override Color ToolStripBorder => P.BackgroundBase;
        public override Color ToolStripContentPanelGradientBegin => P.BackgroundBase;
        public override Color ToolStripContentPanelGradientEnd => P.BackgroundBase;
        public override Color ToolStripPanelGradientBegin => P.BackgroundBase;
        public override Color ToolStripPanelGradientEnd => P.BackgroundBase;
        public override Color GripDark => P.StrokeDefault;
        public override Color GripLight => P.StrokeDefault;

        /// <summary>
        /// Checked items get no box behind their check mark, whether idle, selected or pressed.
        /// </summary>
        public override Color CheckBackground => Color.Transparent;
        public override Color CheckSelectedBackground => Color.Transparent;
        public override Color CheckPressedBackground => Color.Transparent;
        public override Color ButtonSelectedBorder => Color.Transparent;
        public override Color ButtonSelectedHighlight => QuaberiaRenderer.Over(P.BackgroundBase, P.FillHover);
    }
}
