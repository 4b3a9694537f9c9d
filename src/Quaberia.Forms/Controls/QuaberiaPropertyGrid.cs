using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A themed <see cref="PropertyGrid"/>. The grid renders through WinForms' own
/// painting (toolbar, entry rows, editors), so the theme is applied by setting
/// the grid's colours and styling its inner controls rather than owner-drawing
/// them.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaPropertyGrid), "QuaberiaPropertyGrid.png")]
public class QuaberiaPropertyGrid : PropertyGrid
{
    public QuaberiaPropertyGrid()
    {
        Font = QuaberiaTheme.BodyFont;
        // Plain expander glyphs; ChevronOverlay paints the themed chevrons
        // over them.
        // Mono's grid has no such property (and draws plain glyphs anyway).
        if (typeof(PropertyGrid).GetProperty(nameof(CanShowVisualStyleGlyphs)) is not null) HideVisualStyleGlyphs();

        // The grid's toolbar is a ToolStrip: swap its renderer so it matches
        // the theme. If the swap fails the stock renderer stays.
        try
        {
            ToolStripRenderer = new QuaberiaToolStripRenderer();
        }
        catch
        {
        }
        _popupChromeTimer.Tick += (s, e) =>
        {
            PopupChrome.ApplyToThreadPopups();
            // Each tick counts down the burst; the timer stops itself once the count reaches zero,
            // so an idle grid costs nothing.
            if (--_popupChromeTicks <= 0) _popupChromeTimer.Stop();
        };
        HookPopupTriggers(this);
        HookScrollBarTheming(this);
        HookExpanderChevrons();

        ThemeBinder.Bind(this, ApplyTheme);
    }

    // The grid's popups (dropdown lists, editors) are themed by a short burst
    // timer: after a mouse or key press inside the grid it reapplies the
    // popup chrome to the thread's popup windows every 60ms for 12 ticks.
    private readonly System.Windows.Forms.Timer _popupChromeTimer = new() { Interval = 60 };
    private int _popupChromeTicks;

    /// <summary>
    /// Walks the whole child tree and hooks ControlAdded at every level, so editors and views
    /// created later also trigger the burst.
    /// </summary>
    private void HookPopupTriggers(Control control)
    {
        // Mouse and key presses on the grid's children are what open popups.
        if (control != this)
        {
            control.MouseDown += (s, e) => KickPopupChrome();
            control.KeyDown += (s, e) => KickPopupChrome();
        }
        control.ControlAdded += (s, e) =>
        {
            if (e.Control != null) HookPopupTriggers(e.Control);
        };
        foreach (Control child in control.Controls) HookPopupTriggers(child);
    }

    private void KickPopupChrome()
    {
        // A new press restarts the full 12-tick window (about 720ms at 60ms) rather than adding to
        // what is left.
        _popupChromeTicks = 12;
        if (!_popupChromeTimer.Enabled) _popupChromeTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a component the grid owns, so it is disposed here along with the grid.
        if (disposing) _popupChromeTimer.Dispose();
        base.Dispose(disposing);
    }

    // Apart from the constructor, so the runtime resolves the property only where it exists.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HideVisualStyleGlyphs() => CanShowVisualStyleGlyphs = false;

    [DefaultValue(false)]
    public new bool CanShowVisualStyleGlyphs
    {
        get => base.CanShowVisualStyleGlyphs;
        set => base.CanShowVisualStyleGlyphs = value;
    }

    // Font + colours below are themed from QuaberiaTheme, not designed values:
    // never serialize them into the .Designer.cs.

    private bool ShouldSerializeFont() => false;
    /// <summary>
    /// Reset goes back to the theme font, not the stock default, because the font is never
    /// serialized.
    /// </summary>
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    private bool ShouldSerializeForeColor() => false;
    private bool ShouldSerializeViewBackColor() => false;
    private bool ShouldSerializeViewForeColor() => false;
    private bool ShouldSerializeViewBorderColor() => false;
    private bool ShouldSerializeLineColor() => false;
    private bool ShouldSerializeDisabledItemForeColor() => false;
    private bool ShouldSerializeCategoryForeColor() => false;
    private bool ShouldSerializeCategorySplitterColor() => false;
    private bool ShouldSerializeSelectedItemWithFocusBackColor() => false;
    private bool ShouldSerializeSelectedItemWithFocusForeColor() => false;
    private bool ShouldSerializeHelpBackColor() => false;
    private bool ShouldSerializeHelpForeColor() => false;
    private bool ShouldSerializeHelpBorderColor() => false;
    private bool ShouldSerializeCommandsBackColor() => false;
    private bool ShouldSerializeCommandsForeColor() => false;
    private bool ShouldSerializeCommandsBorderColor() => false;
    private bool ShouldSerializeCommandsActiveLinkColor() => false;
    private bool ShouldSerializeCommandsLinkColor() => false;
    private bool ShouldSerializeCommandsDisabledLinkColor() => false;

