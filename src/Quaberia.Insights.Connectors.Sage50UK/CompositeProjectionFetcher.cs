using System.Runtime.CompilerServices;
using Quaberia.Insights.Connectors.Sdk;

namespace Quaberia.Insights.Connectors.Sage50UK;

/// <summary>
/// One fetcher for a connection: each projection family goes to the family fetcher whose tables
/// hold it.
/// </summary>
public sealed class CompositeProjectionFetcher((IReadOnlyList<string> Tables, IProjectionFetcher Fetcher)[] fetchers) : IProjectionFetcher
{
  public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(string projectionFamily, SyncCursor cursor, [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    var owner = fetchers.FirstOrDefault(f => f.Tables.Contains(projectionFamily)).Fetcher
      ?? throw new PluginQueryException("query_not_supported", $"Unknown projection family '{projectionFamily}'.");
    await foreach (var batch in owner.FetchChangesAsync(projectionFamily, cursor, cancellationToken))
    {
      yield return batch;
    }
  }
}
