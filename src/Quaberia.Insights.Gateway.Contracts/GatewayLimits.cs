namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>Hard bounds enforced at the protocol level rather than per handler.</summary>
public static class GatewayLimits
{
	/// <summary>
	/// 8 * 1024 * 1024 = 8,388,608 bytes (8 MiB).
	/// </summary>
	public const int MaxHubMessageBytes = 8 * 1024 * 1024;
}
