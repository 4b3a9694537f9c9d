/*
 * Paints a GroupBox as a rounded card with its caption inside the top band. Child controls are
 * placed in a rectangle built only from Padding, whose top uses the group-box header height so
 * children start below the title. The theme callback sets the colours, lays out again and
 * repaints.
 */
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A card-style group box: rounded medium corners, the **BackgroundLayer**, a
/// 1px **StrokeDefault** border, and compact padding.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaGroupBox), "QuaberiaGroupBox.png")]
public class QuaberiaGroupBox : GroupBox
{
    public QuaberiaGroupBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        Font = QuaberiaTheme.BodyFont;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>
    /// The top padding reserves the caption row, and the other three sides use the card padding.
    /// </summary>
    protected override Padding DefaultPadding => new(QuaberiaMetrics.CardPadding, QuaberiaMetrics.GroupBoxHeaderHeight,
        QuaberiaMetrics.CardPadding, QuaberiaMetrics.CardPadding);

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundLayer;
        ForeColor = p.TextPrimary;
        // Layout runs again before the repaint after the theme colours are applied.
        PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// This replaces GroupBox's own caption and border insets with Padding alone. For a 300x200 box
    /// with padding (12, 40, 12, 12), the result is (12, 40, 276, 148); sizes never go below 0.
    /// </summary>
    public override Rectangle DisplayRectangle =>
        new(Padding.Left, Padding.Top,
            Math.Max(0, Width - Padding.Horizontal), Math.Max(0, Height - Padding.Top - Padding.Bottom));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        // Paint our own surface.
        g.Clear(QuaberiaRenderer.BackdropOf(this));
        var bounds = new RectangleF(0, 0, Width, Height);
        float radius = DpiScale.ScaleF(this, 8f);
        QuaberiaRenderer.FillRoundedRect(g, p.BackgroundLayer, bounds, radius);
        QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, bounds, radius);

        // Card title is an embedded header, not a legend border break.
        var titleRect = new Rectangle(DpiScale.Scale(this, 16), DpiScale.Scale(this, 14), Width - DpiScale.Scale(this, 32), DpiScale.Scale(this, 22));
        TextRenderer.DrawText(g, Text, QuaberiaTheme.BodyStrongFont, titleRect,
            Enabled ? p.TextPrimary : p.TextDisabled,
            TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
