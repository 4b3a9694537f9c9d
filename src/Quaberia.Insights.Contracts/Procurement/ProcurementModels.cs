namespace Quaberia.Insights.Contracts.Procurement;
