/*
 * Immutable record grouping gateway and tenant IDs with hub, token and config URL strings.
 */
namespace Quaberia.Insights.Gateway.Contracts;

public sealed record EnrolmentDetails(
    string GatewayId,
    string TenantId,
    string HubUrl,
    string TokenUrl,
    string ConfigUrl);
