namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>Where the gateway's config snapshot comes from; null when the gateway is not enrolled.</summary>
public interface IConfigSource
{
    Task<ConfigFetchResult?> FetchAsync(CancellationToken cancellationToken);
}
