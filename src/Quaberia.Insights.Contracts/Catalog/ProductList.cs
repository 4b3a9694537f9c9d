using System.Text.Json.Serialization;
using Quaberia.Insights.Contracts.Documents;

namespace Quaberia.Insights.Contracts.Catalog;

/// <summary>
/// A page of <see cref="Product"/> records.
/// </summary>
/// <param name="Items"> The products in this page, in a stable order. </param>
/// <param name="Page"> Paging state and the watermarks that pin this page. </param>
public sealed record ProductList(
    [property: JsonPropertyName("items")] IReadOnlyList<Product> Items,
    [property: JsonPropertyName("page")] Page Page);
