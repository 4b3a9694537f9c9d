using Quaberia.Forms;
using Quaberia.Forms.Controls;

namespace Quaberia.Update.Forms;

/// <summary>
/// The "Check for updates" dialog: a modal window that shows "checking…",
/// notes what it found, and closes the moment there is news.
/// </summary>
/// <remarks>
/// <para>
/// Starts the check once it is on screen, and closes itself with
/// <see cref="DialogResult.OK"/> the instant an update is announced. The caller
/// reads <see cref="Show(IWin32Window, UpdateMonitor, string)"/>'s return value
/// for the outcome – no event subscriptions for the caller to hold.
/// </para>
/// <para>
/// Owns a <see cref="CancellationTokenSource"/> that is cancelled when the
/// dialog closes.
/// </para>
/// </remarks>
public sealed class UpdateCheckDialog : QuaberiaDialog
{
    private readonly UpdateMonitor _monitor;
    private readonly string _productName;
    private readonly QuaberiaLabel _heading;
    private readonly QuaberiaLabel _status;
    private readonly QuaberiaProgressBar _bar;
    private readonly QuaberiaInfoBar _result;
    private readonly QuaberiaButton _close;
    private readonly CancellationTokenSource _cts = new();
    private UpdateInfo? _found;

    /// <summary>
    /// Checks for an update, reporting the progress, and returns the update
    /// that was found – or <see langword="null"/> when there is nothing to
    /// install (it was already current, or the check could not complete).
    /// </summary>
    /// <remarks>
    /// Result-or-null rather than "found"/"not found" because the caller's
    /// branch is the same either way: nothing to install, carry on. The dialog
    /// has already said out loud <i>why</i> when the answer is null, so the
    /// caller has nothing to add.
    /// </remarks>
    /// <param name="owner">The window the dialog is centred on and modal to.</param>
    /// <param name="monitor">The monitor holding the feed and the installer.</param>
    /// <param name="productName">The application's display name, used in the window title.</param>
    public static UpdateInfo? Show(IWin32Window owner, UpdateMonitor monitor, string productName)
    {
        ArgumentNullException.ThrowIfNull(owner);
        using var dialog = new UpdateCheckDialog(monitor, productName);
        dialog.ShowDialog(owner);
        return dialog._found;
    }

