namespace Quaberia.Insights.Contracts.Parties;

/// <summary>Selected <c>EntityType</c> values (source.query envelope + generic contracts).</summary>
public static class PartyEntityTypes
{
    /// <summary>
    /// Party entity types; User is listed alongside the contact-related types.
    /// </summary>
    public const string Party = "party";
    public const string Contact = "contact";
    public const string Activity = "activity";
    public const string User = "user";
}

/// <summary>Selected <c>kind</c> values. The connected system classifies contacts as organisations, persons or miscellaneous; Quaberia normalizes person and miscellaneous to <see cref="Person"/> and an unclassified value to <see cref="Unknown"/>. For exact source text, call <c>source.get</c>.</summary>
public static class PartyKinds
{
    /// <summary>
    /// Person and miscellaneous contacts both normalise to Person, so Person alone cannot tell the
    /// two apart; use source.get for the exact text.
    /// </summary>
    public const string Organisation = "organisation", Person = "person", Unknown = "unknown";
}

/// <summary>Selected <c>status</c> values; a deactivated contact reports <see cref="Inactive"/>, a miscellaneous contact <see cref="Other"/>, and an absent or type-mismatched source value <see cref="Unknown"/>. For exact source text, call <c>source.get</c>.</summary>
public static class ContactStatuses
{
    /// <summary>
    /// Other marks a miscellaneous contact, not an unrecognised status; an unrecognised or absent
    /// one is Unknown.
    /// </summary>
    public const string Active = "active", Inactive = "inactive", Other = "other", Unknown = "unknown";
}

/// <summary>Selected <c>status</c> values; an absent, type-mismatched or unrecognized source value reports <see cref="Unknown"/> rather than fabricating a state. For exact source text, call <c>source.get</c>.</summary>
public static class ActivityStatuses
{
    /// <summary>
    /// Unknown is reported instead of guessing a state when the source value is missing or
    /// mismatched.
    /// </summary>
    public const string Planned = "planned", Completed = "completed", Cancelled = "cancelled", Other = "other", Unknown = "unknown";
}
