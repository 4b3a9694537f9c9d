namespace Quaberia.Update;

/// <summary>
/// What the monitor checks and where it puts the installer. Built by <see cref="UpdateOptionsBuilder"/>.
/// </summary>
/// <param name="Feed">URL of the feed's JSON manifest.</param>
/// <param name="Product">The product's name as the manifest lists it.</param>
/// <param name="DownloadDirectory">Where installers are downloaded to.</param>
/// <param name="AskBeforeInstall">Asked before the download; <see langword="false"/> stops there.
/// <see langword="null"/> installs without asking.</param>
/// <param name="Disabled">A disabled monitor checks nothing.</param>
public sealed record UpdateOptions(
    Uri Feed,
    string Product,
    string DownloadDirectory,
    Func<UpdateInfo, CancellationToken, Task<bool>>? AskBeforeInstall,
    bool Disabled);

/// <summary>Fluent builder of <see cref="UpdateOptions"/>.</summary>
public sealed class UpdateOptionsBuilder
{
    private Uri? _feed;
    private string? _product;
    private string? _downloadDirectory;
    private Func<UpdateInfo, CancellationToken, Task<bool>>? _ask;
    private bool _disabled;

    /// <summary>The feed's manifest URL; must be absolute, even when updates are disabled.</summary>
    public UpdateOptionsBuilder WithFeed(Uri feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        if (!feed.IsAbsoluteUri)
            throw new ArgumentException("The update feed must be an absolute URL.", nameof(feed));
        _feed = feed;
        return this;
    }

    public UpdateOptionsBuilder WithProduct(string product)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(product);
        _product = product;
        return this;
    }

    public UpdateOptionsBuilder WithDownloadDirectory(string downloadDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadDirectory);
        _downloadDirectory = downloadDirectory;
        return this;
    }

    /// <summary>Called with each update found; the download starts only when it returns true.</summary>
    public UpdateOptionsBuilder AskBeforeInstall(Func<UpdateInfo, CancellationToken, Task<bool>> ask)
    {
        ArgumentNullException.ThrowIfNull(ask);
        _ask = ask;
        return this;
    }

    public UpdateOptionsBuilder Disabled(bool disabled)
    {
        _disabled = disabled;
        return this;
    }

    public UpdateOptions Build() => new(
        _feed ?? throw new InvalidOperationException("WithFeed is required."),
        _product ?? throw new InvalidOperationException("WithProduct is required."),
        _downloadDirectory ?? throw new InvalidOperationException("WithDownloadDirectory is required."),
        _ask,
        _disabled);
}
