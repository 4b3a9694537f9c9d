namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>Constants for the local IPC between the gateway service, the installer and the tray app.</summary>
public static class GatewayIpc
{
	/// <summary>
	/// The service, installer and tray app must all use this exact name to reach the same pipe.
	/// </summary>
	public const string PipeName = "quaberia-insights-gateway";
	public const int ProtocolVersion = 2;

	/// <summary>The gateway service's process name, without path or extension.</summary>
	public const string ServiceProcessName = "Quaberia.Insights.Gateway.Service";
}
