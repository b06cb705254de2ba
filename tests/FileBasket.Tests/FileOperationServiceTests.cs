/*
 * Runs copy, move and delete the way MainWindow.ExecuteOperationAsync does, one BasketItem at a
 * time, each test in its own temporary folder.
 */
using FileBasket.Models;
using FileBasket.Services;
using Xunit;

namespace FileBasket.Tests;

/// <summary>
/// xUnit builds a new instance of this class for every test, so each test gets its own _root, and
/// Dispose deletes it recursively afterwards, including every out, copied and moved folder a test
/// made.
/// </summary>
public sealed class FileOperationServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("filebasket-").FullName;
    /// <summary>
    /// No handler is attached, so progress reports are accepted and dropped; the tests check only
    /// results and the disk.
    /// </summary>
    private readonly IProgress<FileOperationProgress> _progress = new Progress<FileOperationProgress>();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The parent folders are created first because File.WriteAllText fails when the folder is
    /// missing. The absolute path is returned so the test can build a BasketItem from it.
    /// </summary>
    private string Write(string relativePath, string content)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// CreateDirectory also succeeds when the folder already exists, and FullName gives the
    /// absolute path.
    /// </summary>
    private string Dir(string relativePath) => Directory.CreateDirectory(Path.Combine(_root, relativePath)).FullName;

    [Fact]
    public async Task CopyFileKeepsContentAndLastWriteTime()
    {
        var source = Write("src/report.txt", "seventeen bytes!!");
        // The timestamp has no fractional seconds, so it can survive the file system's timestamp
        // precision and compare equal after the copy.
        var written = new DateTime(2020, 1, 2, 3, 4, 5);
        File.SetLastWriteTime(source, written);

        // The out folder does not exist yet, so a completed result with the file inside it shows
        // that CopyAsync creates the destination folder.
        var result = await FileOperationService.CopyAsync(new BasketItem(source), Path.Combine(_root, "out"), DuplicateAction.Rename, _progress);

        var copy = Path.Combine(_root, "out", "report.txt");
        Assert.True(result.Completed);
        Assert.Equal("seventeen bytes!!", File.ReadAllText(copy));
        Assert.Equal(written, File.GetLastWriteTime(copy));
    }

    [Fact]
    public async Task CopyFolderBringsNestedAndEmptySubfolders()
    {
        Write("tree/a.txt", "a");
        Write("tree/sub/deep/b.txt", "bb");
        // An empty folder holds no files, so it reaches the copy only if the folder structure
        // itself is recreated.
        Dir("tree/empty");

        // The folder lands as out/tree, not as its contents spread into out.
        var result = await FileOperationService.CopyAsync(new BasketItem(Path.Combine(_root, "tree")), Path.Combine(_root, "out"), DuplicateAction.Rename, _progress);

        Assert.True(result.Completed);
        Assert.Equal("a", File.ReadAllText(Path.Combine(_root, "out/tree/a.txt")));
        Assert.Equal("bb", File.ReadAllText(Path.Combine(_root, "out/tree/sub/deep/b.txt")));
        Assert.True(Directory.Exists(Path.Combine(_root, "out/tree/empty")));
    }

    [Fact]
    public async Task FolderOfEmptyFilesKeepsItsFilesOnCopyAndMove()
    {
        // Write returns the path of zero.txt, and GetDirectoryName turns it into the empties
        // folder that becomes the item.
        var source = Path.GetDirectoryName(Write("empties/zero.txt", ""))!;
        Write("empties/inner/nil.log", "");
        var item = new BasketItem(source);

        // The copy must run first: it leaves the source in place, so the move that follows still
        // finds it.
        await FileOperationService.CopyAsync(item, Path.Combine(_root, "copied"), DuplicateAction.Rename, _progress);
        var moved = await FileOperationService.MoveAsync(item, Path.Combine(_root, "moved"), DuplicateAction.Rename, _progress);

        Assert.True(moved.Completed);
        Assert.False(Directory.Exists(source));
        foreach (var target in new[] { "copied", "moved" })
        {
            Assert.True(File.Exists(Path.Combine(_root, target, "empties/zero.txt")));
            Assert.True(File.Exists(Path.Combine(_root, target, "empties/inner/nil.log")));
        }
    }

    [Fact]
    public async Task RenameNumbersFilesBeforeTheExtensionAndFoldersAfterTheWholeName()
    {
        var target = Dir("out");
        Write("out/report.txt", "old");
        Dir("out/my.data");
        var file = Write("src/report.txt", "new");
        var folder = Dir("src/my.data");

        // Both names already exist in out. The file gets its number before the extension, so
        // report.txt becomes report (1).txt. The folder gets it after the whole name, so my.data
        // becomes my.data (1) rather than my (1).data.
        var fileResult = await FileOperationService.CopyAsync(new BasketItem(file), target, DuplicateAction.Rename, _progress);
        var folderResult = await FileOperationService.CopyAsync(new BasketItem(folder), target, DuplicateAction.Rename, _progress);

        Assert.True(fileResult.Completed && folderResult.Completed);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "report (1).txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "report.txt")));
        Assert.True(Directory.Exists(Path.Combine(target, "my.data (1)")));
    }

    [Fact]
    public async Task SkipLeavesTheExistingFileAlone()
    {
        var existing = Write("out/report.txt", "old");
        var source = Write("src/report.txt", "new");

        var result = await FileOperationService.CopyAsync(new BasketItem(source), Path.Combine(_root, "out"), DuplicateAction.Skip, _progress);

        Assert.True(result.Skipped);
        Assert.Equal("old", File.ReadAllText(existing));
    }

    [Fact]
    public async Task OverwriteReplacesTheFileButSkipsTheItemsOwnFolder()
    {
        // The existing file is longer than the new content, so reading back exactly "new" shows
        // that it was replaced, not partly overwritten.
        var existing = Write("out/report.txt", "old and longer");
        var source = Write("src/report.txt", "new");
        var item = new BasketItem(source);

        var replaced = await FileOperationService.CopyAsync(item, Path.Combine(_root, "out"), DuplicateAction.Overwrite, _progress);
        // The destination is the file's own folder, so source and target are the same path.
        // Overwrite must report Skipped and leave the file intact.
        var samePath = await FileOperationService.CopyAsync(item, Path.Combine(_root, "src"), DuplicateAction.Overwrite, _progress);

        Assert.True(replaced.Completed);
        Assert.Equal("new", File.ReadAllText(existing));
        Assert.True(samePath.Skipped);
        Assert.Equal("new", File.ReadAllText(source));
    }

    [Fact]
    public async Task FolderCannotBeCopiedIntoItsOwnSubfolder()
    {
        var folder = Path.GetDirectoryName(Write("tree/a.txt", "a"))!;

        // A destination inside the source folder makes CopyAsync throw rather than return a
        // result, and the exact message is checked below.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            FileOperationService.CopyAsync(new BasketItem(folder), Path.Combine(folder, "sub"), DuplicateAction.Rename, _progress));

        Assert.Equal("A folder cannot be copied or moved into itself.", error.Message);
    }

    [Fact]
    public async Task MoveLeavesTheContentAtTheTargetAndRemovesTheSource()
    {
        var source = Write("src/report.txt", "content");

        var result = await FileOperationService.MoveAsync(new BasketItem(source), Path.Combine(_root, "out"), DuplicateAction.Rename, _progress);

        Assert.True(result.Completed);
        Assert.Equal("content", File.ReadAllText(Path.Combine(_root, "out/report.txt")));
        Assert.False(File.Exists(source));
    }

    [Fact]
    public async Task DeleteOfAPathThatIsGoneIsSkipped()
    {
        var source = Write("src/report.txt", "content");
        // The item is built while the file still exists. Deleting the file afterwards makes
        // DeleteAsync meet a vanished path, which it reports as Skipped instead of throwing.
        var item = new BasketItem(source);
        File.Delete(source);

        var result = await FileOperationService.DeleteAsync(item, _progress);

        Assert.True(result.Skipped);
    }

    [Fact]
    public void GetPathSizeMeasuresFilesAndTreesAndGivesZeroForMissingPaths()
    {
        var file = Write("tree/a.txt", "abc");
        Write("tree/sub/b.txt", "defgh");

        // The content is ASCII, so characters equal bytes: a.txt is 3 bytes, the tree is 3 + 5 = 8
        // counted through subfolders, and a missing path gives 0.
        Assert.Equal(3, FileOperationService.GetPathSize(file));
        Assert.Equal(8, FileOperationService.GetPathSize(Path.Combine(_root, "tree")));
        Assert.Equal(0, FileOperationService.GetPathSize(Path.Combine(_root, "missing")));
    }
}
