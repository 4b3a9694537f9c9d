/*
 * Fixed lowercase vocabularies for party roles, party statuses and activity types, each kept as
 * string constants plus an All list holding every constant in declaration order.
 */
namespace Quaberia.Insights.Contracts.Parties;

public static class PartyRoles
{
    public const string Customer = "customer";
    public const string Supplier = "supplier";
    public const string Prospect = "prospect";
    public const string Partner = "partner";
    public const string Employee = "employee";
    public const string Other = "other";

    /// <summary>
    /// All is kept by hand, so a new role constant must also be added here; it now holds all six.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Customer,
        Supplier,
        Prospect,
        Partner,
        Employee,
        Other,
    ];
}

public static class PartyStatuses
{
    public const string Active = "active";
    public const string Inactive = "inactive";
    public const string Archived = "archived";
    public const string Other = "other";
    public const string Unknown = "unknown";

    /// <summary>
    /// Only this vocabulary has Unknown besides Other; All lists all five values.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Active,
        Inactive,
        Archived,
        Other,
        Unknown,
    ];
}

public static class ActivityTypes
{
    public const string Call = "call";
    public const string Meeting = "meeting";
    public const string Email = "email";
    public const string Note = "note";
    public const string Task = "task";
    public const string Other = "other";

    /// <summary>
    /// Six entries, matching the constants above one for one.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Call,
        Meeting,
        Email,
        Note,
        Task,
        Other,
    ];
}
