namespace Quaberia.Forms.Theming;

/// <summary>The appearance a shell renders in.</summary>
public enum QuaberiaThemeMode
{
    /// <summary>The Quaberia dark theme.</summary>
    Dark,

    /// <summary>The Quaberia light theme.</summary>
    Light,

    /// <summary>Follow the Windows app dark/light setting.</summary>
    System,
}
