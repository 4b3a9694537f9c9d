namespace Quaberia.Update;

/// <summary>Stage of the update pipeline.</summary>
public enum UpdateStage
{
    Checking,
    /// <summary>
    /// Pipeline pauses here until the user chooses whether to download.
    /// </summary>
    AwaitingDecision,
    Downloading,
    Verifying,
    Installing,
}

/// <summary>Progress status of the update pipeline.</summary>
public sealed record UpdateProgress(
    UpdateStage Stage,
    UpdateInfo? Update = null,
    long BytesReceived = 0,
    long? TotalBytes = null);
