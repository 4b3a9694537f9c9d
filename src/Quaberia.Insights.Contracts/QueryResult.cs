/*
 * Carries one query execution's output and its context as an immutable record that
 * System.Text.Json writes with fixed camelCase property names. The payload stays a raw
 * JsonElement, so its shape passes through without a typed model.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// BaseCurrency is written as null when absent, but correlationId, quality and unavailableFields
/// are left out entirely when null. Warnings has no default and must be passed at construction,
/// even if empty.
/// </summary>
public sealed record QueryResult(
    [property: JsonPropertyName("queryId")] string QueryId,
    [property: JsonPropertyName("companyId")] string CompanyId,
    [property: JsonPropertyName("connectionId")] string ConnectionId,
    [property: JsonPropertyName("connectorType")] string ConnectorType,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("asOfUtc")] DateTime AsOfUtc,
    [property: JsonPropertyName("executedUtc")] DateTime ExecutedUtc,
    [property: JsonPropertyName("baseCurrency")] string? BaseCurrency,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings,
    [property: JsonPropertyName("correlationId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CorrelationId = null,

    // Optional metadata. Defaults to null so results that don't supply these
    // keep the same JSON shape: null properties drop out under WhenWritingNull.
    [property: JsonPropertyName("quality"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Quality? Quality = null,
    [property: JsonPropertyName("unavailableFields"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<UnavailableField>? UnavailableFields = null);
