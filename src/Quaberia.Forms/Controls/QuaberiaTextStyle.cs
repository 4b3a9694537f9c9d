using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>The Quaberia type-ramp step a label renders in.</summary>
public enum QuaberiaTextStyle
{
    /// <summary>Body text.</summary>
    Body,

    /// <summary>Emphasized body text.</summary>
    BodyStrong,

    /// <summary>Secondary body text.</summary>
    Secondary,

    /// <summary>Small caption text.</summary>
    Caption,

    /// <summary>Section subtitle text.</summary>
    Subtitle,

    /// <summary>Page title text.</summary>
    Title,

    /// <summary>Monospace text for code and hotkeys.</summary>
    Mono,
}
