/*
 * Shows a Japanese error dialog for any exception that reaches the WPF dispatcher unhandled,
 * naming the innermost exception's type and message and warning that edits may be unsaved.
 */
using System.Windows;
using System.Windows.Threading;

namespace NovelEditorHomura;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandledException;
        base.OnStartup(e);
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var baseException = e.Exception.GetBaseException();
        var detail = baseException.GetType().FullName + "\n" + baseException.Message;
        // Caps the detail at 1500 characters and appends a note saying it was cut short.
        if (detail.Length > 1500)
        {
            detail = detail[..1500] + "\n（詳細は途中まで表示）";
        }

        MessageBox.Show(
            "予期しないエラーが発生しました。\n\n" +
            "発生した例外の原因：\n" + detail + "\n\n" +
            "編集中の内容が保存されていない可能性があります。",
            "Novel Editor【焔】",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
