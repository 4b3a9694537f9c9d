using Quaberia.Insights.Contracts.Platform;

namespace Quaberia.Insights.Connectors.Sdk;

/// <summary>
/// The company profile a data source reads, with the date of its earliest transaction (null when
/// the company has none).
/// </summary>
public sealed record CompanyProfileRecord(CompanyProfile Profile, DateOnly? EarliestTransactionDate);
