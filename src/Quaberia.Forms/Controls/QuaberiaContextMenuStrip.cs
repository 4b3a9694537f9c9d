/*
 * A context menu that starts with the theme body font and asks the window manager for small
 * rounded corners each time its popup window handle is created.
 */
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Quaberia.Forms.Controls
{
    /// <summary>
    /// A <see cref="ContextMenuStrip"/> with the Quaberia font and a
    /// DWM-rounded popup.
    /// </summary>
    [ToolboxBitmap(typeof(QuaberiaContextMenuStrip), "QuaberiaContextMenuStrip.png")]
    public class QuaberiaContextMenuStrip : ContextMenuStrip
    {
        public QuaberiaContextMenuStrip()
        {
            Font = QuaberiaTheme.BodyFont;
        }

        public QuaberiaContextMenuStrip(IContainer container) : this()
        {
            container.Add(this);
        }

        public void ShowBelow(Control anchor)
        {
            // Coordinates are relative to the anchor: x 0 lines up the left edges, and y drops the
            // menu a DPI-scaled 4-unit gap below the anchor's bottom.
            Show(anchor, new Point(0, anchor.Height + DpiScale.Scale(anchor, 4)));
        }

        private bool ShouldSerializeFont() => false;
        public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

        /// <summary>Opts the popup window into the Windows 11 rounded frame.</summary>
        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after base so that Handle exists, and runs again whenever the handle is
            // recreated.
            Dwm.SetCornerPreference(Handle, DwmWindowCornerPreference.RoundSmall);
        }
    }
}
