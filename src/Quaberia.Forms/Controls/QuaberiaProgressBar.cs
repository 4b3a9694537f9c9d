/*
 * Draws a thin rounded track with either a proportional accent fill or a sliding marquee block.
 * The Minimum, Maximum and Value setters keep minimum ≤ value ≤ maximum, and each one repaints.
 * The marquee runs through AnimationEngine under the key "marquee". Style and visibility changes
 * start it, and it stops when the bar is hidden or switched away from Marquee. OnPaint reads the
 * animation's current value to place the block.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Themed progress bar — public surface mirrors <see cref="ProgressBar"/>:
/// Minimum/Maximum/Value/Style/Increment. Continuous fill paints the value
/// fraction over a rounded track; Marquee loops a sliding block over a
/// 1600ms pulse.
/// </summary>
[DefaultProperty(nameof(Value))]
[ToolboxBitmap(typeof(QuaberiaProgressBar), "QuaberiaProgressBar.png")]
public class QuaberiaProgressBar : Control
{
    /// <summary>
    /// Kept ordered as _minimum ≤ _value ≤ _maximum by the three setters.
    /// </summary>
    private int _minimum;
    private int _maximum = 100;
    private int _value;
    private QuaberiaProgressBarStyle _style;

    public QuaberiaProgressBar()
    {
        // AnimationEngine owns the paint timer; the control paints its own
        // backdrop and supports a transparent back color.
        SetStyle(ControlStyles.UserPaint
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        // Not focusable and out of the tab order, so the bar is display only.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = Color.Transparent;

        ThemeBinder.Bind(this, Invalidate);
    }

    /// <summary>
    /// The 4px default height equals the unscaled bar height drawn in OnPaint.
    /// </summary>
    protected override Size DefaultSize => new(200, 4);

    /// <summary>
    /// The back color is not serialized, and resetting it returns to Transparent rather than the
    /// Control default.
    /// </summary>
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;

    [DefaultValue(0)]
    public int Minimum
    {
        get => _minimum;
        set
        {
            _minimum = value;
            if (_maximum < value)
            {
                _maximum = value;
            }
            // Raising Minimum drags Maximum and Value up with it: with a 0..100 range and a value
            // of 50, setting Minimum to 150 gives 150..150 with a value of 150.
            _value = Math.Max(_value, value);
            Invalidate();
        }
    }

    [DefaultValue(100)]
    public int Maximum
    {
        get => _maximum;
        set
        {
            _maximum = value;
            if (_minimum > value)
            {
                _minimum = value;
            }
            // Lowering Maximum pulls Minimum and Value down the same way.
            _value = Math.Min(_value, value);
            Invalidate();
        }
    }

    [DefaultValue(0)]
    public int Value
    {
        get => _value;
        set
        {
            // Clamps to the range, so Increment, which goes through this setter, stops at Maximum
            // instead of overshooting.
            _value = Math.Max(_minimum, Math.Min(_maximum, value));
            Invalidate();
        }
    }

    [DefaultValue(QuaberiaProgressBarStyle.Continuous), Category("Quaberia")]
    public QuaberiaProgressBarStyle Style
    {
        get => _style;
        set
        {
            _style = value;
            // The marquee pulse starts only while visible, and OnVisibleChanged starts it later
            // once the bar is shown.
            if (value == QuaberiaProgressBarStyle.Marquee && Visible)
            {
                AnimationEngine.Pulse(this, "marquee", 1600);
            }
            else
            {
                AnimationEngine.Stop(this, "marquee");
            }
            Invalidate();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Hiding stops the animation whatever the style, while showing restarts it only for
        // Marquee.
        if (_style == QuaberiaProgressBarStyle.Marquee && Visible)
        {
            AnimationEngine.Pulse(this, "marquee", 1600);
        }
        else if (!Visible)
        {
            AnimationEngine.Stop(this, "marquee");
        }
    }

    public void Increment(int amount)
    {
        Value = _value + amount;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;

        // The control paints its own backdrop because its back color is transparent.
        g.Clear(QuaberiaRenderer.BackdropOf(this));

        // The bar is 4 logical px, scaled, but never taller than the control, so a 2px-high
        // control draws a 2px bar, vertically centered.
        var barHeight = Math.Min(Height, DpiScale.Scale(this, 4));
        var bar = new RectangleF(0, (Height - barHeight) / 2f, Width, barHeight);
        // Half the bar height gives fully rounded ends.
        var radius = barHeight / 2f;

        // Track
        QuaberiaRenderer.FillRoundedRect(g, p.IsDark ? p.BackgroundLayerAlt : p.StrokeSubtle, bar, radius);

        if (_style == QuaberiaProgressBarStyle.Marquee)
        {
            // With Width 200 the block is 60 wide and x = -60 + t·320. At t = 0 the block lies
            // wholly left of the bar and the intersection is empty, so nothing is drawn. At t = 1
            // it sits at x = 260, past the right end.
            var t = AnimationEngine.Value(this, "marquee", 0f);
            var fillW = Width * 0.3f;
            var x = -fillW + t * (Width + fillW * 2);
            var block = new RectangleF(x, bar.Y, fillW, barHeight);
            block.Intersect(bar);
            if (block.Width > 0)
            {
                QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, block, radius);
            }
        }
        else
        {
            // Nothing is drawn when the range is empty, which also avoids dividing by zero, or
            // when the value sits at the minimum. With a 0..200 range, a value of 50 and a width
            // of 200, frac is 0.25 and the fill is 50 wide.
            if (_maximum > _minimum && _value > _minimum)
            {
                var frac = (float)(_value - _minimum) / (_maximum - _minimum);
                var fill = new RectangleF(bar.X, bar.Y, bar.Width * frac, barHeight);
                QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, fill, radius);
            }
        }
    }
}
