namespace Quaberia.Insights.Contracts.Parties;
