/*
 * Draws a radio button entirely in OnPaint: a ring, or a filled circle with a centre dot, then the
 * text and focus ring. Mouse enter and leave set a hover flag and repaint. A change of Checked
 * starts an AnimationEngine value named "dot" toward 1 or 0, and OnPaint reads it each frame to
 * size the dot. Theme changes only trigger a repaint, because colours are read from the palette at
 * paint time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Themed circular option button. The dot animates on selection change;
/// focus uses the brand ring.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaRadioButton), "QuaberiaRadioButton.png")]
public class QuaberiaRadioButton : RadioButton
{
    private bool _hovered;

    public QuaberiaRadioButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = QuaberiaTheme.BodyFont;
        ThemeBinder.Bind(this, Invalidate);
    }

    // Font + colours themed at runtime: never serialize.
    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;

    private int CircleSize => DpiScale.Scale(this, 20);
    private int Gap => DpiScale.Scale(this, 8);
    private int FocusPad => DpiScale.Scale(this, 4);

    protected override Size DefaultSize => new(120, 24);

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hovered = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hovered = false; Invalidate(); }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        AnimationEngine.Animate(this, "dot", Checked ? 1f : 0f, 167);
    }

    /// <summary>
    /// Width is the focus padding on both sides plus circle, gap and text; height fits the padded
    /// circle or the text plus 4. With pad 4, circle 20, gap 8 and text 60×15: width 96, height
    /// max(28, 19) = 28.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var textSize = TextRenderer.MeasureText(Text, Font);
        int pad = FocusPad;
        return new Size(pad + CircleSize + Gap + textSize.Width + pad,
            Math.Max(CircleSize + 2 * pad, textSize.Height + 4));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        float amount = AnimationEngine.Value(this, "dot", Checked ? 1f : 0f);
        // The surface is user painted with a transparent BackColor, so it is first cleared to the
        // colour QuaberiaRenderer.BackdropOf gives.
        g.Clear(QuaberiaRenderer.BackdropOf(this));

        // Vertically centred: with Height 24 and circle 20, the top is at 2.
        var circle = new Rectangle(FocusPad, (Height - CircleSize) / 2, CircleSize, CircleSize);
        // The old smoothing mode is saved and restored after the circles so that the text drawing
        // below is unaffected.
        var oldSmoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        Color ringColor = !Enabled ? p.TextDisabled
            : Checked ? (_hovered ? p.AccentSecondary : p.AccentDefault)
            : (_hovered ? p.TextSecondary : p.StrokeDefault);

        if (!Checked)
        {
            Color fill = !Enabled ? Color.Transparent
                : _hovered ? QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover)
                : p.BackgroundLayer;
            // A disabled, unchecked button has a transparent fill, so the fill is skipped and only
            // the ring is drawn.
            if (fill.A > 0)
                using (var brush = new SolidBrush(fill))
                    g.FillEllipse(brush, circle);
            using var pen = new Pen(ringColor, 1f);
            var inset = circle;
            // A shrink of 1 pixel keeps the centred 1-pixel pen stroke inside the circle bounds.
            inset.Inflate(-1, -1);
            g.DrawEllipse(pen, inset);
        }
        else
        {
            using (var ring = new SolidBrush(ringColor))
                g.FillEllipse(ring, circle);
            // The dot settles at 36% of the circle, shrinking in from 46%
            // as the check animates.
            float dotSize = CircleSize * (0.36f + 0.10f * (1f - amount));
            float inset2 = (CircleSize - dotSize) / 2f;
            var dot = new RectangleF(circle.X + inset2, circle.Y + inset2, dotSize, dotSize);
            Color dotColor = Enabled ? (p.IsDark ? p.TextOnAccent : Color.White) : p.BackgroundLayer;
            using (var dotBrush = new SolidBrush(dotColor))
                g.FillEllipse(dotBrush, dot);
        }

        g.SmoothingMode = oldSmoothing;

        var textRect = new Rectangle(circle.Right + Gap, 0, Width - circle.Right - Gap, Height);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.SingleLine;
        // When keyboard cues are hidden, '&' still marks a mnemonic but its underline is not
        // drawn.
        if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
        TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? p.TextPrimary : p.TextDisabled, flags);

        // The ring is the circle grown by 3, with a radius of half the circle plus 3, so it stays
        // concentric with the circle.
        if (Focused && ShowFocusCues)
            QuaberiaRenderer.DrawFocusRing(g, Rectangle.Inflate(circle, 3, 3), CircleSize / 2f + 3);
    }
}
