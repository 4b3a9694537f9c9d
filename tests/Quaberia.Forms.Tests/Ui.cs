using System.Runtime.ExceptionServices;
using Quaberia.Forms.Theming;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quaberia.Forms.Tests;

/// <summary>
/// Runs a test on a UI thread of its own (STA, as WinForms wants) and puts the shared theme back
/// to its defaults afterwards. Preferences are kept under a scope of this run, removed at the end.
/// </summary>
internal static class Ui
{
    public static readonly string Scope = "Quaberia.Forms.Tests." + Guid.NewGuid().ToString("N");

    static Ui()
    {
        // Before any QuaberiaForm: its own Initialize() then leaves this scope in place.
        QuaberiaUserSettings.Initialize(Scope);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Quaberia.Forms\" + Scope, false);
    }

    public static void Run(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            Application.ThreadException += (_, e) => failure ??= e.Exception;
            try
            {
                test();
            }
            catch (Exception e)
            {
                failure ??= e;
            }
            finally
            {
                QuaberiaTheme.Mode = QuaberiaThemeMode.Dark;
                QuaberiaTheme.Density = QuaberiaDensity.Comfortable;
                QuaberiaTheme.AccentSource = QuaberiaAccentSource.Brand;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
