using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Host for an activated settings page: <see cref="QuaberiaPanel"/> with the
/// standard page gutters, applied via padding — controls are laid out inside
/// the client area.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaPageHost), "QuaberiaPanel.png")]
public class QuaberiaPageHost : QuaberiaPanel
{
    public QuaberiaPageHost()
    {
        Dock = DockStyle.Fill;
        // The gutters come from theme metrics, so they are re-applied through the binder each time
        // the theme changes.
        ThemeBinder.Bind(this, ApplyGutters);
    }

    private void ApplyGutters() => Padding = new Padding(
        QuaberiaMetrics.PageGutterX, QuaberiaMetrics.PageGutterY,
        QuaberiaMetrics.PageGutterX, QuaberiaMetrics.PageGutterY);
}
