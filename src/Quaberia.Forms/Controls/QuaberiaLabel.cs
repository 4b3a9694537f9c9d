/*
 * A Label whose font and text color follow the theme through a single TextStyle value instead of
 * being set on each instance. ApplyTheme maps each style to a theme font and to either the primary
 * or the secondary text color. It runs when TextStyle is assigned, when the theme binding fires,
 * and when the font or fore color is reset. Font, BackColor and ForeColor are never serialized, so
 * values typed in the designer are not kept, and after reload the style mapping decides them.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>Label that exposes the locked typography ramp via <see cref="QuaberiaTextStyle"/>.</summary>
[ToolboxBitmap(typeof(QuaberiaLabel), "QuaberiaLabel.png")]
public class QuaberiaLabel : Label
{
    private QuaberiaTextStyle _textStyle;

    public QuaberiaLabel()
    {
        // Text is drawn with GDI through TextRenderer, not with GDI+ Graphics.DrawString.
        UseCompatibleTextRendering = false;
        BackColor = Color.Transparent;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    [DefaultValue(QuaberiaTextStyle.Body), Category("Quaberia")]
    public QuaberiaTextStyle TextStyle
    {
        get => _textStyle;
        // Reapplying at once makes the new font and color show immediately, without waiting for a
        // theme change.
        set { _textStyle = value; ApplyTheme(); }
    }

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => ApplyTheme();
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        switch (_textStyle)
        {
            case QuaberiaTextStyle.BodyStrong:
                Font = QuaberiaTheme.BodyStrongFont;
                ForeColor = p.TextPrimary;
                break;
            case QuaberiaTextStyle.Secondary:
                Font = QuaberiaTheme.BodyFont;
                ForeColor = p.TextSecondary;
                break;
            case QuaberiaTextStyle.Caption:
                Font = QuaberiaTheme.CaptionFont;
                ForeColor = p.TextSecondary;
                break;
            case QuaberiaTextStyle.Subtitle:
                Font = QuaberiaTheme.SubtitleFont;
                ForeColor = p.TextPrimary;
                break;
            case QuaberiaTextStyle.Title:
                Font = QuaberiaTheme.TitleFont;
                ForeColor = p.TextPrimary;
                break;
            case QuaberiaTextStyle.Mono:
                Font = QuaberiaTheme.MonoFont;
                ForeColor = p.TextPrimary;
                break;
            // Body, and any value not listed above including undefined enum values, gets the body
            // font in the primary text color.
            default:
                Font = QuaberiaTheme.BodyFont;
                ForeColor = p.TextPrimary;
                break;
        }
    }
}
