using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Parties;

/// <summary>
/// One master-data party (customer / supplier / both).
/// Contact and address fields are optional.
/// </summary>
public sealed record Party(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] SourceRef Source,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("roles")] IReadOnlyList<string> Roles,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source_status")] string SourceStatus,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("address")] Address? Address,
    [property: JsonPropertyName("account_code")] string? AccountCode,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("payment_terms_days")] int? PaymentTermsDays,
    [property: JsonPropertyName("credit_limit")] Money? CreditLimit);
