/*
 * Exercises the gateway's local persistence and admin endpoint over fresh data directories. It
 * covers how sync intervals fall back from override to user default to installed default, and the
 * range check on sync settings set through GatewayAdminEndpoint. It also checks that the device
 * key, enrolment and connection settings read back through new stores without appearing as plain
 * text on disk. Finally, UpdateCoordinator must send an update question to a subscribed endpoint
 * and answer no without one. Each test builds its own stores or container, so no state is shared
 * between them.
 */
using Microsoft.Extensions.DependencyInjection;
using StreamJsonRpc;
using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Insights.Gateway.Service.Config;
using Quaberia.Insights.Gateway.Service.Enrolment;
using Quaberia.Insights.Gateway.Service.Ipc;
using Quaberia.Insights.Gateway.Service.Update;
using Quaberia.Update;

namespace Quaberia.Insights.Gateway.Service.Tests;

public sealed class LocalStoreTests
{
    [Fact]
    public void Interval_is_the_override_else_the_user_default_else_the_installed_default_and_persists()
    {
        var directory = Gateway.NewDataDirectory();
        var settings = new SyncSettingsStore(directory, 300);
        // With nothing saved, the installed default passed to the constructor, 300, applies to any
        // connection.
        Assert.Equal(300, settings.EffectiveIntervalSeconds("a"));

        // Saves a user default of 600 and an override of 120 for a; a new store over the same
        // directory then gives a 120, b 600 through the fallback, and an effective default of 600.
        settings.Save(600, new Dictionary<string, int> { ["a"] = 120 });
        var reread = new SyncSettingsStore(directory, 300);
        Assert.Equal((120, 600, 600), (reread.EffectiveIntervalSeconds("a"), reread.EffectiveIntervalSeconds("b"), reread.EffectiveDefaultSeconds));

        // Removing a's override makes a fall back to the saved 600, read from a new store to show
        // the removal was written.
        reread.RemoveConnection("a");
        Assert.Equal(600, new SyncSettingsStore(directory, 300).EffectiveIntervalSeconds("a"));
        // A null user default with no overrides returns every connection to the installed 300.
        reread.Save(null, new Dictionary<string, int>());
        Assert.Equal(300, new SyncSettingsStore(directory, 300).EffectiveIntervalSeconds("a"));
    }

    /// <summary>
    /// The accepted range is 60 to 86400 seconds inclusive: 59 and 86401 are refused, 60 and 86400
    /// accepted. A refusal is whole, so the valid override for b sent beside a bad one is not kept
    /// either.
    /// </summary>
    [Theory]
    [InlineData(59, null, false)]
    [InlineData(60, 86400, true)]
    [InlineData(null, 86401, false)]
    [InlineData(null, 59, false)]
    public async Task Sync_settings_outside_one_minute_to_a_day_are_refused_whole(int? defaultSeconds, int? overrideSeconds, bool accepted)
    {
        await using var services = Gateway.Build(Gateway.NewDataDirectory());
        using var endpoint = services.GetRequiredService<GatewayAdminEndpoint>();
        // Whenever an override is given, b holds a valid 3600 beside c under test, so an accepted
        // call leaves two overrides.
        var overrides = overrideSeconds is { } seconds ? new Dictionary<string, int> { ["b"] = 3600, ["c"] = seconds } : null;

        var payload = new SetSyncSettingsPayload(defaultSeconds, overrides);

        if (accepted)
        {
            await endpoint.SetSyncSettingsAsync(payload);
        }
        else
        {
            // -32602 is the JSON-RPC invalid params error code.
            Assert.Equal(-32602, (await Assert.ThrowsAsync<LocalRpcException>(() => endpoint.SetSyncSettingsAsync(payload))).ErrorCode);
        }
        var result = await endpoint.GetSyncSettingsAsync();
        // A refused call must leave nothing saved: a null default and no overrides.
        Assert.Equal(accepted ? (defaultSeconds, 2) : (null, 0), (result.DefaultSyncIntervalSeconds, result.ConnectionOverrides.Count));
    }

    [Fact]
    public void Device_key_enrolment_and_connection_settings_read_back_from_new_stores_and_are_not_plain_on_disk()
    {
        var directory = Gateway.NewDataDirectory();
        // A recognisable password, searched for in the raw files afterwards.
        const string secret = """{"password":"s3cret-Sage-pw"}""";
        var enrolment = new EnrolmentInfo("gw-1", "tenant-1", "http://localhost:5080/hub", "http://localhost:5080/token", "http://localhost:5080/config", "thumb");
        byte[] privateKey;
        using (var first = new DeviceIdentityStore(directory, true))
        {
            // Exported as PKCS#8 bytes so the key read by a second store can be compared byte for
            // byte.
            privateKey = first.GetOrCreateKey().ExportPkcs8PrivateKey();
            first.SaveEnrolment(enrolment);
        }
        new ConnectionSettingsFiles(directory, true).Save("conn-1", secret);

        // A new store over the same directory must return what the first one wrote.
        using var second = new DeviceIdentityStore(directory, true);
        Assert.Equal(privateKey, second.GetOrCreateKey().ExportPkcs8PrivateKey());
        Assert.Equal(enrolment, second.LoadEnrolment());
        Assert.Equal(secret, new ConnectionSettingsFiles(directory, true).Load("conn-1"));

        // Reads every file under the directory as text, so neither the password nor a slice of the
        // key's Base64 may appear in any file.
        var onDisk = string.Concat(Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        Assert.DoesNotContain("s3cret", onDisk);
        // Characters 40 to 99 of the key's Base64 form, a run from its middle, are searched for.
        Assert.DoesNotContain(Convert.ToBase64String(privateKey)[40..100], onDisk);
    }

    [Fact]
    public async Task Update_question_goes_to_the_connected_app_and_is_no_without_one()
    {
        await using var services = Gateway.Build(Gateway.NewDataDirectory());
        var coordinator = services.GetRequiredService<UpdateCoordinator>();
        var update = new UpdateInfo(new Version(9, 0), null, "");
        // With no admin endpoint subscribed to UpdateAvailable, the coordinator answers false.
        Assert.False(await coordinator.AskAsync(update, default));

        using (var app = services.GetRequiredService<GatewayAdminEndpoint>())
        {
            // This endpoint answers yes to every question it receives, so the coordinator returns
            // true.
            app.UpdateAvailable += (_, e) => app.RespondToUpdateAsync(new UpdateResponsePayload(e.Version, true));
            Assert.True(await coordinator.AskAsync(update, default));
        }

        // This endpoint never answers; disposing it while the question is pending must end the
        // wait with false.
        var silent = services.GetRequiredService<GatewayAdminEndpoint>();
        var asked = coordinator.AskAsync(update, default);
        silent.Dispose();
        Assert.False(await asked);
    }
}
