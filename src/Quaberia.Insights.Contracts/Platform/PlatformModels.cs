namespace Quaberia.Insights.Contracts.Platform;
