namespace Quaberia.Insights.Contracts.Documents;
