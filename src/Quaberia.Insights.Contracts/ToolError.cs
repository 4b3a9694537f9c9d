/*
 * Converts an internal QueryError into the outward ToolError shape: its code is mapped onto a
 * smaller set of upper-case codes, and two metadata entries are lifted into their own fields.
 * Optional fields are left out of JSON when null, so a serialized error carries only what applies.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// The four optional fields default to null, so an error can be built from the code, message and
/// retryable flag alone.
/// </summary>
public sealed record ToolError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("retryable")] bool Retryable,
    [property: JsonPropertyName("parameter"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Parameter = null,
    [property: JsonPropertyName("retry_after_seconds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RetryAfterSeconds = null,
    [property: JsonPropertyName("suggested_action"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SuggestedAction = null,
    [property: JsonPropertyName("details"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, string>? Details = null)
{
    public static ToolError From(QueryError error)
    {
        // Several source codes collapse onto one result; for example, connection_not_authorized
        // and gateway_offline both give SOURCE_UNAVAILABLE. An unlisted code falls back on the
        // retryable flag: retryable becomes SOURCE_UNAVAILABLE, otherwise VALIDATION_ERROR.
        var code = error.Code switch
        {
            "company_not_configured" or "connection_not_found" => "NOT_FOUND",
            "company_not_authorized" => "FORBIDDEN",
            "ambiguous_connection" => "AMBIGUOUS_IDENTITY",
            "invalid_query_arguments" => "VALIDATION_ERROR",
            // Unsupported arguments get their own codes so the caller can tell
            // a call to fix apart from a transport error to retry.
            "unsupported_filter" => "UNSUPPORTED_FILTER",
            "unsupported_field" => "UNSUPPORTED_FIELD",
            "unsupported_period" => "UNSUPPORTED_PERIOD",
            "query_not_supported" => "UNSUPPORTED_TOOL",
            "provider_rate_limited" => "RATE_LIMITED",
            "gateway_offline" or "connector_busy" or "connector_unavailable" => "SOURCE_UNAVAILABLE",
            "connection_not_authorized" => "SOURCE_UNAVAILABLE",
            "deadline_exceeded" => "TIMEOUT",
            "result_too_large" => "QUERY_TOO_LARGE",
            "registration_incomplete" => "NOT_CONFIGURED",
            "company_context_not_configured" => "NOT_CONFIGURED",
            "not_found" => "NOT_FOUND",
            "stale_data" => "STALE_DATA",
            "tenant_disabled" => "ACCOUNT_DISABLED",
            "tool_call_limit_reached" or "user_limit_reached" or "payment_required" or "connection_limit_reached" => "PLAN_LIMIT_REACHED",
            _ => error.Retryable ? "SOURCE_UNAVAILABLE" : "VALIDATION_ERROR"
        };

        // A parameter from metadata wins. Only when it is absent, or Metadata is null, does
        // ambiguous_connection supply connection_id.
        var parameter = error.Metadata?.GetValueOrDefault("parameter")
            ?? (error.Code == "ambiguous_connection" ? "connection_id" : null);
        string? retryAfter = error.Metadata?.GetValueOrDefault("retryAfterSeconds");
        // A missing or non-integer value such as "30s" leaves RetryAfterSeconds null instead of
        // throwing. The invariant culture keeps parsing independent of the host locale.
        int? retryAfterSeconds = retryAfter is not null && int.TryParse(
            retryAfter, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
        // The two keys already lifted into fields are filtered out so they are not repeated in
        // details.
        var details = error.Metadata?
            .Where(kv => kv.Key is not ("parameter" or "retryAfterSeconds"))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        return new ToolError(
            Code: code,
            Message: error.Message,
            Retryable: error.Retryable,
            Parameter: parameter,
            RetryAfterSeconds: retryAfterSeconds,
            SuggestedAction: error.SuggestedAction,
            // Never ship an empty `details` object on an error.
            Details: details is { Count: > 0 } ? details : null);
    }
}
