/*
 * A check box painted wholly by OnPaint as a rounded box, a tick or dash, and the label. Mouse
 * enter and leave flip a hover flag and repaint at once. A CheckState change animates a "check"
 * value towards 1 or 0, and OnPaint grows the tick with it. GetPreferredSize uses the same box,
 * gap and focus padding as the paint layout, so the measured size matches what is drawn.
 */
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A check box with a rounded-square indicator that fills from the accent colour and
/// draws a tick glyph (or an indeterminate dash) when checked.
///
/// Design notes:
/// - The tick animates <i>only on a CheckState change</i> (OnCheckStateChanged).
/// - Hover is tracked via OnMouseEnter/Leave with no motion — the hover colours
///   switch immediately.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaCheckBox), "QuaberiaCheckBox.png")]
public class QuaberiaCheckBox : CheckBox
{
    /// <summary>
    /// Picks the hover colours in OnPaint, both checked and unchecked.
    /// </summary>
    private bool _hovered;

    public QuaberiaCheckBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        // A transparent back colour lets OnPaint clear to the backdrop behind the control.
        BackColor = Color.Transparent;
        Font = QuaberiaTheme.BodyFont;
        // A theme change only needs a repaint, because every colour is read from the palette
        // during OnPaint.
        ThemeBinder.Bind(this, Invalidate);
    }

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;

    /// <summary>
    /// Box, gap and focus padding are 20, 8 and 4 units, scaled per DPI on each read.
    /// </summary>
    private int BoxSize => DpiScale.Scale(this, 20);
    private int Gap => DpiScale.Scale(this, 8);
    private int FocusPad => DpiScale.Scale(this, 4);

    protected override Size DefaultSize => new(120, 24);

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = false;
        Invalidate();
    }

    protected override void OnCheckStateChanged(EventArgs e)
    {
        base.OnCheckStateChanged(e);
        // Drives the tick's size-pop in (see OnPaint).
        AnimationEngine.Animate(this, "check", CheckState == CheckState.Unchecked ? 0f : 1f, 150);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text, Font);
        var pad = FocusPad;
        // Worked case at unit scale with text measuring 50×17: the width is 4+20+8+50+4 = 86 and
        // the height is max(28, 21) = 28.
        return new Size(pad + BoxSize + Gap + text.Width + pad, Math.Max(BoxSize + 2 * pad, text.Height + 4));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        // The fallback matches the settled state, so an unanimated control still draws a full
        // tick.
        var check = AnimationEngine.Value(this, "check", CheckState == CheckState.Unchecked ? 0f : 1f);
        var radius = DpiScale.ScaleF(this, 4);
        g.Clear(QuaberiaRenderer.BackdropOf(this));

        // Inset by FocusPad so the focus ring, inflated 3 around the box, stays inside the
        // control.
        var box = new Rectangle(FocusPad, (Height - BoxSize) / 2, BoxSize, BoxSize);
        // Indeterminate counts as checked here, so the dash sits on the accent fill.
        var isChecked = CheckState != CheckState.Unchecked;

        Color fill, border;
        if (!Enabled)
        {
            fill = isChecked ? p.TextDisabled : Color.Transparent;
            border = p.TextDisabled;
        }
        else if (isChecked)
        {
            fill = _hovered ? p.AccentSecondary : p.AccentDefault;
            border = fill;
        }
        else
        {
            fill = _hovered ? QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover) : p.BackgroundLayer;
            border = _hovered ? p.TextSecondary : p.StrokeDefault;
        }

        QuaberiaRenderer.FillRoundedRect(g, fill, box, radius);
        QuaberiaRenderer.DrawRoundedRect(g, border, 1f, box, radius);

        // The tick grows with the check animation rather than appearing at full size.
        if (CheckState == CheckState.Checked && check > 0.05f)
        {
            // The tick size grows from 4 towards 9.5 as check runs to 1, and is skipped below
            // 0.05.
            var tick = 4f + 5.5f * check;
            GlyphFont.Draw(g, GlyphFont.CheckMark, tick, box, Enabled ? p.TextOnAccent : p.BackgroundLayer);
        }
        else if (CheckState == CheckState.Indeterminate)
        {
            // With BoxSize 20 the dash is 9 wide and 2 tall, offset 5 from the left and starting 9
            // from the top of the box.
            var dashWidth = (int)(BoxSize * 0.45f);
            var dash = new Rectangle(box.X + (BoxSize - dashWidth) / 2, box.Y + BoxSize / 2 - 1, dashWidth, 2);
            using var b = new SolidBrush(Enabled ? p.TextOnAccent : p.BackgroundLayer);
            g.FillRectangle(b, dash);
        }

        // The text fills the rest of the width after the box and gap, with an ellipsis when it is
        // too long.
        var textRect = new Rectangle(box.Right + Gap, 0, Width - box.Right - Gap, Height);
        var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.EndEllipsis;
        if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
        TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? p.TextPrimary : p.TextDisabled, flags);

        // The ring surrounds only the box, inflated by 3 with a radius 2 larger.
        if (Focused && ShowFocusCues)
            QuaberiaRenderer.DrawFocusRing(g, Rectangle.Inflate(box, 3, 3), radius + 2f);
    }
}
