namespace Quaberia.Forms.Theming;

/// <summary>Where a shell takes its accent color from.</summary>
public enum QuaberiaAccentSource
{
    /// <summary>Quaberia's brand orange (QuaberiaTheme.BrandAccentDark/Light).</summary>
    Brand,

    /// <summary>The Windows system accent color.</summary>
    System,
}
