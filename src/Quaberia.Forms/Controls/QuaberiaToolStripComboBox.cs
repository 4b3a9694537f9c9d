/*
 * Wraps a QuaberiaComboBox 140 wide so it can sit in tool, menu and context menu strips. Its
 * items, selection index and selection event are forwarded straight to that inner control.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Quaberia.Forms.Controls
{
    /// <summary>A <see cref="QuaberiaComboBox"/> hosted in a toolstrip cell.</summary>
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip | ToolStripItemDesignerAvailability.MenuStrip | ToolStripItemDesignerAvailability.ContextMenuStrip)]
    public class QuaberiaToolStripComboBox : ToolStripControlHost
    {
        public QuaberiaToolStripComboBox() : base(new QuaberiaComboBox { Width = 140 })
        {
        }

        protected override Padding DefaultMargin => new Padding(2, 2, 2, 2);

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public QuaberiaComboBox ComboBox => (QuaberiaComboBox)Control;

        /// <summary>
        /// Hidden from the property grid and from serialization, so the designer never writes
        /// items; they must be added in code.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ComboBox.ObjectCollection Items => ComboBox.Items;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectedIndex
        {
            get => ComboBox.SelectedIndex;
            set => ComboBox.SelectedIndex = value;
        }

        /// <summary>
        /// Handlers attach straight to the inner combo, so sender is the QuaberiaComboBox, not this
        /// host.
        /// </summary>
        public event EventHandler SelectedIndexChanged
        {
            // Because both accessors forward to the inner combo's event, removal works only with
            // the same delegate instance that was added.
            add => ComboBox.SelectedIndexChanged += value;
            remove => ComboBox.SelectedIndexChanged -= value;
        }
    }
}
