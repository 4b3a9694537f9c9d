/*
 * Runs UpdateMonitor against a FeedServer whose feed lists an unrelated product with a very high
 * version alongside the product under test. Each test gets its own download folder, which Dispose
 * deletes. The tests cover the result of a check and the decision callback, refusal of an
 * installer that fails verification, and whether the hosted service checks the feed when it
 * starts.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Quaberia.Update.Tests;

public sealed class UpdateMonitorTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("not a signed installer");
    /// <summary>
    /// The random suffix keeps test instances from sharing a download folder.
    /// </summary>
    private readonly string _downloads = Path.Combine(Path.GetTempPath(), "quaberia-update-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The "Other" entry must be ignored because of its product; "setup.exe" is relative, so it
    /// resolves against the feed URI to /feed/setup.exe, as the first test asserts.
    /// </summary>
    private static FeedServer Serve(string version, string sha256) => new(new()
    {
        ["/feed/releases.json"] = Encoding.UTF8.GetBytes(
            $$"""
            [{ "product": "Other", "version": "999.9" },
             { "product": "Insights Gateway", "version": "{{version}}", "installer": "setup.exe", "sha256": "{{sha256}}" }]
            """),
        ["/feed/setup.exe"] = Installer,
    });

    private UpdateOptionsBuilder Options(FeedServer server) => new UpdateOptionsBuilder()
        .WithFeed(new Uri(server.BaseUri, "feed/releases.json"))
        .WithProduct("Insights Gateway")
        .WithDownloadDirectory(_downloads);

    [Theory]
    [InlineData("999.0.0", true)]
    [InlineData("0.0.1", false)]
    public async Task Check_reports_a_newer_release_and_a_no_to_the_ask_stops_before_the_download(string version, bool newer)
    {
        // The "00" hash is never used here because the callback answers no, so nothing is
        // downloaded.
        using var server = Serve(version, "00");
        UpdateInfo? asked = null;
        using var monitor = new UpdateMonitor(Options(server)
            .AskBeforeInstall((info, _) => { asked = info; return Task.FromResult(false); })
            .Build());

        UpdateInfo? found = await monitor.CheckNowAsync(null, CancellationToken.None);

        Assert.Equal(newer, found is not null);
        // When the release is not newer, the callback is never called, so both values stay null
        // and the assertion still holds.
        Assert.Same(found, asked);
        if (newer)
        {
            Assert.Equal(new Version(999, 0, 0), found!.Version);
            Assert.Equal(new Uri(server.BaseUri, "feed/setup.exe"), found.Installer);
        }
        // Only the feed was fetched, with no installer request, and no download folder was
        // created.
        Assert.Equal(["/feed/releases.json"], server.Requests);
        Assert.False(Directory.Exists(_downloads));
    }

    [Theory]
    [InlineData(false, "does not match")]
    [InlineData(true, "not Authenticode signed")]
    public async Task Downloaded_installer_that_fails_verification_is_refused_and_not_started(bool rightHash, string reason)
    {
        // With the right hash the hash check passes and the signature check fails, because the
        // bytes are plain text; 64 zeros fail the hash check first.
        string sha = rightHash ? Convert.ToHexString(SHA256.HashData(Installer)) : new string('0', 64);
        using var server = Serve("999.0", sha);
        using var monitor = new UpdateMonitor(Options(server).AskBeforeInstall((_, _) => Task.FromResult(true)).Build());
        var stages = new List<UpdateStage>();
        bool installing = false;
        // If this handler runs, the installer was about to start.
        monitor.InstallStarting += (_, _) => installing = true;

        var ex = await Assert.ThrowsAsync<UpdateVerificationException>(
            () => monitor.CheckNowAsync(new SyncProgress(p => stages.Add(p.Stage)), CancellationToken.None));

        Assert.Contains(reason, ex.Message);
        Assert.False(installing);
        // In both cases the refused installer stays in the download folder.
        Assert.Equal(Installer, File.ReadAllBytes(Path.Combine(_downloads, "setup.exe")));
        // Distinct removes repeated reports of the same stage and keeps the order in which each
        // stage first appeared.
        Assert.Equal(
            [UpdateStage.Checking, UpdateStage.AwaitingDecision, UpdateStage.Downloading, UpdateStage.Verifying],
            stages.Distinct());
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public async Task Hosted_service_checks_the_feed_at_start_unless_disabled(bool disabled, int requests)
    {
        using var server = Serve("0.0.1", "00");
        using var provider = new ServiceCollection()
            .AddQuaberiaUpdates(o => o
                .WithFeed(new Uri(server.BaseUri, "feed/releases.json"))
                .WithProduct("Insights Gateway")
                .WithDownloadDirectory(_downloads)
                .Disabled(disabled))
            .BuildServiceProvider();
        var hosted = provider.GetRequiredService<IHostedService>();

        await hosted.StartAsync(CancellationToken.None);
        // Polls for up to 100 × 50 ms, about five seconds, for the check made at start.
        for (int i = 0; i < 100 && server.Requests.Count < requests; i++) await Task.Delay(50);
        // 0.0.1 is not newer, so this manual check returns null and adds one feed request when
        // updates are enabled.
        Assert.Null(await provider.GetRequiredService<UpdateMonitor>().CheckNowAsync(null, CancellationToken.None));
        await hosted.StopAsync(CancellationToken.None);

        // Disabled: the start check and the manual check make no request, giving 0. Enabled: one
        // at start plus one manual makes 2.
        Assert.Equal(requests * 2, server.Requests.Count);
    }

    public void Dispose()
    {
        if (Directory.Exists(_downloads)) Directory.Delete(_downloads, true);
    }

    // Progress<T> posts to the thread pool; this records each report in order, as it happens.
    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
