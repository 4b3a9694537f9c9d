using Microsoft.Extensions.Logging;

namespace Quaberia.Insights.Gateway.Service.Logging;

/// <summary>
/// The gateway's one effective log threshold, readable from anywhere. Set once at startup;
/// <b>never narrower than <see cref="Microsoft.Extensions.Logging.LogLevel.Information"/></b>
/// (<see cref="ApplyShipLevel"/> holds the floor).
/// </summary>
public static class GatewayLogLevel
{
    /// <summary>
    /// Volatile so that a threshold set at startup is seen by logging on other threads without
    /// locking.
    /// </summary>
    public static volatile LogLevel Min = LogLevel.Information;

    /// <summary>The threshold for transport categories: <c>Warning</c> unless the gateway runs at
    /// <c>Debug</c> or <c>Trace</c>, in which case it follows <see cref="Min"/>.</summary>
    public static LogLevel Transport => Min > LogLevel.Debug ? LogLevel.Warning : Min;

    /// <summary>
    /// Sets the threshold to the cloud ship level, but never above <c>Information</c>.
    /// </summary>
    public static void ApplyShipLevel(LogLevel shipLevel)
    {
        // This takes the lower of the two levels: Warning gives Information, and Debug stays
        // Debug. A ship level can widen logging but never quiet it below Information.
        var floor = shipLevel < LogLevel.Information ? shipLevel : LogLevel.Information;
        Min = floor;
    }
}
