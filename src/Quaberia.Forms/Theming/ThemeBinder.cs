/*
 * Runs a control's theme callback once straight away and again on each ThemeChanged while the
 * control is alive. The handler is detached on dispose, so the static event does not keep the
 * control referenced.
 */
namespace Quaberia.Forms.Theming;

using System;
using System.Windows.Forms;

internal static class ThemeBinder
{
    public static void Bind(Control control, Action applyTheme)
    {
        applyTheme();

        EventHandler handler = (s, e) =>
        {
            if (!control.IsDisposed)
            {
                applyTheme();
            }
        };

        QuaberiaTheme.ThemeChanged += handler;
        control.Disposed += (s, e) => QuaberiaTheme.ThemeChanged -= handler;
    }
}
