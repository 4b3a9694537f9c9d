namespace Quaberia.Insights.Connectors.Sdk.Inventory;

/// <summary>
/// Append-only stock movement projection.
/// </summary>
public sealed record StockMovementProjection(
    string Id,
    string EntityType,
    string SourceId,
    string ProductId,
    string ProductLabel,
    string Unit,
    string WarehouseId,
    string WarehouseLabel,
    DateTime OccurredAt,
    DateOnly OccurredDate,
    string MovementType,
    decimal Quantity,
    decimal Remaining,
    decimal? UnitCost,
    string? Currency,
    string? DocumentId,
    string? DocumentType,
    string? DocumentLabel,
    string? LotId,
    string? LotNumber,
    DateTime? UpdatedUtc) : ProjectionRecord;

/// <summary>
/// Shared lot entity type.
/// </summary>
public sealed record LotProjection(
    string Id,
    string EntityType,
    string SourceId,
    string ProductId,
    string ProductLabel,
    string WarehouseId,
    string WarehouseLabel,
    string LotNumber,
    string? SerialNumber,
    DateOnly? ExpiryDate,
    DateOnly? ReceivedDate,
    decimal Quantity,
    string Unit,
    string Status,
    string SourceStatus,
    DateTime? UpdatedUtc) : ProjectionRecord;