    private UpdateCheckDialog(UpdateMonitor monitor, string productName)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);

        _monitor     = monitor;
        _productName = productName;

        Text       = "Check for updates";
        ClientSize = new(440, 252);

        var banner = new Panel { Dock = DockStyle.Top, Height = 88 };
        _heading = new()
        {
            Text      = "Checking for updates",
            TextStyle = QuaberiaTextStyle.Subtitle,
            AutoSize  = true,
            Location  = new(24, 16),
        };
        banner.Controls.Add(_heading);
        banner.Controls.Add(new QuaberiaLabel
        {
            Text      = $"{productName} {monitor.CurrentVersion}",
            TextStyle = QuaberiaTextStyle.Body,
            AutoSize  = true,
            Location  = new(26, 52),
        });

        var content = new Panel { Dock = DockStyle.Fill };
        _status = new()
        {
            Text     = "Checking the update feed…",
            AutoSize = false,
            Bounds   = new(24, 12, 392, 20),
        };
        _bar = new QuaberiaProgressBar
        {
            Bounds = new(24, 44, 392, 4),
            Style  = QuaberiaProgressBarStyle.Marquee,
        };
        _result = new QuaberiaInfoBar
        {
            Bounds      = new(24, 8, 392, 40),
            IsClosable  = false,
            Visible     = false,
        };
        content.Controls.AddRange([_status, _bar, _result]);

        // Given the dialog's width before the button is added: its right anchor is measured from
        // the panel's width at that moment, and a default-width panel would push it off the edge.
        var foot = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 64 };
        _close = new QuaberiaButton { Text = "Cancel" };
        _close.DialogResult = DialogResult.Cancel;
        _close.Bounds       = new(328, 16, 88, 32);
        _close.Anchor       = AnchorStyles.Top | AnchorStyles.Right;
        foot.Controls.Add(_close);
        CancelButton = _close;

        Controls.Add(content);
        Controls.Add(banner);
        Controls.Add(foot);
    }

    // The check starts on Shown, not in the constructor, so that its progress
    // has a window on screen to be reported in.
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        var progress = new Progress<UpdateProgress>(Apply);
        try
        {
            var found = await _monitor.CheckNowAsync(progress, _cts.Token);
            // Closing the dialog disposes it inside Show before this continuation resumes, so
            // nothing below may touch a control once that has happened.
            if (IsDisposed) return;

            // Stored before closing, because Show reads it after ShowDialog returns; a null here
            // leaves the dialog open to report that the app is current.
            _found = found;
            if (found is not null)
            {
                // Setting OK explicitly distinguishes this close from the Cancel button's result,
                // though Show returns only the stored update.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            Finish(
                QuaberiaInfoBarSeverity.Success,
                "You're up to date",
                $"{_productName} {_monitor.CurrentVersion} is the latest version.");
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Cancelled because the dialog went; there is no window left to
            // report it in.
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                Finish(QuaberiaInfoBarSeverity.Error, "Check failed", ex.Message);
        }
    }

    private void Apply(UpdateProgress p)
    {
        // Progress posts each report to the window's thread, so a report queued before the close
        // can run after disposal, or after Finish has shown the outcome (the check's failure
        // resumes OnShown ahead of the reports still queued).
        if (IsDisposed || _result.Visible) return; // the progress callback outlives a closed check.

        var version = p.Update?.Version;
        switch (p.Stage)
        {
            case UpdateStage.Checking:
                SetStatus("Checking the update feed…", marquee: true);
                break;

            case UpdateStage.AwaitingDecision:
                SetStatus($"{version?.ToString()} is available. Waiting for your answer…", marquee: true);
                break;

            case UpdateStage.Downloading:
                // A missing or zero total cannot yield a percentage, so the bar stays
                // indeterminate rather than dividing by zero.
                if (p.TotalBytes is > 0)
                {
                    SetStatus($"Downloading {version}… {Mb(p.BytesReceived)} of {Mb(p.TotalBytes.Value)}", marquee: false);
                    // Multiplying by 100 before dividing keeps integer precision: 3,500,000 of
                    // 7,000,000 bytes gives 50.
                    _bar.Value = (int)(p.BytesReceived * 100 / p.TotalBytes.Value);
                }
                else
                {
                    SetStatus($"Downloading {version}… {Mb(p.BytesReceived)}", marquee: true);
                }
                break;

            case UpdateStage.Verifying:
                SetStatus("Verifying the installer…", marquee: true);
                break;

            case UpdateStage.Installing:
                SetStatus("Starting the installer…", marquee: true);
                break;
        }
    }

    private void SetStatus(string text, bool marquee)
    {
        _status.Text = text;
        var style = marquee ? QuaberiaProgressBarStyle.Marquee : QuaberiaProgressBarStyle.Continuous;
        // Reassigning the same style on every report could restart the marquee animation, so it is
        // set only on change.
        if (_bar.Style != style) _bar.Style = style;
    }

    private void Finish(QuaberiaInfoBarSeverity severity, string title, string detail)
    {
        _heading.Text      = title;
        // The info bar takes the bar's row, and the status text moves below it, so the two never
        // overlap.
        _bar.Visible       = false;
        _result.Severity   = severity;
        _result.Title      = title;
        _result.Visible    = true;

        _status.TextStyle  = QuaberiaTextStyle.Body;
        _status.Bounds     = new(24, 56, 392, 36);
        _status.Text       = detail;

        // The button keeps its Cancel result, so Escape and Close both end the dialog the same way
        // once the check is over.
        _close.Text = "Close";
    }

    /// <summary>
    /// Binary megabytes: 1,572,864 bytes shows as "1.5 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1_048_576.0:0.0} MB";

    // Cancels the check when the dialog closes, whoever closes it.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Runs for the Cancel button, Escape, the title-bar close and the close on a found update
        // alike, after the base handler has raised FormClosing.
        _cts.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposed only when disposing explicitly; the finalizer path must not touch other managed
        // objects.
        if (disposing)
            _cts.Dispose();

        base.Dispose(disposing);
    }
}
