using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Tab strip drawn entirely by this control: a hover fill on the tab under the mouse, bold text on
/// the selected tab and an accent underline that slides between tabs.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaTabControl), "QuaberiaTabControl.png")]
public class QuaberiaTabControl : TabControl
{
    /// <summary>
    /// Index of the tab under the mouse, or -1 when the mouse is over no tab or has left the
    /// control.
    /// </summary>
    private int _hotIndex = -1;

    // DPI-dependent geometry is defined as base DIPs (96 DPI) and scaled via DpiScale.
    private Size _itemSize = new Size(0, QuaberiaMetrics.TabHeight);
    private Point _padding = new Point(18, 3);

    public QuaberiaTabControl()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Font = QuaberiaTheme.BodyFont;
        ApplyDpiMetrics();
        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>
    /// Font, BackColor and ForeColor come from the theme, so the designer never writes them into
    /// form code.
    /// </summary>
    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

    private bool ShouldSerializeBackColor() => false;
    private bool ShouldSerializeForeColor() => false;

    /// <summary>
    /// The stored values are unscaled; the base properties always hold the copies scaled for the
    /// current DPI.
    /// </summary>
    [DefaultValue(typeof(Size), "0, 40")]
    public new Size ItemSize
    {
        get => _itemSize;
        set { _itemSize = value; ApplyDpiMetrics(); }
    }

    [DefaultValue(typeof(Point), "18, 3")]
    public new Point Padding
    {
        get => _padding;
        set { _padding = value; ApplyDpiMetrics(); }
    }

    /// <summary>
    /// Called on each change of the unscaled values, on handle creation and on DPI change, because
    /// the scale factor can differ between each of these moments.
    /// </summary>
    private void ApplyDpiMetrics()
    {
        // ItemSize.Height == 0 lets WinForms auto-size tabs to fit content.
        base.ItemSize = new Size(DpiScale.Scale(this, _itemSize.Width), DpiScale.Scale(this, _itemSize.Height));
        base.Padding = new Point(DpiScale.Scale(this, _padding.X), DpiScale.Scale(this, _padding.Y));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyDpiMetrics();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ApplyDpiMetrics();
    }

    /// <summary>
    /// Theme tab height last applied, used to tell a default height from one the user set.
    /// </summary>
    private int _appliedTabHeight = QuaberiaMetrics.TabHeight;

    private void ApplyTheme()
    {
        // Follow a changed theme tab height only while the height is still the default one.
        int current = QuaberiaMetrics.TabHeight;
        if (current != _appliedTabHeight)
        {
            // A custom height differs from the old theme height and is kept; for example, a theme
            // changing 40 to 44 moves only controls still at 40.
            if (_itemSize.Height == _appliedTabHeight)
            {
                _itemSize.Height = current;
                ApplyDpiMetrics();
            }

            _appliedTabHeight = current;
        }

        foreach(TabPage page in TabPages)
            ThemePage(page);

        Invalidate();
    }

    // Tab pages added later should also be themed.
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control is TabPage page)
            ThemePage(page);
    }

    private void ThemePage(TabPage page)
    {
        QuaberiaPalette p = QuaberiaTheme.Palette;

        page.UseVisualStyleBackColor = false;
        page.BackColor = p.BackgroundBase;
        page.ForeColor = p.TextPrimary;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        int hot = -1;

        for (int i = 0; i < TabCount; i++)
        {
            if (GetTabRect(i).Contains(e.Location))
            {
                hot = i;
                break;
            }
        }

        if (hot != _hotIndex)
        {
            _hotIndex = hot;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hotIndex = -1;
        Invalidate();
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        AnimateUnderline();
    }

    /// <summary>
    /// The two animated channels share the 180 ms duration so position and width arrive together.
    /// </summary>
    private void AnimateUnderline()
    {
        if (SelectedIndex < 0 || TabCount == 0)
            return;

        RectangleF target = UnderlineTarget();

        AnimationEngine.Animate(this, "ulx", target.X, 180);
        AnimationEngine.Animate(this, "ulw", target.Width, 180);
    }

    /// <summary>
    /// Only X and Width are used. The width is the text width plus 8 DIPs, capped at the tab width
    /// minus 16 DIPs, and centred in the tab. For example, a 120 px tab with 60 px text gives width
    /// 68 at X + 26.
    /// </summary>
    private RectangleF UnderlineTarget()
    {
        Rectangle tabRect = GetTabRect(SelectedIndex);
        Size textSize = TextRenderer.MeasureText(TabPages[SelectedIndex].Text, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        float width = Math.Min(tabRect.Width - DpiScale.Scale(this, 16), textSize.Width + DpiScale.Scale(this, 8));

        return new RectangleF(tabRect.X + (tabRect.Width - width) / 2f, 0, width, 0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        QuaberiaPalette p = QuaberiaTheme.Palette;

        // The whole surface is cleared first because UserPaint with AllPaintingInWmPaint paints no
        // background of its own.
        g.Clear(QuaberiaRenderer.BackdropOf(this));

        if (TabCount == 0)
            return;

        for (int i = 0; i < TabCount; i++)
        {
            Rectangle rect = GetTabRect(i);
            bool selected = i == SelectedIndex;
            bool hot = i == _hotIndex;

            // The selected tab gets no hover fill; the inset is 3 DIPs across and 6 DIPs down so
            // the fill sits inside the tab.
            if (hot && !selected)
            {
                Rectangle hoverRect = rect;

                hoverRect.Inflate(-DpiScale.Scale(this, 3), -DpiScale.Scale(this, 6));
                QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(QuaberiaRenderer.BackdropOf(this), p.FillHover), hoverRect, DpiScale.ScaleF(this, 4));
            }

            Color color = !TabPages[i].Enabled ? p.TextDisabled :
                selected || hot ? p.TextPrimary : p.TextSecondary;

            TextRenderer.DrawText(g, TabPages[i].Text, selected ? QuaberiaTheme.BodyStrongFont : Font, rect, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        if (SelectedIndex < 0)
            return;

        // The target is measured again on every paint, so the underline follows resizes and font
        // changes even with no animation running.
        RectangleF target = UnderlineTarget();
        float animX = AnimationEngine.Value(this, "ulx", target.X);
        float animWidth = AnimationEngine.Value(this, "ulw", target.Width);

        // Until the first measured value lands, snap the underline to the target instead of
        // flying in from (0,0).
        if (animWidth < 1)
        {
            animX = target.X;
            animWidth = target.Width;
        }

        Rectangle selRect = GetTabRect(SelectedIndex);
        float underlineHeight = DpiScale.ScaleF(this, 3);
        // The underline sits 2 px above the bottom of the selected tab rect, with a radius of half
        // its height for round ends.
        RectangleF underline = new RectangleF(animX, selRect.Bottom - underlineHeight - 2, animWidth, underlineHeight);

        QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, underline, underlineHeight / 2);
    }
}
