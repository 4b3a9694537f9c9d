using System.Threading;
using System.Threading.Tasks;

namespace Quaberia.Insights.Gateway.Contracts;

/// <summary>
/// The gateway service's side of the IPC pipe, as the installer and tray consume it: one method per
/// command, plus the gateway's own events toward clients.
/// </summary>
public interface IGatewayAdmin
{
	/// <summary>Connection state, enrolment state, the configured connections, last sync time, recent sync errors.</summary>
	Task<GatewayStatus> GetStatusAsync(CancellationToken cancellationToken = default);

	/// <summary>Asks the gateway to initiate enrolment; the verification URL and code come back for the installer to show.</summary>
	Task<BeginEnrolmentResult> BeginEnrolmentAsync(CancellationToken cancellationToken = default);

	/// <summary>Hands the approved enrolment details to the gateway to redeem.</summary>
	Task CompleteEnrolmentAsync(EnrolmentDetails details, CancellationToken cancellationToken = default);

	/// <summary>Forces an immediate sync.</summary>
	Task TriggerSyncAsync(CancellationToken cancellationToken = default);

	/// <summary>Clears the enrolled state.</summary>
	Task UnenrolAsync(CancellationToken cancellationToken = default);

	/// <summary>Replaces the local copy of one connection's editable settings document.</summary>
	Task<SetConnectionSettingsResult> SetConnectionSettingsAsync(SetConnectionSettingsPayload payload, CancellationToken cancellationToken = default);

	/// <summary>The pulled or cached connector catalogue.</summary>
	Task<ConnectorInfo[]> ListConnectorsAsync(CancellationToken cancellationToken = default);

	/// <summary>The local cache of what the cloud hub has for this gateway, one row per cloud connection.</summary>
	Task<CloudConnectionRow[]> ListCloudConnectionsAsync(CancellationToken cancellationToken = default);

	/// <summary>The pulled or cached company list, used to populate the settings editor's company list.</summary>
	Task<CompanyRow[]> ListCompaniesAsync(CancellationToken cancellationToken = default);

	/// <summary>Creates one connection from the client's fields and the connector's own settings.</summary>
	Task<CreateConnectionResult> CreateConnectionAsync(CreateConnectionPayload payload, CancellationToken cancellationToken = default);

	/// <summary>Deletes one connection.</summary>
	Task DeleteConnectionAsync(DeleteConnectionPayload payload, CancellationToken cancellationToken = default);

	/// <summary>The gateway-local query-sync settings document.</summary>
	Task<GetSyncSettingsResult> GetSyncSettingsAsync(CancellationToken cancellationToken = default);

	/// <summary>Stores the gateway-local query-sync settings document.</summary>
	Task SetSyncSettingsAsync(SetSyncSettingsPayload payload, CancellationToken cancellationToken = default);

	/// <summary>Raised, with the wire payload, when the service finds a new version available.</summary>
	event System.EventHandler<UpdateAvailableEvent> UpdateAvailable;

	/// <summary>Raised, with the wire payload, when the service is installing an update.</summary>
	event System.EventHandler<UpdateInstallingEvent> UpdateInstalling;

	/// <summary>Answers the service's update prompt.</summary>
	Task RespondToUpdateAsync(UpdateResponsePayload payload, CancellationToken cancellationToken = default);

	/// <summary>Asks the service to check for a newer version now.</summary>
	Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}
