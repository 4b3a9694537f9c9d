using Quaberia.Forms.Native;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>Progress bar modes.</summary>
public enum QuaberiaProgressBarStyle
{
    /// <summary>Displays a determinate progress fill for the current value.</summary>
    Continuous,

    /// <summary>Displays an indeterminate marquee animation while the control is visible.</summary>
    Marquee,
}
