using Quaberia.Forms;

namespace Quaberia.Update.Forms;

/// <summary>
/// Asks whether to install an update that was found.
/// </summary>
public static class UpdatePrompt
{
    /// <summary>
    /// Safe to call from any thread: marshals onto <paramref name="owner"/>'s
    /// thread, because the monitor usually calls this from a thread-pool thread
    /// and a message box may not be.
    /// </summary>
    /// <param name="owner">The window the prompt is shown over, and whose thread it runs on.</param>
    /// <param name="productName">The name the prompt refers to the application by.</param>
    /// <param name="info">The update the feed announced.</param>
    /// <param name="cancellationToken">
    /// Cancels the returned task when it is cancelled, rather than leaving its
    /// awaiter parked for a window that is about to close.
    /// </param>
    public static Task<bool> AskAsync(Control owner, string productName, UpdateInfo info, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(info);

        // Already on the owner's thread, the prompt runs inline and completes the task
        // synchronously, so the token is not consulted.
        if (!owner.InvokeRequired)
            return Task.FromResult(Ask(owner, productName, info));

        // Running continuations asynchronously keeps the awaiting code from resuming inside
        // BeginInvoke's callback on the UI thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Cancelling completes the task without closing a message box already shown; the later
        // TrySetResult then has no effect. The registration is released once the prompt has run.
        var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

        owner.BeginInvoke(new Action(() =>
        {
            try
            {
                tcs.TrySetResult(Ask(owner, productName, info));
            }
            catch (Exception ex)
            {
                // An exception from the message box is delivered to the awaiter instead of
                // escaping on the UI thread's message loop.
                tcs.TrySetException(ex);
            }
            finally
            {
                registration.Dispose();
            }
        }));

        return tcs.Task;
    }

    private static bool Ask(Control owner, string productName, UpdateInfo info)
    {
        var answer = QuaberiaMessageBox.Show(
            owner,
            $"{productName} {info.Version} is available. Install it now?\n\n" +
            "The application will close while the update installs.",
            "Update available",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);

        // Any answer other than Yes, including closing the box, counts as declining.
        return answer == DialogResult.Yes;
    }
}
