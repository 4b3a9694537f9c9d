using System.Windows.Forms;

namespace Quaberia.Forms;

/// <summary>
/// The modal dialog base: a themed <see cref="QuaberiaForm"/> with a fixed frame, no minimise or
/// maximise, kept off the taskbar and centred on its owner.
/// </summary>
public class QuaberiaDialog : QuaberiaForm
{
    public QuaberiaDialog()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
    }
}
