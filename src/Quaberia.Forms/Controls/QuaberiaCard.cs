using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Settings card: background.layer surface with a border.default 1px
/// outline and 8px (scaled) rounded corners, padded by the card padding on
/// every side. Flat — no shadow. No header bar — the header widget lives
/// inside and consumes the top rows.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaCard), "QuaberiaCard.png")]
public class QuaberiaCard : Panel
{
    private bool _flush;

    public QuaberiaCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw
               | ControlStyles.UserPaint, true);

        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>
    /// Flush card: surface + square outline, no default padding.
    /// </summary>
    [DefaultValue(false), Category("Quaberia")]
    public bool Flush
    {
        get => _flush;
        set
        {
            if (_flush != value)
            {
                _flush = value;
                // DefaultPadding depends on _flush, so toggling it requires both a re-layout and a
                // repaint.
                PerformLayout();
                Invalidate();
            }
        }
    }

    /// <summary>
    /// No padding when flush; otherwise CardPadding on all four sides.
    /// </summary>
    protected override Padding DefaultPadding =>
        _flush ? Padding.Empty : new Padding(QuaberiaMetrics.CardPadding);

    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundLayer;
        ForeColor = p.TextPrimary;
        PerformLayout();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;

        if (_flush)
        {
            // Flush card: surface + outline with square corners.
            g.Clear(p.BackgroundLayer);
            using var pen = new Pen(p.StrokeDefault);
            // Width-1 and Height-1 keep the 1 px outline inside the client area.
            g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            base.OnPaint(e);
            return;
        }

        var radius = DpiScale.ScaleF(this, 8f);
        var bounds = new RectangleF(0, 0, Width, Height);

        // The area outside the rounded corners shows the parent's backdrop rather than the card's
        // own BackColor.
        g.Clear(QuaberiaRenderer.BackdropOf(this));
        QuaberiaRenderer.FillRoundedRect(g, p.BackgroundLayer, bounds, radius);
        QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, bounds, radius);

        base.OnPaint(e);
    }
}
