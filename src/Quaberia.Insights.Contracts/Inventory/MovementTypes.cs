/*
 * Lists the eight normalised movement type identifiers that providers map their own types onto.
 * All collects every one of them in declaration order, and a new type must be added there too so
 * that it is enumerated.
 */
namespace Quaberia.Insights.Contracts.Inventory;

/// <summary>
/// Stock movement type identifiers. Providers normalise their own vocabularies into these.
/// </summary>
public static class MovementTypes
{
    public const string Receipt = "receipt";
    public const string Issue = "issue";
    public const string TransferIn = "transfer_in";
    public const string TransferOut = "transfer_out";
    public const string Adjustment = "adjustment";
    public const string Return = "return";
    public const string Production = "production";
    public const string Other = "other";

    public static readonly IReadOnlyList<string> All =
    [
        Receipt, Issue, TransferIn, TransferOut, Adjustment, Return, Production, Other,
    ];
}
