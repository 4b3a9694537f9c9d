namespace Quaberia.Insights.Contracts;

/// <summary>Selected metric <c>calculation_method</c> values. Native = defined and calculated by Quaberia over projected facts; derived = calculated by Quaberia from other metrics; federated = read from the connected system's reports.</summary>
public static class CalculationMethods
{
    /// <summary>
    /// Values distinguish where a metric came from: native and derived are calculated by Quaberia,
    /// federated is read from the connected system.
    /// </summary>
    public const string Native = "native";
    public const string Derived = "derived";
    public const string Federated = "federated";
}
