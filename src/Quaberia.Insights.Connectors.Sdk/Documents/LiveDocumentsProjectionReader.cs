using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quaberia.Insights.Connectors.Sdk.Documents;

/// <summary>
/// Documents read-back: query documents/lines/allocations filtered by the
/// requested direction.
/// Reads through <see cref="IDocumentsDataSource.GetDocumentsModifiedSinceAsync"/> on
/// the seam, so an embedder supplying a filtered data source gets
/// identical read-back for free.
/// </summary>
public sealed class LiveDocumentsProjectionReader : IDocumentsProjectionReader
{
    private readonly IDocumentsDataSource _source;

    /// <summary>
    /// Initialises a new instance of the
    /// <see cref="LiveDocumentsProjectionReader"/> class.
    /// </summary>
    /// <param name="source">The documents data seam.</param>
    public LiveDocumentsProjectionReader(IDocumentsDataSource source)
    {
        _source = source;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DocumentProjection>> GetDocumentsAsync(
        string direction,
        DocumentFilterHint hint,
        CancellationToken ct)
    {
        var rows = new List<DocumentProjection>();
        // A null watermarkUtc reads every document, and the direction filter runs in memory
        // afterwards; the hint is not passed to the source or applied here.
        await foreach (var d in _source.GetDocumentsModifiedSinceAsync(watermarkUtc: null, ct))
        {
            // Direction is compared with ordinal, case-sensitive string equality, so a value
            // differing only in case matches nothing.
            if (d.Direction == direction)
            {
                rows.Add(d);
            }
        }

        return rows;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DocumentLineProjection>> GetLinesAsync(
        string direction,
        IReadOnlyList<string> documentIds,
        CancellationToken ct)
    {
        var rows = new List<DocumentLineProjection>();
        // Only lines of the requested documents in the requested direction are returned.
        var wanted = documentIds.ToHashSet(StringComparer.Ordinal);
        await foreach (var l in _source.GetDocumentLinesModifiedSinceAsync(watermarkUtc: null, ct))
        {
            if (l.Direction == direction && wanted.Contains(l.DocumentId))
            {
                rows.Add(l);
            }
        }

        return rows;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AllocationProjection>> GetAllocationsAsync(
        string direction,
        DocumentFilterHint hint,
        CancellationToken ct)
    {
        var rows = new List<AllocationProjection>();
        // As with documents, the full allocation stream is read on every call and the hint is not
        // used.
        await foreach (var a in _source.GetAllocationsModifiedSinceAsync(watermarkUtc: null, ct))
        {
            if (a.Direction == direction)
            {
                rows.Add(a);
            }
        }

        return rows;
    }
}
