namespace Quaberia.Insights.Contracts;

/// <summary>Selected <c>source.query</c> envelope <c>unavailable_reason</c> values, wherever a field or request extension can be unavailable. Further values may appear until the source.query contract section is frozen.</summary>
public static class UnavailableReasons
{
    /// <summary>
    /// Reasons a value is absent; callers should treat unlisted values as possible until the
    /// contract is frozen.
    /// </summary>
    public const string NotSupported = "not_supported";
    public const string NotRecorded = "not_recorded";
    public const string Redacted = "redacted";
    public const string NotApplicable = "not_applicable";
    public const string InsufficientHistory = "insufficient_history";
    public const string Suppressed = "suppressed";
    /// <summary>
    /// Reported for a derived value whose denominator is zero, instead of a number.
    /// </summary>
    public const string DivisionByZero = "division_by_zero";
}

public enum ToolStatus
{
    /// <summary>
    /// Implemented tools run; DefinitionOnly tools are declared in the contract without an
    /// implementation.
    /// </summary>
    Implemented,
    DefinitionOnly
}
