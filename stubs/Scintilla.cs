/*
 * Stand-in for the ScintillaNET package (Scintilla for .NET), which the NuGet registry here does
 * not serve. A multiline Windows Forms text box does the editing; only the members that
 * MainWindow calls are here. Typed and pasted text passes through InsertCheck before it goes in.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET;

public enum BorderStyle
{
    None
}

public enum WrapMode
{
    None,
    Char
}

public sealed class Style
{
    public const int Default = 32;

    public string Font { get; set; } = Control.DefaultFont.Name;
    public int Size { get; set; } = (int)Control.DefaultFont.Size;
    public Color ForeColor { get; set; } = SystemColors.WindowText;
    public Color BackColor { get; set; } = SystemColors.Window;
}

public sealed class Margin
{
    public int Width { get; set; }
}

public sealed class InsertCheckEventArgs(string text) : EventArgs
{
    /// <summary>What is inserted once the handlers return; nothing when empty.</summary>
    public string Text { get; set; } = text;
}

public class Scintilla : TextBox
{
    private const int WmPaste = 0x0302;

    public Scintilla()
    {
        Multiline = true;
        AcceptsReturn = true;
        MaxLength = int.MaxValue;
        ScrollBars = ScrollBars.Vertical;
    }

    public event EventHandler<InsertCheckEventArgs>? InsertCheck;
    public event EventHandler? CharAdded;

    public new BorderStyle BorderStyle
    {
        get => (BorderStyle)base.BorderStyle;
        set => base.BorderStyle = (System.Windows.Forms.BorderStyle)value;
    }

    public WrapMode WrapMode
    {
        get => WordWrap ? WrapMode.Char : WrapMode.None;
        set => WordWrap = value != WrapMode.None;
    }

    public Style[] Styles { get; } = [.. Enumerable.Range(0, Style.Default + 1).Select(_ => new Style())];

    public Margin[] Margins { get; } = [new(), new(), new()];

    public void StyleResetDefault() => Styles[Style.Default] = new Style();

    /// <summary>The text box has one style, so the default style is applied to the whole control.</summary>
    public void StyleClearAll()
    {
        var style = Styles[Style.Default];
        Font = new Font(style.Font, style.Size);
        ForeColor = style.ForeColor;
        BackColor = style.BackColor;
    }

    /// <summary>There is no native Scintilla window here: messages are accepted and answer zero.</summary>
    public IntPtr DirectMessage(int msg, IntPtr wParam) => IntPtr.Zero;

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled || ReadOnly || (char.IsControl(e.KeyChar) && e.KeyChar != '\r'))
        {
            return;
        }
        e.Handled = true;
        if (Insert(e.KeyChar == '\r' ? "\r\n" : e.KeyChar.ToString()))
        {
            CharAdded?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg != WmPaste)
        {
            base.WndProc(ref m);
        }
        else if (!ReadOnly && Clipboard.ContainsText())
        {
            Insert(Clipboard.GetText());
        }
    }

    private bool Insert(string text)
    {
        var args = new InsertCheckEventArgs(text);
        InsertCheck?.Invoke(this, args);
        if (args.Text.Length == 0)
        {
            return false;
        }
        Paste(args.Text);
        return true;
    }
}
