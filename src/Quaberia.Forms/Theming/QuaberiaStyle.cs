namespace Quaberia.Forms.Theming;

/// <summary>Where a shell takes its accent color from.</summary>
public enum QuaberiaAccentSource
{
    /// <summary>Quaberia's brand indigo.</summary>
    Brand,

    /// <summary>The Windows system accent color.</summary>
    System,
}

/// <summary>Spacing and chrome size tier.</summary>
public enum QuaberiaDensity
{
    /// <summary>Regular spacing.</summary>
    Comfortable,

    /// <summary>Tight spacing, still finger-safe.</summary>
    Compact,
}
