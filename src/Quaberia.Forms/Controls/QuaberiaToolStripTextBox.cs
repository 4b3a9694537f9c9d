/*
 * Hosts a 160 by 28 QuaberiaTextBox in tool, menu and context menu strips, with 2-unit margins on
 * every side.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Quaberia.Forms.Controls
{
    /// <summary>A <see cref="QuaberiaTextBox"/> hosted in a toolstrip cell.</summary>
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip | ToolStripItemDesignerAvailability.MenuStrip | ToolStripItemDesignerAvailability.ContextMenuStrip)]
    public class QuaberiaToolStripTextBox : ToolStripControlHost
    {
        public QuaberiaToolStripTextBox() : base(new QuaberiaTextBox { Size = new Size(160, 28) })
        {
        }

        protected override Padding DefaultMargin => new Padding(2, 2, 2, 2);

        /// <summary>
        /// The inner box is exposed only in code; the designer neither shows nor serializes it, so
        /// its settings are made at run time.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public QuaberiaTextBox TextBox => (QuaberiaTextBox)Control;
    }
}
