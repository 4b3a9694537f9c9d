/*
 * Reports whether a connection is healthy, with optional free-text detail.
 */
namespace Quaberia.Insights.Contracts;

public sealed record ConnectionHealth(bool Healthy, string? Detail);