    private static readonly bool HasFrameworkColours = typeof(PropertyGrid).GetProperty("ViewBorderColor") is not null;

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundBase;
        ForeColor = p.TextPrimary;

        ViewBackColor = p.BackgroundLayer;
        ViewForeColor = p.TextPrimary;
        LineColor = p.BackgroundLayerAlt;
        CategoryForeColor = p.TextSecondary;
        HelpBackColor = p.BackgroundBase;
        HelpForeColor = p.TextSecondary;
        CommandsBackColor = p.BackgroundBase;
        CommandsForeColor = p.TextPrimary;
        CommandsActiveLinkColor = p.AccentTertiary;
        CommandsLinkColor = p.AccentDefault;
        CommandsDisabledLinkColor = p.TextDisabled;

        // Mono's grid has none of the colours set apart below: there they keep its own.
        if (HasFrameworkColours) ApplyFrameworkColours(p);

        // Scrollbars are painted by Windows: re-theme them directly on every
        // theme change, not only at handle creation.
        if (IsHandleCreated)
        {
            ApplyScrollBarTheme(this);
            // Invalidating with children included repaints the inner views, which hold the colours
            // just changed.
            Invalidate(true);
        }
    }

    // Apart from ApplyTheme, so the runtime resolves these properties only where they exist.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ApplyFrameworkColours(QuaberiaPalette p)
    {
        ViewBorderColor = p.StrokeDefault;
        DisabledItemForeColor = p.TextDisabled;
        CategorySplitterColor = p.BackgroundLayerAlt;

        // Selected-row highlight: a very low-opacity wash, not MenuHighlight.
        SelectedItemWithFocusBackColor = QuaberiaRenderer.Over(
            p.BackgroundLayer, QuaberiaRenderer.WithAlpha(p.AccentDefault, 38));
        SelectedItemWithFocusForeColor = p.TextPrimary;

        HelpBorderColor = p.StrokeDefault;
        CommandsBorderColor = p.StrokeDefault;
    }

    // ------------------------------------------------------------------
    // Expander chevrons: a themed chevron on every expandable row's outline.
    // An overlay on PropertyGridView's window paints over the native
    // arrowheads after the grid has painted.
    // ------------------------------------------------------------------

    private void HookExpanderChevrons()
    {
        foreach (Control child in Controls)
        {
            // PropertyGridView is internal, so it is matched by type name; if no child matches, no
            // chevrons are drawn.
            if (child.GetType().Name == "PropertyGridView")
            {
                var overlay = new ChevronOverlay(this, child);
                // A recreated handle is reattached here, so the overlay follows the view across
                // handle recreation.
                child.HandleCreated += (s, e) => overlay.AssignHandle(((Control)s).Handle);
                if (child.IsHandleCreated) overlay.AssignHandle(child.Handle);
                // The native window is detached when the grid is disposed so it keeps no reference
                // to a dead handle.
                Disposed += (s, e) => overlay.ReleaseHandle();
                break;
            }
        }
    }

    /// <summary>
    /// Paints the themed chevrons AFTER the native grid has painted, from its
    /// own WM_PAINT (and WM_PRINTCLIENT). The entries' outline rectangles are
    /// row-relative, so they are offset by the row's top.
    /// </summary>
    private sealed class ChevronOverlay : NativeWindow
    {
        private const int WM_PAINT = 0x000F;
        private const int WM_PRINTCLIENT = 0x0318;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly QuaberiaPropertyGrid _owner;
        private readonly Control _gridView;
        private readonly MethodInfo? _getEntryFromRow;
        private readonly MethodInfo? _getRectangle;
        private PropertyInfo? _expandable, _expanded, _outlineRect;

        public ChevronOverlay(QuaberiaPropertyGrid owner, Control gridView)
        {
            _owner = owner;
            _gridView = gridView;
            _getEntryFromRow = gridView.GetType().GetMethod("GetGridEntryFromRow", Any);
            _getRectangle = gridView.GetType().GetMethod("GetRectangle", Any);
        }

        protected override void WndProc(ref Message m)
        {
            // The base paint runs first, so the chevrons land on top of what the grid has already
            // drawn.
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
            {
                using var g = Graphics.FromHwnd(Handle);
                DrawChevrons(g);
            }
            else if (m.Msg == WM_PRINTCLIENT && m.WParam != IntPtr.Zero)
            {
                using var g = Graphics.FromHdc(m.WParam);
                DrawChevrons(g);
            }
        }

        private void DrawChevrons(Graphics g)
        {
            // Missing reflection members make this a no-op, which leaves the native glyphs
            // visible.
            if (_getEntryFromRow == null || _getRectangle == null) return;
            try
            {
                var p = QuaberiaTheme.Palette;
                int viewHeight = _gridView.ClientSize.Height;
                // Bounded walk down the rows until the view runs out.
                for (int row = 0; row < 1000; row++)
                {
                    object? entry = _getEntryFromRow.Invoke(_gridView, new object[] { row });
                    if (entry == null) break;
                    // The second argument selects the column; only its Y is used, to turn
                    // row-relative outlines into view coordinates.
                    var rowRect = (Rectangle)_getRectangle.Invoke(_gridView, new object[] { row, 1 })!;
                    // Rows that start below the client area end the walk; rows scrolled above it
                    // are skipped instead.
                    if (rowRect.Y >= viewHeight) break;
                    if (rowRect.Bottom <= 0) continue;
                    if (!IsExpandable(entry)) continue;
                    var outline = GetOutlineRect(entry);
                    if (outline.IsEmpty) continue;
                    outline.Offset(0, rowRect.Y);

                    // Erase the native triangle first: fill a padded rect in
                    // the grid's line colour so its anti-aliased edge goes too.
                    var erase = outline;
                    erase.Inflate(2, 2);
                    int gutter = DpiScale.Scale(_gridView, 2);
                    // The erase rect is clipped to start at the gutter so it does not paint over
                    // the grid's left edge.
                    if (erase.X < gutter) { erase.Width -= gutter - erase.X; erase.X = gutter; }
                    using (var bg = new SolidBrush(_owner.LineColor))
                        g.FillRectangle(bg, erase);

                    var glyph = outline;
                    glyph.Inflate(4, 4);
                    GlyphFont.Draw(g, IsExpanded(entry) ? GlyphFont.ChevronDown : GlyphFont.ChevronRight,
                        6.5f, glyph, p.TextSecondary);
                }
            }
            catch
            {
                // Reflection drift: skip this frame, keep the grid alive.
            }
        }

        private static Type GridEntryBase(object entry)
        {
            var type = entry.GetType();
            // The looked-up members sit on the GridEntry base class.
            while (type.BaseType != null && type.Name != "GridEntry") type = type.BaseType;
            return type;
        }

        private bool IsExpandable(object entry)
        {
            // The PropertyInfo is cached after the first lookup; every entry is assumed to share
            // the same GridEntry base.
            _expandable ??= GridEntryBase(entry).GetProperty("Expandable", Any);
            return _expandable != null && (bool)_expandable.GetValue(entry)!;
        }

        // Looks up Expanded first, then InternalExpanded.
        private bool IsExpanded(object entry)
        {
            var type = GridEntryBase(entry);
            _expanded ??= type.GetProperty("Expanded", Any) ?? type.GetProperty("InternalExpanded", Any);
            return _expanded != null && (bool)_expanded.GetValue(entry)!;
        }

        private Rectangle GetOutlineRect(object entry)
        {
            var type = GridEntryBase(entry);
            _outlineRect ??= type.GetProperty("OutlineRectangle", Any) ?? type.GetProperty("OutlineRect", Any);
            return _outlineRect == null ? Rectangle.Empty : (Rectangle)_outlineRect.GetValue(entry)!;
        }
    }

    // ------------------------------------------------------------------
    // Scrollbar theming. Any ScrollBar child, present at construction or
    // added later, gets the explorer theme (dark or light) on its handle.
    // ------------------------------------------------------------------

    private void HookScrollBarTheming(Control control)
    {
        if (control is ScrollBar)
        {
            control.HandleCreated += (s, e) =>
                UxTheme.SetExplorerTheme(((Control)s).Handle, QuaberiaTheme.IsDark);
            if (control.IsHandleCreated)
                UxTheme.SetExplorerTheme(control.Handle, QuaberiaTheme.IsDark);
        }
        control.ControlAdded += (s, e) =>
        {
            if (e.Control != null) HookScrollBarTheming(e.Control);
        };
        foreach (Control child in control.Controls) HookScrollBarTheming(child);
    }

    private static void ApplyScrollBarTheme(Control root)
    {
        // Only scrollbars whose handles exist are re-themed; the others get the theme from their
        // HandleCreated hook.
        foreach (Control child in root.Controls)
        {
            if (child is ScrollBar && child.IsHandleCreated)
                UxTheme.SetExplorerTheme(child.Handle, QuaberiaTheme.IsDark);
            ApplyScrollBarTheme(child);
        }
    }

}
