namespace Quaberia.Insights.Contracts.Catalog;
