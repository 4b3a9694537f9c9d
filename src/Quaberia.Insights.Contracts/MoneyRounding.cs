using System;

namespace Quaberia.Insights.Contracts;

/// <summary>
/// Rounds the money / percent OUTPUTS of an execution to 2 decimal places,
/// midpoints away from zero.
/// </summary>
public static class MoneyRounding
{
    /// <summary>
    /// Midpoints go away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35, not banker's
    /// 2.34.
    /// </summary>
    public static decimal Round(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
