/*
 * Runs each test through Ui.Run on its own STA thread and pokes the library's controls as a user
 * would: it sets text, moves focus, and pumps messages with Application.DoEvents. It also calls
 * protected key handlers by reflection and reads pixels off the screen. Then it asserts on the
 * values, events and colours that result. The message-box test answers a modal dialog from an
 * Application.Idle handler, because Show does not return until a button is clicked.
 */
using System.Reflection;
using Quaberia.Forms.Controls;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Tests;

public class ControlTests
{
    [Fact]
    public void The_text_wrapper_keeps_Text_and_TextChanged_in_step_with_its_inner_box() => Ui.Run(() =>
    {
        using var box = new QuaberiaTextBox();
        int changes = 0;
        box.TextChanged += (_, _) => changes++;

        box.Text = "MANAGER";
        Assert.Equal("MANAGER", box.InnerTextBox.Text);
        box.InnerTextBox.Text = "typed";
        Assert.Equal("typed", box.Text);
        Assert.Equal(5, box.TextLength);
        // Two changes, one for each assignment: the event fires whether the wrapper or the inner
        // box made the change.
        Assert.Equal(2, changes);
    });

    [Fact]
    public void The_numeric_box_shows_its_clamped_value_and_takes_typed_text_on_leave() => Ui.Run(() =>
    {
        using var form = new QuaberiaForm();
        var minutes = new QuaberiaNumericUpDown { Minimum = 1, Maximum = 1440 };
        var other = new QuaberiaButton();
        form.Controls.AddRange([minutes, other]);
        form.Show();

        minutes.Value = 5000;
        // 5000 is above Maximum, so the value clamps to 1440 and the shown text follows it.
        Assert.Equal("1440", minutes.Text);

        minutes.Select();
        // The typed text goes to the first child, cast to a TextBox. Moving focus to the other
        // button and pumping messages lets the leave commit it, so Value reads 15.
        var inner = (TextBox)minutes.Controls[0];
        inner.Text = "15";
        other.Select();
        Application.DoEvents();
        Assert.Equal(15m, minutes.Value);

        // Typing the maximum and pressing Up commits it, clamped, and says so.
        var changes = 0;
        minutes.ValueChanged += (_, _) => changes++;
        inner.Text = "1440";
        // OnKeyDown is protected, so it is invoked by reflection to stand for a real Up key. The
        // typed 1440 steps to 1441, which clamps back to 1440. That is one change from 15, so
        // ValueChanged counts 1.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(inner, [new KeyEventArgs(Keys.Up)]);
        Assert.Equal((1440m, 1), (minutes.Value, changes));
    });

    [Fact]
    public void The_controls_construct_lay_out_and_paint_in_a_shown_form() => Ui.Run(() =>
    {
        // In the top-left corner, clear of windows other tests centre on the same display.
        using var form = new QuaberiaForm { CustomCaption = true, ClientSize = new Size(600, 400), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
        var combo = new QuaberiaComboBox { Location = new Point(20, 60), Width = 200 };
        combo.Items.AddRange(["One", "Two"]);
        combo.SelectedIndex = 0;
        var list = new QuaberiaListBox { Location = new Point(240, 60), Size = new Size(150, 100) };
        list.Items.AddRange(["One", "Two"]);
        var view = new QuaberiaListView { Location = new Point(400, 60), Size = new Size(180, 100) };
        view.Columns.Add("Name", 120);
        view.Items.Add("One");
        form.Controls.AddRange([combo, list, view]);
        // Every other control of the library, below them.
        var others = typeof(QuaberiaButton).Assembly.GetExportedTypes()
            .Where(t => typeof(Control).IsAssignableFrom(t) && !typeof(Form).IsAssignableFrom(t) && !typeof(ToolStripDropDown).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetConstructor(Type.EmptyTypes) is not null && t != typeof(QuaberiaComboBox))
            .Select(t => (Control)Activator.CreateInstance(t)!).ToList();
        // The other controls need a parameterless constructor for Activator. Forms, drop-downs and
        // abstract types are filtered out, and the combo box is skipped because it is already
        // placed above.
        var flow = new FlowLayoutPanel { Location = new Point(0, 180), Size = new Size(600, 220) };
        flow.Controls.AddRange([.. others]);
        form.Controls.Add(flow);

        form.Show();
        // Several passes let the pending layout and paint messages run before the screen is
        // copied.
        for (int i = 0; i < 5; i++) Application.DoEvents();

        // The combo box paints its own closed body: the layer colour, not the stock control colour.
        using var shot = new Bitmap(combo.Width, combo.Height);
        // This copies from the screen rather than drawing to a bitmap, so the result depends on
        // the form being visible and uncovered. The middle of the combo box, three pixels down, is
        // sampled.
        using (var g = Graphics.FromImage(shot))
            g.CopyFromScreen(combo.PointToScreen(Point.Empty), Point.Empty, combo.Size);
        Assert.Equal(QuaberiaTheme.Palette.BackgroundLayer.ToArgb(), shot.GetPixel(combo.Width / 2, 3).ToArgb());
        Assert.Equal(32, form.Padding.Top);
    });

    [Theory]
    [InlineData(MessageBoxButtons.YesNo, "No", DialogResult.No)]
    [InlineData(MessageBoxButtons.OKCancel, "OK", DialogResult.OK)]
    [InlineData(MessageBoxButtons.YesNoCancel, "Cancel", DialogResult.Cancel)]
    public void The_message_box_returns_the_button_chosen(MessageBoxButtons buttons, string click, DialogResult expected) => Ui.Run(() =>
    {
        // The handler runs on each idle pass of the dialog's modal loop and waits until the box
        // and the named button exist. It unhooks itself before clicking so it clicks only once.
        void Answer(object? sender, EventArgs e)
        {
            var box = Application.OpenForms.OfType<QuaberiaDialog>().FirstOrDefault();
            var button = box is null ? null : ThemeTests.Descendants(box).OfType<QuaberiaButton>().FirstOrDefault(b => b.Text == click);
            if (button is null) return;
            Application.Idle -= Answer;
            button.PerformClick();
        }
        Application.Idle += Answer;

        // Show blocks until Answer clicks a button, then returns that button's result.
        Assert.Equal(expected, QuaberiaMessageBox.Show("Remove connection 'Shop'?", "Quaberia", buttons, MessageBoxIcon.Warning));
    });
}
