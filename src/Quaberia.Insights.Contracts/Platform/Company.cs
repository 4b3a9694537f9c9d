using System.Text.Json.Serialization;

namespace Quaberia.Insights.Contracts.Platform;

/// <summary>One company, with the configuration a fact's time windows depend on.</summary>
/// <remarks>
/// The fiscal fields are nullable rather than defaulted: a company that never configured them is reported as
/// "not set" instead of a guessed January, which would place fiscal-period questions in the wrong year.
/// </remarks>
public sealed record CompanyInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("base_currency")] string BaseCurrency,
    [property: JsonPropertyName("timezone")] string Timezone,
    [property: JsonPropertyName("fiscal_year_start_month")] int? FiscalYearStartMonth,
    [property: JsonPropertyName("fiscal_year_start_day")] int? FiscalYearStartDay,
    [property: JsonPropertyName("fiscal_calendar_id")] string? FiscalCalendarId,
    [property: JsonPropertyName("country_code")] string? CountryCode);

/// <summary>One page of companies.</summary>
public sealed record CompanyList(
    [property: JsonPropertyName("items")] IReadOnlyList<CompanyInfo> Items,
    [property: JsonPropertyName("page")] Page Page);
