/*
 * Reads and writes documents as UTF-8 without a byte order mark, and reading invalid bytes throws.
 * Saving writes the whole snapshot to a uniquely named temporary file beside the target, forces it
 * to disk, then moves it over the target with overwrite.
 */
using System.IO;
using System.Text;

namespace NovelEditorHomura;

/// <summary>
/// ファイルのUTF-8読み書きをUI処理から分離する。
/// 一時ファイル経由で保存し、File.Move(overwrite:true)で対象を置き換える。
/// </summary>
internal static class DocumentFileService
{
    private static readonly Encoding TextEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static Task<string> ReadAsync(string path) => File.ReadAllTextAsync(path, TextEncoding);

    public static async Task WriteAtomicallyAsync(string path, string snapshot)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
                        ?? throw new IOException("保存先フォルダを特定できません。");
        // The temporary file sits in the target's folder and carries a fresh GUID, so CreateNew
        // below fails rather than overwriting an existing file.
        var tempPath = Path.Combine(
            directory,
            "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 64 * 1024,
                             FileOptions.Asynchronous))
            {
                using (var writer = new StreamWriter(stream, TextEncoding, bufferSize: 64 * 1024, leaveOpen: true))
                {
                    await writer.WriteAsync(snapshot.AsMemory());
                    await writer.FlushAsync();
                }

                // Disposing the writer only flushes into the still-open stream, so this call
                // pushes the bytes to disk before the move.
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            // Runs on every path: after a successful move the temporary file no longer exists,
            // otherwise a partly written one is removed.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (IOException)
            {
                // 一時ファイルの削除に失敗しても保存対象には影響しないため無視する。
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
