/*
 * Describes a query failure: code, message, retry flag, and optional extras.
 */
using System.Collections.Generic;

namespace Quaberia.Insights.Contracts;

public sealed record QueryError(
    string Code,
    string Message,
    bool Retryable,
    string? SuggestedAction = null,
    IReadOnlyDictionary<string, string>? Metadata = null);
