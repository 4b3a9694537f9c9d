using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Numeric entry: a <see cref="QuaberiaTextWrapperBase"/> presenter with a
/// right-docked column of two stacked hit regions — chevron-up (increment)
/// over chevron-down. Typed text is committed on Enter/Leave only; keyboard
/// arrows, the buttons and the wheel step the value.
/// </summary>
[DefaultEvent("ValueChanged")]
[ToolboxBitmap(typeof(QuaberiaNumericUpDown), "QuaberiaNumericUpDown.png")]
public class QuaberiaNumericUpDown : QuaberiaTextWrapperBase
{
    private decimal _value;
    private decimal _maximum = 100;
    private decimal _minimum;
    private decimal _increment = 1;
    private int _decimalPlaces;
    private bool _thousandsSeparator;
    private bool _updatingText;
    /// <summary>
    /// Index of the chevron under the pointer; -1 means neither chevron is hot.
    /// </summary>
    private int _hotButton = -1;   // 0 = up, 1 = down
    private int _pressedButton = -1;
    private readonly System.Windows.Forms.Timer _repeatTimer = new System.Windows.Forms.Timer();

    public QuaberiaNumericUpDown()
        : base(new TextBox())
    {
        ((TextBox)InnerTextBoxBase).TextAlign = HorizontalAlignment.Left;
        // Auto-repeat while a chevron is held: the first tick waits the 400 ms set by StartRepeat,
        // then every later tick runs at 60 ms.
        _repeatTimer.Tick += (_, _) =>
        {
            _repeatTimer.Interval = 60;
            if (_pressedButton == 0)
            {
                Step(1);
            }
            else if (_pressedButton == 1)
            {
                Step(-1);
            }
            else
            {
                // No chevron is pressed any more, so the repeat ends here instead of stepping.
                _repeatTimer.Stop();
            }
        };
        // Shows the initial value, formatted as "0", before any property is set.
        UpdateText();
    }

    public event EventHandler? ValueChanged;

    protected override Size DefaultSize => new(120, 32);

    /// <summary>
    /// The two chevrons share a 20 logical px (DPI scaled) right column, so
    /// the text never reaches under either chevron.
    /// </summary>
    private int ButtonZoneWidth => DpiScale.Scale(this, 20);

    protected override int RightInset => ButtonZoneWidth;

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public override string Text
    {
        get => base.Text;
        set => base.Text = value;
    }

