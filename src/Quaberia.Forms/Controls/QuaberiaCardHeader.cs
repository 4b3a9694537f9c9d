using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// The header strip at the top of a card: title leading a caller-supplied
/// control group, optional secondary label trailing.
/// Children are laid out manually so the trailing group can grow leftwards without
/// clipping the parent.
/// </summary>
public class QuaberiaCardHeader : Panel
{
    private readonly QuaberiaLabel _title;
    private readonly QuaberiaLabel _trailingText;
    /// <summary>
    /// Leading controls are placed left-to-right in add order; trailing ones are placed from the
    /// right edge inward.
    /// </summary>
    private readonly List<Control> _leading = [];
    private readonly List<Control> _trailing = [];

    public QuaberiaCardHeader()
    {
        Dock = DockStyle.Top;
        _title = new QuaberiaLabel { TextStyle = QuaberiaTextStyle.BodyStrong, AutoSize = true };
        _trailingText = new QuaberiaLabel { TextStyle = QuaberiaTextStyle.Caption, AutoSize = true };
        Controls.Add(_title);
        Controls.Add(_trailingText);

        // Child resizes happen independently of a Resize event on us, so relayout is
        // also hooked onto each child rather than relying solely on OnLayout firing.
        _title.Resize += (_, _) => PerformLayout();
        _trailingText.Resize += (_, _) => PerformLayout();

        ThemeBinder.Bind(this, ApplyDensity);
    }

    [Category("Quaberia")]
    [DefaultValue("")]
    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    /// <summary>
    /// Right-aligned header label — a summary count or short note, sitting just
    /// before the header's right edge and before any <see cref="AddTrailing"/>
    /// control group.
    /// </summary>
    [Category("Quaberia")]
    [DefaultValue("")]
    public string TrailingText
    {
        get => _trailingText.Text;
        set
        {
            _trailingText.Text = value;
            PerformLayout();
        }
    }

    /// <summary>
    /// Appends a control after the optional title. Passing a <see cref="QuaberiaButton"/>
    /// already styled <see cref="QuaberiaButtonVariant.Subtle"/> gives an icon-style button.
    /// </summary>
    public void AddLeading(Control control)
    {
        _leading.Add(control);
        Controls.Add(control);
        PerformLayout();
    }

    /// <summary>
    /// Right-aligns the control group: first added sits at the left of the group,
    /// last added sits flush against the right edge. Use <see cref="QuaberiaButtonVariant.Subtle"/>
    /// buttons for icon-style controls.
    /// </summary>
    public void AddTrailing(Control control)
    {
        _trailing.Add(control);
        Controls.Add(control);
        PerformLayout();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ApplyDensity();
    }

    private void ApplyDensity()
    {
        // The theme metric is in logical units and is rescaled here and again on every DPI change.
        Height = DpiScale.Scale(this, QuaberiaMetrics.CardHeaderHeight);
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var gap = DpiScale.Scale(this, QuaberiaMetrics.ButtonGap);

        // Clamped at 0, so a child taller than the header is top-aligned instead of getting a
        // negative Y.
        int Centre(Control m) => Math.Max(0, (Height - m.Height) / 2);

        _title.Location = new Point(0, Centre(_title));

        // The leading group starts 12 scaled px after the title, even when the title is empty.
        var x = _title.Right + DpiScale.Scale(this, 12);
        foreach (var c in _leading)
        {
            c.Location = new Point(x, Centre(c));
            // Leading controls are spaced by two gaps, trailing ones by one.
            x += c.Width + gap * 2;
        }

        var right = Width;
        // With empty TrailingText the label is hidden and the trailing group runs to the right
        // edge.
        if (_trailingText.Text.Length > 0)
        {
            _trailingText.Visible = true;
            _trailingText.Location = new Point(right - _trailingText.Width - DpiScale.Scale(this, 4),
                Centre(_trailingText));
            right = _trailingText.Left - gap;
        }
        else _trailingText.Visible = false;

        // Walks backwards so the last added control sits flush right. For a width of 400, a gap of
        // 4 and controls A and B of 30 px each, B lands at 370 and A at 336.
        for (var i = _trailing.Count - 1; i >= 0; i--)
        {
            var c = _trailing[i];
            c.Location = new Point(right - c.Width, Centre(c));
            right = c.Left - gap;
        }
    }
}
