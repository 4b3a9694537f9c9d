/*
 * Immutable record pairing a Kinde domain with a Kinde client ID, both strings.
 */
namespace Quaberia.Insights.Gateway.Contracts;

public sealed record GatewayClientConfig(
    string KindeDomain,
    string KindeClientId);
