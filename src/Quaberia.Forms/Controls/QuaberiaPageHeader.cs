using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Standard page header: title, optional subtitle (secondary text) and a
/// right-docked command row. Height follows the header metric; title y=8,
/// subtitle y=52, commands with 18px top padding. In compact density the
/// subtitle is hidden and shown as the title's tooltip instead.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaPageHeader), "QuaberiaPageHeader.png")]
public class QuaberiaPageHeader : Panel
{
    private readonly QuaberiaLabel _title;
    private readonly QuaberiaLabel _subtitle;
    private readonly FlowLayoutPanel _commands;
    private readonly ToolTip _tip = new();
    // Controls whose Margin QuaberiaPageHeader asserted (default-margin Add only —
    // caller-specified margins are never touched). Re-asserted on DpiChanged so
    // the gap keeps tracking the monitor the command row lives on.
    private readonly HashSet<Control> _autoMargin = [];

    public QuaberiaPageHeader()
    {
        Dock = DockStyle.Top;

        _title = new QuaberiaLabel
        {
            TextStyle = QuaberiaTextStyle.Title,
            AutoSize = true,
        };
        _subtitle = new QuaberiaLabel
        {
            TextStyle = QuaberiaTextStyle.Secondary,
            AutoSize = true,
        };
        _commands = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
        };
        // A child still on the default margin of 3 gets the button gap as its
        // right margin; the margin is set on the child, since the flow panel
        // places its children by their own margins.
        _commands.ControlAdded += (_, e) =>
        {
            // Only children still on the default margin of 3 are adopted; any other margin is left
            // as the caller set it.
            if (e.Control is { } added && added.Margin == new Padding(3))
            {
                _autoMargin.Add(added);
                added.Margin = new Padding(0, 0, QuaberiaMetrics.ButtonGap, 0);
            }
        };
        _commands.ControlRemoved += (_, e) =>
        {
            if (e.Control is { } removed)
            {
                // Keeps a removed control from having its margin rewritten on later density or DPI
                // passes.
                _autoMargin.Remove(removed);
            }
        };

        Controls.Add(_title);
        Controls.Add(_subtitle);
        Controls.Add(_commands);

        // The ToolTip is not a child control, so it has to be disposed together with the header.
        Disposed += (_, _) => _tip.Dispose();
        ThemeBinder.Bind(this, ApplyDensity);
    }

    [Category("Quaberia"), DefaultValue("")]
    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    [Category("Quaberia"), DefaultValue("")]
    public string Subtitle
    {
        get => _subtitle.Text;
        set
        {
            _subtitle.Text = value;
            // Subtitle visibility and the tooltip depend on whether text is present, so they are
            // recomputed whenever the subtitle changes.
            ApplyDensity();
        }
    }

    /// <summary>Right-aligned command container — consumers' own buttons.</summary>
    [Browsable(false)]
    public Control.ControlCollection Commands => _commands.Controls;

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ApplyDensity();
    }

    private void ApplyDensity()
    {
        // Fixed height; padding scales to the window's current hosting monitor.
        foreach (var control in _autoMargin)
        {
            // ButtonGap is read again here, so adopted margins follow theme and DPI changes.
            control.Margin = new Padding(0, 0, QuaberiaMetrics.ButtonGap, 0);
        }

        var compact = QuaberiaTheme.Density == QuaberiaDensity.Compact;
        Height = DpiScale.Scale(this, QuaberiaMetrics.HeaderHeight);
        _subtitle.Visible = !compact && _subtitle.Text.Length > 0;
        // Passing null clears the tooltip when the layout is not compact or the subtitle is empty.
        _tip.SetToolTip(_title,
            compact && _subtitle.Text.Length > 0 ? _subtitle.Text : null);

        if (compact)
        {
            // In compact mode the title is centered vertically and clamped at 0, so a title taller
            // than the header stays pinned to the top.
            _title.Location = new Point(0, Math.Max(0, (Height - _title.PreferredHeight) / 2));
            // The command row is centered vertically using one scaled control height as its
            // assumed height.
            _commands.Padding = new Padding(0,
                Math.Max(0, (Height - DpiScale.Scale(this, QuaberiaMetrics.ControlHeight)) / 2), 0, 0);
        }
        else
        {
            _title.Location = new Point(0, DpiScale.Scale(this, 8));
            _subtitle.Location = new Point(DpiScale.Scale(this, 2), DpiScale.Scale(this, 52));
            _commands.Padding = new Padding(0, DpiScale.Scale(this, 18), 0, 0);
        }
    }
}
