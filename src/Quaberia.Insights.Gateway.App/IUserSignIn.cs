namespace Quaberia.Insights.Gateway.App;

/// <summary>Signs the user in and yields an access token for the cloud; null when no identity
///   provider is configured.</summary>
internal interface IUserSignIn
{
    Task<string?> SignInAsync(CancellationToken cancellationToken = default);
}
