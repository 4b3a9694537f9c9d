/*
 * Draws a notification strip that cannot take focus. Its background, border and icon are tinted by
 * a severity color, and it shows a bold title, a secondary message and an optional close glyph at
 * the right. Property setters and the theme binding only invalidate the control, so OnPaint works
 * out every color and position again from the current palette and size on each paint.
 * CloseButtonRect is shared by mouse move, click and paint, so the hover test, the click test and
 * the drawn button always use the same rectangle. Clicking the button raises CloseClicked and then
 * hides the bar.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>InfoBar: tinted severity background, icon, title/message, optional close.</summary>
[DefaultProperty(nameof(Message))]
[ToolboxBitmap(typeof(QuaberiaInfoBar), "QuaberiaInfoBar.png")]
public class QuaberiaInfoBar : Control
{
    private QuaberiaInfoBarSeverity _severity;
    private string _title;
    private string _message;
    private bool _isClosable;
    /// <summary>
    /// Tracks whether the pointer is over the close button, so that OnMouseMove and OnMouseLeave
    /// repaint only when this state flips and not on every mouse move.
    /// </summary>
    private bool _closeHovered;

    public QuaberiaInfoBar()
    {
        _title = string.Empty;
        _message = string.Empty;
        _isClosable = true;
        // ResizeRedraw is needed because the layout depends on Width and Height: the close button
        // is anchored to the right and the icon and text are centered vertically.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // With both settings the bar never receives keyboard focus, so the close button can only
        // be used with the mouse.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = Color.Transparent;
        Font = QuaberiaTheme.BodyFont;
        ThemeBinder.Bind(this, Invalidate);
    }

    public event EventHandler? CloseClicked;

    protected override Size DefaultSize => new(400, 40);

    /// <summary>
    /// Font, BackColor and ForeColor are never written by the designer. OnPaint takes its text
    /// colors from the palette and never reads ForeColor.
    /// </summary>
    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => BackColor = Color.Transparent;
    private bool ShouldSerializeForeColor() => false;

    [DefaultValue(QuaberiaInfoBarSeverity.Info), Category("Quaberia")]
    public QuaberiaInfoBarSeverity Severity { get => _severity; set { _severity = value; Invalidate(); } }

    [DefaultValue(""), Category("Quaberia")]
    public string Title { get => _title; set { _title = value ?? string.Empty; Invalidate(); } }

    [DefaultValue(""), Category("Quaberia")]
    public string Message { get => _message; set { _message = value ?? string.Empty; Invalidate(); } }

    [DefaultValue(true), Category("Quaberia")]
    public bool IsClosable { get => _isClosable; set { _isClosable = value; Invalidate(); } }

    /// <summary>
    /// Any severity other than Success, Warning or Error, including undefined enum values, gets the
    /// Info color and glyph.
    /// </summary>
    private Color SeverityColor()
    {
        var p = QuaberiaTheme.Palette;
        return _severity switch
        {
            QuaberiaInfoBarSeverity.Success => p.Success,
            QuaberiaInfoBarSeverity.Warning => p.Warning,
            QuaberiaInfoBarSeverity.Error => p.Error,
            _ => p.Info
        };
    }

    private string SeverityGlyph() => _severity switch
    {
        QuaberiaInfoBarSeverity.Success => GlyphFont.Success,
        QuaberiaInfoBarSeverity.Warning => GlyphFont.Warning,
        QuaberiaInfoBarSeverity.Error => GlyphFont.Error,
        _ => GlyphFont.Info
    };

    /// <summary>
    /// The button is a square vertically centered with an 8 px right margin; if scaling leaves
    /// values unchanged, a 400×40 bar gives (368, 8, 24, 24).
    /// </summary>
    private Rectangle CloseButtonRect()
    {
        int size = DpiScale.Scale(this, 24);
        return new Rectangle(Width - size - DpiScale.Scale(this, 8), (Height - size) / 2, size, size);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // When the bar is not closable the button area never counts as hovered, even though
        // CloseButtonRect still returns a rectangle.
        bool hovered = _isClosable && CloseButtonRect().Contains(e.Location);
        if (hovered != _closeHovered)
        {
            _closeHovered = hovered;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_closeHovered)
        {
            _closeHovered = false;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (_isClosable && CloseButtonRect().Contains(e.Location))
        {
            // Handlers run before the bar is hidden, and the bar is hidden whatever the handlers
            // do.
            CloseClicked?.Invoke(this, EventArgs.Empty);
            Visible = false;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        Color b = SeverityColor();
        float radius = DpiScale.ScaleF(this, 4f);
        var bounds = new RectangleF(0, 0, Width, Height);
        // BackColor is transparent, so the backdrop behind the control is painted first to fill
        // the rounded corners that the fill leaves uncovered.
        g.Clear(QuaberiaRenderer.BackdropOf(this));

        // The tint is the severity color reduced to alpha 32 in dark themes or 24 in light ones,
        // applied over the layer background; the border applies alpha 90 over the default stroke.
        Color fill = QuaberiaRenderer.Over(p.BackgroundLayer, QuaberiaRenderer.WithAlpha(b, p.IsDark ? 32 : 24));
        QuaberiaRenderer.FillRoundedRect(g, fill, bounds, radius);
        QuaberiaRenderer.DrawRoundedRect(g, QuaberiaRenderer.Over(p.StrokeDefault, QuaberiaRenderer.WithAlpha(b, 90)), 1f, bounds, radius);

        int iconSize = DpiScale.Scale(this, 20);
        var iconRect = new Rectangle(DpiScale.Scale(this, 12), (Height - iconSize) / 2, iconSize, iconSize);
        GlyphFont.Draw(g, SeverityGlyph(), 10f, iconRect, b);

        // Text runs from 10 px after the icon up to 6 px before the close button, or 12 px before
        // the right edge; Math.Max keeps the width at 10 or more on very narrow bars.
        int textLeft = iconRect.Right + DpiScale.Scale(this, 10);
        int textRight = _isClosable ? CloseButtonRect().Left - DpiScale.Scale(this, 6) : Width - DpiScale.Scale(this, 12);
        var textArea = new Rectangle(textLeft, 0, Math.Max(10, textRight - textLeft), Height);

        if (!string.IsNullOrEmpty(_title))
        {
            // The title is measured without limits and then clipped to the text area, so it takes
            // only its natural width, and the message starts 8 px after it.
            Size titleSize = TextRenderer.MeasureText(g, _title, QuaberiaTheme.BodyStrongFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
            var titleRect = new Rectangle(textArea.X, 0, Math.Min(titleSize.Width, textArea.Width), Height);
            TextRenderer.DrawText(g, _title, QuaberiaTheme.BodyStrongFont, titleRect, p.TextPrimary,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            textArea.X += titleRect.Width + DpiScale.Scale(this, 8);
            textArea.Width -= titleRect.Width + DpiScale.Scale(this, 8);
        }
        // After a long title the remaining width can be tiny or negative, so the message is drawn
        // only when more than 4 px are left.
        if (textArea.Width > 4)
        {
            TextRenderer.DrawText(g, _message, Font, textArea, p.TextSecondary,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        if (_isClosable)
        {
            Rectangle closeRect = CloseButtonRect();
            if (_closeHovered)
            {
                // The hover highlight is applied over the already tinted fill, so the button
                // background keeps the severity tint.
                QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(fill, p.FillHover), closeRect, DpiScale.ScaleF(this, 4f));
            }
            GlyphFont.Draw(g, GlyphFont.ChromeClose, 7f, closeRect, p.TextSecondary);
        }
    }
}
