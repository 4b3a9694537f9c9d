namespace Quaberia.Forms.Native;

/// <summary>The Win11 system backdrop material chrome can request from DWM.</summary>
public enum QuaberiaBackdrop
{
    /// <summary>No backdrop: DWM's default material.</summary>
    None = 1,

    /// <summary>Mica: an opaque, wallpaper-tinted material. The recommended default.</summary>
    Mica = 2,

    /// <summary>Acrylic: translucent blur of what is behind the window.</summary>
    Acrylic = 3,

    /// <summary>Mica Alt: the lower-contrast tabbed-document variant of Mica.</summary>
    MicaAlt = 4,
}
