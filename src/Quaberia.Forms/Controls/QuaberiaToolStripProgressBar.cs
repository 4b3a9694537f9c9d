/*
 * Hosts a 120 by 16 QuaberiaProgressBar in tool and status strips and forwards Value to it.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Quaberia.Forms.Controls
{
    /// <summary>A <see cref="QuaberiaProgressBar"/> hosted in a toolstrip cell.</summary>
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip | ToolStripItemDesignerAvailability.StatusStrip)]
    public class QuaberiaToolStripProgressBar : ToolStripControlHost
    {
        public QuaberiaToolStripProgressBar() : base(new QuaberiaProgressBar { Size = new Size(120, 16) })
        {
        }

        protected override Padding DefaultMargin => new Padding(4, 2, 4, 2);

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public QuaberiaProgressBar ProgressBar => (QuaberiaProgressBar)Control;

        /// <summary>
        /// Only DefaultValue is added here; reads and writes go straight to the inner bar, so any
        /// range handling is that bar's own.
        /// </summary>
        [DefaultValue(0)]
        public int Value
        {
            get => ProgressBar.Value;
            set => ProgressBar.Value = value;
        }
    }
}
