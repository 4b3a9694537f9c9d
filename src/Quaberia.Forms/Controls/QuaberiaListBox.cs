/*
 * An owner-drawn list box that paints every visible row itself, with a rounded band on hovered or
 * selected rows and a narrow accent pill at the left of selected rows. WndProc passes erase,
 * reflected draw-item, print-client and, on Windows, paint messages to HandleListMessage. That
 * method paints the whole client area through DrawAllItems, which builds one DrawItemEventArgs per
 * visible row and calls OnDrawItem with it. The item height is kept unscaled in _itemHeight and
 * pushed DPI-scaled to the base control on construction, assignment, handle creation and DPI
 * change. Hover tracking invalidates only the rows it affects.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Owner-drawn list box with Fluent hover and the 3 px accent selection pill.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaListBox), "QuaberiaListBox.png")]
public class QuaberiaListBox : ListBox
{
    /// <summary>
    /// Reflected WM_DRAWITEM (0x2000 + 0x2B). It is answered with 1 and no base processing, so rows
    /// are drawn only through DrawAllItems.
    /// </summary>
    private const int WM_REFLECT_DRAWITEM = 0x202B;
    private const int WM_PRINTCLIENT = 0x0318;

    /// <summary>
    /// -1 means no row is hovered; InvalidateItem ignores out-of-range indexes, so passing -1 does
    /// nothing.
    /// </summary>
    private int _hotIndex = -1;
    /// <summary>
    /// _itemHeight is the unscaled height exposed through ItemHeight. _appliedItemHeight is the
    /// theme metric last applied, which lets ApplyTheme tell whether the user has overridden it.
    /// </summary>
    private int _itemHeight = QuaberiaMetrics.ListBoxItemHeight;
    private int _appliedItemHeight = QuaberiaMetrics.ListBoxItemHeight;

    public QuaberiaListBox()
    {
        // Always owner-drawn; external DrawMode assignment would desync painting.
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        ApplyDpiMetrics();
        Font = QuaberiaTheme.BodyFont;
        ThemeBinder.Bind(this, ApplyTheme);
    }

    [DefaultValue(DrawMode.OwnerDrawFixed)]
    public new DrawMode DrawMode
    {
        get => base.DrawMode;
        set => base.DrawMode = value;
    }

    [DefaultValue(BorderStyle.None)]
    public new BorderStyle BorderStyle
    {
        get => base.BorderStyle;
        set => base.BorderStyle = value;
    }

    [DefaultValue(false)]
    public new bool IntegralHeight
    {
        get => base.IntegralHeight;
        set => base.IntegralHeight = value;
    }

    /// <summary>
    /// The getter returns the unscaled value while the base control holds the scaled one; a scale
    /// factor of 1.5 would turn 32 into 48 in the base control.
    /// </summary>
    [DefaultValue(32)]
    public override int ItemHeight
    {
        get => _itemHeight;
        set
        {
            _itemHeight = value;
            ApplyDpiMetrics();
        }
    }

    private void ApplyDpiMetrics() => base.ItemHeight = DpiScale.Scale(this, _itemHeight);

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ApplyDpiMetrics();
    }

    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    public override void ResetBackColor() => ApplyTheme();
    private bool ShouldSerializeForeColor() => false;
    public override void ResetForeColor() => ApplyTheme();

    private void ApplyTheme()
    {
        // The new theme metric is adopted only if ItemHeight still equals the previously applied
        // metric. Example: applied 32, user value 32, metric changes to 36, so ItemHeight becomes
        // 36; a user value of 40 stays 40. The new metric is recorded either way.
        int height = QuaberiaMetrics.ListBoxItemHeight;
        if (height != _appliedItemHeight)
        {
            if (_itemHeight == _appliedItemHeight) ItemHeight = height;
            _appliedItemHeight = height;
        }

        QuaberiaPalette p = QuaberiaTheme.Palette;
        BackColor = p.BackgroundLayer;
        ForeColor = p.TextPrimary;

        if (IsHandleCreated)
        {
            // This native call needs a window handle, so it is skipped here before the handle
            // exists, and OnHandleCreated makes it instead.
            UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
            Invalidate();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UxTheme.SetExplorerTheme(Handle, QuaberiaTheme.IsDark);
        ApplyDpiMetrics();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // IndexFromPoint returns -1 when the pointer is not over a row. Both the old and the new
        // row are invalidated, so the band moves without repainting the whole list.
        int index = IndexFromPoint(e.Location);
        if (index != _hotIndex)
        {
            InvalidateItem(_hotIndex);
            _hotIndex = index;
            InvalidateItem(_hotIndex);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        InvalidateItem(_hotIndex);
        _hotIndex = -1;
    }

    private void InvalidateItem(int index)
    {
        if (index >= 0 && index < Items.Count)
        {
            Invalidate(GetItemRectangle(index));
        }
    }

    /// <summary>
    /// Fills the client area with BackColor, then draws rows from TopIndex down and stops at the
    /// first row that starts below the visible area. The state passed is only Selected or None, so
    /// no focus state reaches OnDrawItem.
    /// </summary>
    internal static void DrawAllItems(ListBox box, Graphics g, Action<DrawItemEventArgs> drawItem)
    {
        using (var brush = new SolidBrush(box.BackColor))
        {
            g.FillRectangle(brush, box.ClientRectangle);
        }
        for (int i = Math.Max(0, box.TopIndex); i < box.Items.Count; i++)
        {
            Rectangle bounds = box.GetItemRectangle(i);
            if (bounds.Y >= box.ClientSize.Height) break;
            DrawItemState state = box.SelectedIndices.Contains(i) ? DrawItemState.Selected : DrawItemState.None;
            drawItem(new DrawItemEventArgs(g, box.Font, bounds, i, state));
        }
    }

    internal static bool HandleListMessage(ListBox box, ref Message m, Action<DrawItemEventArgs> drawItem)
    {
        // Multi-column lists get default processing, because the single top-to-bottom row loop
        // does not fit their layout.
        if (box.MultiColumn) return false; // vertical layout assumptions below
        switch (m.Msg)
        {
            case WindowMessages.WM_ERASEBKGND:
            case WM_REFLECT_DRAWITEM:
                // Reporting the background as erased prevents a separate erase pass; the paint
                // pass fills the whole client area itself.
                m.Result = new IntPtr(1);
                return true;
            case WM_PRINTCLIENT:
                // WM_PRINTCLIENT carries the target device context in WParam; a zero handle skips
                // drawing, but the message is still reported as handled.
                if (m.WParam != IntPtr.Zero)
                {
                    using var g = Graphics.FromHdc(m.WParam);
                    DrawAllItems(box, g, drawItem);
                }
                m.Result = IntPtr.Zero;
                return true;
            // Off Windows there is no BeginPaint: the toolkit's own paint pass draws the items
            // through the same drawItem.
            case WindowMessages.WM_PAINT when Platform.IsWindows:
                var paint = new User32.PAINTSTRUCT();
                // BeginPaint and EndPaint validate the update region. EndPaint sits in finally so
                // the region is validated even if drawing throws; otherwise WM_PAINT would keep
                // arriving. Drawing goes through a buffer, and an empty client area skips the
                // allocation.
                IntPtr hdc = User32.BeginPaint(box.Handle, ref paint);
                try
                {
                    if (hdc != IntPtr.Zero && box.ClientRectangle.Width > 0 && box.ClientRectangle.Height > 0)
                    {
                        using BufferedGraphics buffer = BufferedGraphicsManager.Current.Allocate(hdc, box.ClientRectangle);
                        DrawAllItems(box, buffer.Graphics, drawItem);
                        buffer.Render();
                    }
                }
                finally
                {
                    User32.EndPaint(box.Handle, ref paint);
                }
                m.Result = IntPtr.Zero;
                return true;
            default:
                return false;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (HandleListMessage(this, ref m, OnDrawItem)) return;
        base.WndProc(ref m);
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        // The whole control is repainted because the previously selected rows must lose their band
        // and pill, and with multi-select several rows can change at once.
        Invalidate();
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Ignores indexes outside the item list, such as the -1 that ListBox can pass when the
        // list is empty.
        if (e.Index < 0 || e.Index >= Items.Count) return;

        Graphics g = e.Graphics;
        QuaberiaPalette p = QuaberiaTheme.Palette;
        bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        bool hot = e.Index == _hotIndex;

        using (var bg = new SolidBrush(p.BackgroundLayer))
            g.FillRectangle(bg, e.Bounds);

        if (selected || hot)
        {
            var band = e.Bounds;
            band.Inflate(-DpiScale.Scale(this, 4), -DpiScale.Scale(this, 2));
            // Selected rows get the FillHover tint and rows that are only hovered get FillPressed;
            // a row that is both hovered and selected is drawn as selected.
            Color fill = selected ? QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover)
                                  : QuaberiaRenderer.Over(p.BackgroundLayer, p.FillPressed);
            QuaberiaRenderer.FillRoundedRect(g, fill, band, DpiScale.ScaleF(this, 4f));
        }
        if (selected)
        {
            // The pill is half the row height, 3 px wide, 5 px from the left and centered
            // vertically; a radius of half its width rounds its ends. A 32 px row gives a pill 16
            // px tall starting 8 px down.
            int pillHeight = e.Bounds.Height / 2;
            var pill = new RectangleF(e.Bounds.X + DpiScale.Scale(this, 5), e.Bounds.Y + (e.Bounds.Height - pillHeight) / 2f,
                DpiScale.ScaleF(this, 3f), pillHeight);
            QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, pill, pill.Width / 2f);
        }

        // The 16 px indent keeps the text clear of the selection pill.
        var textRect = e.Bounds;
        textRect.X += DpiScale.Scale(this, 16);
        textRect.Width -= DpiScale.Scale(this, 16);
        TextRenderer.DrawText(g, GetItemText(Items[e.Index]), Font, textRect, Enabled ? p.TextPrimary : p.TextDisabled,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
