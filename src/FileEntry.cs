/*
 * Holds one listed file or folder, with an icon-prefixed display name.
 */
namespace NovelEditorHomura;

internal sealed record FileEntry(string Name, string FullPath, bool IsDirectory)
{
    public string DisplayName => (IsDirectory ? "📁 " : "📄 ") + Name;
}
