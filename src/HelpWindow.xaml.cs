/*
 * Fills a read-only text box with help text read as UTF-8 from an embedded resource, showing a
 * fixed Japanese message if the resource is missing; the button, also triggered by Escape through
 * IsCancel, closes the window.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace NovelEditorHomura;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        HelpText.Text = LoadHelpText();
    }

    private static string LoadHelpText()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("NovelEditorHomura.Resources.AppHelp.txt");
        if (stream is null)
        {
            return "ヘルプを読み込めませんでした。";
        }
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
