using System.Text.Json;

namespace Quaberia.Insights.Gateway.App;

/// <summary>Where the gateway dials: the shipped clouds, plus a local
///   machine (a loopback or <c>.localhost</c> host).</summary>
internal static class Clouds
{
   private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

   /// <summary>Clouds the gateway can dial, for pickers. A null origin means
   ///   a machine on this box.</summary>
   public static IReadOnlyList<CloudOption> Options { get; } =
   [
       new("Quaberia Insights", AppConfig.Production.CloudBaseUrl),
       new("Staging", AppConfig.Staging.CloudBaseUrl),
       new("Local (this machine)", null),
   ];

   public const string DefaultLocalUrl = "http://localhost:5080";

   /// <summary>The dial target reduced to its origin, or null to refuse.
   ///   Only http(s) origins of the shipped clouds or of loopback hosts are
   ///   allowed.</summary>
   public static string? Allowed(string? url)
   {
       // A null or blank url fails TryCreate and is refused the same as a bad scheme.
       if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri)
           || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
           return null;

       string origin = uri.GetLeftPart(UriPartial.Authority);
       if (Known(origin) is not null)
           return origin;
       return uri.IsLoopback || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
           ? origin
           : null;
   }

   /// <summary>The shipped build a known origin maps to (null for other
   ///   origins).</summary>
   public static AppConfig? Known(string origin) =>
       new[] { AppConfig.Production, AppConfig.Staging }
           .FirstOrDefault(c => string.Equals(c.CloudBaseUrl, origin.TrimEnd('/'),
               StringComparison.OrdinalIgnoreCase));

   /// <summary>Display name for an origin, falling back to the origin.</summary>
   public static string NameOf(string origin) =>
       Options.FirstOrDefault(o => string.Equals(o.BaseUrl, origin, StringComparison.OrdinalIgnoreCase))
           ?.Name ?? origin;
}
