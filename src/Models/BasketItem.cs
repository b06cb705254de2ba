/*
 * Represents one gathered path as a list row. All display values are read from disk once, in the
 * constructor. IsChecked, Status and Detail can change later, and each change raises
 * PropertyChanged so bound views update.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace FileBasket.Models;

public sealed class BasketItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private string _status = "Ready";
    private string _detail = string.Empty;

    /// <summary>
    /// IsDirectory must be set before the helpers that take it. The values are a snapshot, so later
    /// changes on disk do not update the row.
    /// </summary>
    public BasketItem(string sourcePath)
    {
        SourcePath = Path.GetFullPath(sourcePath);
        IsDirectory = Directory.Exists(SourcePath);
        Name = GetDisplayName(SourcePath);
        Type = IsDirectory ? "Folder" : "File";
        DirectoryPath = GetDirectoryPath(SourcePath, IsDirectory);
        ModifiedAtText = GetModifiedAtText(SourcePath, IsDirectory);
        SizeText = GetSizeText(SourcePath, IsDirectory);
    }

    public string SourcePath { get; }
    public string Name { get; }
    public string Type { get; }
    public string DirectoryPath { get; }
    public string ModifiedAtText { get; }
    public string SizeText { get; }
    public bool IsDirectory { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string GetDisplayName(string sourcePath)
    {
        // Trailing separators are trimmed so that a folder path like C:\Temp\ shows Temp. For a
        // root like C:\, the trim gives C: with no file name, so the trimmed path itself is shown.
        var normalizedPath = sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fileName = Path.GetFileName(normalizedPath);

        return string.IsNullOrWhiteSpace(fileName) ? normalizedPath : fileName;
    }

    private static string GetDirectoryPath(string sourcePath, bool isDirectory)
    {
        var normalizedPath = sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A folder shows the parent of its trimmed path, and a file shows its containing folder. A
        // root has no parent and falls back to the trimmed path.
        var directoryPath = isDirectory
            ? Path.GetDirectoryName(normalizedPath)
            : Path.GetDirectoryName(sourcePath);

        return string.IsNullOrWhiteSpace(directoryPath) ? normalizedPath : directoryPath;
    }

    private static string GetModifiedAtText(string sourcePath, bool isDirectory)
    {
        try
        {
            var modifiedAt = isDirectory
                ? Directory.GetLastWriteTime(sourcePath)
                : File.GetLastWriteTime(sourcePath);

            return modifiedAt.ToString("yyyy-MM-dd HH:mm");
        }
        catch
        {
            return "-";
        }
    }

    private static string GetSizeText(string sourcePath, bool isDirectory)
    {
        if (isDirectory)
        {
            return "-";
        }

        try
        {
            return FormatBytes(new FileInfo(sourcePath).Length);
        }
        catch
        {
            return "-";
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var suffixIndex = 0;

        // The value is divided by 1024 until it drops below 1024 or reaches TB. For example, 1536
        // becomes 1.5 KB, and anything under 1024 prints the exact byte count.
        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        return suffixIndex == 0 ? $"{bytes} B" : $"{size:0.##} {suffixes[suffixIndex]}";
    }

    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // No event is raised when the value is unchanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
