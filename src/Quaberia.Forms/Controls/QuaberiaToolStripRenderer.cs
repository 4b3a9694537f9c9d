using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// The menu, tool and status strip renderer: the professional renderer fed by
/// <see cref="QuaberiaColorTable"/>, square edges, and text and arrows in the palette's text
/// colours. Colours are read at paint time, so a theme change needs only a repaint.
/// </summary>
public class QuaberiaToolStripRenderer : ToolStripProfessionalRenderer
{
    public QuaberiaToolStripRenderer() : base(new QuaberiaColorTable())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        var p = QuaberiaTheme.Palette;
        // Items on a themed strip keep the colour they inherit or set (status glyphs); drop-down
        // menus are not themed controls, so their items take the primary text colour here.
        if (!e.Item.Enabled) e.TextColor = p.TextDisabled;
        else if (e.ToolStrip is ToolStripDropDown) e.TextColor = p.TextPrimary;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // The stock status strip border is a white (ButtonHighlight) rule along its top.
        if (e.ToolStrip is StatusStrip)
        {
            using var rule = new System.Drawing.Pen(QuaberiaTheme.Palette.StrokeSubtle);
            e.Graphics.DrawLine(rule, 0, 0, e.ToolStrip.Width, 0);
            return;
        }
        base.OnRenderToolStripBorder(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = e.Item is { Enabled: false } ? QuaberiaTheme.Palette.TextDisabled : QuaberiaTheme.Palette.TextSecondary;
        base.OnRenderArrow(e);
    }
}
