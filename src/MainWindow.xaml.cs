/*
 * Runs the main editing window. A Scintilla editor, hosted through Windows Forms integration,
 * holds the manuscript, and an AvalonEdit view mirrors it as a read-only preview. A list shows the
 * subfolders and .txt files under a chosen root folder. Each user edit bumps a revision counter,
 * marks the document unsaved and queues one diffed preview refresh on the dispatcher. Reads and
 * writes go through DocumentFileService and are serialized by a single in-progress flag that every
 * command checks first. Folder navigation never leaves the chosen root.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace NovelEditorHomura;

public partial class MainWindow : Window
{
    /// <summary>
    /// Formats on-screen counts with N0 digit grouping, so 50000 shows as "50,000".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Japanese = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
    /// <summary>
    /// Enforced in three places: InsertCheck drops edits that would exceed it, LoadTextFileAsync
    /// refuses larger files, and CanSaveCurrentDocument refuses writes. The counter turns red above
    /// it.
    /// </summary>
    private const int MaximumCharacters = 50_000;
    /// <summary>
    /// These message and argument pairs are sent through DirectMessage at the end of
    /// InitializeScintillaEditor, with the meaning their names give.
    /// </summary>
    private const int SciSetImeInteraction = 2679;
    private const int ScImeInline = 1;
    private const int SciSetLayoutCache = 2272;
    private const int ScCacheDocument = 3;
    /// <summary>
    /// Backs FileList with folders first, then files. LoadFolder replaces it wholesale and
    /// NewDocument clears it.
    /// </summary>
    private readonly ObservableCollection<FileEntry> _entries = [];
    /// <summary>
    /// Assigned in InitializeScintillaEditor during construction; every other member assumes it is
    /// already set.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "The control remains alive for the entire application lifetime after the window is initialized.")]
    private ScintillaNET.Scintilla _novelEditor = null!;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "The control remains alive for the entire application lifetime after the window is initialized.")]
    private Label _editorWatermark = null!;
    /// <summary>
    /// True while a refresh is posted but has not yet run, so a burst of keystrokes posts only one
    /// refresh.
    /// </summary>
    private bool _previewUpdateQueued;
    /// <summary>
    /// File the editor text came from or was last saved as. It is null for a new draft, which makes
    /// overwrite fall back to save-as.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Folder used for upward navigation. LoadFolder sets it, and so does any load or save-as, to
    /// that file's directory. If that directory is outside the root, CanMoveUp keeps the up button
    /// disabled.
    /// </summary>
    private string? _currentFolderPath;
    /// <summary>
    /// Set only by the folder dialog and cleared by NewDocument; IsWithinRoot rejects every folder
    /// while it is null.
    /// </summary>
    private string? _rootFolderPath;
    private bool _unsavedChanges;
    /// <summary>
    /// True while code replaces the editor text, so TextChanged, InsertCheck and CharAdded skip the
    /// dirty marking, revision bump, length cap and preview queueing meant for typing.
    /// </summary>
    private bool _updatingEditor;
    /// <summary>
    /// True while UpdateSelectedItem moves the list selection, so FileList_SelectionChanged ignores
    /// that change instead of opening the selected entry.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// Set only across LoadTextFileAsync and WriteDocumentAsync. Commands return early while it is
    /// set, and closing the window is refused.
    /// </summary>
    private bool _fileOperationInProgress;
    /// <summary>
    /// Incremented on every user edit and every programmatic replacement. WriteDocumentAsync
    /// compares it before and after the awaited write to detect typing during a save.
    /// </summary>
    private long _documentRevision;

    /// <summary>
    /// The editor must exist before the Update calls, because they all read _novelEditor.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = _entries;
        InitializeScintillaEditor();
        // The preview is read-only, so its caret is made invisible rather than left blinking.
        PreviewText.TextArea.Caret.CaretBrush = System.Windows.Media.Brushes.Transparent;
        UpdateCurrentFileName();
        UpdateStatus();
        UpdateFolderButton();
        UpdateFileCount(0, 0);
        UpdateCharacterCount();
        UpdatePreview();
    }

    /// <summary>
    /// Uses TextLength, the same measure InsertCheck and CanSaveCurrentDocument compare with the
    /// cap. For example, 50,001 renders as "50,001" in Firebrick. The watermark is refreshed here
    /// because emptiness may have changed.
    /// </summary>
    private void UpdateCharacterCount()
    {
        int count = _novelEditor.TextLength;
        CharacterCountText.Text = count.ToString("N0", Japanese);
        CharacterCountText.Foreground = count > MaximumCharacters ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.Black;
        UpdateEditorWatermark();
    }

    private void UpdateEditorWatermark()
    {
        // Covers calls that arrive before InitializeScintillaEditor has created both controls.
        if (_editorWatermark is null || _novelEditor is null)
        {
            return;
        }

        // The hint shows only when there is no text and the editor lacks focus, so it disappears
        // as soon as the user clicks in.
        _editorWatermark.Visible = _novelEditor.TextLength == 0 && !_novelEditor.Focused;
    }

    /// <summary>
    /// Coalesces refreshes: the first call posts one at Render priority, and later calls return
    /// until it runs.
    /// </summary>
    private void QueuePreviewUpdate()
    {
        if (_previewUpdateQueued)
        {
            return;
        }

        _previewUpdateQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // Cleared before refreshing, so an edit made during the refresh can queue another.
            _previewUpdateQueued = false;
            UpdatePreview();
        });
    }

    /// <summary>
    /// Replaces only the changed middle span and keeps the common prefix and suffix. For example,
    /// "abcXdef" to "abcYYdef" gives start 3; trimming the shared "def" stops at previousEnd 4 and
    /// currentEnd 5, so Replace(3, 1, "YY") runs.
    /// </summary>
    private void UpdatePreview()
    {
        string previous = PreviewText.Document.Text;
        string current = _novelEditor.Text;
        if (!string.Equals(previous, current, StringComparison.Ordinal))
        {
            int start = 0;
            int limit = Math.Min(previous.Length, current.Length);
            while (start < limit && previous[start] == current[start])
            {
                start++;
            }

            int previousEnd = previous.Length;
            int currentEnd = current.Length;
            // Both ends stay above start, so the prefix and suffix never overlap. For example,
            // "aa" to "aaa" gives start 2 and leaves previousEnd at 2, which inserts "a" at 2.
            while (previousEnd > start && currentEnd > start && previous[previousEnd - 1] == current[currentEnd - 1])
            {
                previousEnd--;
                currentEnd--;
            }

            PreviewText.Document.Replace(start, previousEnd - start, current[start..currentEnd]);
        }

        // The placeholder follows the editor text, not the preview, so it is correct even when
        // nothing changed.
        PreviewPlaceholder.Visibility = current.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NovelInput_TextChanged(object? sender, EventArgs e)
    {
        // Returns while CharacterCountText is not yet available.
        if (CharacterCountText is null)
        {
            return;
        }

        // The count updates even for programmatic replacements; only user edits go past the next
        // check.
        UpdateCharacterCount();
        if (_updatingEditor)
        {
            return;
        }
        _documentRevision++;
        // Only the first edit after a load or save repaints the status badge.
        if (!_unsavedChanges)
        {
            _unsavedChanges = true;
            UpdateStatus();
        }
        QueuePreviewUpdate();
    }

    /// <summary>
    /// Exceptions from reading or applying the text propagate to FileList_SelectionChanged or
    /// OpenFile_Click, which report them. While the read is awaited, the editor is read-only so the
    /// user cannot type into text that is about to be replaced.
    /// </summary>
    private async Task LoadTextFileAsync(string filePath)
    {
        if (_fileOperationInProgress)
        {
            return;
        }

        _fileOperationInProgress = true;
        bool originalReadOnly = _novelEditor.ReadOnly;
        _novelEditor.ReadOnly = true;
        try
        {
            string contents = await DocumentFileService.ReadAsync(filePath);
            if (contents.Length > MaximumCharacters)
            {
                // Rejects the file before any state changes, so the current text, path and saved
                // status stay untouched.
                System.Windows.MessageBox.Show(
                    $"このtxtファイルは{contents.Length:N0}文字あります。\n" +
                    $"上限は{MaximumCharacters:N0}文字です。\n\n" +
                    "元ファイルも現在の本文も変更していません。",
                    "文字数の上限",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                // Puts the list selection back on the file still open.
                UpdateSelectedItem();
                return;
            }

            _updatingEditor = true;
            try
            {
                // Writable just for the assignment. The check after it throws if the editor did
                // not take the text, and the caller reports that as a read failure.
                _novelEditor.ReadOnly = false;
                _novelEditor.Text = contents;
                if (!string.Equals(_novelEditor.Text, contents, StringComparison.Ordinal))
                {
                    throw new IOException("読み込んだ本文をエディタに反映できませんでした。");
                }
            }
            finally
            {
                _novelEditor.ReadOnly = originalReadOnly;
                _updatingEditor = false;
            }

            // Counts the new contents as a fresh revision and marks them clean.
            _documentRevision++;
            _currentFilePath = filePath;
            _currentFolderPath = Path.GetDirectoryName(filePath);
            _unsavedChanges = false;
            UpdateStatus();
            UpdateCurrentFileName();
            UpdateFolderButton();
            UpdateCharacterCount();
            UpdatePreview();
            UpdateSelectedItem();
        }
        finally
        {
            _novelEditor.ReadOnly = originalReadOnly;
            _fileOperationInProgress = false;
        }
    }

    /// <summary>
    /// Called before any save dialog and again inside WriteDocumentAsync, so an oversized text is
    /// never written and the user is told why.
    /// </summary>
    private bool CanSaveCurrentDocument()
    {
        int count = _novelEditor.TextLength;
        if (count <= MaximumCharacters)
        {
            return true;
        }

        System.Windows.MessageBox.Show(
            $"現在の本文は{count:N0}文字です。\n" +
            $"上限の{MaximumCharacters:N0}文字以下にしてから保存してください。\n" +
            "本文は削除していません。",
            "文字数の上限",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Callers set becomeCurrent for save-as only. They set markSaved to false for backups, so a
    /// backup leaves the current path and the unsaved flag alone. The confirmation is reached only
    /// if the write succeeds, because exceptions skip it and reach RunAction_Click.
    /// </summary>
    private async Task WriteDocumentAsync(string path, bool becomeCurrent, bool markSaved, string confirmationMessage)
    {
        if (_fileOperationInProgress || !CanSaveCurrentDocument())
        {
            return;
        }

        // The snapshot taken here is what reaches disk, even if the user keeps typing during the
        // await.
        string text = _novelEditor.Text;
        long revisionAtStart = _documentRevision;
        _fileOperationInProgress = true;
        try
        {
            await DocumentFileService.WriteAtomicallyAsync(path, text);

            if (becomeCurrent)
            {
                _currentFilePath = path;
                _currentFolderPath = Path.GetDirectoryName(path);
                UpdateCurrentFileName();
                UpdateSelectedItem();
                UpdateFolderButton();
            }
            if (markSaved)
            {
                // For example, revision 10 at start and two keystrokes during the write give 12,
                // so the document stays marked unsaved.
                _unsavedChanges = _documentRevision != revisionAtStart;
                UpdateStatus();
            }
        }
        finally
        {
            _fileOperationInProgress = false;
        }
        System.Windows.MessageBox.Show(confirmationMessage, "Novel Editor【焔】", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// The cap is checked before the dialog so the user is not asked for a name and then refused.
    /// The suggested name and folder come from the current file when there is one.
    /// </summary>
    private async Task SaveAsAsync()
    {
        if (_fileOperationInProgress || !CanSaveCurrentDocument())
        {
            return;
        }

        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "名前を付けて保存",
            Filter = "テキストファイル (*.txt)|*.txt",
            FileName = _currentFilePath is null ? "novel.txt" : Path.GetFileName(_currentFilePath),
            AddExtension = true,
            DefaultExt = ".txt",
            OverwritePrompt = true
        };
        if (_currentFilePath is not null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(_currentFilePath);
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await WriteDocumentAsync(dialog.FileName, true, true, "保存しました。");
    }

    /// <summary>
    /// A draft with no path goes to save-as instead. Otherwise the user must confirm, with No as
    /// the default button.
    /// </summary>
    private async Task OverwriteAsync()
    {
        if (_fileOperationInProgress || !CanSaveCurrentDocument())
        {
            return;
        }

        if (_currentFilePath is null)
        {
            await SaveAsAsync();
            return;
        }

        MessageBoxResult result = System.Windows.MessageBox.Show(
            "現在のファイルに上書き保存します。\n\n" + Path.GetFileName(_currentFilePath) + "\n\nよろしいですか？",
            "上書き保存の確認",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        await WriteDocumentAsync(_currentFilePath, false, true, "上書き保存しました。");
    }

    private async Task BackupAsync()
    {
        if (_fileOperationInProgress || !CanSaveCurrentDocument())
        {
            return;
        }

        // For example, "chapter.txt" suggests "chapter_bak.txt", and a new draft suggests
        // "novel_bak.txt".
        string suggestedName = _currentFilePath is null
            ? "novel_bak.txt"
            : Path.GetFileNameWithoutExtension(_currentFilePath) + "_bak" + Path.GetExtension(_currentFilePath);
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "バックアップ保存",
            Filter = "テキストファイル (*.txt)|*.txt",
            FileName = suggestedName,
            DefaultExt = ".txt",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (_currentFilePath is not null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(_currentFilePath);
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await WriteDocumentAsync(dialog.FileName, false, false, "バックアップを保存しました。");
    }

    /// <summary>
    /// Asks even when nothing is unsaved, adding the loss warning only when there is. The clear
    /// runs under _updatingEditor so it is not counted as an edit, and the revision still advances.
    /// </summary>
    private void NewDocument()
    {
        if (_fileOperationInProgress)
        {
            return;
        }

        string unsavedMessage = _unsavedChanges ? "未保存の変更は失われます。\n\n" : string.Empty;
        MessageBoxResult result = System.Windows.MessageBox.Show(
            "新規原稿を作成します。\n\n" + unsavedMessage + "現在の本文とフォルダ選択を画面上から解除します。\n保存済みのtxtファイルは削除されません。\n\nよろしいですか？",
            "新規原稿の確認",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        _currentFilePath = null;
        _currentFolderPath = null;
        _rootFolderPath = null;
        _unsavedChanges = false;
        _entries.Clear();
        FolderPathText.Text = "フォルダ未選択";
        UpdateFileCount(0, 0);
        UpdatePlaceholder("フォルダを開くと、ここに .txt ファイル一覧が表示されます。");
        FolderEmptyNote.Visibility = Visibility.Collapsed;
        _updatingEditor = true;
        try
        {
            _novelEditor.Text = string.Empty;
        }
        finally
        {
            _updatingEditor = false;
        }

        _documentRevision++;
        UpdateStatus();
        UpdateCurrentFileName();
        UpdateFolderButton();
        UpdateCharacterCount();
        UpdatePreview();
    }

    /// <summary>
    /// Dispatches on the Tag strings of the ActionSelect items; a null or unknown tag does nothing.
    /// Because this handler is async void, the catch keeps failures from escaping to the
    /// dispatcher.
    /// </summary>
    private async void RunAction_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_fileOperationInProgress)
        {
            return;
        }

        try
        {
            string? action = (ActionSelect.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
            switch (action)
            {
                case "open":
                    OpenFile_Click(sender, e);
                    break;
                case "save-as":
                    await SaveAsAsync();
                    break;
                case "save":
                    await OverwriteAsync();
                    break;
                case "backup":
                    await BackupAsync();
                    break;
                case "new":
                    NewDocument();
                    break;
            }
        }
        catch (Exception error)
        {
            ShowFailure("操作に失敗しました", error);
        }
    }

    /// <summary>
    /// For example, "C:\Novels\" and "C:\Novels" both normalize to the same full path, so they
    /// compare equal.
    /// </summary>
    private static string NormalizeForComparison(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// Case-insensitive. A candidate must equal the root or start with the root plus a separator,
    /// so "C:\Novels2" is not inside "C:\Novels".
    /// </summary>
    private bool IsWithinRoot(string folder)
    {
        if (string.IsNullOrEmpty(_rootFolderPath) || string.IsNullOrEmpty(folder))
        {
            return false;
        }

        string rootFolder = NormalizeForComparison(_rootFolderPath);
        string candidate = NormalizeForComparison(folder);
        if (string.Equals(rootFolder, candidate, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // TrimEndingDirectorySeparator keeps the separator of a drive root such as "C:\", so none
        // is added in that case.
        string rootWithSeparator = Path.EndsInDirectorySeparator(rootFolder) ? rootFolder : rootFolder + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when the current folder lies strictly below the root. The null-forgiving operator
    /// holds because IsWithinRoot already returned false for a missing root.
    /// </summary>
    private bool CanMoveUp()
    {
        return !string.IsNullOrEmpty(_currentFolderPath) &&
               IsWithinRoot(_currentFolderPath) &&
               !string.Equals(NormalizeForComparison(_currentFolderPath), NormalizeForComparison(_rootFolderPath!), StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateFolderButton()
    {
        UpFolderButton.IsEnabled = CanMoveUp();
    }

    /// <summary>
    /// Selects the entry for the open file, or clears the selection when there is none, without
    /// triggering a load.
    /// </summary>
    private void UpdateSelectedItem()
    {
        _changingSelection = true;
        try
        {
            FileList.SelectedItem = _entries.FirstOrDefault(item =>
                !item.IsDirectory &&
                _currentFilePath is not null &&
                string.Equals(item.FullPath, _currentFilePath, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _changingSelection = false;
        }
    }

    /// <summary>
    /// Both lists are built before any field or control changes, so an enumeration error leaves the
    /// previous listing and path in place. Reparse points are skipped, so links are neither listed
    /// nor followed.
    /// </summary>
    private void LoadFolder(string folderPath)
    {
        if (!IsWithinRoot(folderPath))
        {
            System.Windows.MessageBox.Show(
                "選択した原稿フォルダより上の階層へは移動できません。\n\n別の場所を開きたい場合は、もう一度「原稿フォルダを選択」してください。",
                "Novel Editor【焔】",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        DirectoryInfo directory = new(folderPath);
        var folders = directory.EnumerateDirectories()
            .Where(info => (info.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(info => info.Name, NaturalJapaneseComparer.Instance)
            .Select(info => new FileEntry(info.Name, info.FullName, true))
            .ToList();
        var files = directory.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
            .Where(info => info.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) &&
                           (info.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(info => info.Name, NaturalJapaneseComparer.Instance)
            .Select(info => new FileEntry(info.Name, info.FullName, false))
            .ToList();

        _currentFolderPath = directory.FullName;
        FolderPathText.Text = directory.FullName;
        _entries.Clear();
        foreach (FileEntry item in folders.Concat(files))
        {
            _entries.Add(item);
        }

        UpdateFileCount(folders.Count, files.Count);
        // A message is shown only for an empty level. The separate note appears when there are
        // subfolders but no .txt files.
        UpdatePlaceholder(_entries.Count == 0 ? "このフォルダには、表示できるフォルダまたは .txt ファイルがありません。\nNovel Editor【焔】では、編集対象として .txt ファイルのみを表示します。" : null);
        FolderEmptyNote.Visibility = folders.Count > 0 && files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateFolderButton();
        UpdateSelectedItem();
    }

    private void OpenFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_fileOperationInProgress)
        {
            return;
        }

        try
        {
            Microsoft.Win32.OpenFolderDialog dialog = new()
            {
                Title = "原稿フォルダを選択"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The new root must be in place before LoadFolder, which checks against it. If loading
            // fails, the previous root is restored and rethrown for the outer handler.
            string? previousRoot = _rootFolderPath;
            _rootFolderPath = dialog.FolderName;
            try
            {
                LoadFolder(dialog.FolderName);
            }
            catch
            {
                _rootFolderPath = previousRoot;
                throw;
            }
        }
        catch (Exception error)
        {
            // Recomputed against whichever root is now in force.
            UpdateFolderButton();
            ShowFailure("フォルダを読み込めませんでした", error);
        }
    }

    private void UpFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_fileOperationInProgress || !CanMoveUp())
        {
            return;
        }

        try
        {
            // The parent is null at a drive root and is checked against the root again before
            // loading.
            string? parent = Directory.GetParent(_currentFolderPath!)?.FullName;
            if (parent is not null && IsWithinRoot(parent))
            {
                LoadFolder(parent);
            }
        }
        catch (Exception error)
        {
            ShowFailure("上のフォルダへ移動できませんでした", error);
        }
    }

    /// <summary>
    /// Ignores programmatic selection. During file work, the selection snaps back to the open file.
    /// Folders navigate. Re-clicking the open file does nothing, so unsaved edits survive.
    /// Declining the discard prompt restores the selection before any load.
    /// </summary>
    private async void FileList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_changingSelection || FileList.SelectedItem is not FileEntry entry)
        {
            return;
        }

        if (_fileOperationInProgress)
        {
            UpdateSelectedItem();
            return;
        }

        if (entry.IsDirectory)
        {
            try
            {
                LoadFolder(entry.FullPath);
            }
            catch (Exception error)
            {
                ShowFailure("フォルダを開けませんでした", error);
                UpdateSelectedItem();
            }
            return;
        }

        if (string.Equals(_currentFilePath, entry.FullPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!ConfirmDiscard("別のtxtファイルを開こうとしています。"))
        {
            UpdateSelectedItem();
            return;
        }

        try
        {
            await LoadTextFileAsync(entry.FullPath);
        }
        catch (Exception error)
        {
            ShowFailure("ファイルを読み込めませんでした", error);
            UpdateSelectedItem();
        }
    }

    private async void OpenFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Asks about unsaved changes before the dialog opens, so cancelling the prompt shows no
        // dialog.
        if (_fileOperationInProgress || !ConfirmDiscard("別のtxtファイルを開こうとしています。"))
        {
            return;
        }

        try
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = "txtを開く",
                Filter = "テキストファイル (*.txt)|*.txt",
                Multiselect = false,
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                await LoadTextFileAsync(dialog.FileName);
            }
        }
        catch (Exception error)
        {
            ShowFailure("ファイルを読み込めませんでした", error);
        }
    }

    /// <summary>
    /// Builds a Windows Forms panel holding the editor and a hint label, and places it in the XAML
    /// WindowsFormsHost. Wraps by character, which suits prose without spaces.
    /// </summary>
    private void InitializeScintillaEditor()
    {
        Panel editorHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(255, 253, 247)
        };
        _novelEditor = new ScintillaNET.Scintilla
        {
            Dock = DockStyle.Fill,
            BorderStyle = ScintillaNET.BorderStyle.None,
            BackColor = Color.FromArgb(255, 253, 247),
            WrapMode = ScintillaNET.WrapMode.Char,
            ReadOnly = false
        };
        _novelEditor.StyleResetDefault();
        _novelEditor.Styles[ScintillaNET.Style.Default].Font = "Yu Gothic UI";
        _novelEditor.Styles[ScintillaNET.Style.Default].Size = 12;
        _novelEditor.Styles[ScintillaNET.Style.Default].ForeColor = Color.FromArgb(36, 31, 26);
        _novelEditor.Styles[ScintillaNET.Style.Default].BackColor = Color.FromArgb(255, 253, 247);
        // Copies the default style to every style, so all text shares one font and colour.
        _novelEditor.StyleClearAll();

        // Novel text is prose; line number, symbol and folding margins are hidden.
        _novelEditor.Margins[0].Width = 0;
        _novelEditor.Margins[1].Width = 0;
        _novelEditor.Margins[2].Width = 0;

        // Adds the selection length back, because typing or pasting replaces it. For example, with
        // 49,990 characters, 5 selected and 20 inserted, 49,990 - 5 + 20 = 50,005, so the whole
        // insertion is dropped rather than shortened.
        _novelEditor.InsertCheck += (_, args) =>
        {
            if (_updatingEditor)
            {
                return;
            }

            int replacedLength = _novelEditor.SelectedText.Length;
            if (_novelEditor.TextLength - replacedLength + args.Text.Length > MaximumCharacters)
            {
                args.Text = string.Empty;
            }
        };
        _novelEditor.TextChanged += NovelInput_TextChanged;
        // Also queues the preview; the coalescing flag keeps this and TextChanged from posting
        // twice.
        _novelEditor.CharAdded += (_, _) =>
        {
            if (!_updatingEditor)
            {
                QueuePreviewUpdate();
            }
        };

        _editorWatermark = new Label
        {
            AutoSize = true,
            Text = "ここに本文を書いてください。",
            Location = new System.Drawing.Point(0, 0),
            Font = new Font("Yu Gothic UI", 12),
            ForeColor = Color.FromArgb(143, 135, 125),
            BackColor = Color.FromArgb(255, 253, 247)
        };
        // The label sits over the editor, so a click on it is forwarded as focus; Enter and Leave
        // refresh its visibility.
        _editorWatermark.Click += (_, _) => _novelEditor.Focus();
        _novelEditor.Enter += (_, _) => UpdateEditorWatermark();
        _novelEditor.Leave += (_, _) => UpdateEditorWatermark();

        editorHost.Controls.Add(_novelEditor);
        editorHost.Controls.Add(_editorWatermark);
        // Keeps the label drawn above the editor that shares the panel.
        _editorWatermark.BringToFront();
        NovelEditorHost.Child = editorHost;

        // Create the native Scintilla window now, cache the document layout and
        // show IME composition inline.
        _ = _novelEditor.Handle;
        _novelEditor.DirectMessage(SciSetLayoutCache, new IntPtr(ScCacheDocument));
        _novelEditor.DirectMessage(SciSetImeInteraction, new IntPtr(ScImeInline));
    }

    private void HelpButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Modal and owned by this window, so it stays centred over it and blocks editing until
        // closed.
        HelpWindow helpWindow = new()
        {
            Owner = this
        };
        helpWindow.ShowDialog();
    }

    private void UpdateCurrentFileName()
    {
        // Shows the bare name and keeps the full path in the tooltip.
        CurrentFileNameText.Text = DisplayFileName(_currentFilePath);
        CurrentFileNameText.ToolTip = _currentFilePath ?? "未保存の原稿";
    }

    private void UpdateStatus()
    {
        // Green-toned for saved and red-toned for unsaved; a new brush is built on each call.
        SaveStatusText.Text = _unsavedChanges ? "未保存変更あり" : "保存済み";
        SaveStatusBorder.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_unsavedChanges ? "#9A5A42" : "#526F56"));
    }

    private void UpdateFileCount(int folders, int files)
    {
        FileCountText.Text = $"この階層：フォルダ {folders.ToString("N0", Japanese)}件 / txt {files.ToString("N0", Japanese)}件";
    }

    private void UpdatePlaceholder(string? message)
    {
        // Null hides the placeholder and keeps its previous text.
        FilePlaceholder.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        if (message is not null)
        {
            FilePlaceholderText.Text = message;
        }
    }

    private static string DisplayFileName(string? path)
    {
        return string.IsNullOrEmpty(path) ? "未保存の原稿" : Path.GetFileName(path);
    }

    private static void ShowFailure(string operation, Exception error)
    {
        // Arm order matters: FileNotFoundException and DirectoryNotFoundException derive from
        // IOException, so they must come before the IOException arm. The raw exception message is
        // appended after the friendly detail.
        string detail = error switch
        {
            System.Text.DecoderFallbackException => "UTF-8のtxtとして読み取れませんでした。文字コードを確認してください。",
            UnauthorizedAccessException => "アクセス権限がありません。",
            FileNotFoundException or DirectoryNotFoundException => "ファイルまたはフォルダが見つかりません。",
            IOException => "ファイルを読み書きできませんでした。",
            _ => "操作を完了できませんでした。"
        };
        System.Windows.MessageBox.Show($"{operation}。\n\n{detail}\n\n{error.Message}", "Novel Editor【焔】", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    private bool ConfirmDiscard(string action)
    {
        // A clean document is discarded without asking; otherwise the default button is No.
        if (!_unsavedChanges)
        {
            return true;
        }
        MessageBoxResult result = System.Windows.MessageBox.Show(
            action + "\n\n現在の変更は保存されていません。\n続けると未保存の内容は失われます。\n\nよろしいですか？",
            "未保存の変更があります",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        return result == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// Closing is refused while a read or write is running. With unsaved changes it needs an
    /// explicit Yes, and any other answer cancels the close.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_fileOperationInProgress)
        {
            e.Cancel = true;
            System.Windows.MessageBox.Show("ファイル操作が完了してから閉じてください。", "Novel Editor【焔】", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (!_unsavedChanges)
        {
            return;
        }
        MessageBoxResult result = System.Windows.MessageBox.Show(
            "現在の変更は保存されていません。\nこのまま閉じると未保存の内容は失われます。\n\nアプリを閉じますか？",
            "未保存の変更があります",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
    }
}
