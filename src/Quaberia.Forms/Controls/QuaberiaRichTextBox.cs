using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls;

/// <summary>
/// Themed rich-text box with stock RTF behaviour; frame and focus ring come
/// from the shared text wrapper.
/// </summary>
[ToolboxBitmap(typeof(QuaberiaRichTextBox), "QuaberiaRichTextBox.png")]
public class QuaberiaRichTextBox : QuaberiaTextWrapperBase
{
    private readonly RichTextBox _richTextBox;

    public QuaberiaRichTextBox() : base(new RichTextBox())
    {
        // The base hosts the box passed to its constructor, so this cast always succeeds.
        _richTextBox = (RichTextBox)InnerTextBoxBase;
        Height = 96;
    }

    protected override Size DefaultSize => new(200, 96);

    /// <summary>Direct access to the hosted rich-text box (for escape hatches).</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RichTextBox InnerRichTextBox => _richTextBox;

    /// <summary>The RTF content.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Rtf
    {
        // Null RTF from the native control is reported as an empty string.
        get => _richTextBox.Rtf ?? string.Empty;
        set => _richTextBox.Rtf = value;
    }

    [DefaultValue(RichTextBoxScrollBars.Both)]
    public RichTextBoxScrollBars ScrollBars
    {
        get => _richTextBox.ScrollBars;
        set => _richTextBox.ScrollBars = value;
    }

    [DefaultValue(true)]
    public bool DetectUrls
    {
        get => _richTextBox.DetectUrls;
        set => _richTextBox.DetectUrls = value;
    }

    /// <summary>The font of the current selection (null when mixed).</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Font? SelectionFont
    {
        get => _richTextBox.SelectionFont;
        // Null is ignored because the getter reports null for a mixed selection, and writing that
        // back must not clear the formatting.
        set { if (value != null) _richTextBox.SelectionFont = value; }
    }

    /// <summary>The colour of the current selection.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color SelectionColor
    {
        get => _richTextBox.SelectionColor;
        set => _richTextBox.SelectionColor = value;
    }

    /// <summary>Load content from a file (path validated by the native control).</summary>
    public void LoadFile(string path) => _richTextBox.LoadFile(path);

    /// <summary>Save content to a file (path validated by the native control).</summary>
    public void SaveFile(string path) => _richTextBox.SaveFile(path);
}
