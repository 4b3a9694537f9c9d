using Quaberia.Insights.Gateway.Contracts;
using Quaberia.Update;

namespace Quaberia.Insights.Gateway.Service.Update;

/// <summary>
/// Puts the updater's "install this version?" question to the connected desktop apps and hands
/// back the first answer. With no app connected, or when the last one leaves before answering,
/// the answer is no: the service never installs without a user saying yes.
/// </summary>
public sealed class UpdateCoordinator(ILogger<UpdateCoordinator> logger)
{
    private readonly Lock _gate = new();
    private readonly List<IUpdateListener> _listeners = [];
    private readonly Dictionary<string, TaskCompletionSource<bool>> _pending = new(StringComparer.Ordinal);

    /// <summary>Adds a listener until the returned registration is disposed.</summary>
    public IDisposable Register(IUpdateListener listener)
    {
        lock (_gate)
        {
            _listeners.Add(listener);
        }
        return new Registration(this, listener);
    }

    /// <summary>Asks the listeners about <paramref name="info"/> and waits for an answer.</summary>
    public async Task<bool> AskAsync(UpdateInfo info, CancellationToken ct)
    {
        var version = info.Version.ToString();
        IUpdateListener[] listeners;
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            listeners = [.. _listeners];
            if (listeners.Length == 0)
            {
                logger.LogInformation("Update {Version} is available, but no desktop app is connected to approve it.", version);
                return false;
            }
            _pending[version] = answer;
        }

        foreach (var listener in listeners)
        {
            Raise(listener, l => l.RaiseUpdateAvailable(new UpdateAvailableEvent(version)));
        }

        try
        {
            using (ct.Register(() => answer.TrySetCanceled(ct)))
            {
                return await answer.Task;
            }
        }
        finally
        {
            lock (_gate)
            {
                if (_pending.TryGetValue(version, out var current) && current == answer)
                {
                    _pending.Remove(version);
                }
            }
        }
    }

    /// <summary>Answers a pending question; false when none is pending for the version.</summary>
    public bool Respond(string version, bool install)
    {
        TaskCompletionSource<bool>? answer;
        lock (_gate)
        {
            if (!_pending.Remove(version, out answer))
            {
                return false;
            }
        }
        return answer.TrySetResult(install);
    }

    /// <summary>The updater's InstallStarting handler: tells the apps the service is about to be replaced.</summary>
    public void NotifyInstalling(object? sender, UpdateInfo info)
    {
        IUpdateListener[] listeners;
        lock (_gate)
        {
            listeners = [.. _listeners];
        }
        foreach (var listener in listeners)
        {
            Raise(listener, l => l.RaiseUpdateInstalling(new UpdateInstallingEvent(info.Version.ToString())));
        }
    }

    private void Raise(IUpdateListener listener, Action<IUpdateListener> raise)
    {
        try
        {
            raise(listener);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "An update notice could not be sent to a desktop app.");
        }
    }

    private void Unregister(IUpdateListener listener)
    {
        List<TaskCompletionSource<bool>> unanswered = [];
        lock (_gate)
        {
            _listeners.Remove(listener);
            if (_listeners.Count == 0)
            {
                unanswered.AddRange(_pending.Values);
                _pending.Clear();
            }
        }
        foreach (var answer in unanswered)
        {
            answer.TrySetResult(false);
        }
    }

    private sealed class Registration(UpdateCoordinator owner, IUpdateListener listener) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Unregister(listener);
            }
        }
    }
}
