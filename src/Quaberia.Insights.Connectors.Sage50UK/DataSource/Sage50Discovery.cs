using System.Data.Odbc;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

// A Sage 50 version the ODBC driver can read.
public sealed record Sage50Version(int Number, string DsnName);

public sealed record Sage50Company(string Name, string DataPath);

public sealed record Sage50TestResult(bool Success, string Message, string? CompanyName);

// Finds Sage 50 on the machine: versions from the ODBC DSN list in the registry,
// companies from each version's COMPANY file.
public static partial class Sage50Discovery
{
    private const int MinimumVersion = 30;

    [GeneratedRegex(@"^SageLine50v(\d+)$")]
    private static partial Regex DsnPattern();

    // Installed versions, newest first. Empty off Windows or when no matching DSN
    // is registered.
    public static IReadOnlyList<Sage50Version> GetInstalledVersions()
    {
        // The registry is only read on Windows, so other platforms report nothing installed.
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        using var list = Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources");
        if (list is null)
        {
            return [];
        }

        return list.GetValueNames()
            .Select(name => DsnPattern().Match(name))
            .Where(m => m.Success)
            .Select(m => new Sage50Version(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Value))
            .Where(v => v.Number >= MinimumVersion)
            .OrderByDescending(v => v.Number)
            .ToList();
    }

    // Companies registered in a version's COMPANY file, named from their setup
    // record where it can be read.
    public static IReadOnlyList<Sage50Company> GetCompanies(int version)
    {
        var name = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Sage", "Accounts", DataFolder(version), "COMPANY");

        if (!File.Exists(name))
        {
            return [];
        }

        return ParseCompanyFile(File.ReadAllText(name))
            .Select(c => ReadSetupCompanyName(c.DataPath) is { } setupName ? c with { Name = setupName } : c)
            .ToList();
    }

    // Each version keeps its own folder under C:\ProgramData\Sage\Accounts: named
    // after the year before v33, and V followed by the version from v33 on.
    public static string DataFolder(int version) =>
        version < 33
            ? (1994 + version).ToString(CultureInfo.InvariantCulture)
            : $"V{version}";

    // The company's name as it was entered into Sage, kept in the setup record.
    // Null when the file is missing or can't be read; the folder name stays then.
    private static string? ReadSetupCompanyName(string dataPath)
    {
        try
        {
            var file = Path.Combine(dataPath, "SETUP.DTA");
            if (!File.Exists(file))
            {
                return null;
            }

            using var stream = File.OpenRead(file);
            var bytes = new byte[128];
            // A single Read may return fewer than 128 bytes; only the bytes actually read are
            // parsed.
            return ReadCompanyName(bytes.AsSpan(0, stream.Read(bytes, 0, bytes.Length)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The company name from a SETUP.DTA record: the bytes after the first three, up
    // to byte 64 or the first NUL, in code page 1252. Null when that is empty or
    // holds control characters.
    public static string? ReadCompanyName(ReadOnlySpan<byte> setupBytes)
    {
        if (setupBytes.Length < 4)
        {
            return null;
        }

        // The name field ends at byte 64 even when the record is longer; a NUL ends it sooner, and
        // a record of exactly four bytes yields a single byte to decode.
        var field = setupBytes[3..Math.Min(setupBytes.Length, 64)];
        var end = field.IndexOf((byte)0);
        var raw = CodePagesEncodingProvider.Instance.GetEncoding(1252)!
            .GetString(end < 0 ? field : field[..end])
            .Trim();

        // Whitespace-only names and names containing control characters count as unreadable and
        // give null.
        return raw is { Length: > 0 } && !raw.Any(char.IsControl) ? raw : null;
    }

    // The COMPANY file: one resource root per company, padded out with Ctrl-Z and NULs.
    public static IReadOnlyList<Sage50Company> ParseCompanyFile(string text) =>
        text.Split('\n')
            .Select(line => line.Trim().Trim('\u001A', '\0').TrimEnd('\\'))
            .Where(line => line.Length > 0)
            .Select(root => new Sage50Company(root[(root.LastIndexOfAny(['\\', '/']) + 1)..], $@"{root}\ACCDATA"))
            .ToList();

    public static async Task<Sage50TestResult> TestConnectionAsync(
        Sage50Settings settings, TimeSpan timeout, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new Sage50TestResult(false, "Sage 50 connections are only available on Windows.", null);
        }

        if (!Directory.Exists(settings.DataPath))
        {
            // Checking the folder first reports a wrong path plainly instead of as a driver error.
            return new Sage50TestResult(false, "Company data folder not found: " + settings.DataPath, null);
        }

        try
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutSource.CancelAfter(timeout);

            // The query never observes timeoutSource.Token, so a slow query times
            // out through the WaitAsync below.
            var company = await Task.Run(() =>
            {
                using var connection = new OdbcConnection(settings.ToConnectionString());
                connection.Open();

                using var command = connection.CreateCommand();
                command.CommandText = "SELECT NAME FROM COMPANY";
                return command.ExecuteScalar() as string;
            }, timeoutSource.Token).WaitAsync(timeoutSource.Token);

            return new Sage50TestResult(
                true,
                "Connected to Sage 50.",
                string.IsNullOrWhiteSpace(company) ? null : company.Trim());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return new Sage50TestResult(false,
                $"Timed out after {timeout.TotalSeconds:0} seconds. Is the Sage data path reachable?", null);
        }
        catch (OdbcException ex)
        {
            return new Sage50TestResult(false, FriendlyMessage(ex, settings), null);
        }
    }

    // SQLSTATE makes the common failures recognisable regardless of the driver's
    // wording: 28000 is a login rejection, IM002 means there is no such DSN.
    private static string FriendlyMessage(OdbcException ex, Sage50Settings settings)
    {
        // An exception with no error records falls back to its own message and an empty SQLSTATE.
        var state = ex.Errors.Count > 0 ? ex.Errors[0].SQLState : string.Empty;
        var message = state switch
        {
            "28000" => "Sage rejected the username or password.",
            "IM002" => $"The 64-bit Sage 50 ODBC driver for v{settings.Version} is not installed " +
                       $"(DSN '{settings.DsnName}' not found).",
            _ => "Sage ODBC error " + state + ": " +
                 (ex.Errors.Count > 0 ? ex.Errors[0].Message : ex.Message),
        };

        // An empty password is skipped because Replace throws on an empty search string; otherwise
        // every copy of the password in the driver's text is masked.
        return settings.Password.Length > 0
            ? message.Replace(settings.Password, "***")
            : message;
    }
}