    [DefaultValue(typeof(decimal), "0")]
    [Category("Quaberia")]
    public decimal Value
    {
        get => _value;
        set
        {
            // Out-of-range input is clamped rather than rejected; ValueChanged fires only when the
            // clamped result differs from the current value.
            var clamped = Clamp(value);
            if (_value != clamped)
            {
                _value = clamped;
                UpdateText();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [DefaultValue(typeof(decimal), "0")]
    public decimal Minimum
    {
        get => _minimum;
        set
        {
            // Raising Minimum above Maximum drags Maximum along, so the range never inverts; the
            // current value is then re-clamped and may raise ValueChanged.
            _minimum = value;
            if (_maximum < value)
            {
                _maximum = value;
            }

            Value = Clamp(_value);
        }
    }

    [DefaultValue(typeof(decimal), "100")]
    public decimal Maximum
    {
        get => _maximum;
        set
        {
            // Mirror of Minimum: a Maximum below Minimum pulls Minimum down to it.
            _maximum = value;
            if (_minimum > value)
            {
                _minimum = value;
            }

            Value = Clamp(_value);
        }
    }

    [DefaultValue(typeof(decimal), "1")]
    public decimal Increment
    {
        get => _increment;
        set => _increment = value;
    }

    [DefaultValue(0)]
    public int DecimalPlaces
    {
        get => _decimalPlaces;
        set
        {
            // Limited to 0..28, the most fractional digits a decimal can carry; for example, 40
            // becomes 28 and -1 becomes 0.
            _decimalPlaces = Math.Max(0, Math.Min(28, value));
            UpdateText();
        }
    }

    /// <summary>
    /// Grouped display format ("N{d}"). Commit parses NumberStyles.Number in
    /// the current culture; a text that fails the parse reverts to the last
    /// committed value.
    /// </summary>
    [DefaultValue(false)]
    public bool ThousandsSeparator
    {
        get => _thousandsSeparator;
        set
        {
            _thousandsSeparator = value;
            UpdateText();
        }
    }

    private decimal Clamp(decimal v) =>
        Math.Max(_minimum, Math.Min(_maximum, v));

    /// <summary>
    /// Re-compose the display text from the committed value, formatted in
    /// CurrentCulture and parsed back through the same provider.
    /// </summary>
    private void UpdateText()
    {
        // Marks the Text write as programmatic for the whole assignment, and the finally block
        // clears the flag even if formatting throws.
        _updatingText = true;
        try
        {
            // With 2 decimal places, 1234.5 shows as "1,234.50" using "N2" and as "1234.50" using
            // "F2" in an en-US culture.
            Text = _value.ToString((_thousandsSeparator ? "N" : "F") + _decimalPlaces,
                System.Globalization.CultureInfo.CurrentCulture);
        }
        finally
        {
            _updatingText = false;
        }
    }

    private void CommitText()
    {
        // Unparsable text leaves Value untouched, and UpdateText below then rewrites the box with
        // the last committed value.
        if (decimal.TryParse(Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var entered))
        {
            Value = Clamp(entered);
        }

        UpdateText();
    }

    private void Step(int direction)
    {
        // Typed but uncommitted text becomes the base of the step, so typing 5 and pressing Up
        // gives 6 rather than the old value plus 1. The result is compared with the value
        // committed before, so a step clamped back to a typed maximum still raises ValueChanged.
        var committed = _value;
        CommitTextSilent();
        var stepped = Clamp(_value + direction * _increment);
        _value = committed;
        Value = stepped;
        UpdateText();
    }

    /// <summary>
    /// Takes the typed text as the base for a step without raising
    /// <see cref="ValueChanged"/>.
    /// </summary>
    private void CommitTextSilent()
    {
        if (decimal.TryParse(Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var entered))
        {
            // Writes the field directly, so ValueChanged fires at most once, for the stepped value.
            _value = Clamp(entered);
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Up)
        {
            Step(1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Down)
        {
            Step(-1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter)
        {
            CommitText();
            e.Handled = true;
        }
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        CommitText();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Any wheel movement steps by exactly one increment, whatever its size; for example, a
        // delta of 240 still steps once.
        Step(e.Delta > 0 ? 1 : -1);
    }

    private Rectangle UpButtonRect()
    {
        // Two stacked hit regions of ButtonZoneWidth × (h−4)/2, inset 2px.
        var w = ButtonZoneWidth;
        // With Height 32 and 20 px zones, the up region is y 2..16 (14 px high) and the down
        // region is y 16..30.
        return new Rectangle(Width - w - 2, 2, w, (Height - 4) / 2);
    }

    private Rectangle DownButtonRect()
    {
        var w = ButtonZoneWidth;
        var half = (Height - 4) / 2;
        // The down region takes the remainder of the height, so an odd height leaves no gap
        // between the two chevrons.
        return new Rectangle(Width - w - 2, 2 + half, w, Height - 4 - half);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = UpButtonRect().Contains(e.Location) ? 0
            : DownButtonRect().Contains(e.Location) ? 1
            : -1;
        if (hot != _hotButton)
        {
            _hotButton = hot;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hotButton != -1 || _pressedButton != -1)
        {
            _hotButton = -1;
            _pressedButton = -1;
            // Leaving the control while holding a chevron cancels the repeat, so stepping never
            // continues off-control.
            _repeatTimer.Stop();
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A press on a chevron is not passed to the base, so it never reaches the inner text
        // handling; it steps once immediately and then starts the repeat.
        if (UpButtonRect().Contains(e.Location))
        {
            _pressedButton = 0;
            Step(1);
            StartRepeat();
            Invalidate();
        }
        else if (DownButtonRect().Contains(e.Location))
        {
            _pressedButton = 1;
            Step(-1);
            StartRepeat();
            Invalidate();
        }
        else
        {
            base.OnMouseDown(e);
        }
    }

    private void StartRepeat()
    {
        _repeatTimer.Interval = 400;
        _repeatTimer.Start();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressedButton = -1;
        _repeatTimer.Stop();
        Invalidate();
    }

    /// <summary>
    /// The stacked hit regions follow the standard spin-button idiom:
    /// hot/pressed regions paint a fill over background.layer.
    /// </summary>
    protected override void PaintExtras(Graphics g)
    {
        PaintSpinButton(g, UpButtonRect(), GlyphFont.ChevronUp, 0);
        PaintSpinButton(g, DownButtonRect(), GlyphFont.ChevronDown, 1);
    }

    private void PaintSpinButton(Graphics g, Rectangle rect, string glyph, int index)
    {
        var p = QuaberiaTheme.Palette;
        if (_pressedButton == index)
        {
            // The fill is composited over the layer color, which gives an opaque tint.
            QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(p.BackgroundLayer, p.FillPressed),
                rect, DpiScale.ScaleF(this, 3));
        }
        else if (_hotButton == index)
        {
            QuaberiaRenderer.FillRoundedRect(g, QuaberiaRenderer.Over(p.BackgroundLayer, p.FillHover),
                rect, DpiScale.ScaleF(this, 3));
        }

        GlyphFont.Draw(g, glyph, 6f, rect, Enabled ? p.TextSecondary : p.TextDisabled);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _repeatTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
