using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms;

/// <summary>
/// The window base: BackgroundBase surface, body font and primary text from the theme, a dark or
/// light native title bar to match, and optionally (<see cref="CustomCaption"/>) a caption the
/// form draws itself: icon, title and minimise, maximise and close buttons over the page, with a
/// 1 px outline around the window.
/// </summary>
public class QuaberiaForm : Form
{
    private const int CaptionHeightLogical = 32;
    private const int CaptionButtonWidthLogical = 46;
    private const int ResizeBorderLogical = 6;
    private const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
        HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

    private enum CaptionButton { None = -1, Minimize, Maximize, Close }

    private bool _customCaption;
    private CaptionButton _hot = CaptionButton.None;
    private CaptionButton _pressed = CaptionButton.None;
    // Off Windows the caption is dragged by hand: the mouse-down point in client coordinates.
    private Point? _dragFrom;

    static QuaberiaForm()
    {
        // Before the first window paints: the saved appearance is read (and kept from then on),
        // manager-rendered strips draw with the themed renderer, and on Windows the system theme
        // is watched for the follow-Windows mode.
        try
        {
            QuaberiaUserSettings.Initialize();
        }
        catch (Exception)
        {
            // No product name to scope the preference by: the defaults stay, unsaved.
        }
        ToolStripManager.Renderer = new QuaberiaToolStripRenderer();
        if (Platform.IsWindows) SystemThemeWatcher.Start();
    }

    public QuaberiaForm()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Font = QuaberiaTheme.BodyFont;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    /// <summary>
    /// Draws the caption in the client area instead of the system's title bar: the window becomes
    /// borderless, the top <c>32</c> logical px hold the caption and the page lays out below it.
    /// </summary>
    [DefaultValue(false), Category("Quaberia")]
    public bool CustomCaption
    {
        get => _customCaption;
        set
        {
            if (_customCaption == value) return;
            _customCaption = value;
            FormBorderStyle = value ? FormBorderStyle.None : FormBorderStyle.Sizable;
            ApplyCaptionPadding();
            Invalidate();
        }
    }

