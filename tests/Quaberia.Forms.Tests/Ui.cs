using System.Runtime.ExceptionServices;
using Quaberia.Forms.Theming;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quaberia.Forms.Tests;

/// <summary>
/// Runs a test on a UI thread of its own (STA, as WinForms wants) and puts the shared theme back
/// to its defaults afterwards. Preferences are kept under this project's own scope.
/// </summary>
internal static class Ui
{
    public const string Scope = "Quaberia.Forms.Tests";

    static Ui()
    {
        // Before any QuaberiaForm, whose own Initialize() then leaves this scope in place; what an
        // earlier run left there is put back to the defaults.
        QuaberiaUserSettings.Initialize(Scope);
        Reset();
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
                Reset();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private static void Reset()
    {
        QuaberiaTheme.Mode = QuaberiaThemeMode.Dark;
        QuaberiaTheme.Density = QuaberiaDensity.Comfortable;
        QuaberiaTheme.AccentSource = QuaberiaAccentSource.Brand;
    }
}
