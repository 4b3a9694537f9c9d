using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Edge-guttered panel — the card gap a FlowLayoutPanel cannot produce.
/// <see cref="GapEdges"/> sets the card-gap padding on the named edges and
/// zero padding elsewhere, so a <see cref="QuaberiaCard"/> inside keeps clear of
/// its neighbors.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaGapPanel), "QuaberiaPanel.png")]
public class QuaberiaGapPanel : Panel
{
    private AnchorStyles _gapEdges;

    public QuaberiaGapPanel()
    {
        ThemeBinder.Bind(this, ApplyGap);
    }

    /// <summary>The edges that carry the gutter (zero padding elsewhere).</summary>
    [Category("Quaberia"), DefaultValue(AnchorStyles.None)]
    public AnchorStyles GapEdges
    {
        get => _gapEdges;
        set
        {
            _gapEdges = value;
            ApplyGap();
        }
    }

    private void ApplyGap()
    {
        // For example, GapEdges set to Top and Bottom pads only those two edges by CardGap, with 0
        // on the left and right.
        var g = QuaberiaMetrics.CardGap;
        Padding = new Padding(
            _gapEdges.HasFlag(AnchorStyles.Left) ? g : 0,
            _gapEdges.HasFlag(AnchorStyles.Top) ? g : 0,
            _gapEdges.HasFlag(AnchorStyles.Right) ? g : 0,
            _gapEdges.HasFlag(AnchorStyles.Bottom) ? g : 0);
    }
}
