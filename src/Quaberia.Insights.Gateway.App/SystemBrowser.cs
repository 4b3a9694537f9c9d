/*
 * Serves as the OIDC client's browser. InvokeAsync listens on a fixed loopback port, opens the
 * authorization URL in the desktop browser, and waits up to five minutes for a single callback
 * request. It then redirects the browser to a signed-in page and returns the callback URL, which
 * the OIDC library then parses.
 */
using Duende.IdentityModel.OidcClient.Browser;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// PKCE authorization over the system browser with a one-shot loopback
/// callback listener.
/// </summary>
internal sealed class SystemBrowser : IBrowser
{
    private readonly string _cloudBaseUrl;
    /// <summary>
    /// RedirectUri and the listener prefix both use this port, so they must stay equal. Start fails
    /// if another process holds the port.
    /// </summary>
    private const int Port = 59123;

    public SystemBrowser(string cloudBaseUrl) => _cloudBaseUrl = cloudBaseUrl;

    public string RedirectUri => $"http://127.0.0.1:{Port}/callback";

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();

        // Off Windows the desktop's opener, xdg-open, hands the URL to the browser (Mono's shell
        // execute does not reach it).
        System.Diagnostics.Process.Start(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? new System.Diagnostics.ProcessStartInfo(options.StartUrl) { UseShellExecute = true }
            : new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + options.StartUrl + "\"") { UseShellExecute = false });

        System.Net.HttpListenerContext context;
        try
        {
            // WaitAsync throws TimeoutException after five minutes and OperationCanceledException
            // on cancellation; the using then disposes the listener.
            context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5), cancellationToken);
        }
        catch (TimeoutException)
        {
            return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "Timed out waiting for the browser sign-in." };
        }
        catch (OperationCanceledException)
        {
            return new BrowserResult { ResultType = BrowserResultType.UserCancel };
        }

        // The full callback URL, query included, is the response handed back to the OIDC library.
        var requestUrl = context.Request.Url?.ToString() ?? string.Empty;
        // The browser tab is redirected to the cloud site's signed-in page, so it is not left on a
        // blank loopback response.
        context.Response.Redirect($"{_cloudBaseUrl}/desktop/signed-in");
        context.Response.Close();

        return new BrowserResult { ResultType = BrowserResultType.Success, Response = requestUrl };
    }
}
