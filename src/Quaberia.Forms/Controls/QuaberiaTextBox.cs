using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Quaberia.Forms.Native;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Wraps a native TextBox and adds its own completion popup, driven by the AutoComplete properties,
/// in place of the built-in autocomplete.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaTextBox), "QuaberiaTextBox.png")]
public class QuaberiaTextBox : QuaberiaTextWrapperBase
{
    private readonly TextBox _textBox;

    // Keeps keyboard navigation usable while listing many matching paths.
    private const int MaxSuggestions = 12;

    private string _placeholderText = string.Empty;
    private AutoCompleteMode _autoCompleteMode = AutoCompleteMode.None;
    private AutoCompleteSource _autoCompleteSource = AutoCompleteSource.None;
    private AutoCompleteStringCollection _autoCompleteCustomSource = new AutoCompleteStringCollection();

    private QuaberiaAutoSuggestPopup? _popup;
    private bool _typedPrintableChar;
    /// <summary>
    /// Set while this code writes Text itself, so that TextChanged does not start another
    /// completion round.
    /// </summary>
    private bool _suppressSuggest;

    public QuaberiaTextBox()
        : base(new TextBox())
    {
        _textBox = (TextBox)InnerTextBoxBase;

        // Navigation keys are marked as input keys so that KeyDown receives them.
        _textBox.PreviewKeyDown += delegate(object? s, PreviewKeyDownEventArgs e)
        {
            if (_popup is not null && _popup.Visible)
            {
                if (e.KeyCode is Keys.Up or Keys.Down or Keys.Enter or Keys.Escape)
                    e.IsInputKey = true;
            }
            else if (e.KeyCode == Keys.Down && CanSuggest)
            {
                e.IsInputKey = true;
            }
        };

        _textBox.KeyDown += OnSuggestKeyDown;
        // Inline completion runs only after a printable character. Otherwise Backspace would
        // remove the appended tail, and the same tail would then come back at once.
        _textBox.KeyPress += delegate(object? s, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar))
                _typedPrintableChar = true;
        };

        _textBox.TextChanged += delegate(object? s, EventArgs e) { OnSuggestTextChanged(); };
        _textBox.LostFocus += delegate(object? s, EventArgs e) { _popup?.Hide(); };
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TextBox InnerTextBox => _textBox;

    [DefaultValue(""), Category("Quaberia")]
    public string PlaceholderText
    {
        get => _placeholderText;

        set
        {
            _placeholderText = value ?? string.Empty;
            ApplyPlaceholder();
        }
    }

    protected override void OnInnerHandleCreated()
    {
        base.OnInnerHandleCreated();
        ApplyPlaceholder();
    }

    private void ApplyPlaceholder()
    {
        // The cue banner is a native edit message, so it needs a handle. It is sent again when the
        // handle is created. Multiline edits don't support it.
        if (_textBox.IsHandleCreated && !_textBox.Multiline)
            User32.SendMessage(_textBox.Handle, User32.EM_SETCUEBANNER, 1, _placeholderText);
    }

    [DefaultValue(AutoCompleteMode.None), Category("Quaberia")]
    public AutoCompleteMode AutoCompleteMode
    {
        get => _autoCompleteMode;

        set
        {
            _autoCompleteMode = value;
            if (value == AutoCompleteMode.None)
                _popup?.Hide();
        }
    }

    [DefaultValue(AutoCompleteSource.None), Category("Quaberia")]
    public AutoCompleteSource AutoCompleteSource
    {
        get => _autoCompleteSource;
        set => _autoCompleteSource = value;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public AutoCompleteStringCollection AutoCompleteCustomSource
    {
        get => _autoCompleteCustomSource;
        set => _autoCompleteCustomSource = value ?? new AutoCompleteStringCollection();
    }

    private bool CanSuggest =>
        Enabled && !Multiline && !ReadOnly &&
        _autoCompleteMode != AutoCompleteMode.None &&
        _autoCompleteSource != AutoCompleteSource.None;

    // Created lazily so designer-placed but unused textboxes don't create a window.
    private QuaberiaAutoSuggestPopup Popup
    {
        get
        {
            if (_popup is null)
            {
                _popup = new QuaberiaAutoSuggestPopup();
                _popup.ItemActivated += AcceptSuggestion;
            }
            return _popup;
        }
    }

    private void OnSuggestKeyDown(object? sender, KeyEventArgs e)
    {
        // Deleting must not trigger inline completion on the TextChanged that follows.
        if (e.KeyCode is Keys.Back or Keys.Delete)
            _typedPrintableChar = false;

        if (_popup is not null && _popup.Visible)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // The item is read before Hide in case hiding clears the selection; Enter is
                    // always swallowed so that no default button fires.
                    string? chosen = _popup.SelectedItem;
                    _popup.Hide();
                    if (chosen is not null)
                        AcceptSuggestion(chosen);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    break;

                case Keys.Escape:
                    _popup.Hide();
                    e.Handled = true;
                    // Keep Escape from also closing a dialog hosting the textbox.
                    e.SuppressKeyPress = true;
                    break;

                case Keys.Up:
                    _popup.MoveSelection(-1);
                    e.Handled = true;
                    break;

                case Keys.Down:
                    _popup.MoveSelection(1);
                    e.Handled = true;
                    break;
            }
        }
        else if (e.KeyCode == Keys.Down && CanSuggest && _textBox.TextLength > 0)
        {
            ShowSuggestions(GetMatches(_textBox.Text));
            e.Handled = true;
        }
    }

    private void OnSuggestTextChanged()
    {
        if (_suppressSuggest)
            return;

        // The flag is read and cleared first so that it applies to this one change only, including
        // on the early return.
        bool typed = _typedPrintableChar;
        _typedPrintableChar = false;

        if (!CanSuggest || _textBox.TextLength == 0)
        {
            _popup?.Hide();
            return;
        }

        string text = _textBox.Text;
        List<string> matches = GetMatches(text);

        // Inline completion applies to the Append and SuggestAppend modes.
        if (typed && matches.Count > 0 &&
            _autoCompleteMode != AutoCompleteMode.Suggest &&
            _textBox.SelectionStart == text.Length)
        {
            string first = matches[0];
            if (first.Length > text.Length &&
                first.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            {
                // Writing Text fires TextChanged again within this call; the flag makes that
                // nested call return straight away.
                _suppressSuggest = true;
                _textBox.Text = text + first.Substring(text.Length);
                _textBox.Select(text.Length, _textBox.TextLength - text.Length);
                _suppressSuggest = false;
            }
        }

        if (_autoCompleteMode != AutoCompleteMode.Append)
            ShowSuggestions(matches);
    }

    private void ShowSuggestions(List<string> matches)
    {
        if (matches.Count > 0)
        {
            QuaberiaAutoSuggestPopup popup = Popup;

            popup.Show(this, matches);
        }
        else
        {
            _popup?.Hide();
        }
    }

    private void AcceptSuggestion(string value)
    {
        // Text and caret are set with suggestion off so that accepting does not reopen the popup
        // with the accepted value.
        _suppressSuggest = true;
        _textBox.Text = value;
        _textBox.SelectionStart = value.Length;
        _suppressSuggest = false;
        _popup?.Hide();
    }

    private List<string> GetMatches(string text)
    {
        List<string> matches = new List<string>();

        // Any exception, for example from file system access, leaves the matches found so far and
        // never reaches the caller.
        try
        {
            switch (_autoCompleteSource)
            {
                case AutoCompleteSource.FileSystem:
                case AutoCompleteSource.FileSystemDirectories:
                    AddFileSystemMatches(text, matches, _autoCompleteSource == AutoCompleteSource.FileSystem);
                    break;

                case AutoCompleteSource.CustomSource:
                    foreach (string item in _autoCompleteCustomSource)
                    {
                        // The custom list can hold nulls. An entry equal to the text is left out
                        // because it would complete nothing.
                        if (item is not null &&
                            item.StartsWith(text, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(item, text, StringComparison.OrdinalIgnoreCase))
                        {
                            matches.Add(item);

                            if (matches.Count >= MaxSuggestions)
                                break;
                        }
                    }
                    break;
            }
        }
        catch
        {
        }

        return matches;
    }

    private static void AddFileSystemMatches(string text, List<string> matches, bool includeFiles)
    {
        // Without a separator there is no folder to list, so a plain name yields no matches. For
        // example, "C:\Us" gives dir "C:\" and prefix "Us".
        int sep = text.LastIndexOfAny(new char[] { '\\', '/' });

        if (sep < 0)
            return;

        string dir = text.Substring(0, sep + 1);
        string prefix = text.Substring(sep + 1);
        bool Match(string name, FileAttributes attributes)
        {
            if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                return false;

            // An empty prefix after a trailing separator matches every visible entry in that
            // folder.
            if (prefix.Length != 0 && !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            string full = dir + name;

            return !string.Equals(full, text, StringComparison.OrdinalIgnoreCase);
        }

        if (!Directory.Exists(dir))
            return;

        DirectoryInfo info = new DirectoryInfo(dir);

        // Folders are listed before files, and both stop at MaxSuggestions, so files may never
        // appear in a crowded folder.
        foreach (DirectoryInfo subDir in info.EnumerateDirectories())
        {
            if (matches.Count >= MaxSuggestions)
                return;

            if (Match(subDir.Name, subDir.Attributes))
                matches.Add(dir + subDir.Name);
        }

        if (!includeFiles)
            return;

        foreach (FileInfo file in info.EnumerateFiles())
        {
            if (matches.Count >= MaxSuggestions)
                return;

            if (Match(file.Name, file.Attributes))
                matches.Add(dir + file.Name);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _popup?.Dispose();

        base.Dispose(disposing);
    }

    [DefaultValue(false)]
    public bool UseSystemPasswordChar
    {
        get => _textBox.UseSystemPasswordChar;
        set => _textBox.UseSystemPasswordChar = value;
    }

    [DefaultValue('\0')]
    public char PasswordChar
    {
        get => _textBox.PasswordChar;
        set => _textBox.PasswordChar = value;
    }

    /// <summary>
    /// Text shown while disabled, masked the same way as the inner box so a password is not shown
    /// in clear text.
    /// </summary>
    protected override string DisabledDisplayText
    {
        get
        {
            if (UseSystemPasswordChar)
                return new string('●', TextLength);
            if (PasswordChar != '\0')
                return new string(PasswordChar, TextLength);

            return Text;
        }
    }

    [DefaultValue(HorizontalAlignment.Left)]
    public HorizontalAlignment TextAlign
    {
        get => _textBox.TextAlign;
        set => _textBox.TextAlign = value;
    }

    [DefaultValue(CharacterCasing.Normal)]
    public CharacterCasing CharacterCasing
    {
        get => _textBox.CharacterCasing;
        set => _textBox.CharacterCasing = value;
    }

    [DefaultValue(ScrollBars.None)]
    public ScrollBars ScrollBars
    {
        get => _textBox.ScrollBars;
        set => _textBox.ScrollBars = value;
    }

    [DefaultValue(false)]
    public bool AcceptsReturn
    {
        get => _textBox.AcceptsReturn;
        set => _textBox.AcceptsReturn = value;
    }

    [DefaultValue(false)]
    public bool AcceptsTab
    {
        get => _textBox.AcceptsTab;
        set => _textBox.AcceptsTab = value;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string[] Lines
    {
        get => _textBox.Lines;
        set => _textBox.Lines = value;
    }
}
