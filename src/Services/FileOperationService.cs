/*
 * Copies, moves or recycles one basket item at a time and reports progress through the caller's
 * IProgress. Copy and move first resolve a destination name under the clash rule. They skip when
 * that rule or an identical path says so, and otherwise stream bytes in 1 MiB chunks. Move deletes
 * the source only after the whole copy has finished. Folder copies recreate the tree, total its
 * size up front and report one running fraction across all files. I/O errors reach the caller as
 * exceptions.
 */
using System.IO;
using FileBasket.Models;

namespace FileBasket.Services;

public static class FileOperationService
{
    /// <summary>
    /// Used for both FileStream buffers and the copy buffer, so each read moves up to 1,048,576
    /// bytes.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    public static async Task<OperationResult> CopyAsync(
        BasketItem item,
        string targetDirectory,
        DuplicateAction duplicateAction,
        IProgress<FileOperationProgress> progress)
    {
        // Resolving creates the target folder even when the result is a skip.
        var destinationPath = ResolveDestinationPath(item, targetDirectory, duplicateAction, out var skip);
        if (skip)
        {
            return OperationResult.Skip("Destination already exists.");
        }

        // This check comes after resolving because Overwrite can return the source itself, for
        // example when the target folder is the item's own folder. Under Rename, the same case
        // yields a numbered duplicate instead.
        if (IsSamePath(item.SourcePath, destinationPath))
        {
            return OperationResult.Skip("Source and destination are the same.");
        }

        // Under Rename and Skip the streams use CreateNew, so a file that appears at the
        // destination after resolving makes the copy throw.
        await CopyPathAsync(item, destinationPath, duplicateAction == DuplicateAction.Overwrite, progress);
        return OperationResult.Complete($"Copied to {destinationPath}");
    }

    public static async Task<OperationResult> MoveAsync(
        BasketItem item,
        string targetDirectory,
        DuplicateAction duplicateAction,
        IProgress<FileOperationProgress> progress)
    {
        var destinationPath = ResolveDestinationPath(item, targetDirectory, duplicateAction, out var skip);
        if (skip)
        {
            return OperationResult.Skip("Destination already exists.");
        }

        if (IsSamePath(item.SourcePath, destinationPath))
        {
            return OperationResult.Skip("Source and destination are the same.");
        }

        await CopyPathAsync(item, destinationPath, duplicateAction == DuplicateAction.Overwrite, progress);
        // This runs only if the copy finished without throwing, so a failed copy leaves the source
        // in place. The delete is permanent and does not use the Recycle Bin.
        DeleteOriginal(item.SourcePath, item.IsDirectory);
        return OperationResult.Complete($"Moved to {destinationPath}");
    }

    public static Task<OperationResult> DeleteAsync(BasketItem item, IProgress<FileOperationProgress> progress)
    {
        return Task.Run(() =>
        {
            // A zero report first lets the UI show the path before the blocking shell delete,
            // which runs on a thread-pool thread.
            progress.Report(new FileOperationProgress(item.SourcePath, 0, 0, 0, 0));

            if (!PathExists(item.SourcePath))
            {
                return OperationResult.Skip("Source path was not found.");
            }

            if (Directory.Exists(item.SourcePath))
            {
                // OnlyErrorDialogs lets the shell show its own error dialogs, and SendToRecycleBin
                // recycles the item instead of deleting it permanently.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                    item.SourcePath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    item.SourcePath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }

            progress.Report(new FileOperationProgress(item.SourcePath, 1, 0, 0, 0));
            return OperationResult.Complete("Sent to Recycle Bin.");
        });
    }

    /// <summary>
    /// Returns the file length, the summed length of all files in a folder tree, or 0 when the path
    /// no longer exists.
    /// </summary>
    public static long GetPathSize(string sourcePath)
    {
        if (File.Exists(sourcePath))
        {
            return new FileInfo(sourcePath).Length;
        }

        return Directory.Exists(sourcePath) ? GetDirectorySize(sourcePath) : 0;
    }

    private static async Task CopyPathAsync(
        BasketItem item,
        string destinationPath,
        bool overwrite,
        IProgress<FileOperationProgress> progress)
    {
        // A folder gets a self-nesting check and a tree copy. A single file is streamed here with
        // its own total and stopwatch.
        if (item.IsDirectory)
        {
            EnsureDirectoryDestinationIsValid(item.SourcePath, destinationPath);
            await CopyDirectoryAsync(item.SourcePath, destinationPath, overwrite, progress);
            return;
        }

        var totalBytes = new FileInfo(item.SourcePath).Length;
        long copiedBytes = 0;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        progress.Report(new FileOperationProgress(item.SourcePath, 0, 0, totalBytes, 0));

        // The callback runs after each buffer write. For a 2.5 MiB file it reports 1, 2 and then
        // 2.5 MiB, which gives fractions of 0.4, 0.8 and 1.
        await CopyFileAsync(item.SourcePath, destinationPath, overwrite, bytesCopied =>
        {
            copiedBytes += bytesCopied;
            ReportProgress(progress, item.SourcePath, copiedBytes, totalBytes, stopwatch);
        });

        // A final report at 100% also covers a zero-byte file, where the callback never runs.
        progress.Report(new FileOperationProgress(item.SourcePath, 1, totalBytes, totalBytes, GetSpeed(totalBytes, stopwatch)));
    }

    private static async Task CopyDirectoryAsync(
        string sourceDirectory,
        string destinationDirectory,
        bool overwrite,
        IProgress<FileOperationProgress> progress)
    {
        // Every folder, including empty ones, is created before any file is copied.
        Directory.CreateDirectory(destinationDirectory);

        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativeDirectory = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relativeDirectory));
        }

        // The total is summed before copying so that one fraction spans the whole tree. Growth
        // during the copy can push copiedBytes past it, and ReportProgress clamps the fraction to
        // 1.
        var totalBytes = GetDirectorySize(sourceDirectory);
        long copiedBytes = 0;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        progress.Report(new FileOperationProgress(sourceDirectory, 0, 0, totalBytes, 0));

        // Each file keeps its path relative to the source root, so root\a\b.txt goes to
        // destination\a\b.txt.
        foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
            var destinationFile = Path.Combine(destinationDirectory, relativePath);

            await CopyFileAsync(sourceFile, destinationFile, overwrite, bytesCopied =>
            {
                copiedBytes += bytesCopied;
                ReportProgress(progress, sourceFile, copiedBytes, totalBytes, stopwatch);
            });
        }

        progress.Report(new FileOperationProgress(sourceDirectory, 1, totalBytes, totalBytes, GetSpeed(totalBytes, stopwatch)));
    }

    private static async Task CopyFileAsync(
        string sourceFile,
        string destinationFile,
        bool overwrite,
        Action<int> reportBytesCopied)
    {
        // The parent folder is created here as well, so single-file copies don't depend on the
        // caller.
        var destinationDirectory = Path.GetDirectoryName(destinationFile);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // FileShare.Read lets other processes read the source during the copy but not write to it.
        await using var sourceStream = new FileStream(
            sourceFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        // CreateNew throws IOException when the file exists, while Create truncates an existing
        // file.
        var fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;
        await using var destinationStream = new FileStream(
            destinationFile,
            fileMode,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var buffer = new byte[BufferSize];
        int bytesRead;
        // ReadAsync returns 0 only at end of file. Only the first bytesRead bytes are written,
        // because the last read is usually short.
        while ((bytesRead = await sourceStream.ReadAsync(buffer)) > 0)
        {
            await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            reportBytesCopied(bytesRead);
        }

        // Flushed first, or disposing the stream would write the buffered tail afterwards and
        // reset the time. Only the source's last-write time is carried over to the copy.
        await destinationStream.FlushAsync();
        File.SetLastWriteTime(destinationFile, File.GetLastWriteTime(sourceFile));
    }

    /// <summary>
    /// Builds item.Name inside the target folder. skip is true only when that name exists and the
    /// rule is Skip. Overwrite returns the existing path unchanged.
    /// </summary>
    private static string ResolveDestinationPath(
        BasketItem item,
        string targetDirectory,
        DuplicateAction duplicateAction,
        out bool skip)
    {
        skip = false;
        Directory.CreateDirectory(targetDirectory);

        var destinationPath = Path.Combine(targetDirectory, item.Name);
        if (!PathExists(destinationPath))
        {
            return destinationPath;
        }

        if (duplicateAction == DuplicateAction.Skip)
        {
            skip = true;
            return destinationPath;
        }

        if (duplicateAction == DuplicateAction.Overwrite)
        {
            return destinationPath;
        }

        return GetAvailablePath(destinationPath, item.IsDirectory);
    }

    /// <summary>
    /// Tries name (1), name (2) and so on until a free name is found. A file keeps its extension
    /// after the number, so report.txt becomes report (1).txt, while a folder named my.data becomes
    /// my.data (1).
    /// </summary>
    private static string GetAvailablePath(string destinationPath, bool isDirectory)
    {
        var directory = Path.GetDirectoryName(destinationPath) ?? string.Empty;
        var baseName = isDirectory
            ? Path.GetFileName(destinationPath)
            : Path.GetFileNameWithoutExtension(destinationPath);
        var extension = isDirectory ? string.Empty : Path.GetExtension(destinationPath);

        for (var i = 1; i < int.MaxValue; i++)
        {
            var candidateName = $"{baseName} ({i}){extension}";
            var candidatePath = Path.Combine(directory, candidateName);
            if (!PathExists(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new IOException("Could not create a unique destination path.");
    }

    private static long GetDirectorySize(string sourceDirectory)
    {
        // Sums FileInfo.Length over every file in the tree. A file removed during enumeration
        // makes this throw.
        return Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories)
            .Sum(file => new FileInfo(file).Length);
    }

    private static void DeleteOriginal(string sourcePath, bool isDirectory)
    {
        if (isDirectory && Directory.Exists(sourcePath))
        {
            // Recursive and permanent: the folder's entire contents are removed.
            Directory.Delete(sourcePath, true);
            return;
        }

        if (File.Exists(sourcePath))
        {
            File.Delete(sourcePath);
        }
    }

    /// <summary>
    /// Rejects a destination that equals the source folder or lies inside it. Both paths end in a
    /// separator before the comparison, so C:\A\ matches C:\A\B\ but not C:\AB\.
    /// </summary>
    private static void EnsureDirectoryDestinationIsValid(string sourceDirectory, string destinationDirectory)
    {
        var normalizedSource = NormalizeDirectoryPath(sourceDirectory);
        var normalizedDestination = NormalizeDirectoryPath(destinationDirectory);

        if (normalizedDestination.StartsWith(normalizedSource, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A folder cannot be copied or moved into itself.");
        }
    }

    private static bool PathExists(string path)
    {
        return File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>
    /// Full paths are compared case-insensitively after trailing separators are trimmed.
    /// </summary>
    private static bool IsSamePath(string firstPath, string secondPath)
    {
        var firstFullPath = Path.GetFullPath(firstPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var secondFullPath = Path.GetFullPath(secondPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return string.Equals(firstFullPath, secondFullPath, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDirectoryPath(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
               + Path.DirectorySeparatorChar;
    }

    private static void ReportProgress(
        IProgress<FileOperationProgress> progress,
        string currentPath,
        long copiedBytes,
        long totalBytes,
        System.Diagnostics.Stopwatch stopwatch)
    {
        // A zero total counts as done. Otherwise, for example, 3 MiB of 4 MiB gives 0.75.
        var currentProgress = totalBytes == 0
            ? 1
            : (double)copiedBytes / totalBytes;

        progress.Report(new FileOperationProgress(
            currentPath,
            Math.Clamp(currentProgress, 0, 1),
            copiedBytes,
            totalBytes,
            GetSpeed(copiedBytes, stopwatch)));
    }

    /// <summary>
    /// Gives the average since the stopwatch started, so 10 MiB after 2 s is 5 MiB/s. Zero elapsed
    /// time gives 0 rather than a division by zero.
    /// </summary>
    private static double GetSpeed(long bytesProcessed, System.Diagnostics.Stopwatch stopwatch)
    {
        return stopwatch.Elapsed.TotalSeconds <= 0
            ? 0
            : bytesProcessed / stopwatch.Elapsed.TotalSeconds;
    }
}
