using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>Button presentation modes.</summary>
public enum QuaberiaButtonVariant
{
    /// <summary>A neutral button with a stronger outline.</summary>
    Standard,

    /// <summary>A filled brand-accent button with emphasized text.</summary>
    Primary,

    /// <summary>A transparent button with reduced emphasis.</summary>
    Subtle,
}
