namespace Quaberia.Forms.Theming;

/// <summary>Spacing and chrome size tier.</summary>
public enum QuaberiaDensity
{
    /// <summary>Regular spacing.</summary>
    Comfortable,

    /// <summary>Tight spacing, still finger-safe.</summary>
    Compact,
}
