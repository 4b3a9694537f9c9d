namespace Quaberia.Forms.Theming;

/// <summary>
/// The dimension scale derived from <see cref="Density"/>, alongside
/// <see cref="QuaberiaTheme.Palette"/> and the fonts: every consumer reads these values each time it
/// paints, so a change of Density only needs an invalidate. <see cref="DpiScale"/> applies the
/// DPI on top of these values, from a 96 DPI base.
/// </summary>
public static class QuaberiaMetrics
{
    /// <summary>
    /// Read on every access, so each metric follows Density without any cache to clear.
    /// </summary>
    private static bool Compact => QuaberiaTheme.Density == QuaberiaDensity.Compact;

    // --- Base margins, at 96 DPI (scaled with DpiScale.Scale) ---

    /// <summary>Horizontal content margin from the left/right edge of the parent control.</summary>
    public static int PageGutterX => Compact ? 12 : 24;

    /// <summary>Vertical content margin from the top/bottom edge of the parent control.</summary>
    public static int PageGutterY => Compact ? 8 : 16;

    /// <summary>Gap between sibling cards, or between a card and the header/toolbar at the same level.</summary>
    public static int CardGap => Compact ? 8 : 12;

    /// <summary>Height of a simple page header/toolbar/banner (without a large title).</summary>
    public static int HeaderHeight => Compact ? 48 : 92;

    /// <summary>Inner margin of dialogs and page footers (modal forms, not pages).</summary>
    public static int DialogPadding => Compact ? 16 : 24;

    /// <summary>Inner padding of cards.</summary>
    public static int CardPadding => Compact ? 8 : 16;

    /// <summary>Height of a group's inner header.</summary>
    public static int GroupBoxHeaderHeight => Compact ? 36 : 44;

    // --- Control sizes ---

    /// <summary>Height of interactive form controls: text box, combo, date picker, time picker.</summary>
    public static int ControlHeight => Compact ? 28 : 32;

    /// <summary>Height of buttons inside a card.</summary>
    public static int InCardButtonHeight => Compact ? 26 : 30;

    /// <summary>Gap between adjacent buttons.</summary>
    public static int ButtonGap => Compact ? 4 : 8;

    /// <summary>Height of the underline tab strip.</summary>
    public static int TabHeight => Compact ? 32 : 40;

    // --- Rows, at 96 DPI (scaled with DpiScale.Scale) ---

    /// <summary>Height of a card's inner header (title + rule). Not the same as <see cref="HeaderHeight"/>, which is the page block above the banner/toolbar.</summary>
    public static int CardHeaderHeight => Compact ? 26 : 30;

    /// <summary>Height of a grid/form header with built-in search (field + focus underline + separator).</summary>
    public static int SearchRowHeight => Compact ? 38 : 44;

    /// <summary>Row height of a ListView in <c>Details</c> view (OS-drawn, multi-column or sortable).</summary>
    public static int ListViewRowHeight => Compact ? 26 : 30;

    /// <summary>Item height of a TreeView (OS-drawn).</summary>
    public static int TreeViewItemHeight => Compact ? 24 : 28;

    /// <summary>Item height of a ListBox and CheckedListBox (multi-select or with check boxes).</summary>
    public static int ListBoxItemHeight => Compact ? 28 : 32;

    /// <summary>Row height of a DataGridView.</summary>
    public static int GridRowHeight => Compact ? 28 : 32;

    /// <summary>Item height of a ComboBox in DropDownList style (selectable item).</summary>
    public static int ComboItemHeight => Compact ? 20 : 24;
}
