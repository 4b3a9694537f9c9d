/*
 * Declares the platform tool contract as ids, titles, agent-facing descriptions and a list of
 * ToolDefinition entries built from them, plus a shortcut to the data-health entry. The nested
 * classes hold only constants, and Definitions refers to them by name. DataHealth is looked up
 * from Definitions during static initialization, so the list has to be initialized first.
 */
namespace Quaberia.Insights.Contracts.Platform;

/// <summary>
/// Static platform metadata exposed before, and independently from, any connected
/// source system. These tools must never require an external credential, a connector
/// session or mutable query arguments: an agent needs to discover authorised
/// companies/connections and operational freshness even when all reporting connectors
/// are unavailable.
/// </summary>
public static class PlatformToolGroup
{
    /// <summary>
    /// Group name given to every entry in Definitions; each tool id below starts with this name and
    /// an underscore.
    /// </summary>
    public const string Name = "platform";

    public static class Tools
    {
        public const string ListCompanies = "platform_list_companies";
        public const string ListConnections = "platform_list_connections";
        public const string GetConnectionStatus = "platform_get_connection_status";
        public const string GetGatewayStatus = "platform_get_gateway_status";
        public const string GetCompany = "platform_get_company";
        public const string GetCapabilities = "platform_get_capabilities";
        public const string GetDataHealth = "platform_get_data_health";
        public const string GetUsage = "platform_get_usage";
    }

    public static class Titles
    {
        public const string ListCompanies = "List companies";
        public const string ListConnections = "List connections";
        public const string GetConnectionStatus = "Get connection status";
        public const string GetGatewayStatus = "Get gateway status";
        public const string GetCompany = "Get company";
        public const string GetCapabilities = "Get capabilities";
        public const string GetDataHealth = "Get data health";
        public const string GetUsage = "Get usage";
    }

    public static class Descriptions
    {
        /// <summary>
        /// Also protocol guidance, not just documentation: company/connection scope is
        /// established here and cannot be supplied inside a query.
        /// </summary>
        public const string ListCompanies = "List only companies the authenticated user is authorised to access. Call this first; every other tool needs a company_id.";

        public const string ListConnections = "List authorised source scopes belonging to one company; do not reveal credentials.";

        public const string GetConnectionStatus = "Read status for one connection, including gateway presence for desktop-routed connections and whether queries are currently expected to succeed.";

        public const string GetGatewayStatus = "Read desktop gateway presence for a company's desktop-routed connections: online state and last seen time.";

        public const string GetCompany = "Read base currency, timezone and fiscal calendar before resolving relative reporting periods.";

        public const string GetCapabilities = "Discover exactly which tool contracts, fields, filters and historical periods a connection can serve.";

        public const string GetDataHealth = "Read source extraction freshness, available history and data-quality warnings, without initiating a resync or changing the connection.";

        /// <summary>
        /// The usage month is stated in UTC, not in the company timezone that GetCompany reports,
        /// so its boundary can fall on a different local day than the company's calendar month.
        /// </summary>
        public const string GetUsage = "Read this account's tool-call usage for the current UTC month: the plan allowance, calls used and remaining. Past the allowance, calls are refused until the month resets; upgrading the plan raises it. Platform tools are never counted.";
    }

    /// <summary>
    /// All eight entries are Implemented. ListCompanies, ListConnections, GetConnectionStatus,
    /// GetGatewayStatus and GetUsage use a 10-second TimeSpan, while GetCompany, GetCapabilities
    /// and GetDataHealth use 30 seconds. Single-record reads pass 1 with 64 * 1024, except
    /// GetCapabilities, which pairs 1 with 1024 * 1024. GetGatewayStatus reports on a company's
    /// desktop-routed connections and uses the list values 200 and 1024 * 1024.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> Definitions =
    [
        new(Tools.ListCompanies, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(10),
            Descriptions.ListCompanies),
        new(Tools.ListConnections, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(10),
            Descriptions.ListConnections),
        new(Tools.GetConnectionStatus, Name, ToolStatus.Implemented, 1, 64 * 1024, TimeSpan.FromSeconds(10),
            Descriptions.GetConnectionStatus),
        new(Tools.GetGatewayStatus, Name, ToolStatus.Implemented, 200, 1024 * 1024, TimeSpan.FromSeconds(10),
            Descriptions.GetGatewayStatus),
        new(Tools.GetCompany, Name, ToolStatus.Implemented, 1, 64 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.GetCompany),
        new(Tools.GetCapabilities, Name, ToolStatus.Implemented, 1, 1024 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.GetCapabilities),
        new(Tools.GetDataHealth, Name, ToolStatus.Implemented, 1, 64 * 1024, TimeSpan.FromSeconds(30),
            Descriptions.GetDataHealth),
        new(Tools.GetUsage, Name, ToolStatus.Implemented, 1, 64 * 1024, TimeSpan.FromSeconds(10),
            Descriptions.GetUsage),
    ];

    /// <summary>
    /// Single throws if no entry or more than one entry has this id, so a renamed or duplicated
    /// GetDataHealth entry fails type initialization. Static field initializers run in textual
    /// order, so this field must stay below Definitions; if it were moved above, Definitions would
    /// still be null here.
    /// </summary>
    public static readonly ToolDefinition DataHealth = Definitions.Single(d => d.ToolId == Tools.GetDataHealth);
}
