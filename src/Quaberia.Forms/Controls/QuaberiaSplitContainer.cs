/*
 * Paints a split container's splitter bar over the themed background: a one-pixel line along the
 * bar's centre and, while the pointer is over the bar, three dots along that centre. The hover
 * state is tracked in OnMouseMove and OnMouseLeave, which repaint only the splitter rectangle when
 * the state flips. The BackColor comes from the palette whenever the theme changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A themed <see cref="SplitContainer"/>: the themed background with a
/// hairline separator and grab dots on hover.
/// </summary>
[System.Drawing.ToolboxBitmap(typeof(QuaberiaSplitContainer), "QuaberiaSplitContainer.png")]
public class QuaberiaSplitContainer : SplitContainer
{
    private bool _splitterHovered;

    public QuaberiaSplitContainer()
    {
        DoubleBuffered = true;
        SplitterWidth = 6;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>
    /// The default of 6 matches the constructor, so the designer writes the value only when it
    /// differs.
    /// </summary>
    [System.ComponentModel.DefaultValue(6)]
    public new int SplitterWidth
    {
        get => base.SplitterWidth;
        set => base.SplitterWidth = value;
    }

    private bool ShouldSerializeBackColor() => false;
    /// <summary>
    /// Resetting puts back the palette colour instead of the stock default.
    /// </summary>
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundBase;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only a flip of the state invalidates, so moving within or outside the bar causes no
        // repaint.
        bool hovered = SplitterRectangle.Contains(e.Location);
        if (hovered != _splitterHovered)
        {
            _splitterHovered = hovered;
            Invalidate(SplitterRectangle);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_splitterHovered)
        {
            _splitterHovered = false;
            Invalidate(SplitterRectangle);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        var s = SplitterRectangle;
        // An empty splitter rectangle leaves nothing to draw.
        if (s.Width <= 0 || s.Height <= 0) return;

        // A hairline down the middle of the bar.
        using (var line = new Pen(p.StrokeDefault))
        {
            if (Orientation == Orientation.Vertical)
            {
                // For a vertical bar at X 200 with Width 6, the line runs at x 203.
                int x = s.X + s.Width / 2;
                g.DrawLine(line, x, s.Top, x, s.Bottom);
            }
            else
            {
                int y = s.Y + s.Height / 2;
                g.DrawLine(line, s.Left, y, s.Right, y);
            }
        }

        // Three grab dots on hover, so the bar reads as draggable.
        if (_splitterHovered)
        {
            int nub = DpiScale.Scale(this, 3);
            int spread = DpiScale.Scale(this, 8);
            using var brush = new SolidBrush(p.TextSecondary);
            // The dots sit at offsets of -1, 0 and +1 spreads along the bar from its centre, each
            // dot being a circle of nub size centred on that point.
            for (int i = -1; i <= 1; i++)
            {
                float cx, cy;
                if (Orientation == Orientation.Vertical)
                {
                    cx = s.X + s.Width / 2f;
                    cy = s.Y + s.Height / 2f + i * spread;
                }
                else
                {
                    cx = s.X + s.Width / 2f + i * spread;
                    cy = s.Y + s.Height / 2f;
                }
                g.FillEllipse(brush, cx - nub / 2f, cy - nub / 2f, nub, nub);
            }
        }
    }
}
