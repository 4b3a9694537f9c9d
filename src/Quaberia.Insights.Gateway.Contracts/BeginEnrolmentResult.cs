/*
 * Immutable record bundling a public key string with the machine name and application version.
 */
namespace Quaberia.Insights.Gateway.Contracts;

public sealed record BeginEnrolmentResult(
    string PublicKeyJwk,
    string MachineName,
    string AppVersion);
