/*
 * Draws a spinning accent arc while the ring is Active. Changes to Active or to visibility start
 * or stop the AnimationEngine pulse keyed "spin" (1400). OnPaint clears to the backdrop and, when
 * active, turns the pulse value into the arc's start angle and sweep.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Themed indeterminate progress ring (spinner) — 32px default, ~3px accent
/// arc rotating over a 1400ms pulse. Replaces the classic
/// <c>PictureBox.Image</c> spinner. Hidden ⇒ animation stops.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaProgressRing), "QuaberiaProgressRing.png")]
public class QuaberiaProgressRing : Control
{
    /// <summary>
    /// The constructor starts no pulse; one starts only when Active is set or when the control
    /// becomes visible.
    /// </summary>
    private bool _active = true;

    public QuaberiaProgressRing()
    {
        SetStyle(ControlStyles.UserPaint
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = Color.Transparent;

        ThemeBinder.Bind(this, Invalidate);
    }

    protected override Size DefaultSize => new(32, 32);

    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;

    [DefaultValue(true), Category("Quaberia")]
    public bool Active
    {
        get => _active;
        set
        {
            _active = value;
            if (value && Visible)
            {
                AnimationEngine.Pulse(this, "spin", 1400);
            }
            else
            {
                AnimationEngine.Stop(this, "spin");
            }
            Invalidate();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (_active && Visible)
        {
            AnimationEngine.Pulse(this, "spin", 1400);
        }
        else if (!Visible)
        {
            AnimationEngine.Stop(this, "spin");
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;

        g.Clear(QuaberiaRenderer.BackdropOf(this));

        // An inactive ring paints only its backdrop.
        if (!_active)
        {
            return;
        }

        var t = AnimationEngine.Value(this, "spin", 0f);
        var stroke = DpiScale.ScaleF(this, 3f);
        // Insetting by half the stroke plus 1px keeps the round-capped arc inside the bounds. With
        // a 3px stroke the inset is 2.5, so a 32px control draws a 27px arc box.
        var inset = stroke / 2 + 1;
        var arc = new RectangleF(inset, inset, Width - inset * 2, Height - inset * 2);
        // Below 4px the arc is too small to draw, so the control is left as bare backdrop.
        if (arc.Width < 4 || arc.Height < 4)
        {
            return;
        }

        // Sweep 70-270 breathes with progress; rotation continuous.
        var start = (t * 540) % 360;
        // start advances 540 degrees per unit of t and wraps to 0–360. sweep is 70 at t = 0 and
        // 270 at t = 0.5, where sin is 1 and start is also 270.
        var sweep = 70 + 200 * (float)Math.Abs(Math.Sin(t * Math.PI));

        // The smoothing mode is saved and restored after DrawArc, so antialiasing does not outlast
        // this arc on the shared Graphics.
        var mode = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(p.AccentDefault, stroke)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
        };
        g.DrawArc(pen, arc, start, sweep);
        g.SmoothingMode = mode;
    }
}
