namespace Quaberia.Insights.Contracts.Inventory;
