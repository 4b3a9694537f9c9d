/*
 * Tests the gateway desktop app's main form and enrolment wizard without a running service, using
 * an admin double and a sign-in double that log into one shared call list. MainForm is driven by
 * reflection: the test sets its private admin field and invokes its private RefreshAllAsync, then
 * reads its private controls back. Clouds.Allowed is checked against a set of URLs. For the
 * wizard, a loopback HTTP listener plays the cloud, so the call log shows sign-in, begin, cloud
 * registration and completion in order.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Quaberia.Forms.Controls;
using Quaberia.Insights.Gateway.App;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.App.Tests;

public class GatewayAppTests
{
    // No message loop runs here: awaits inside the forms must not wait for one.
    public GatewayAppTests() => WindowsFormsSynchronizationContext.AutoInstall = false;

    /// <summary>The admin surface as the service would answer it; each call is recorded.</summary>
    private sealed class FakeAdmin : IGatewayAdmin
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// By default Status throws "no status" from inside GetStatusAsync. The error-bar test
        /// relies on that exact message.
        /// </summary>
        public Func<GatewayStatus> Status { get; set; } = () => throw new InvalidOperationException("no status");
        public CloudConnectionRow[] Rows { get; set; } = [];
        public EnrolmentDetails? Completed { get; private set; }

        public Task<GatewayStatus> GetStatusAsync(CancellationToken ct = default) => Task.FromResult(Status());
        public Task<CloudConnectionRow[]> ListCloudConnectionsAsync(CancellationToken ct = default) => Task.FromResult(Rows);
        public Task<BeginEnrolmentResult> BeginEnrolmentAsync(CancellationToken ct = default)
        {
            Calls.Add("begin");
            return Task.FromResult(new BeginEnrolmentResult("{\"kty\":\"EC\"}", "desk-1", "1.0.0"));
        }
        public Task CompleteEnrolmentAsync(EnrolmentDetails details, CancellationToken ct = default)
        {
            Calls.Add("complete");
            // Keeps the details it was given, so the test can check that the wizard completes with
            // the same instance it returns.
            Completed = details;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Members the tested paths do not reach throw, so any unexpected call fails the test.
        /// </summary>
        public Task TriggerSyncAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task UnenrolAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SetConnectionSettingsResult> SetConnectionSettingsAsync(SetConnectionSettingsPayload p, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ConnectorInfo[]> ListConnectorsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CompanyRow[]> ListCompaniesAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CreateConnectionResult> CreateConnectionAsync(CreateConnectionPayload p, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteConnectionAsync(DeleteConnectionPayload p, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<GetSyncSettingsResult> GetSyncSettingsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task SetSyncSettingsAsync(SetSyncSettingsPayload p, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// The event accessors do nothing, so subscribing is accepted but never raises anything.
        /// </summary>
        public event EventHandler<UpdateAvailableEvent>? UpdateAvailable { add { } remove { } }
        public event EventHandler<UpdateInstallingEvent>? UpdateInstalling { add { } remove { } }
        public Task RespondToUpdateAsync(UpdateResponsePayload p, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Writes into the admin's Calls list, so the sign-in step appears in order with the others.
    /// </summary>
    private sealed class FakeSignIn(List<string> calls) : IUserSignIn
    {
        public Task<string?> SignInAsync(CancellationToken ct = default)
        {
            calls.Add("signin");
            return Task.FromResult<string?>("token-1");
        }
    }

    /// <summary>
    /// Reads a private instance field by name. If the name no longer matches, GetField returns null
    /// and the call throws.
    /// </summary>
    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>MainForm as the service's connect leaves it: the admin proxy set, then a full refresh.</summary>
    private static async Task<MainForm> RefreshedAsync(FakeAdmin admin)
    {
        MainForm form = new();
        typeof(MainForm).GetField("_admin", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, admin);
        // Invoke returns object, so it is cast to Task and awaited, passing false as the method's
        // only argument.
        await (Task)typeof(MainForm).GetMethod("RefreshAllAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, [false])!;
        return form;
    }

    [Fact]
    public async Task MainForm_lists_the_cloud_connections_with_their_health()
    {
        // The second row has an empty name and a null company, and it is missing from the status
        // list. Its expected cells show the connector label as the name, "not configured" as the
        // company, "never" as the last sync and "unknown" as the health.
        FakeAdmin admin = new()
        {
            Status = () => new GatewayStatus(true, "gw-1", "Connected", "1.0.0",
                [new GatewayConnectionRow("c1", "Shop", "sage50uk", null, "Healthy")], "http://localhost:5080"),
            Rows = [new("c1", "sage50uk", "Sage 50", "Shop", "Active", "co-1", "Acme Ltd"),
                    new("c2", "sage50uk", "Sage 50", "", "Active", "co-2", null!)],
        };
        using MainForm form = await RefreshedAsync(admin);

        ListView list = Field<QuaberiaListView>(form, "_connections");
        Assert.Equal(["Shop", "Sage 50", "Acme Ltd", "never", "Healthy"],
            list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        Assert.Equal(["Sage 50", "Sage 50", "not configured", "never", "unknown"],
            list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        // The refresh also copies the status's cloud URL into the static Program.Config, which
        // other code reads later.
        Assert.Equal("http://localhost:5080", Program.Config.CloudBaseUrl);
    }

    [Fact]
    public async Task MainForm_shows_the_error_bar_when_an_admin_call_fails()
    {
        using MainForm form = await RefreshedAsync(new FakeAdmin());

        // With the default throwing Status, the exception message lands on the error bar and the
        // header shows the service-unavailable subtitle.
        Assert.Equal("no status", Field<QuaberiaInfoBar>(form, "_errorBar").Message);
        Assert.Equal("Gateway service unavailable.", Field<QuaberiaPageHeader>(form, "_header").Subtitle);
    }

    /// <summary>
    /// Allowed reduces an accepted URL to scheme, host and port, dropping path, query and any
    /// trailing slash. It returns null for an unlisted host, a non-HTTP scheme, a URL with no
    /// scheme, or an empty string.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5080/x?y=1", "http://localhost:5080")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("https://cloud.localhost", "https://cloud.localhost")]
    [InlineData("https://gateway.example.com/", "https://gateway.example.com")]
    [InlineData("https://elsewhere.example.org", null)]
    [InlineData("ftp://localhost/", null)]
    [InlineData("localhost:5080", null)]
    [InlineData("", null)]
    public void Clouds_allow_only_shipped_and_loopback_origins(string url, string? origin) =>
        Assert.Equal(origin, Clouds.Allowed(url));

    [Fact]
    public async Task Wizard_signs_in_begins_registers_with_the_cloud_then_completes()
    {
        FakeAdmin admin = new();
        // Binding port 0 lets the system choose a free loopback port. The probe is stopped so the
        // HttpListener can take that port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener cloud = new();
        cloud.Prefixes.Add($"http://127.0.0.1:{port}/");
        cloud.Start();
        string? bearer = null, body = null, path = null;
        // The listener answers exactly one request with the registration JSON. The test awaits
        // serve before asserting, so path, bearer and body have been set.
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext ctx = await cloud.GetContextAsync();
            admin.Calls.Add("cloud");
            path = ctx.Request.Url!.AbsolutePath;
            bearer = ctx.Request.Headers["Authorization"];
            body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            byte[] answer = Encoding.UTF8.GetBytes(
                "{\"gatewayId\":\"gw-9\",\"tenantId\":\"t-1\",\"hubUrl\":\"h\",\"tokenUrl\":\"t\",\"configUrl\":\"c\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(answer, 0, answer.Length);
            ctx.Response.Close();
        });

        using EnrolmentWizardForm wizard = new(() => admin, new FakeSignIn(admin.Calls));
        // AppConfig.Local with the listener's address sends the wizard's registration request to
        // that listener.
        EnrolmentDetails details = await wizard.EnrolAsync(AppConfig.Local($"http://127.0.0.1:{port}"), CancellationToken.None);
        await serve;

        Assert.Equal(["signin", "begin", "cloud", "complete"], admin.Calls);
        Assert.Equal(EnrolmentWizardForm.EnrolPath, path);
        // The sign-in result is sent as a bearer token on the registration request.
        Assert.Equal("Bearer token-1", bearer);
        Assert.Contains("\"publicKeyJwk\":", body);
        Assert.Equal(new EnrolmentDetails("gw-9", "t-1", "h", "t", "c"), details);
        // The same instance is both returned and passed to the completion call.
        Assert.Same(details, admin.Completed);
    }
}
