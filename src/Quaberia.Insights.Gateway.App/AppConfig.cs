namespace Quaberia.Insights.Gateway.App;

/// <summary>Where the app's cloud actions go: the cloud's origin and the sign-in (Kinde) settings
///   <see cref="KindeSignIn"/> needs for it.</summary>
internal sealed record AppConfig(string CloudBaseUrl, string KindeDomain, string KindeClientId)
{
    private const string ClientId = "quaberia-insights-gateway";

    // The shipped clouds' addresses are not part of this tree: reserved example names stand in.
    public static AppConfig Production { get; } =
        new("https://gateway.example.com", "https://signin.example.com", ClientId);

    public static AppConfig Staging { get; } =
        new("https://gateway-staging.example.com", "https://signin-staging.example.com", ClientId);

    /// <summary>A cloud on this machine (see <see cref="Clouds.Allowed"/>), which serves its own
    ///   sign-in.</summary>
    public static AppConfig Local(string origin) => new(origin, origin, ClientId);

    /// <summary>The shipped build an origin maps to, else a cloud on this machine.</summary>
    public static AppConfig For(string origin) => Clouds.Known(origin) ?? Local(origin);
}
