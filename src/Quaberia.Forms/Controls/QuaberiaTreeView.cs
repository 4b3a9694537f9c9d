using System.ComponentModel;
using System.Drawing.Design;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A Quaberia tree view composing the native <see cref="TreeView"/>: theme-bound palette,
/// owner-drawn rows (accent selection bar, hover, chevrons, check boxes), padding, and a
/// system explorer scrollbar. Add nodes in the designer's Nodes collection editor.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaTreeView), "QuaberiaTreeView.png")]
public class QuaberiaTreeView : TreeView
{
    /// <summary>
    /// Stored in DPI-independent points; the base property holds the scaled pixel value.
    /// </summary>
    private int _itemHeight = QuaberiaMetrics.TreeViewItemHeight;
    private int _indent = 20;
    private TreeNode? _hotNode;
    private long _scrollStyleCache;

    /// <summary>Item height the current theme was applied at, to detect a theme change.</summary>
    private int _appliedItemHeight = QuaberiaMetrics.TreeViewItemHeight;

    /// <summary>Creates the tree view, joins the theme, and applies the shell presentation.</summary>
    public QuaberiaTreeView()
    {
        BorderStyle = BorderStyle.None;
        ShowLines = false;
        FullRowSelect = true;
        HideSelection = false;
        HotTracking = false;

        // Sets scaled metrics before a handle exists; they are applied again once the handle and
        // DPI are known.
        ApplyDpiMetrics();
        Font = QuaberiaTheme.BodyFont;
        DoubleBuffered = true;
        // Owner-drawn so every row goes through OnDrawNode for the themed visuals.
        DrawMode = TreeViewDrawMode.OwnerDrawAll;
        // Binding runs ApplyTheme now and again on each theme change.
        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>Never exposes the native border.</summary>
    [DefaultValue(BorderStyle.None)]
    public new BorderStyle BorderStyle
    {
        get => base.BorderStyle;
        set => base.BorderStyle = value;
    }

    /// <summary>Line drawing is off; the theme draws none and can't color legacy glyphs.</summary>
    [DefaultValue(false)]
    public new bool ShowLines
    {
        get => base.ShowLines;
        set => base.ShowLines = value;
    }

    /// <summary>Selection highlights the full row width, as comparable shells do.</summary>
    [DefaultValue(true)]
    public new bool FullRowSelect
    {
        get => base.FullRowSelect;
        set => base.FullRowSelect = value;
    }

    /// <summary>Selection stays visible when the control loses focus.</summary>
    [DefaultValue(false)]
    public new bool HideSelection
    {
        get => base.HideSelection;
        set => base.HideSelection = value;
    }

    /// <summary>Per-item height in DPI-independent points.</summary>
    [DefaultValue(28)]
    public new int ItemHeight
    {
        get => _itemHeight;
        set
        {
            _itemHeight = value;
            ApplyDpiMetrics();
        }
    }

    /// <summary>Per-level indent in DPI-independent points.</summary>
    [DefaultValue(20)]
    public new int Indent
    {
        get => _indent;
        set
        {
            _indent = value;
            ApplyDpiMetrics();
        }
    }

    /// <summary>Sets the scaled <see cref="TreeView.ItemHeight"/> and <see cref="TreeView.Indent"/>.</summary>
    private void ApplyDpiMetrics()
    {
        // Setting the base properties scales the stored points for this control's DPI.
        base.ItemHeight = DpiScale.Scale(this, _itemHeight);
        base.Indent = DpiScale.Scale(this, _indent);
    }

    /// <summary>Re-applies the per-monitor scaled item height and indent after a DPI change.</summary>
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ApplyDpiMetrics();
    }

    /// <summary>Rows are owner-drawn by default.</summary>
    [DefaultValue(TreeViewDrawMode.OwnerDrawAll)]
    public new TreeViewDrawMode DrawMode
    {
        get => base.DrawMode;
        set => base.DrawMode = value;
    }

    /// <summary>
    /// The font comes from the theme, so the designer never writes it.
    /// </summary>
    private bool ShouldSerializeFont() => false;

    /// <summary>Restores the themed font instead of exposing the native font reset.</summary>
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

    /// <summary>Background is theme-bound, so the designer must not serialize a value.</summary>
    private bool ShouldSerializeBackColor() => false;

    /// <summary>Re-applies the themed background.</summary>
    public override void ResetBackColor() => ApplyTheme();

    /// <summary>Foreground is theme-bound, so the designer must not serialize a value.</summary>
    private bool ShouldSerializeForeColor() => false;

    /// <summary>Re-applies the themed foreground.</summary>
    public override void ResetForeColor() => ApplyTheme();

