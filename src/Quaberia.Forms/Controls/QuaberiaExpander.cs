/*
 * A card with a clickable header that switches between full height and header-only height, with
 * user content in ContentPanel. Setting Expanded calls UpdateHeight, which sets Height and
 * ContentPanel visibility. It also starts a "chevron" animation that OnPaint samples to choose the
 * up or down glyph. OnLayout places ContentPanel below the header. The control owns its height:
 * ScaleControl leaves it out, and UpdateHeight runs again on handle creation and DPI changes.
 */
using System.ComponentModel;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A Fluent-style expander: a rounded-medium card with a header row containing a
/// title and a chevron, which expands content below it. The height changes at once;
/// the chevron state is animated over 167ms.
/// </summary>
[DefaultProperty(nameof(HeaderText))]
[ToolboxBitmap(typeof(QuaberiaExpander), "QuaberiaExpander.png")]
public class QuaberiaExpander : Control
{
    private bool _headerHovered;
    private bool _expanded = true;
    /// <summary>
    /// Stored in unscaled units; UpdateHeight scales it with DpiScale.
    /// </summary>
    private int _expandedHeight = 200;
    private string _headerText = "Expander";

    public event EventHandler? ExpandedChanged;

    public QuaberiaExpander()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        ContentPanel = new Panel
        {
            BackColor = Color.Transparent,
        };
        Controls.Add(ContentPanel);

        Font = QuaberiaTheme.BodyFont;

        // ApplyTheme is the theme callback; it resets the colours and repaints.
        ThemeBinder.Bind(this, ApplyTheme);
        // _expanded starts true, so the initial height is the scaled expanded height.
        UpdateHeight();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Re-assert the owned height once the handle exists.
        UpdateHeight();
    }

    /// <summary>The container the user populates with content.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Panel ContentPanel { get; }

    private int HeaderHeight => DpiScale.Scale(this, 44);

    protected override Size DefaultSize => new(320, 200);

    /// <summary>
    /// The expander owns its height (header height when collapsed, full height when
    /// expanded), so the height is left out of ScaleControl.
    /// </summary>
    protected override void ScaleControl(SizeF factor, BoundsSpecified specified) =>
        base.ScaleControl(factor, specified & ~BoundsSpecified.Height);

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    [DefaultValue("Expander"), Category("Quaberia")]
    public string HeaderText
    {
        get => _headerText;
        // Null is stored as an empty string, so painting never receives null.
        set { _headerText = value ?? string.Empty; Invalidate(); }
    }

    [DefaultValue(true), Category("Quaberia")]
    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            // The animation target is 1 when expanded and 0 when collapsed, over 167 ms. Height
            // changes immediately, without waiting for it.
            AnimationEngine.Animate(this, "chevron", value ? 1f : 0f, 167);
            UpdateHeight();
            ExpandedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [DefaultValue(200), Category("Quaberia")]
    public int ExpandedHeight
    {
        get => _expandedHeight;
        // Values below 52 are raised to 52, which keeps the expanded card taller than the 44
        // header. For example, setting 30 stores 52.
        set { _expandedHeight = Math.Max(52, value); UpdateHeight(); }
    }

    private void UpdateHeight()
    {
        Height = _expanded ? DpiScale.Scale(this, _expandedHeight) : HeaderHeight;
        ContentPanel.Visible = _expanded;
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        UpdateHeight();
    }

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundLayer;
        ForeColor = p.TextPrimary;
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (ContentPanel == null) return;
        int inset = DpiScale.Scale(this, 1);
        // The panel is inset 1px on the left, right and bottom so the card border stays visible.
        // When collapsed, Height equals HeaderHeight and the height would be -1, so it is clamped
        // to 0.
        ContentPanel.SetBounds(inset, HeaderHeight, Width - inset * 2, Math.Max(0, Height - HeaderHeight - inset));
    }

    private Rectangle HeaderRect() => new(0, 0, Width, HeaderHeight);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool hot = HeaderRect().Contains(e.Location);
        if (hot != _headerHovered)
        {
            _headerHovered = hot;
            // Only the header band is repainted on a hover change.
            Invalidate(HeaderRect());
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_headerHovered) { _headerHovered = false; Invalidate(HeaderRect()); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (HeaderRect().Contains(e.Location))
            Expanded = !Expanded;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        float radius = DpiScale.ScaleF(this, 8f);
        var bounds = new RectangleF(0, 0, Width, Height);

        g.Clear(QuaberiaRenderer.BackdropOf(this));
        QuaberiaRenderer.FillRoundedRect(g, p.BackgroundLayer, bounds, radius);
        QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, bounds, radius);

        if (_headerHovered)
        {
            // Thin inset hover so the header row reads as a row, not a separate card.
            var hoverRect = new RectangleF(1, 1, Width - 2, HeaderHeight - 2);
            QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover),
                hoverRect, radius - 1f);
        }

        var titleRect = new Rectangle(DpiScale.Scale(this, 16), 0, Width - DpiScale.Scale(this, 60), HeaderHeight);
        TextRenderer.DrawText(g, _headerText, QuaberiaTheme.BodyStrongFont, titleRect,
            Enabled ? p.TextPrimary : p.TextDisabled,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // Chevron switches between down (collapsed) and up (expanded)
        float turn = AnimationEngine.Value(this, "chevron", _expanded ? 1f : 0f);
        int glyphSize = DpiScale.Scale(this, 24);
        var chevronRect = new Rectangle(Width - glyphSize - DpiScale.Scale(this, 14),
            (HeaderHeight - glyphSize) / 2, glyphSize, glyphSize);
        GlyphFont.Draw(g, turn > 0.5f ? GlyphFont.ChevronUp : GlyphFont.ChevronDown,
            7f, chevronRect, p.TextSecondary);

        if (_expanded)
        {
            // Faint divider above the content area
            using var pen = new Pen(p.StrokeSubtle);
            // The divider is drawn on the last row of the header band, inside the 1px border.
            g.DrawLine(pen, 1, HeaderHeight - 1, Width - 2, HeaderHeight - 1);
        }
    }
}
