using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.App;

/// <summary>
/// Enrols this gateway with a cloud: pick the cloud, sign in in the browser, have the service
/// start enrolment (its public key), register that key with the cloud, and hand the cloud's answer
/// back to the service to complete.
/// </summary>
internal sealed class EnrolmentWizardForm : QuaberiaDialog
{
    /// <summary>The cloud's enrolment endpoint, under its origin.</summary>
    internal const string EnrolPath = "/api/gateways/enrol";

    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively. This applies both to
    /// the begin result sent to the cloud and to the details read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Func<IGatewayAdmin> _admin;
    private readonly IUserSignIn? _signIn;
    private readonly QuaberiaComboBox _cloud;
    private readonly QuaberiaLabel _addressLabel;
    private readonly QuaberiaTextBox _address;
    private readonly QuaberiaLabel _status;
    private readonly QuaberiaButton _enrol;
    /// <summary>
    /// This is cancelled when the form closes and disposed with it. Every sign-in, service and
    /// cloud call of an enrolment takes its token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <param name="admin">The service's admin surface.</param>
    /// <param name="signIn">The sign-in to use; null signs in with <see cref="KindeSignIn"/>
    ///   against the picked cloud's identity provider.</param>
    public EnrolmentWizardForm(Func<IGatewayAdmin> admin, IUserSignIn? signIn)
    {
        _admin = admin;
        _signIn = signIn;
        Text = "Enrol gateway";
        Icon = Program.AppIcon;
        ClientSize = new Size(480, 320);

        Panel header = new() { Dock = DockStyle.Top, Size = new Size(480, 88) };
        header.Controls.Add(new QuaberiaLabel { Text = "Enrol this gateway", TextStyle = QuaberiaTextStyle.Subtitle, AutoSize = true, Location = new Point(24, 16) });
        header.Controls.Add(new QuaberiaLabel
        {
            Text = "Pick the cloud, then sign in with your account in the browser.",
            TextStyle = QuaberiaTextStyle.Caption,
            AutoSize = true,
            Location = new Point(26, 52),
        });

        Panel body = new() { Dock = DockStyle.Fill };
        body.Controls.Add(new QuaberiaLabel { Text = "Cloud", AutoSize = true, Location = new Point(24, 20) });
        _cloud = new QuaberiaComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(134, 16), Width = 320 };
        foreach (CloudOption option in Clouds.Options)
            _cloud.Items.Add(option);
        _addressLabel = new QuaberiaLabel { Text = "Address", AutoSize = true, Location = new Point(24, 58) };
        _address = new QuaberiaTextBox { Location = new Point(134, 54), Width = 320, Text = Clouds.DefaultLocalUrl };
        _status = new QuaberiaLabel { AutoSize = true, MaximumSize = new Size(430, 0), Location = new Point(24, 96), TextStyle = QuaberiaTextStyle.Caption };
        body.Controls.AddRange([_cloud, _addressLabel, _address, _status]);

