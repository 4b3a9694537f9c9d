/*
 * Holds a date that is stripped of its time and kept inside a min/max range, and lets the user
 * change it with arrow keys or from a drop-down month grid. The Value setter is the only path that
 * clamps, stores and raises ValueChanged, and it raises the event only when the stored date
 * actually changes. MinDate and MaxDate route through it when a new bound excludes the current
 * date. A click or Enter/Space/F4 calls OpenFlyout, which wraps a fresh CalendarPanel in a
 * ToolStripDropDown. The panel reads the owner's Value and range to paint, and on a day click it
 * calls CommitFromFlyout, which sets Value and closes the drop-down.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A Windows-11-style date picker: a dense field that opens a Quaberia-rendered calendar
/// flyout. Built as a custom control with a hosted grid of day cells. The flyout is
/// raw-drawn to match the chrome.
/// </summary>
[DefaultEvent(nameof(ValueChanged))]
[DefaultProperty(nameof(Value))]
[ToolboxBitmap(typeof(QuaberiaDatePicker), "QuaberiaDatePicker.png")]
public class QuaberiaDatePicker : Control
{
    /// <summary>
    /// Kept date-only and clamped whenever it is written through Value; the constructor assigns it
    /// directly.
    /// </summary>
    private DateTime _value;
    private DateTime _minDate;
    private DateTime _maxDate;
    private string? _customFormat;
    private bool _hovered;
    /// <summary>
    /// Null until the first open, then replaced by a new drop-down on every open.
    /// </summary>
    private ToolStripDropDown? _dropDown;

    public event EventHandler? ValueChanged;

    public QuaberiaDatePicker()
    {
        _value = DateTime.Today;
        // These defaults must match the ShouldSerialize/Reset pairs below, which compare against
        // the same constants.
        _minDate = new DateTime(1900, 1, 1);
        _maxDate = new DateTime(2100, 12, 31);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Font = QuaberiaTheme.BodyFont;
        // ThemeBinder receives Invalidate as its callback, so a theme change only triggers a
        // repaint of this field.
        ThemeBinder.Bind(this, Invalidate);
    }

    protected override Size DefaultSize => new(160, 32);

    [Category("Quaberia")]
    public DateTime Value
    {
        get => _value;
        set
        {
            // Time is dropped before clamping, so 14:30 on some day is stored as midnight of that
            // day, and a date below MinDate becomes MinDate.
            value = value.Date;
            if (value < _minDate) value = _minDate;
            if (value > _maxDate) value = _maxDate;
            // The check runs after clamping, so a write that clamps to the date already stored
            // raises no ValueChanged.
            if (_value == value) return;
            _value = value;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [Category("Quaberia")]
    public DateTime MinDate
    {
        get => _minDate;
        set
        {
            _minDate = value.Date;
            // The bound is stored first so the clamp inside Value uses it, and going through Value
            // raises ValueChanged when the current date moves.
            if (_value < _minDate) Value = _minDate;
        }
    }

    [Category("Quaberia")]
    public DateTime MaxDate
    {
        get => _maxDate;
        set
        {
            _maxDate = value.Date;
            // Same order as MinDate: store the bound, then pull the current date down through
            // Value.
            if (_value > _maxDate) Value = _maxDate;
        }
    }

    /// <summary>
    /// The designer finds these methods by name. A value equal to today's date is not serialized,
    /// so on load it becomes whatever the current day is then.
    /// </summary>
    private bool ShouldSerializeValue() => _value != DateTime.Today;
    private void ResetValue() => Value = DateTime.Today;
    private bool ShouldSerializeMinDate() => _minDate != new DateTime(1900, 1, 1);
    private void ResetMinDate() => MinDate = new DateTime(1900, 1, 1);
    private bool ShouldSerializeMaxDate() => _maxDate != new DateTime(2100, 12, 31);
    private void ResetMaxDate() => MaxDate = new DateTime(2100, 12, 31);

    /// <summary>
    /// Font and colours are never written to designer code, so the theme keeps supplying them.
    /// </summary>
    private bool ShouldSerializeFont() => false;
    public override void ResetFont() => Font = QuaberiaTheme.BodyFont;
    private bool ShouldSerializeBackColor() => false;
    private bool ShouldSerializeForeColor() => false;

    [DefaultValue(null), Category("Quaberia")]
    public string? CustomFormat
    {
        get => _customFormat;
        set { _customFormat = value; Invalidate(); }
    }

    private string DisplayText
        => string.IsNullOrEmpty(_customFormat)
            ? _value.ToShortDateString()
            : _value.ToString(_customFormat, System.Globalization.CultureInfo.CurrentCulture);

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hovered = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hovered = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button == MouseButtons.Left)
            OpenFlyout();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Arrow keys would otherwise go to dialog navigation; marking them as input keys delivers
        // them to OnKeyDown.
        return keyData is (Keys.Up or Keys.Down or Keys.Left or Keys.Right)
            || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Enter:
            case Keys.Space:
            case Keys.F4:
                OpenFlyout();
                e.Handled = true;
                break;
            // Left/Right move by one day and Up/Down by one week, like rows in the calendar grid.
            // At a range edge the Value clamp keeps the date, and no event is raised.
            case Keys.Left:
                Value = _value.AddDays(-1);
                e.Handled = true;
                break;
            case Keys.Right:
                Value = _value.AddDays(1);
                e.Handled = true;
                break;
            case Keys.Up:
                Value = _value.AddDays(-7);
                e.Handled = true;
                break;
            case Keys.Down:
                Value = _value.AddDays(7);
                e.Handled = true;
                break;
        }
    }

    private void OpenFlyout()
    {
        // A second open request while the flyout is showing closes it, so the field acts as a
        // toggle.
        if (_dropDown is { Visible: true })
        {
            _dropDown.Close();
            return;
        }

        // Each opening builds a new panel and drop-down, so the calendar always starts on the
        // month of the current Value; the previous one (with its host and panel) is disposed.
        _dropDown?.Dispose();
        // The panel reads the owner's Value and range when it is built, so the flyout starts on
        // the selected month.
        var panel = new CalendarPanel(this);
        _dropDown = new ToolStripDropDown
        {
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            AutoSize = true,
            DropShadowEnabled = true,
        };
        // AutoSize is off and the host takes the panel's size, so the grid fills the drop-down
        // without extra space.
        var host = new ToolStripControlHost(panel)
        {
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            AutoSize = false,
            Size = panel.Size,
        };
        // A click on the field itself is left to reach OnMouseDown, which closes the flyout as a
        // toggle; otherwise the auto-close would come first and the click would reopen it.
        _dropDown.Closing += (_, e) => e.Cancel = e.CloseReason == ToolStripDropDownCloseReason.AppClicked
            && ClientRectangle.Contains(PointToClient(Cursor.Position));
        _dropDown.Items.Add(host);
        _dropDown.Size = panel.Size;
        // The location is in this control's client coordinates, so the flyout opens 2px below the
        // field's bottom edge.
        _dropDown.Show(this, new Point(0, Height + 2));
    }

    /// <summary>Called by the flyout calendar when a day is chosen.</summary>
    internal void CommitFromFlyout(DateTime date)
    {
        // The panel already filters out days outside the range, and Value clamps again regardless.
        Value = date;
        _dropDown?.Close();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = QuaberiaTheme.Palette;
        float radius = DpiScale.ScaleF(this, 4f);
        var bounds = new RectangleF(0, 0, Width, Height);

        g.Clear(QuaberiaRenderer.BackdropOf(this));

        // The disabled and hovered states share the hover-tinted fill; only an enabled field that
        // is not hovered uses the plain layer colour.
        Color fill = !Enabled ? QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover)
            : _hovered ? QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover)
            : p.BackgroundLayer;
        QuaberiaRenderer.FillRoundedRect(g, fill, bounds, radius);
        QuaberiaRenderer.DrawRoundedRect(g, p.StrokeDefault, 1f, bounds, radius);

        // Focused state: a 2px accent underline.
        if (Focused && Enabled)
            QuaberiaRenderer.DrawFocusUnderline(g, bounds, radius, DpiScale.Scale(this, 2));

        // The right-hand button width is reserved for the calendar glyph. At a scale of 1 on the
        // default 160px width, the text spans x=10 to 130 (width 120) and the glyph gets 130 to
        // 160.
        int btnWidth = DpiScale.Scale(this, 30);
        var textRect = new Rectangle(DpiScale.Scale(this, 10), 0, Width - btnWidth - DpiScale.Scale(this, 10), Height);
        TextRenderer.DrawText(g, DisplayText, Font, textRect,
            Enabled ? p.TextPrimary : p.TextDisabled,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        var btnRect = new Rectangle(Width - btnWidth, 0, btnWidth, Height);
        GlyphFont.Draw(g, GlyphFont.Calendar, 8f, btnRect, Enabled ? p.TextSecondary : p.TextDisabled);
    }

    /// <summary>A Quaberia-rendered month grid hosted in the dropdown.</summary>
    private sealed class CalendarPanel : Control
    {
        /// <summary>
        /// Read for Value, MinDate and MaxDate on every paint and click, and called back through
        /// CommitFromFlyout.
        /// </summary>
        private readonly QuaberiaDatePicker _owner;
        /// <summary>
        /// Always the first day of a month, because it is built with day 1 and only moved by
        /// AddMonths on day 1.
        /// </summary>
        private DateTime _visibleMonth;
        private int _hotCell = -1;
        private int _hotNav; // 0 none, 1 prev, 2 next
        /// <summary>
        /// 42 cells are six weeks of seven days. That fits any month, even a 31-day month whose 1st
        /// falls in the last column, which spans six rows.
        /// </summary>
        private readonly DateTime[] _cellDates = new DateTime[42];

        public CalendarPanel(QuaberiaDatePicker owner)
        {
            _owner = owner;
            _visibleMonth = new DateTime(owner.Value.Year, owner.Value.Month, 1);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint, true);
            // At a scale of 1 the panel is 8*2+36*7 = 268 wide and 40+26+36*6+8*2 = 298 tall.
            Size = new Size(Pad * 2 + CellSize * 7, HeaderHeight + DowHeight + CellSize * 6 + Pad * 2);
            BackColor = QuaberiaTheme.Palette.BackgroundLayerAlt;
        }

        private int CellSize => DpiScale.Scale(this, 36);
        private int HeaderHeight => DpiScale.Scale(this, 40);
        private int DowHeight => DpiScale.Scale(this, 26);
        private int Pad => DpiScale.Scale(this, 8);

        /// <summary>
        /// Both nav buttons are 32x28 at the top corners, inside the padding, and overlap the
        /// header band.
        /// </summary>
        private Rectangle PrevRect() => new(Pad, Pad, DpiScale.Scale(this, 32), DpiScale.Scale(this, 28));
        private Rectangle NextRect() => new(Width - Pad - DpiScale.Scale(this, 32), Pad, DpiScale.Scale(this, 32), DpiScale.Scale(this, 28));

        private Rectangle CellRect(int index)
        {
            // Cells run row-major, so index 9 is row 1, column 2. Rows start below both the header
            // and the day-of-week strip.
            int row = index / 7, col = index % 7;
            int top = HeaderHeight + DowHeight + Pad;
            return new Rectangle(Pad + col * CellSize, top + row * CellSize, CellSize, CellSize);
        }

        private void BuildCells()
        {
            var first = _visibleMonth;
            // The offset counts days from the culture's first weekday back to the 1st. With the
            // 1st on Wednesday (3) and a Monday (1) start, (3-1+7)%7 = 2, so the grid begins two
            // days earlier. The +7 keeps it non-negative: Sunday (0) with a Monday start gives 6.
            int offset = ((int)first.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            var start = first.AddDays(-offset);
            for (int i = 0; i < 42; i++)
                _cellDates[i] = start.AddDays(i);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The hovered cell and nav button are tracked separately, and a repaint happens only
            // when either one changes.
            int hit = -1;
            for (int i = 0; i < 42; i++)
                if (CellRect(i).Contains(e.Location)) { hit = i; break; }
            int nav = PrevRect().Contains(e.Location) ? 1 : NextRect().Contains(e.Location) ? 2 : 0;
            if (hit != _hotCell || nav != _hotNav)
            {
                _hotCell = hit;
                _hotNav = nav;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover so no cell or button stays highlighted after the pointer leaves.
            _hotCell = -1;
            _hotNav = 0;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (PrevRect().Contains(e.Location))
            {
                _visibleMonth = _visibleMonth.AddMonths(-1);
                Invalidate();
                return;
            }
            if (NextRect().Contains(e.Location))
            {
                _visibleMonth = _visibleMonth.AddMonths(1);
                Invalidate();
                return;
            }
            // The cells are rebuilt so that _cellDates matches _visibleMonth even if the month
            // changed after the last paint. Days of the neighbouring months can be clicked too. A
            // click on an out-of-range day is ignored and the flyout stays open.
            BuildCells();
            for (int i = 0; i < 42; i++)
            {
                if (CellRect(i).Contains(e.Location))
                {
                    var date = _cellDates[i];
                    if (date >= _owner.MinDate && date <= _owner.MaxDate)
                        _owner.CommitFromFlyout(date);
                    return;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var p = QuaberiaTheme.Palette;
            // Cell dates are derived from _visibleMonth on every paint rather than cached across
            // month changes.
            BuildCells();

            g.Clear(p.BackgroundLayerAlt);

            // Navigation header
            string title = _visibleMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            // The title sits between the nav buttons: 36 in from the left padding, and 72 narrower
            // so it clears both chevrons.
            var titleRect = new Rectangle(Pad + DpiScale.Scale(this, 36), Pad,
                Width - Pad * 2 - DpiScale.Scale(this, 72), DpiScale.Scale(this, 28));
            TextRenderer.DrawText(g, title, QuaberiaTheme.BodyStrongFont, titleRect,
                p.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

            PaintNav(g, PrevRect(), GlyphFont.ChevronLeft, 1);
            PaintNav(g, NextRect(), GlyphFont.ChevronRight, 2);

            // Day-of-week header
            var culture = CultureInfo.CurrentCulture;
            int firstDay = (int)culture.DateTimeFormat.FirstDayOfWeek;
            for (int col = 0; col < 7; col++)
            {
                // Column names rotate from the culture's first weekday, the same start BuildCells
                // uses, so the headers line up with the dates.
                string name = culture.DateTimeFormat.GetShortestDayName((DayOfWeek)((firstDay + col) % 7));
                var rect = new Rectangle(Pad + col * CellSize, HeaderHeight + Pad, CellSize, DowHeight);
                TextRenderer.DrawText(g, name, QuaberiaTheme.CaptionFont, rect, p.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }

            // Day cells
            for (int i = 0; i < 42; i++)
            {
                var date = _cellDates[i];
                var rect = CellRect(i);
                // Only the month number is compared, which is enough because the grid spans at
                // most three consecutive months. Value is date-only, so plain equality works for
                // the selection.
                bool inMonth = date.Month == _visibleMonth.Month;
                bool selected = date == _owner.Value;
                bool today = date == DateTime.Today;
                bool inRange = date >= _owner.MinDate && date <= _owner.MaxDate;

                var pill = rect;
                // The pill is 3px smaller than the cell on each side. A radius of half its width
                // turns a square cell into a circle.
                pill.Inflate(-DpiScale.Scale(this, 3), -DpiScale.Scale(this, 3));

                // The selected day takes the accent fill. The hover fill is drawn only for
                // in-range days, so out-of-range days never highlight.
                if (selected)
                    QuaberiaRenderer.FillRoundedRect(g, p.AccentDefault, pill, pill.Width / 2f);
                else if (i == _hotCell && inRange)
                    QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(p.BackgroundLayerAlt, p.FillHover), pill, pill.Width / 2f);

                // Today gets an accent outline unless it is also selected, in which case the
                // accent fill already marks it.
                if (today && !selected)
                    QuaberiaRenderer.DrawRoundedRect(g, p.AccentDefault, 1f, pill, pill.Width / 2f);

                // Text colour priority: on-accent for the selected day, then disabled for
                // out-of-range days, then primary for this month and secondary for neighbouring
                // months.
                Color text = selected ? p.TextOnAccent
                    : !inRange ? p.TextDisabled
                    : inMonth ? p.TextPrimary : p.TextSecondary;
                TextRenderer.DrawText(g, date.Day.ToString(CultureInfo.CurrentCulture), QuaberiaTheme.BodyFont,
                    rect, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
        }

        /// <summary>
        /// navId uses the same codes as _hotNav (1 prev, 2 next), so only the hovered button gets a
        /// fill.
        /// </summary>
        private void PaintNav(Graphics g, Rectangle rect, string glyph, int navId)
        {
            var p = QuaberiaTheme.Palette;
            if (_hotNav == navId)
                QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(p.BackgroundLayerAlt, p.FillHover),
                    rect, DpiScale.ScaleF(this, 4f));
            GlyphFont.Draw(g, glyph, 7f, rect, p.TextSecondary);
        }
    }
}
