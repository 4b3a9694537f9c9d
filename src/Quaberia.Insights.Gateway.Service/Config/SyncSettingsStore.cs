using System.Text.Json;

namespace Quaberia.Insights.Gateway.Service.Config;

/// <summary>
/// The sync intervals set from the desktop app, kept in <c>sync-settings.json</c> under the data
/// directory: an optional user default and per-connection overrides. A connection syncs at its
/// override, else the user default, else the installed default.
/// </summary>
public sealed class SyncSettingsStore
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private int? _userDefault;
    private Dictionary<string, int> _overrides = new(StringComparer.Ordinal);

    public SyncSettingsStore(string dataDirectory, int installedDefaultSeconds)
    {
        _path = Path.Combine(dataDirectory, "sync-settings.json");
        InstalledDefaultSeconds = installedDefaultSeconds;
        if (File.Exists(_path))
        {
            var file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(_path), GatewayJson.Options);
            _userDefault = file?.DefaultSyncIntervalSeconds;
            if (file?.ConnectionOverrides is { } overrides)
            {
                _overrides = new(overrides, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>The default from the service's configuration.</summary>
    public int InstalledDefaultSeconds { get; }

    /// <summary>The default the user set, or null to use the installed one.</summary>
    public int? UserDefaultSeconds
    {
        get { lock (_gate) return _userDefault; }
    }

    public int EffectiveDefaultSeconds => UserDefaultSeconds ?? InstalledDefaultSeconds;

    public IReadOnlyDictionary<string, int> ConnectionOverrides
    {
        get { lock (_gate) return new Dictionary<string, int>(_overrides, StringComparer.Ordinal); }
    }

    public int EffectiveIntervalSeconds(string connectionId)
    {
        lock (_gate)
        {
            return _overrides.TryGetValue(connectionId, out var seconds) ? seconds : _userDefault ?? InstalledDefaultSeconds;
        }
    }

    public void Save(int? defaultSyncIntervalSeconds, IReadOnlyDictionary<string, int> connectionOverrides)
    {
        lock (_gate)
        {
            _userDefault = defaultSyncIntervalSeconds;
            _overrides = new(connectionOverrides, StringComparer.Ordinal);
            Write();
        }
    }

    /// <summary>Forgets a deleted connection's override.</summary>
    public void RemoveConnection(string connectionId)
    {
        lock (_gate)
        {
            if (_overrides.Remove(connectionId))
            {
                Write();
            }
        }
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new SettingsFile(_userDefault, _overrides), GatewayJson.Options));
    }

    private sealed record SettingsFile(int? DefaultSyncIntervalSeconds, Dictionary<string, int>? ConnectionOverrides);
}
