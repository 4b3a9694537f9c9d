using System.Data.Odbc;
using System.Text.Json;

namespace Quaberia.Insights.Connectors.Sage50UK.DataSource;

// Configuration for the Sage 50 ODBC data source: the version picks the DSN, the
// data path points at the company's folder.
public sealed record Sage50Settings(
    int Version,
    string DataPath,
    string Username,
    string Password,
    string? CompanyName = null)
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so stored settings must keep
    /// those names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // DSN name an install of this version registers: "SageLine50v30".
    public string DsnName => $"SageLine50v{Version}";

    // DIR points the driver at the company's data folder.
    public string ToConnectionString() => new OdbcConnectionStringBuilder
    {
        Dsn = DsnName,
        ["UID"] = Username,
        ["PWD"] = Password,
        ["DIR"] = DataPath,
    }.ConnectionString;

    /// <summary>
    /// The password is written into the JSON as plain text, alongside the other fields.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static Sage50Settings? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<Sage50Settings>(json, Json);
            // A null result, a version of zero or less, an empty data path or username, or a
            // missing password all give null; an empty password is accepted.
            return settings is { Version: > 0 } and
                   { DataPath.Length: > 0 } and
                   { Username.Length: > 0 } and
                   { Password: not null }
                ? settings
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON gives null in the same way as invalid settings.
            return null;
        }
    }
}