        Panel actions = new() { Dock = DockStyle.Bottom, Size = new Size(480, 64) };
        _enrol = new QuaberiaButton { Text = "Enrol", Variant = QuaberiaButtonVariant.Primary, Bounds = new Rectangle(288, 16, 88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        QuaberiaButton cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(384, 16, 88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        actions.Controls.AddRange([_enrol, cancel]);

        Controls.Add(body);
        Controls.Add(header);
        Controls.Add(actions);
        AcceptButton = _enrol;
        CancelButton = cancel;

        // The start's cloud is picked first: a shipped one by name, any other as this machine's address.
        string start = Program.StartupConfig.CloudBaseUrl;
        // The match ignores case only. A start URL that differs from a shipped one by a trailing
        // slash is treated as this machine's address.
        CloudOption? known = Clouds.Options.FirstOrDefault(o => string.Equals(o.BaseUrl, start, StringComparison.OrdinalIgnoreCase));
        if (known is null) _address.Text = start;
        // Clouds.Options must hold an entry with no BaseUrl, or First throws here.
        _cloud.SelectedItem = known ?? Clouds.Options.First(o => o.BaseUrl is null);
        _cloud.SelectedIndexChanged += (_, _) => CloudChanged();
        // The selection above was set before the handler was attached, so the address row's
        // visibility is set here once by hand.
        CloudChanged();

        _enrol.Click += async (_, _) => await OnEnrolAsync();
        // Closing cancels a sign-in or cloud call still waiting.
        FormClosing += (_, _) => _closing.Cancel();
    }

    /// <summary>
    /// The address row shows only for the option without a BaseUrl, the one whose origin is typed
    /// in.
    /// </summary>
    private void CloudChanged() =>
        _addressLabel.Visible = _address.Visible = ((CloudOption)_cloud.SelectedItem!).BaseUrl is null;

    private async Task OnEnrolAsync()
    {
        CloudOption option = (CloudOption)_cloud.SelectedItem!;
        // The typed address is read only for that option. Clouds.Allowed gives null for an address
        // it refuses.
        string? origin = option.BaseUrl ?? Clouds.Allowed(_address.Text);
        if (origin is null)
        {
            ShowStatus("Enter an http(s) address on this machine, such as " + Clouds.DefaultLocalUrl + ".", error: true);
            return;
        }

        // Inputs stay off for the whole enrolment so a second click or a cloud change cannot start
        // another. Only a failure turns them back on, as success closes the form.
        _enrol.Enabled = _cloud.Enabled = _address.Enabled = false;
        try
        {
            EnrolmentDetails details = await EnrolAsync(AppConfig.For(origin), _closing.Token);
            Program.Log.LogInformation("Enrolled with {Cloud} as gateway {GatewayId}.", origin, details.GatewayId);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (!IsDisposed)
        {
            Program.Log.LogWarning("Enrolment failed: {Message}", ex.Message);
            ShowStatus(GatewayIpcClient.UserMessage(ex), error: true);
            _enrol.Enabled = _cloud.Enabled = _address.Enabled = true;
        }
    }

    /// <summary>The enrolment's steps, in order: sign in, the service's begin, the cloud's
    ///   registration, the service's complete.</summary>
    internal async Task<EnrolmentDetails> EnrolAsync(AppConfig config, CancellationToken ct)
    {
        // Sign-in runs first, so a cancelled or failed sign-in never reaches the service.
        ShowStatus("Signing in: finish in the browser window...", error: false);
        IUserSignIn signIn = _signIn ?? new KindeSignIn(config.KindeDomain, config.KindeClientId, config.CloudBaseUrl);
        string? token = await signIn.SignInAsync(ct);

        ShowStatus("Preparing this gateway...", error: false);
        BeginEnrolmentResult begin = await _admin().BeginEnrolmentAsync(ct);

        ShowStatus("Registering with " + Clouds.NameOf(config.CloudBaseUrl) + "...", error: false);
        EnrolmentDetails details = await RegisterAsync(config.CloudBaseUrl, token, begin, ct);

        ShowStatus("Completing enrolment...", error: false);
        // Complete is reached only with the cloud's answer; a refused registration throws before
        // it.
        await _admin().CompleteEnrolmentAsync(details, ct);
        return details;
    }

    /// <summary>Registers the gateway's key with the cloud, as the signed-in user; the cloud
    ///   answers with the gateway's coordinates.</summary>
    private static async Task<EnrolmentDetails> RegisterAsync(string origin, string? token, BeginEnrolmentResult begin, CancellationToken ct)
    {
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        using HttpRequestMessage request = new(HttpMethod.Post, origin.TrimEnd('/') + EnrolPath)
        {
            Content = new StringContent(JsonSerializer.Serialize(begin, Json), Encoding.UTF8, "application/json"),
        };
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        // The body is read before the status check so a refusal carries the cloud's own text, e.g.
        // "The cloud refused the enrolment (401): ...".
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The cloud refused the enrolment ({(int)response.StatusCode}): {body}");
        // A body of JSON null gives the empty-answer error; a body that is not JSON throws from
        // Deserialize instead.
        return JsonSerializer.Deserialize<EnrolmentDetails>(body, Json)
            ?? throw new InvalidOperationException("The cloud's enrolment answer was empty.");
    }

    private void ShowStatus(string message, bool error)
    {
        // This is called after awaits, by which time the user may have closed the form.
        if (IsDisposed) return;
        _status.Text = message;
        _status.ForeColor = error ? QuaberiaTheme.Palette.Error : QuaberiaTheme.Palette.TextSecondary;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _closing.Dispose();
        base.Dispose(disposing);
    }
}
