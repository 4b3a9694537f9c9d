using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>The semantic severity shown by a Quaberia info bar accent.</summary>
public enum QuaberiaInfoBarSeverity
{
    /// <summary>An informational message.</summary>
    Info,

    /// <summary>A successful outcome.</summary>
    Success,

    /// <summary>A warning.</summary>
    Warning,

    /// <summary>An error.</summary>
    Error,
}
