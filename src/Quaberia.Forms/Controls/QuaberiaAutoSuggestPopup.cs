using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Quaberia.Forms.Native;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// A non-focusable popup window displaying one-line matching items anchored below a
/// QuaberiaTextBox input.
///
/// The popup is a borderless <see cref="Form"/> placed in screen coordinates just below
/// its anchor, or just above it when the anchor's screen working area has no room below.
///
/// Keeps <c>WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE</c> so clicking it never steals focus.
/// Its colours are taken from <see cref="QuaberiaTheme.Palette"/> each time it is shown.
/// </summary>
internal sealed class QuaberiaAutoSuggestPopup : IDisposable
{
    /// <summary>
    /// Caps the popup height. With 12 items at a row height of 20 the form is 9 * 20 + 2 = 182 px
    /// tall and the list scrolls.
    /// </summary>
    private const int MaxVisibleRows = 9;
    private const int SWP_NOSIZE = 0x0001;
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// In Win32, -1 as the insert-after handle for SetWindowPos means "place above all non-topmost
    /// windows".
    /// </summary>
    private static readonly nint HWND_TOPMOST = new IntPtr(-1);

    private readonly QuaberiaListBox _list;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, int flags);

    /// <summary>A Form configured to never steal activation from whoever opened it.</summary>
    private sealed class PopupForm : Form
    {
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;

        public PopupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Makes Show() reveal the form without activating it, so the text box keeps keyboard focus
        /// while the user types.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // MA_NOACTIVATE stops a click from activating the popup but still lets the mouse
            // message reach the list. The owner form therefore stays active and its Deactivate
            // does not fire.
            if (m.Msg == WM_MOUSEACTIVATE)
            {
                m.Result = (nint)MA_NOACTIVATE;
                return;
            }
            base.WndProc(ref m);
        }
    }

    private readonly PopupForm _form = new();

    /// <summary>Fires when the user clicks an item; receives the item text.</summary>
    public event Action<string>? ItemActivated;

    public QuaberiaAutoSuggestPopup()
    {
        _list = new QuaberiaListBox
        {
            Dock = DockStyle.Fill,
            TabStop = false
        };
        // Activation hangs off MouseClick rather than selection changes, so highlighting with
        // MoveSelection never fires ItemActivated. A click below the last row gives -1 and is
        // ignored.
        _list.MouseClick += (_, e) =>
        {
            var idx = _list.IndexFromPoint(e.Location);
            if (idx >= 0)
                ItemActivated?.Invoke((string)_list.Items[idx]);
        };

        // The 1 px padding lets the form's BackColor (StrokeDefault) show as a border around the
        // list. This is why contentH adds 2.
        _form.Padding = new Padding(1);
        _form.Controls.Add(_list);

        // Popup lost activation → just vanish.
        _form.Deactivate += (_, _) => Hide();
    }

    public bool Visible => _form.Visible;

    /// <summary>The suggestion currently highlighted, or null if nothing is.</summary>
    public string? SelectedItem =>
        _list.SelectedIndex >= 0 ? (string)_list.Items[_list.SelectedIndex] : null;

    /// <summary>
    /// Populates and reveals the popup under <paramref name="anchor"/>, using the
    /// anchor's own screen location and width. Coordinates are screen-absolute, which is
    /// why this is simple compared to a child-of-parent popup that has to translate
    /// between coordinate systems.
    /// </summary>
    public void Show(Control anchor, IReadOnlyList<string> items)
    {
        // Unconditionally derived from the live palette.
        var p = QuaberiaTheme.Palette;
        _form.BackColor = p.StrokeDefault;
        _list.BackColor = p.BackgroundLayerAlt;

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in items)
            _list.Items.Add(item);
        _list.EndUpdate();
        // Starts with no row highlighted. MoveSelection(+1) from -1 then lands on row 0.
        _list.SelectedIndex = -1;

        var rowH = _list.ItemHeight;
        // With no items this still yields a 2 px strip, because only the border remains.
        var contentH = Math.Min(items.Count, MaxVisibleRows) * rowH + 2;

        var location = anchor.PointToScreen(new Point(0, anchor.Height + 2));
        var work = Screen.FromControl(anchor).WorkingArea;
        // Flips above the anchor when the bottom would pass the working area. The popup's top edge
        // is then contentH + 2 above the anchor's top, and there is no check against the top of
        // the working area.
        if (location.Y + contentH > work.Bottom)
            location = anchor.PointToScreen(new Point(0, -contentH - 2));

        // One Bounds write moves both position and size together.
        _form.Bounds = new Rectangle(location.X, location.Y, Math.Max(anchor.Width, 120), contentH);
        // Topmost, corners and owner hooks are set only on the first show. Calls made while
        // visible just refill and reposition.
        if (!_form.Visible)
        {
            _form.Show();
            // With SWP_NOSIZE | SWP_NOMOVE only the z-order changes, so the Bounds just set are
            // kept.
            if (Platform.IsWindows)
                SetWindowPos(_form.Handle, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            else
                _form.TopMost = true; // No user32 here: the toolkit's own topmost flag.
            Dwm.SetCornerPreference(_form.Handle, DwmWindowCornerPreference.RoundSmall);

            HookOwner(anchor.FindForm());
        }
    }

    public void Hide()
    {
        // Unhooking on every hide means a hidden popup never keeps listening to a form it was once
        // anchored to.
        if (_form.Visible) _form.Hide();
        UnhookOwner();
    }

    /// <summary>Moves the highlighted row, clamped to valid items.</summary>
    public void MoveSelection(int delta)
    {
        if (_list.Items.Count == 0) return;
        var next = _list.SelectedIndex + delta;
        // Clamped at both ends. With 5 items, index 4 + 1 stays 4, and -1 - 1 becomes 0.
        next = Math.Max(0, Math.Min(_list.Items.Count - 1, next));
        _list.SelectedIndex = next;
    }

    private Form? _ownerForm;

    /// <summary>
    /// Listens to the owner form's <c>Deactivate</c>/<c>Move</c>/<c>Resize</c> so the
    /// popup hides whenever its anchor may have gone away or moved.
    /// </summary>
    private void HookOwner(Form? owner)
    {
        // Detaching first keeps handlers from stacking on one form or staying on the previous
        // owner.
        UnhookOwner();
        _ownerForm = owner;
        if (_ownerForm is not null)
        {
            _ownerForm.Deactivate += OnOwnerMovedOrDeactivated;
            _ownerForm.Move += OnOwnerMovedOrDeactivated;
            _ownerForm.Resize += OnOwnerMovedOrDeactivated;
        }
    }

    private void UnhookOwner()
    {
        if (_ownerForm is null) return;
        _ownerForm.Deactivate -= OnOwnerMovedOrDeactivated;
        _ownerForm.Move -= OnOwnerMovedOrDeactivated;
        _ownerForm.Resize -= OnOwnerMovedOrDeactivated;
        _ownerForm = null;
    }

    private void OnOwnerMovedOrDeactivated(object? sender, EventArgs e)
    {
        // The popup's screen anchor is gone; hide rather than leave it floating in
        // the wrong place, and let the next keystroke re-anchor it from scratch.
        Hide();
    }

    public void Dispose()
    {
        // Unhooks before disposing so the owner's events no longer call into a disposed form.
        UnhookOwner();
        _form.Dispose();
    }
}