    /// <summary>Line color is outside the theme value set, so it is not serialized.</summary>
    private bool ShouldSerializeLineColor() => false;

    private void ResetLineColor() => ApplyTheme();

    private void ApplyTheme()
    {
        int themedItemHeight = QuaberiaMetrics.TreeViewItemHeight;
        // A theme change moves the default height, but a height the user set away from the old
        // default is kept; only an untouched height follows the theme.
        if (themedItemHeight != _appliedItemHeight)
        {
            // Equal to the last applied default means the height was never customized, so it
            // tracks the new theme value.
            if (_itemHeight == _appliedItemHeight)
            {
                ItemHeight = themedItemHeight;
            }
            _appliedItemHeight = themedItemHeight;
        }

        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundLayer;
        ForeColor = p.TextPrimary;
        LineColor = p.StrokeDefault;
        // Native theming needs a handle; before one exists, OnHandleCreated applies it.
        if (IsHandleCreated)
        {
            UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
            Invalidate();
        }
    }

    /// <summary>Applies the system explorer theme and scrollbar dark preference.</summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
        // Caches the scroll style bits so later client resizes can re-theme the scrollbars from
        // them.
        _scrollStyleCache = UxTheme.GetScrollStyles(Handle);
        // Scaling is repeated here since the handle's DPI may differ from the construction-time
        // value.
        ApplyDpiMetrics();
    }

    /// <summary>Keeps native scrollbars on the active theme when the view's client area resizes.</summary>
    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        if (IsHandleCreated)
        {
            // The client size changes when scrollbars appear or disappear, so they are re-themed
            // with the cached styles.
            UxTheme.RefreshScrollBarTheme(Handle, QuaberiaTheme.IsDark, ref _scrollStyleCache, "Explorer");
        }
    }

    /// <summary>Left padding, rhythm-aligned, before a row's content.</summary>
    private int LeftPadding => DpiScale.Scale(this, 10);

    /// <summary>Width reserved for the check box state zone; zero unless check boxes are on.</summary>
    private int StateZoneWidth => CheckBoxes ? DpiScale.Scale(this, 16) : 0;

    /// <summary>Bounds of a node's expander zone, centered on its indent column.</summary>
    private Rectangle ChevronRect(TreeNode node)
    {
        // The expander column is one scaled indent wide and sits left of the check box band,
        // shifted right by the row padding; Math.Max keeps root rows from going negative.
        var size = base.Indent;
        var bounds = node.Bounds;
        // The rectangle keeps the node's full row height so the glyph centers vertically.
        return new Rectangle(Math.Max(0, bounds.Left - StateZoneWidth - size + LeftPadding), bounds.Top, size, bounds.Height);
    }

    /// <summary>Bounds of a node's check box.</summary>
    private Rectangle CheckBoxRect(TreeNode node)
    {
        var size = DpiScale.Scale(this, 14);
        var bounds = node.Bounds;
        // The box is centered vertically in the row; a 14-pixel box in a 28-pixel row starts 7
        // down.
        return new Rectangle(
            bounds.Left - StateZoneWidth + LeftPadding,
            bounds.Top + ((bounds.Height - size) / 2),
            size,
            size);
    }

    /// <summary>Toggles a node from its painted chevron, or its check state from its painted check box.</summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            var hit = HitTest(e.Location);
            var toggled = false;
            // A hit the native control already reports as PlusMinus is left to base handling, so
            // the node is not toggled twice.
            if (hit.Node is not null && hit.Node.Nodes.Count > 0 && hit.Location != TreeViewHitTestLocations.PlusMinus)
            {
                if (ChevronRect(hit.Node).Contains(e.Location))
                {
                    hit.Node.Toggle();
                    toggled = true;
                }
            }

            // The check box lives in a band left of Node.Bounds.
            if (!toggled && CheckBoxes && hit.Node is not null && hit.Location != TreeViewHitTestLocations.StateImage &&
                CheckBoxRect(hit.Node).Contains(e.Location))
            {
                hit.Node.Checked = !hit.Node.Checked;
            }
        }

        // Base runs after the custom toggles so native selection still follows the click.
        base.OnMouseDown(e);
    }

    /// <summary>Repaints only the rows whose hover state changed.</summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitTest(e.Location).Node;
        // Only a change of hovered node repaints, and both the old and new rows are invalidated so
        // the old highlight is erased.
        if (!ReferenceEquals(hit, _hotNode))
        {
            InvalidateRow(_hotNode);
            _hotNode = hit;
            InvalidateRow(_hotNode);
        }
    }

    /// <summary>Clears the hover state when the pointer leaves.</summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        InvalidateRow(_hotNode);
        _hotNode = null;
    }

    /// <summary>Invalidates one full logical row.</summary>
    private void InvalidateRow(TreeNode? node)
    {
        // A node removed from this tree or moved to another has no row here, so it is skipped.
        if (node is not null && ReferenceEquals(node.TreeView, this))
        {
            Invalidate(new Rectangle(0, node.Bounds.Y, ClientSize.Width, node.Bounds.Height));
        }
    }

    /// <summary>Repaints the checked row so the new state is visible without a full control invalidate.</summary>
    protected override void OnAfterCheck(TreeViewEventArgs e)
    {
        base.OnAfterCheck(e);
        if (e.Node is not null)
        {
            // Only the changed row is repainted, across the full client width.
            Invalidate(new Rectangle(0, e.Node.Bounds.Y, ClientSize.Width, e.Node.Bounds.Height));
        }
    }

    /// <summary>Draws a single themed row: background, accent selection bar, chevron, check box, then text.</summary>
    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
        // Zero-height or null-node draws go to the default painter instead of the themed path.
        if (e.Node is null || e.Bounds.Height <= 0)
        {
            base.OnDrawNode(e);
            return;
        }

        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        var selected = (e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected;

        // The row spans the whole client width, not the node bounds, so the full-row background
        // and selection cover indent and padding.
        var rowBounds = new Rectangle(0, e.Bounds.Y, ClientSize.Width, e.Bounds.Height);

        using (var surface = new SolidBrush(p.BackgroundLayer))
        {
            g.FillRectangle(surface, rowBounds);
        }

        if (selected)
        {
            var selectionBounds = rowBounds;
            // Insetting by 4 and 2 scaled pixels leaves a margin so adjacent selected or hovered
            // rows don't touch.
            selectionBounds.Inflate(-DpiScale.Scale(this, 4), -DpiScale.Scale(this, 2));
            QuaberiaRenderer.FillRoundedRect(
                g,
                QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover),
                selectionBounds,
                DpiScale.ScaleF(this, 4));
            // The accent bar is half the row height and vertically centered; at a 28-pixel row it
            // is 14 high starting 7 down.
            var barHeight = rowBounds.Height / 2;
            var accentBar = new RectangleF(
                rowBounds.X + DpiScale.Scale(this, 5),
                rowBounds.Y + ((rowBounds.Height - barHeight) / 2f),
                DpiScale.ScaleF(this, 3),
                barHeight);
            // A radius of half the bar width gives fully rounded ends.
            QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, accentBar, accentBar.Width / 2f);
        }
        else if (ReferenceEquals(e.Node, _hotNode))
        {
            var hoverBounds = rowBounds;
            hoverBounds.Inflate(-DpiScale.Scale(this, 4), -DpiScale.Scale(this, 2));
            QuaberiaRenderer.FillRoundedRect(
                g,
                QuaberiaRenderer.Over(p.BackgroundLayer, p.FillPressed),
                hoverBounds,
                DpiScale.ScaleF(this, 4));
        }

        var bounds = e.Node.Bounds;
        if (e.Node.Nodes.Count > 0)
        {
            // The glyph swaps between two shapes by expanded state and is drawn only for nodes
            // with children.
            GlyphFont.Draw(g, e.Node.IsExpanded ? GlyphFont.ChevronDown : GlyphFont.ChevronRight, 6.5f, ChevronRect(e.Node), p.TextSecondary);
        }

        if (CheckBoxes)
        {
            var checkRect = CheckBoxRect(e.Node);
            var radius = DpiScale.ScaleF(this, 3f);
            if (e.Node.Checked)
            {
                // Disabled views fill checked boxes with the disabled text color instead of the
                // accent.
                QuaberiaRenderer.FillRoundedRect(g, Enabled ? p.AccentDefault : p.TextDisabled, checkRect, radius);
                GlyphFont.Draw(g, GlyphFont.CheckMark, 7f, checkRect, p.TextOnAccent);
            }
            else
            {
                QuaberiaRenderer.FillRoundedRect(g, p.BackgroundLayer, checkRect, radius);
                QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, checkRect, radius);
            }
        }

        // Text starts at the node bounds plus the row padding, so the chevron and check box sit
        // left of it.
        var textLeft = bounds.X + LeftPadding;
        // Text width is clamped to at least 10 so a narrow or deeply indented row never gets a
        // negative rectangle.
        var textRect = new Rectangle(textLeft, e.Bounds.Y, Math.Max(10, ClientSize.Width - textLeft), e.Bounds.Height);
        TextRenderer.DrawText(g, e.Node.Text, Font, textRect, Enabled ? p.TextPrimary : p.TextDisabled, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
