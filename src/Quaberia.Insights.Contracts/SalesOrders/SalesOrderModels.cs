namespace Quaberia.Insights.Contracts.SalesOrders;
