using System.Globalization;
using System.Text.Json.Nodes;

namespace Quaberia.Insights.Connectors.Sdk.Documents;

/// <summary>
/// Reusable <see cref="IProjectionFetcher"/> for the documents projection family:
/// documents (from <see cref="IDocumentsDataSource.GetDocumentsModifiedSinceAsync"/>),
/// document_lines (from <see cref="IDocumentsDataSource.GetDocumentLinesModifiedSinceAsync"/>),
/// and document_allocations (from <see cref="IDocumentsDataSource.GetAllocationsModifiedSinceAsync"/>).
/// </summary>
/// <remarks>
/// The cursor is an ISO-8601 UtcNow timestamp; polling uses
/// OverlapWindow = 5 min -- a record modified in the window between now and a prior
/// batch's UtcNow must never be skipped. Each cycle yields the entire modified stream
/// as a single batch.
/// </remarks>
public sealed class DocumentsProjectionFetcher : IProjectionFetcher
{
    /// <summary>Window of poll overlap; see class remarks.</summary>
    private static readonly TimeSpan OverlapWindow = TimeSpan.FromMinutes(5);

    private readonly IDocumentsDataSource _source;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Initialises a new instance of the <see cref="DocumentsProjectionFetcher"/> class.
    /// </summary>
    /// <param name="source">The documents data seam.</param>
    /// <param name="clock">Clock used to stamp each batch's <c>NextCursor</c>.</param>
    public DocumentsProjectionFetcher(IDocumentsDataSource source, TimeProvider clock)
    {
        _source = source;
        _clock = clock;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ProjectionBatch> FetchChangesAsync(
        string projectionFamily,
        SyncCursor? cursor,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The cursor is stamped before any reads start, so a record modified while the source is
        // being enumerated falls after this stamp and is picked up again next cycle.
        var nextCursor = new SyncCursor(
            _clock.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture));

        // A null cursor means a first sync and asks the source for every record. Otherwise the
        // stored stamp is moved back by the overlap, e.g. a cursor of 10:00:00 polls from
        // 09:55:00, so rows in that window may be delivered twice.
        var modifiedSince = cursor is null
            ? (DateTime?)null
            : DateTime.Parse(cursor.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                - OverlapWindow;

        // All rows are buffered before anything is yielded, so a failure or cancellation part way
        // through yields no batch and leaves the caller's cursor where it was.
        var rows = new List<ProjectionRecord>();

        switch (projectionFamily)
        {
            case ProjectionFamilies.Documents:
                await foreach (var doc in _source
                    .GetDocumentsModifiedSinceAsync(modifiedSince, ct))
                {
                    rows.Add(doc);
                }
                break;

            case ProjectionFamilies.DocumentLines:
                await foreach (var line in _source
                    .GetDocumentLinesModifiedSinceAsync(modifiedSince, ct))
                {
                    rows.Add(line);
                }
                break;

            case ProjectionFamilies.DocumentAllocations:
                await foreach (var alloc in _source
                    .GetAllocationsModifiedSinceAsync(modifiedSince, ct))
                {
                    rows.Add(alloc);
                }
                break;

            default:
                // Any family name other than these three exact, case-sensitive strings fails the
                // whole fetch rather than yielding an empty batch.
                throw new PluginQueryException(
                    "query_not_supported",
                    $"Unknown projection family '{projectionFamily}'.");
        }

        // Exactly one batch per call, even when no rows changed, so the cursor still advances on a
        // quiet cycle.
        yield return new ProjectionBatch(projectionFamily, rows, nextCursor);
    }
}
