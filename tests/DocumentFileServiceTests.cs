/*
 * Checks DocumentFileService against a fresh temporary folder that Dispose deletes with its
 * contents; xUnit makes a new instance for each test, so no test sees another's files.
 */
using System.Text;
using NovelEditorHomura;
using Xunit;

public sealed class DocumentFileServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("homura-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SavedTextOpensUnchanged()
    {
        var path = Path.Combine(_folder, "第1話.txt");
        // The file already exists, so the save must replace its earlier content.
        await File.WriteAllTextAsync(path, "古い本文");
        const string text = "吾輩は猫である。\r\n名前はまだ無い。";

        await DocumentFileService.WriteAtomicallyAsync(path, text);

        Assert.Equal(text, await DocumentFileService.ReadAsync(path));
        // The UTF-8 form of 吾 does not begin with 0xEF, so this fails only if a byte-order mark
        // was written.
        Assert.NotEqual(0xEF, File.ReadAllBytes(path)[0]);
        // No temporary file may be left beside the target.
        Assert.Equal([path], Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task ReadingBytesThatAreNotUtf8Throws()
    {
        var path = Path.Combine(_folder, "sjis.txt");
        await File.WriteAllBytesAsync(path, [0x82, 0xA0, 0x82, 0xA2]);

        await Assert.ThrowsAsync<DecoderFallbackException>(() => DocumentFileService.ReadAsync(path));
    }

    [Fact]
    public async Task WritingIntoAMissingFolderThrowsAndLeavesNothing()
    {
        var missing = Path.Combine(_folder, "missing");

        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => DocumentFileService.WriteAtomicallyAsync(Path.Combine(missing, "a.txt"), "本文"));

        Assert.False(Directory.Exists(missing));
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }
}
