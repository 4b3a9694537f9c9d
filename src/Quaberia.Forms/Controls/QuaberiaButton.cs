/*
 * A button that paints itself entirely. The constructor turns on user painting, sets the body font
 * and registers ApplyTheme with ThemeBinder. The mouse handlers keep a pressed flag and animate a
 * "hover" value towards 1 or 0. OnPaint reads the palette and that hover value on every paint,
 * picks fill, border and text colours for the variant and enabled state, then draws the rounded
 * shape, the text or image-and-text pair, and the focus ring. Font and colours are left out of
 * designer serialization, so theme values always win.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A button with Standard (raised layer, theme stroke), Subtle (hover wash, no border)
/// and Primary (accent fill) looks. Hover eases in over 150ms and out over 200ms through
/// <see cref="AnimationEngine"/>; press is immediate. Stock <see cref="Button.FlatStyle"/> is
/// hidden from the designer so a form can only produce the programme's button.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaButton), "QuaberiaButton.png")]
public class QuaberiaButton : Button
{
    /// <summary>
    /// Read only by OnPaint, so the setter invalidates to show a new variant at once.
    /// </summary>
    private QuaberiaButtonVariant _variant;
    /// <summary>
    /// Set only by a left-button down; mouse up and mouse leave both clear it, so dragging off the
    /// button drops the pressed look.
    /// </summary>
    private bool _pressed;
    // The control height last applied to Height — lets ApplyTheme tell a theme height
    // change apart from a user-initiated Height edit in the designer.
    private int _appliedHeight = QuaberiaMetrics.ControlHeight;

    public QuaberiaButton()
    {
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint. ResizeRedraw repaints
        // on every size change because the rounded shape depends on Width and Height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = QuaberiaTheme.BodyFont;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    [DefaultValue(4)]
    [Category("Quaberia")]
    public int CornerRadius { get; set; } = 4;

    /// <remarks>
    /// Only Height tracks the theme's ControlHeight, Width is never touched. The height
    /// is only replaced while it still equals the last height applied, so a hand-set
    /// height wins.
    /// </remarks>
    private void ApplyTheme()
    {
        // Worked case: the theme height goes from 32 to 36 at a scale where 32 maps to 48 and 36
        // to 54. A button still 48 tall becomes 54, while one the user set to 60 keeps 60.
        // _appliedHeight becomes 36 either way, so the next change is compared against 36.
        var height = QuaberiaMetrics.ControlHeight;
        if (height != _appliedHeight)
        {
            if (Height == DpiScale.Scale(this, _appliedHeight))
                Height = DpiScale.Scale(this, height);
            _appliedHeight = height;
        }
        // Repaints even when the height is unchanged, since OnPaint reads the palette afresh.
        Invalidate();
    }

    [DefaultValue(QuaberiaButtonVariant.Standard)]
    [Category("Quaberia")]
    public QuaberiaButtonVariant Variant
    {
        get => _variant;
        set
        {
            _variant = value;
            Invalidate();
        }
    }

    /// <summary>Hidden from the designer — setting Flat here would re-enable native painting.</summary>
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new FlatStyle FlatStyle
    {
        get => base.FlatStyle;
        set => base.FlatStyle = value;
    }

    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new FlatButtonAppearance FlatAppearance => base.FlatAppearance;

    /// <summary>
    /// Returning false keeps font and colours out of the designer's generated code, so the theme's
    /// font and palette apply instead of saved values.
    /// </summary>
    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    private bool ShouldSerializeForeColor() => false;

    /// <summary>
    /// Size in unscaled units: 96 wide and the theme's control height tall.
    /// </summary>
    protected override Size DefaultSize => new(96, QuaberiaMetrics.ControlHeight);

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        AnimationEngine.Animate(this, "hover", 1f, 150);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving also ends a press, so releasing outside the button does not keep the pressed
        // fill.
        _pressed = false;
        AnimationEngine.Animate(this, "hover", 0f, 200);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        // Lies between 0 and 1, since the only animation targets are 0 and 1. Lerp blends the
        // resting and hovered fills by it, so 0.5 is halfway.
        var hover = AnimationEngine.Value(this, "hover", 0f);
        var radius = DpiScale.ScaleF(this, CornerRadius);

        // Clearing to the backdrop makes the corners outside the rounded shape match whatever is
        // behind the button.
        var backdrop = QuaberiaRenderer.BackdropOf(this);
        g.Clear(backdrop);

        Color fill, border, text;
        var rect = new RectangleF(0, 0, Width, Height);

        if (!Enabled)
        {
            // Disabled fill is the plain layer on dark palettes and the layer with FillHover laid
            // over it on light ones. A Subtle button then shows only its text.
            fill = p.IsDark ? p.BackgroundLayer : QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover);
            border = p.StrokeSubtle;
            text = p.TextDisabled;
            if (_variant == QuaberiaButtonVariant.Subtle) { fill = Color.Transparent; border = Color.Transparent; }
        }
        else
        {
            switch (_variant)
            {
                case QuaberiaButtonVariant.Primary:
                    // A press switches straight to the tertiary accent with no easing. Otherwise
                    // hover blends the default accent towards the secondary.
                    fill = _pressed ? p.AccentTertiary
                        : QuaberiaRenderer.Lerp(p.AccentDefault, p.AccentSecondary, hover);
                    // The border is the default accent with its lightness shifted by -0.18 on dark
                    // palettes and -0.10 on light ones.
                    border = QuaberiaPalette.AdjustLightness(p.AccentDefault, p.IsDark ? -0.18f : -0.10f);
                    text = p.TextOnAccent;
                    break;
                case QuaberiaButtonVariant.Subtle:
                    fill = _pressed
                        ? QuaberiaRenderer.Over(backdrop, p.FillPressed)
                        : QuaberiaRenderer.Lerp(backdrop, QuaberiaRenderer.Over(backdrop, p.FillHover), hover);
                    border = Color.Transparent;
                    text = p.TextPrimary;
                    break;
                default:
                    var baseFill = p.BackgroundLayer;
                    var hovered = QuaberiaRenderer.Over(baseFill, p.FillHover);
                    fill = _pressed ? QuaberiaRenderer.Over(baseFill, p.FillPressed)
                        : QuaberiaRenderer.Lerp(baseFill, hovered, hover);
                    // IsDefault is true when this is the form's accept button, which gets an
                    // accent border.
                    border = IsDefault ? p.AccentDefault : p.StrokeDefault;
                    text = p.TextPrimary;
                    break;
            }
        }

        QuaberiaRenderer.FillRoundedRect(g, fill, rect, radius);
        // A transparent border is skipped, so Subtle buttons get no outline.
        if (border.A > 0) QuaberiaRenderer.DrawRoundedRect(g, border, 1f, rect, radius);

        var textRect = ClientRectangle;
        // Leaves 8 scaled pixels of padding on each side for the text.
        textRect.Inflate(-DpiScale.Scale(this, 8), 0);
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        // With keyboard cues off, an ampersand in Text draws without its mnemonic underline.
        if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;

        // Image and text are laid out side by side and centred as a pair.
        if (Image is not null)
        {
            var textSize = TextRenderer.MeasureText(g, Text, Font);
            // Worked case at unit scale: a 16-wide image, 40-wide text and a 6 gap give a total of
            // 62. With textRect at X 8 and 80 wide, the image starts at 17 and the text at 39.
            var gap = string.IsNullOrEmpty(Text) ? 0 : DpiScale.Scale(this, 6);
            var totalWidth = Image.Width + gap + (string.IsNullOrEmpty(Text) ? 0 : textSize.Width);
            var imgX = textRect.X + (textRect.Width - totalWidth) / 2;
            var imgY = (Height - Image.Height) / 2;
            if (Enabled) g.DrawImage(Image, imgX, imgY, Image.Width, Image.Height);
            else ControlPaint.DrawImageDisabled(g, Image, imgX, imgY, Color.Transparent);
            var textBounds = new Rectangle(imgX + Image.Width + gap, textRect.Y, textSize.Width, textRect.Height);
            // The text box is exactly the measured width, so only vertical centring is passed.
            TextRenderer.DrawText(g, Text, Font, textBounds, text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
        else
        {
            TextRenderer.DrawText(g, Text, Font, textRect, text, flags);
        }

        // The ring appears only when focused and the system shows focus cues.
        if (Focused && ShowFocusCues)
            QuaberiaRenderer.DrawFocusRing(g, ClientRectangle, radius);
    }
}
