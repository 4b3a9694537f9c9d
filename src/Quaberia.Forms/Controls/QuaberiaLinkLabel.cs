/*
 * A LinkLabel whose font and every link color come from the theme palette. Normal links use the
 * default accent, active links the tertiary accent, visited links the secondary accent and
 * disabled links the disabled text color. ApplyTheme sets all of these whenever the theme binding
 * fires or the font is reset. None of these properties is serialized, so designer edits to them
 * are not kept.
 */
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Hyperlink label. LinkColor is derived from the theme's accent colors;
/// per-instance overrides are intentionally not exposed.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaLinkLabel), "QuaberiaLinkLabel.png")]
public class QuaberiaLinkLabel : LinkLabel
{
    public QuaberiaLinkLabel()
    {
        UseCompatibleTextRendering = false;
        BackColor = Color.Transparent;
        // Links are underlined only on hover; the LinkBehavior redeclaration below marks this as
        // the default, so the designer does not write it out.
        LinkBehavior = LinkBehavior.HoverUnderline;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    // LinkBehavior is only overridden for the designer attributes; the
    // underlying implementation is unchanged.
    [System.ComponentModel.DefaultValue(LinkBehavior.HoverUnderline)]
    public new LinkBehavior LinkBehavior
    {
        get => base.LinkBehavior;
        set => base.LinkBehavior = value;
    }

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => ApplyTheme();
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;
    /// <summary>
    /// The four link colors are never serialized, so ApplyTheme alone decides them.
    /// </summary>
    private bool ShouldSerializeLinkColor() => false;
    private bool ShouldSerializeActiveLinkColor() => false;
    private bool ShouldSerializeVisitedLinkColor() => false;
    private bool ShouldSerializeDisabledLinkColor() => false;

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        Font = QuaberiaTheme.BodyFont;
        ForeColor = p.TextPrimary;
        LinkColor = p.AccentDefault;
        ActiveLinkColor = p.AccentTertiary;
        VisitedLinkColor = p.AccentSecondary;
        DisabledLinkColor = p.TextDisabled;
    }
}
