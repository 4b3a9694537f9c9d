using Quaberia.Update;
using Quaberia.Update.Forms;

namespace Quaberia.Update.Forms.Example;

/// <summary>
/// Opens the "Check for updates" dialog on a monitor pointed at an update feed (by default the
/// stand-in in stubs/update-feed, served by its serve.sh), asking with UpdatePrompt before the
/// download. Usage: Quaberia.Update.Forms.Example.exe [feed-url]
/// </summary>
internal static class Program
{
    private const string Product = "Insights Gateway";

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var feed = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/releases.json");
        using var owner = new Form { Text = "Update example", StartPosition = FormStartPosition.CenterScreen };
        using var monitor = new UpdateMonitor(new UpdateOptionsBuilder()
            .WithFeed(feed)
            .WithProduct(Product)
            .WithDownloadDirectory(Path.Combine(Path.GetTempPath(), "quaberia-update-example"))
            .AskBeforeInstall((info, ct) => UpdatePrompt.AskAsync(owner, Product, info, ct))
            .Build());

        owner.Shown += (_, _) =>
        {
            UpdateInfo? found = UpdateCheckDialog.Show(owner, monitor, Product);
            Console.WriteLine(found is null ? "No update to install." : $"Update {found.Version} found.");
            owner.Close();
        };
        Application.Run(owner);
    }
}
