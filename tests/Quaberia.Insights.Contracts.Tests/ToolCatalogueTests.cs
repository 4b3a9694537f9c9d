/*
 * Checks that the contract catalogue agrees with its tool groups, and that page cursors survive a
 * round trip. The catalogue test compares All with the union of every group's Definitions. It
 * requires Find to return the same instance only for implemented tools, and SupportedQueries to
 * match Implemented in order. The cursor tests encode an offset with an optional pin, decode it
 * back, and show that malformed input fails and leaves a zero offset.
 */
using Quaberia.Insights.Contracts;
using Quaberia.Insights.Contracts.Catalog;
using Quaberia.Insights.Contracts.Inventory;
using Quaberia.Insights.Contracts.Parties;
using Quaberia.Insights.Contracts.Payables;
using Quaberia.Insights.Contracts.Procurement;
using Quaberia.Insights.Contracts.Receivables;
using Quaberia.Insights.Contracts.SalesOrders;

namespace Quaberia.Insights.Contracts.Tests;

public class ToolCatalogueTests
{
    [Fact]
    public void Every_group_tool_is_in_All_once_and_Find_returns_only_implemented_tools()
    {
        IReadOnlyList<ToolDefinition>[] groups =
        [
            InventoryToolGroup.Definitions, PartiesToolGroup.Definitions, CatalogToolGroup.Definitions,
            ReceivablesToolGroup.Definitions, PayablesToolGroup.Definitions,
            SalesOrdersToolGroup.Definitions, ProcurementToolGroup.Definitions,
        ];
        var fromGroups = groups.SelectMany(g => g).Select(t => t.ToolId).ToList();
        // Both lists are sorted before comparing, so order does not matter. A tool listed twice
        // would still add an extra entry and fail.
        Assert.Equal(fromGroups.OrderBy(x => x), ToolCatalogue.All.Select(t => t.ToolId).OrderBy(x => x));

        foreach (var tool in ToolCatalogue.All)
        {
            var found = ToolCatalogue.Find(tool.ToolId);
            if (tool.Status == ToolStatus.Implemented)
                Assert.Same(tool, found);
            else
                Assert.Null(found);
        }
        // At least one tool is not implemented, so the Assert.Null branch above has actually run.
        Assert.Contains(ToolCatalogue.All, t => t.Status != ToolStatus.Implemented);
        Assert.Null(ToolCatalogue.Find("no_such_tool"));
        // Sequence equality is ordered, so SupportedQueries must list ids in the same order as
        // Implemented.
        Assert.Equal(ToolCatalogue.Implemented.Select(t => t.ToolId), ToolCatalogue.SupportedQueries);
    }
}

public class PageCursorTests
{
    [Theory]
    [InlineData(0, null)]
    [InlineData(250, "INV-0042|x")]
    public void A_cursor_decodes_to_what_was_encoded(int offset, string? pin)
    {
        // A null pin must come back as null, and a pin containing '|' must come back whole.
        Assert.True(PageCursor.TryDecode(PageCursor.Encode(offset, pin), out var decodedOffset, out var decodedPin));
        Assert.Equal(offset, decodedOffset);
        Assert.Equal(pin, decodedPin);
    }

    [Theory]
    [InlineData("not a cursor!")]   // tampered: not base64url
    [InlineData("LTU")]             // "-5": a negative offset
    [InlineData("YWJj")]            // "abc": a foreign token, not an offset
    [InlineData("fHg")]             // "|x": a pin with no offset
    public void A_tampered_or_foreign_cursor_is_refused(string cursor)
    {
        Assert.False(PageCursor.TryDecode(cursor, out var offset, out var pin));
        // A refused cursor also leaves the offset at 0, so a caller that ignores the result still
        // starts from the first page.
        Assert.Equal(0, offset);
    }
}
