/*
 * Stand-in for the AvalonEdit package (ICSharpCode.AvalonEdit), which the NuGet registry here does
 * not serve. A WPF text box shows the document; only the members that MainWindow and its XAML use
 * are here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : TextBox
{
    public TextEditor()
    {
        IsUndoEnabled = false;
        Document = new TextDocument(this);
        TextArea = new TextArea(this);
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    public TextDocument Document { get; }

    public TextArea TextArea { get; }

    public bool WordWrap
    {
        get => TextWrapping != TextWrapping.NoWrap;
        set => TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public bool ShowLineNumbers { get; set; }
}

public sealed class TextDocument(TextBox view)
{
    public string Text
    {
        get => view.Text;
        set => view.Text = value;
    }

    public void Replace(int offset, int length, string text) => Text = Text.Remove(offset, length).Insert(offset, text);
}

public sealed class TextArea(TextBox view)
{
    public Caret Caret { get; } = new(view);
}

public sealed class Caret(TextBox view)
{
    public Brush CaretBrush
    {
        get => view.CaretBrush;
        set => view.CaretBrush = value;
    }
}
