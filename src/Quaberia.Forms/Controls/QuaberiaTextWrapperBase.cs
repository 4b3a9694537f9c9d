using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Shared presenter of the text controls: hosts a borderless native text box inside a rounded
/// BackgroundLayer frame with the focus underline, and passes the box's text, key, wheel and focus
/// traffic on as the wrapper's own, so callers treat the wrapper as the text box. While disabled
/// the box is hidden and the frame paints <see cref="DisabledDisplayText"/> in the disabled colour,
/// which a native disabled edit would not take.
/// </summary>
public abstract class QuaberiaTextWrapperBase : Control
{
    private readonly TextBoxBase _inner;
    // The theme's control height last applied, as QuaberiaButton does: a hand-set height is kept.
    private int _appliedHeight = QuaberiaMetrics.ControlHeight;

    protected QuaberiaTextWrapperBase(TextBoxBase inner)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // Tab stops on the inner box; the wrapper itself only forwards focus.
        TabStop = false;

        _inner = inner;
        _inner.BorderStyle = BorderStyle.None;
        _inner.TextChanged += (_, e) => OnTextChanged(e);
        _inner.KeyDown += (_, e) => OnKeyDown(e);
        _inner.KeyUp += (_, e) => OnKeyUp(e);
        _inner.KeyPress += (_, e) => OnKeyPress(e);
        _inner.MouseWheel += (_, e) => OnMouseWheel(e);
        _inner.GotFocus += (_, _) => Invalidate();
        _inner.LostFocus += (_, _) => Invalidate();
        _inner.HandleCreated += (_, _) => OnInnerHandleCreated();
        Controls.Add(_inner);
        Font = QuaberiaTheme.BodyFont;

        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>The hosted box, for the derived controls.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    protected TextBoxBase InnerTextBoxBase => _inner;

    protected override Size DefaultSize => new(200, QuaberiaMetrics.ControlHeight);

    /// <summary>Width kept free on the right of the box for the derived control's own parts.</summary>
    protected virtual int RightInset => 0;

    /// <summary>What the frame shows while disabled.</summary>
    protected virtual string DisabledDisplayText => Text;

    public override string Text
    {
        // Null while the base constructor runs, before the box exists.
        get => _inner?.Text ?? string.Empty;
        set => _inner.Text = value;
    }

    [Browsable(false)]
    public int TextLength => _inner.TextLength;

    [DefaultValue(false)]
    public bool Multiline
    {
        get => _inner.Multiline;
        set
        {
            _inner.Multiline = value;
            PerformLayout();
        }
    }

    [DefaultValue(false)]
    public bool ReadOnly
    {
        get => _inner.ReadOnly;
        set => _inner.ReadOnly = value;
    }

    /// <summary>Runs each time the inner box gets a handle.</summary>
    protected virtual void OnInnerHandleCreated() => UxTheme.SetExplorerTheme(_inner.Handle, QuaberiaTheme.IsDark);

    /// <summary>Paints the derived control's parts over the frame.</summary>
    protected virtual void PaintExtras(Graphics g)
    {
    }

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        _inner.BackColor = p.BackgroundLayer;
        _inner.ForeColor = p.TextPrimary;
        int height = QuaberiaMetrics.ControlHeight;
        if (height != _appliedHeight)
        {
            if (!Multiline && Height == DpiScale.Scale(this, _appliedHeight))
                Height = DpiScale.Scale(this, height);
            _appliedHeight = height;
        }
        if (_inner.IsHandleCreated) UxTheme.SetExplorerTheme(_inner.Handle, QuaberiaTheme.IsDark);
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Layout can run from the base constructor, before the box exists.
        if (_inner is null) return;
        int padX = DpiScale.Scale(this, 10);
        int left = padX;
        int width = Math.Max(1, Width - left - Math.Max(padX, RightInset + DpiScale.Scale(this, 4)));
        if (Multiline)
        {
            int padY = DpiScale.Scale(this, 6);
            _inner.Bounds = new Rectangle(left, padY, width, Math.Max(1, Height - 2 * padY - DpiScale.Scale(this, 2)));
        }
        else
        {
            // A single-line box keeps its own font height; it is centred in the frame.
            _inner.Width = width;
            _inner.Location = new Point(left, Math.Max(0, (Height - _inner.Height) / 2));
        }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        PerformLayout();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _inner.Visible = Enabled;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _inner.Focus();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (Enabled) _inner.Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        float radius = DpiScale.ScaleF(this, 4f);
        var bounds = new RectangleF(0, 0, Width, Height);

        g.Clear(QuaberiaRenderer.BackdropOf(this));
        QuaberiaRenderer.FillRoundedRect(g, Enabled ? p.BackgroundLayer : QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover), bounds, radius);
        QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, bounds, radius);

        if (!Enabled)
        {
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
                | (Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            var textRect = Multiline ? _inner.Bounds : new Rectangle(_inner.Left, 0, _inner.Width, Height);
            TextRenderer.DrawText(g, DisabledDisplayText, _inner.Font, textRect, p.TextDisabled, flags);
        }

        PaintExtras(g);

        if (Enabled && _inner.Focused)
            QuaberiaRenderer.DrawFocusUnderline(g, bounds, radius, DpiScale.Scale(this, 2));

        base.OnPaint(e);
    }
}