    private int CaptionHeight => DpiScale.Scale(this, CaptionHeightLogical);

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // A borderless window keeps the system menu and minimise box, so the taskbar can still
            // minimise and restore it.
            if (_customCaption) cp.Style |= 0x00080000 /* WS_SYSMENU */ | 0x00020000 /* WS_MINIMIZEBOX */;
            return cp;
        }
    }

    private void ApplyTheme()
    {
        var p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundBase;
        ForeColor = p.TextPrimary;
        ApplyCaptionPadding();
        if (IsHandleCreated) Dwm.SetDarkTitleBar(Handle, QuaberiaTheme.IsDark);
        Invalidate();
    }

    private void ApplyCaptionPadding() =>
        Padding = _customCaption ? new Padding(1, CaptionHeight, 1, 1) : Padding.Empty;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Dwm.SetDarkTitleBar(Handle, QuaberiaTheme.IsDark);
        // A borderless window maximised to the whole screen would cover the taskbar.
        MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        if (IsHandleCreated && WindowState == FormWindowState.Normal)
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (_customCaption) Invalidate(new Rectangle(0, 0, Width, CaptionHeight));
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (_customCaption) Invalidate();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (_customCaption) Invalidate();
    }

    private Rectangle ButtonRect(CaptionButton button)
    {
        int w = DpiScale.Scale(this, CaptionButtonWidthLogical);
        // Right to left: close, then maximise and minimise when the form has them.
        int slot = button switch
        {
            CaptionButton.Close => 1,
            CaptionButton.Maximize => MaximizeBox ? 2 : 0,
            CaptionButton.Minimize => MinimizeBox ? (MaximizeBox ? 3 : 2) : 0,
            _ => 0,
        };
        return slot == 0 ? Rectangle.Empty : new Rectangle(ClientSize.Width - 1 - slot * w, 1, w, CaptionHeight - 1);
    }

    private CaptionButton ButtonAt(Point client)
    {
        foreach (CaptionButton b in new[] { CaptionButton.Close, CaptionButton.Maximize, CaptionButton.Minimize })
        {
            if (ButtonRect(b).Contains(client)) return b;
        }
        return CaptionButton.None;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_customCaption) return;

        Graphics g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        bool active = ActiveForm == this;
        int height = CaptionHeight;
        int x = DpiScale.Scale(this, 12);

        if (ShowIcon && Icon is not null)
        {
            int size = DpiScale.Scale(this, 16);
            g.DrawIcon(Icon, new Rectangle(x, (height - size) / 2, size, size));
            x += size + DpiScale.Scale(this, 8);
        }

        int buttonsLeft = ButtonRect(MinimizeBox ? CaptionButton.Minimize : MaximizeBox ? CaptionButton.Maximize : CaptionButton.Close).Left;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Math.Max(0, buttonsLeft - x), height),
            active ? p.TextPrimary : p.TextSecondary,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        if (MinimizeBox) PaintCaptionButton(g, CaptionButton.Minimize, active);
        if (MaximizeBox) PaintCaptionButton(g, CaptionButton.Maximize, active);
        PaintCaptionButton(g, CaptionButton.Close, active);

        using var outline = new Pen(active ? p.StrokeDefault : p.StrokeSubtle);
        g.DrawRectangle(outline, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    private void PaintCaptionButton(Graphics g, CaptionButton button, bool active)
    {
        var p = QuaberiaTheme.Palette;
        Rectangle r = ButtonRect(button);
        Color glyph = active ? p.TextPrimary : p.TextSecondary;
        if (_hot == button || _pressed == button)
        {
            Color fill = button == CaptionButton.Close
                ? Color.FromArgb(0xC4, 0x2B, 0x1C)
                : QuaberiaRenderer.Over(p.BackgroundBase, _pressed == button ? p.FillPressed : p.FillHover);
            using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, r);
            if (button == CaptionButton.Close) glyph = Color.White;
        }

        // The glyphs are drawn as lines, so they need no icon font: 10 logical px square.
        int s = DpiScale.Scale(this, 10);
        var box = new Rectangle(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s - 1, s - 1);
        using var pen = new Pen(glyph, Math.Max(1f, DpiScale.ScaleF(this, 1f)));
        switch (button)
        {
            case CaptionButton.Minimize:
                g.DrawLine(pen, box.Left, box.Top + box.Height / 2, box.Right, box.Top + box.Height / 2);
                break;
            case CaptionButton.Maximize when WindowState == FormWindowState.Maximized:
                int o = DpiScale.Scale(this, 2);
                g.DrawRectangle(pen, box.X, box.Y + o, box.Width - o, box.Height - o);
                g.DrawLines(pen, [new Point(box.X + o, box.Y + o), new Point(box.X + o, box.Y), new Point(box.Right, box.Y),
                    new Point(box.Right, box.Bottom - o), new Point(box.Right - o, box.Bottom - o)]);
                break;
            case CaptionButton.Maximize:
                g.DrawRectangle(pen, box);
                break;
            default:
                var smoothing = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawLine(pen, box.Left, box.Top, box.Right, box.Bottom);
                g.DrawLine(pen, box.Right, box.Top, box.Left, box.Bottom);
                g.SmoothingMode = smoothing;
                break;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_customCaption) return;
        if (_dragFrom is { } from && WindowState == FormWindowState.Normal)
        {
            Location = new Point(Left + e.X - from.X, Top + e.Y - from.Y);
            return;
        }
        var hot = ButtonAt(e.Location);
        if (hot != _hot)
        {
            _hot = hot;
            Invalidate(new Rectangle(0, 0, ClientSize.Width, CaptionHeight));
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot == CaptionButton.None) return;
        _hot = CaptionButton.None;
        Invalidate(new Rectangle(0, 0, ClientSize.Width, CaptionHeight));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!_customCaption || e.Button != MouseButtons.Left) return;
        _pressed = ButtonAt(e.Location);
        // On Windows the caption is dragged by the system (WM_NCHITTEST below); here only when
        // that is not there.
        if (_pressed == CaptionButton.None && e.Y < CaptionHeight && !Platform.IsWindows) _dragFrom = e.Location;
        Invalidate(new Rectangle(0, 0, ClientSize.Width, CaptionHeight));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragFrom = null;
        var pressed = _pressed;
        _pressed = CaptionButton.None;
        if (!_customCaption || pressed == CaptionButton.None) return;
        Invalidate(new Rectangle(0, 0, ClientSize.Width, CaptionHeight));
        if (ButtonAt(e.Location) != pressed) return;
        switch (pressed)
        {
            case CaptionButton.Minimize: WindowState = FormWindowState.Minimized; break;
            case CaptionButton.Maximize: ToggleMaximized(); break;
            case CaptionButton.Close: Close(); break;
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_customCaption && MaximizeBox && e.Y < CaptionHeight && ButtonAt(e.Location) == CaptionButton.None)
            ToggleMaximized();
    }

    private void ToggleMaximized() =>
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Windows: the drawn caption drags and the 6 px rim resizes, as a system frame would.
        if (!_customCaption || !Platform.IsWindows || m.Msg != WindowMessages.WM_NCHITTEST || (int)m.Result != HTCLIENT) return;

        long lParam = m.LParam.ToInt64();
        Point client = PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
        int rim = DpiScale.Scale(this, ResizeBorderLogical);
        if (WindowState == FormWindowState.Normal && MaximizeBox)
        {
            bool left = client.X < rim, right = client.X >= ClientSize.Width - rim;
            bool top = client.Y < rim, bottom = client.Y >= ClientSize.Height - rim;
            int hit = top ? (left ? HTTOPLEFT : right ? HTTOPRIGHT : HTTOP)
                : bottom ? (left ? HTBOTTOMLEFT : right ? HTBOTTOMRIGHT : HTBOTTOM)
                : left ? HTLEFT : right ? HTRIGHT : HTCLIENT;
            if (hit != HTCLIENT)
            {
                m.Result = (IntPtr)hit;
                return;
            }
        }
        if (client.Y < CaptionHeight && ButtonAt(client) == CaptionButton.None) m.Result = (IntPtr)HTCAPTION;
    }
}
