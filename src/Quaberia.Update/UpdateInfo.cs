namespace Quaberia.Update;

/// <summary>
/// A release the feed announced: its version, where its installer is downloaded from, and the
/// installer's SHA-256 (hex) as published in the feed.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri? Installer, string Sha256);

/// <summary>Thrown when a downloaded installer fails verification; the message says why.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);
