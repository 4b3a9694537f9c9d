/*
 * Themed panel that takes its back and fore colors from the palette whenever ThemeBinder calls
 * ApplyTheme. It also passes its window handle and the dark flag to UxTheme, both when the handle
 * is created and whenever the client size changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Native;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>Plain themed panel. DoubleBuffered to kill paint flicker.</summary>
[ToolboxBitmap(typeof(QuaberiaPanel), "QuaberiaPanel.png")]
public class QuaberiaPanel : Panel
{
    /// <summary>
    /// Scroll-style value read from the handle in OnHandleCreated and passed by ref to
    /// RefreshScrollBarTheme, which can update it between refreshes.
    /// </summary>
    private long _scrollStyleCache;

    public QuaberiaPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.AllPaintingInWmPaint, true);

        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>
    /// The colors come from the palette, so the designer never writes them out, and Reset restores
    /// the palette colors rather than the Control defaults.
    /// </summary>
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundBase;
        ForeColor = p.TextPrimary;
        // Before the handle exists this call is skipped, and OnHandleCreated applies it once the
        // handle is made.
        if (IsHandleCreated)
        {
            UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The window theme travels with the handle: apply it on every handle
        // creation and cache the scroll styles for later refreshes.
        UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
        _scrollStyleCache = UxTheme.GetScrollStyles(Handle);
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        if (IsHandleCreated)
        {
            UxTheme.RefreshScrollBarTheme(Handle, QuaberiaTheme.IsDark, ref _scrollStyleCache, "Explorer");
        }
    }
}
