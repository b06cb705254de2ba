/*
 * Keeps a list of source files and folders gathered from dialogs and drag and drop, and runs copy,
 * move or delete over the checked entries through FileOperationService, one item at a time.
 * RunOperationAsync blocks a second run, then sends copy and move to RunTransferOperationAsync,
 * which measures sizes, keeps a queue that can grow mid-run and reports progress in bytes. Delete
 * goes to RunFixedOperationAsync, which reports progress by item count. The queue, size map,
 * processed set, current item and stopwatch are window state, read and written on the UI thread,
 * because awaits and Progress callbacks resume there. The target folder and duplicate action are
 * saved through SettingsStore whenever they change.
 */
using FileBasket.Models;
using FileBasket.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;

namespace FileBasket;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Items of the current copy or move run, in processing order. AddPaths can append to it
    /// mid-run, and the run loop picks those items up.
    /// </summary>
    private readonly List<BasketItem> _operationQueue = [];
    /// <summary>
    /// Byte size per queued item. A missing entry counts as zero in the totals, and progress
    /// reports can replace an entry with the service's own total.
    /// </summary>
    private readonly Dictionary<BasketItem, long> _operationSizes = [];
    /// <summary>
    /// Items finished in the current run. It keeps them from being queued again and counts them in
    /// the item-based progress fallback.
    /// </summary>
    private readonly HashSet<BasketItem> _processedOperationItems = [];
    /// <summary>
    /// Null between items. RefreshTransferProgress adds the current item's fractional progress only
    /// while this is set.
    /// </summary>
    private BasketItem? _currentOperationItem;
    /// <summary>
    /// Set only during copy or move. Delete leaves it null, so CanAddItems stays false and
    /// RefreshTransferProgress does nothing.
    /// </summary>
    private FileBasketOperation? _activeOperation;
    /// <summary>
    /// Started only after the first sizing pass, so sizing time is left out of the ETA. Null
    /// outside a run, which makes FormatEta show its placeholder.
    /// </summary>
    private Stopwatch? _operationStopwatch;
    private string _targetDirectory = string.Empty;
    private string _statusText = "Drop files or folders here, or add them from the toolbar.";
    private bool _isBusy;
    private bool _isProgressPanelVisible;
    private bool _isProgressCloseVisible;
    private double _totalProgressPercent;
    private double _currentProgressPercent;
    /// <summary>
    /// Sum of the stored sizes of finished items, whatever their result. The current item's clamped
    /// position is kept separately.
    /// </summary>
    private long _completedOperationBytes;
    private long _currentOperationBytes;
    /// <summary>
    /// Must match the text that ResetProgressDisplay restores.
    /// </summary>
    private string _totalProgressText = "0.0% | 0 B / 0 B | 남은 시간 계산 중";
    private string _currentProgressText = "0.0% | 0 B / 0 B | 0 B/s";

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<BasketItem> Items { get; } = [];

    public MainWindow()
    {
        InitializeComponent();
        // Loaded before any handler runs, because the target folder and duplicate action are read
        // from it.
        _settings = SettingsStore.Load();
        TargetDirectory = _settings.TargetDirectory;
        DataContext = this;
    }

    public string TargetDirectory
    {
        get => _targetDirectory;
        set => SetProperty(ref _targetDirectory, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // SetProperty returns true only on a real change, so the dependent properties are
            // announced only then.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
                OnPropertyChanged(nameof(CanAddItems));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Items may still be added while a copy or move runs, because AddPaths appends them to the
    /// live queue. A delete run blocks adding.
    /// </summary>
    public bool CanAddItems => !IsBusy || IsActiveTransferOperation;

    public bool IsProgressPanelVisible
    {
        get => _isProgressPanelVisible;
        set => SetProperty(ref _isProgressPanelVisible, value);
    }

    public bool IsProgressCloseVisible
    {
        get => _isProgressCloseVisible;
        set => SetProperty(ref _isProgressCloseVisible, value);
    }

    public double TotalProgressPercent
    {
        get => _totalProgressPercent;
        set => SetProperty(ref _totalProgressPercent, value);
    }

    public double CurrentProgressPercent
    {
        get => _currentProgressPercent;
        set => SetProperty(ref _currentProgressPercent, value);
    }

    public string TotalProgressText
    {
        get => _totalProgressText;
        set => SetProperty(ref _totalProgressText, value);
    }

    public string CurrentProgressText
    {
        get => _currentProgressText;
        set => SetProperty(ref _currentProgressText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            CheckFileExists = true,
            Title = "Add files"
        };

        if (dialog.ShowDialog(this) == true)
        {
            AddPaths(dialog.FileNames);
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Select a folder to add",
            UseDescriptionForTitle = true
        };

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            AddPaths([dialog.SelectedPath]);
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Checks every item and also selects every grid row.
        foreach (var item in Items)
        {
            item.IsChecked = true;
        }

        ItemsGrid.SelectAll();
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Uses checked items, or the grid selection when nothing is checked.
        var selected = GetCheckedOrSelectedItems();
        foreach (var item in selected)
        {
            Items.Remove(item);
        }

        StatusText = selected.Count == 0
            ? "Check one or more list items to remove."
            : $"Removed {selected.Count} item(s) from the list.";
    }

    private void ClearList_Click(object sender, RoutedEventArgs e)
    {
        Items.Clear();
        // Restores the placeholder progress text and hides the progress panel and its close
        // button.
        ResetProgressDisplay();
        IsProgressPanelVisible = false;
        IsProgressCloseVisible = false;
        StatusText = "List cleared.";
    }

    private void BrowseTarget_Click(object sender, RoutedEventArgs e)
    {
        SelectTargetDirectory();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens with the current duplicate action. The setting is saved only when the
        // dialog is confirmed.
        var dialog = new OperationSettingsWindow(_settings.DuplicateAction)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            _settings.DuplicateAction = dialog.SelectedDuplicateAction;
            SaveSettings();
            StatusText = $"Settings saved. Duplicate handling: {_settings.DuplicateAction}.";
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            this,
            "FileBasket\n\nCollect files and folders, then copy, move, or delete them in batches.",
            "About FileBasket",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// async void is required for an event handler. Per-item errors are turned into results inside
    /// ExecuteOperationAsync, so they do not escape here.
    /// </summary>
    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(FileBasketOperation.Copy);
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(FileBasketOperation.Move);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(FileBasketOperation.Delete);
    }

    private void HeaderCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox's new state is copied to every item, so the header acts as check-all and
        // uncheck-all.
        if (sender is not CheckBox headerCheckBox)
        {
            return;
        }

        var isChecked = headerCheckBox.IsChecked == true;
        foreach (var item in Items)
        {
            item.IsChecked = isChecked;
        }
    }

    private void CloseProgress_Click(object sender, RoutedEventArgs e)
    {
        IsProgressPanelVisible = false;
        IsProgressCloseVisible = false;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops while adding is allowed. Marking the event
        // handled keeps child controls from changing the effect.
        e.Effects = CanAddItems && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // The same checks run again, because a run may have started or finished since the last
        // DragOver.
        if (!CanAddItems || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            AddPaths(paths);
        }
    }

    private async Task RunOperationAsync(FileBasketOperation operation)
    {
        // Repeated clicks while a run is active are ignored instead of starting a second run.
        if (IsBusy)
        {
            return;
        }

        var selectedItems = GetCheckedOrSelectedItems();
        if (selectedItems.Count == 0)
        {
            StatusText = "Check one or more list items first.";
            return;
        }

        // Only copy and move need a target. A cancelled folder prompt aborts the run before
        // confirmation.
        if ((operation is FileBasketOperation.Copy or FileBasketOperation.Move)
            && !EnsureTargetDirectorySelected())
        {
            return;
        }

        if (!ConfirmOperation(operation, selectedItems.Count))
        {
            return;
        }

        var showsTransferProgress = operation is FileBasketOperation.Copy or FileBasketOperation.Move;

        IsBusy = true;
        // Delete passes null, so the window does not treat it as a transfer: adding stays blocked
        // and the byte-based progress refresh stays off.
        SetActiveOperation(showsTransferProgress ? operation : null);
        IsProgressCloseVisible = false;

        try
        {
            if (showsTransferProgress)
            {
                await RunTransferOperationAsync(operation, selectedItems);
            }
            else
            {
                await RunFixedOperationAsync(operation, selectedItems);
            }
        }
        finally
        {
            // The finally block restores idle state even if a run throws, so IsBusy and
            // CanAddItems cannot stay stuck. The close button is shown only after copy or move.
            SetActiveOperation(null);
            _currentOperationItem = null;
            _currentOperationBytes = 0;
            _operationStopwatch = null;
            IsBusy = false;
            IsProgressCloseVisible = showsTransferProgress;
        }
    }

    private async Task RunTransferOperationAsync(
        FileBasketOperation operation,
        List<BasketItem> selectedItems)
    {
        ResetTransferState();
        ResetProgressDisplay();
        IsProgressPanelVisible = true;
        StatusText = "Preparing file sizes...";

        // Items are queued before sizing, so the queue already exists when the transfer becomes
        // active. Items dropped during the sizing pass get their own background size task.
        QueueOperationItems(selectedItems, calculateSizes: false);

        // The first sizing pass runs on a worker thread into a separate dictionary. It is merged
        // back on the UI thread, so shared state is never touched off-thread.
        var sizes = await Task.Run(() => CalculateOperationSizes(selectedItems));
        foreach (var entry in sizes)
        {
            _operationSizes[entry.Key] = entry.Value;
        }

        _operationStopwatch = Stopwatch.StartNew();
        RefreshTransferProgress();

        // The loop reads Count on every pass, so items appended during an await are processed in
        // this same run.
        for (var index = 0; index < _operationQueue.Count; index++)
        {
            var item = _operationQueue[index];
            if (_processedOperationItems.Contains(item))
            {
                continue;
            }

            // An item added mid-run may still be waiting for its background size. It is measured
            // here first, so the totals include it before it starts.
            if (!_operationSizes.ContainsKey(item))
            {
                await CalculateAndStoreOperationSizeAsync(item);
            }

            var itemTotalBytes = _operationSizes.GetValueOrDefault(item);
            _currentOperationItem = item;
            _currentOperationBytes = 0;
            CurrentProgressPercent = 0;
            item.Status = $"{operation} 0.0%";
            item.Detail = string.Empty;
            RefreshTransferProgress();
            StatusText = $"Processing {_processedOperationItems.Count + 1} of {_operationQueue.Count}: {item.Name}";

            // The callback runs on the UI thread. A positive TotalBytes from the service replaces
            // the stored size. Processed bytes are clamped to that total: a total of 1000 with
            // 1200 reported gives 1000. With no known total, processed bytes are only kept at zero
            // or above.
            var progress = new Progress<FileOperationProgress>(fileProgress =>
            {
                var totalBytes = fileProgress.TotalBytes > 0
                    ? fileProgress.TotalBytes
                    : _operationSizes.GetValueOrDefault(item, itemTotalBytes);

                if (totalBytes > 0)
                {
                    _operationSizes[item] = totalBytes;
                }

                _currentOperationBytes = totalBytes > 0
                    ? Math.Clamp(fileProgress.BytesProcessed, 0, totalBytes)
                    : Math.Max(0, fileProgress.BytesProcessed);

                CurrentProgressPercent = Math.Clamp(fileProgress.CurrentProgress * 100, 0, 100);
                item.Status = $"{operation} {CurrentProgressPercent:0.0}%";
                RefreshTransferProgress(fileProgress.BytesPerSecond);
                var fileName = Path.GetFileName(fileProgress.CurrentPath);
                StatusText = $"Processing {_processedOperationItems.Count + 1} of {_operationQueue.Count}: {fileName}";
            });

            var result = await ExecuteOperationAsync(operation, item, progress);
            // The item's stored size is added to the completed bytes whatever the result. Failed
            // and skipped items therefore still move the total bar to its end.
            var itemProcessedBytes = _operationSizes.GetValueOrDefault(item, itemTotalBytes);
            _processedOperationItems.Add(item);
            _completedOperationBytes += itemProcessedBytes;
            _currentOperationItem = null;
            _currentOperationBytes = 0;
            CurrentProgressPercent = 100;
            ApplyResult(item, result);
            RefreshTransferProgress();
        }

        StatusText = $"{operation} completed for {_processedOperationItems.Count} item(s).";
    }

    private async Task RunFixedOperationAsync(
        FileBasketOperation operation,
        List<BasketItem> selectedItems)
    {
        // Delete progress is by item count. With 4 items, the total reads 50% after the second one
        // finishes.
        TotalProgressPercent = 0;
        CurrentProgressPercent = 0;

        for (var index = 0; index < selectedItems.Count; index++)
        {
            var item = selectedItems[index];
            item.Status = $"{operation} 0.0%";
            item.Detail = string.Empty;
            StatusText = $"Processing {index + 1} of {selectedItems.Count}: {item.Name}";

            var progress = new Progress<FileOperationProgress>(fileProgress =>
            {
                CurrentProgressPercent = Math.Clamp(fileProgress.CurrentProgress * 100, 0, 100);
                item.Status = $"{operation} {CurrentProgressPercent:0.0}%";
            });

            var result = await ExecuteOperationAsync(operation, item, progress);
            ApplyResult(item, result);

            TotalProgressPercent = ((index + 1) * 100d) / selectedItems.Count;
            CurrentProgressPercent = 100;
        }

        StatusText = $"{operation} completed for {selectedItems.Count} selected item(s).";
    }

    private async Task<OperationResult> ExecuteOperationAsync(
        FileBasketOperation operation,
        BasketItem item,
        IProgress<FileOperationProgress> progress)
    {
        try
        {
            // TargetDirectory and the duplicate action are read for each item, so they apply as
            // they stand when that item starts.
            return operation switch
            {
                FileBasketOperation.Copy => await FileOperationService.CopyAsync(
                    item,
                    TargetDirectory,
                    _settings.DuplicateAction,
                    progress),
                FileBasketOperation.Move => await FileOperationService.MoveAsync(
                    item,
                    TargetDirectory,
                    _settings.DuplicateAction,
                    progress),
                FileBasketOperation.Delete => await FileOperationService.DeleteAsync(item, progress),
                _ => OperationResult.Fail("Unknown operation.")
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result carrying its message, so one bad item does not
            // stop the batch.
            return OperationResult.Fail(ex.Message);
        }
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // Existing entries are normalized, then compared case-insensitively and without trailing
        // separators. For example, "C:\Data\" and "c:\data" count as the same entry.
        var existing = Items
            .Select(item => NormalizePath(item.SourcePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = new List<BasketItem>();
        var skipped = 0;

        foreach (var path in paths)
        {
            // Blank paths and paths that are neither an existing file nor an existing folder are
            // counted as skipped.
            var cleanedPath = CleanPathInput(path);
            if (string.IsNullOrWhiteSpace(cleanedPath)
                || (!File.Exists(cleanedPath) && !Directory.Exists(cleanedPath)))
            {
                skipped++;
                continue;
            }

            var fullPath = Path.GetFullPath(cleanedPath);
            // Add returns false for paths already listed and for repeats within this same batch,
            // so neither is added twice.
            if (!existing.Add(NormalizePath(fullPath)))
            {
                skipped++;
                continue;
            }

            var item = new BasketItem(fullPath)
            {
                IsChecked = true
            };

            Items.Add(item);
            added.Add(item);
        }

        // During a copy or move, new items join the running queue and are sized in the background.
        if (added.Count > 0 && IsActiveTransferOperation)
        {
            QueueOperationItems(added, calculateSizes: true);
        }

        if (added.Count > 0)
        {
            ScrollItemIntoView(added[^1]);
        }

        StatusText = added.Count > 0
            ? $"Added {added.Count} item(s). Skipped {skipped}."
            : $"No items added. Skipped {skipped}.";
    }

    private void ScrollItemIntoView(BasketItem item)
    {
        // Deferred to Background priority so the grid can create the new row before scrolling to
        // it.
        Dispatcher.BeginInvoke(() =>
        {
            ItemsGrid.UpdateLayout();
            ItemsGrid.ScrollIntoView(item);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void QueueOperationItems(IEnumerable<BasketItem> items, bool calculateSizes)
    {
        foreach (var item in items)
        {
            // Items already queued or already processed are ignored, so nothing runs twice in one
            // run.
            if (_operationQueue.Contains(item) || _processedOperationItems.Contains(item))
            {
                continue;
            }

            item.Status = "Queued";
            item.Detail = string.Empty;
            _operationQueue.Add(item);

            if (calculateSizes)
            {
                // Fire-and-forget. Its own catch turns a sizing failure into a size of zero.
                _ = CalculateAndStoreOperationSizeAsync(item);
            }
        }

        RefreshTransferProgress();
    }

    private async Task CalculateAndStoreOperationSizeAsync(BasketItem item)
    {
        // Skips items that are already measured, such as those from the initial pass or an earlier
        // call.
        if (_operationSizes.ContainsKey(item))
        {
            return;
        }

        long size;

        try
        {
            size = await Task.Run(() => FileOperationService.GetPathSize(item.SourcePath));
        }
        catch
        {
            size = 0;
        }

        // After the await, the item may already be done, or a new run may have cleared the queue.
        // In either case the size is dropped, so no stale entry appears.
        if (!_operationQueue.Contains(item) || _processedOperationItems.Contains(item))
        {
            return;
        }

        _operationSizes[item] = size;
        RefreshTransferProgress();
    }

    private List<BasketItem> GetCheckedOrSelectedItems()
    {
        // Checked items take priority. The grid selection is used only when nothing is checked.
        var checkedItems = Items.Where(item => item.IsChecked).ToList();
        if (checkedItems.Count > 0)
        {
            return checkedItems;
        }

        return ItemsGrid.SelectedItems.OfType<BasketItem>().ToList();
    }

    private bool EnsureTargetDirectorySelected()
    {
        // An existing folder is accepted without asking. Otherwise the picker opens, and
        // cancelling returns false.
        if (Directory.Exists(TargetDirectory))
        {
            return true;
        }

        return SelectTargetDirectory();
    }

    private bool SelectTargetDirectory()
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Select a target folder",
            SelectedPath = Directory.Exists(TargetDirectory)
                ? TargetDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            UseDescriptionForTitle = true
        };

        if (dialog.ShowDialog() != WinForms.DialogResult.OK)
        {
            return false;
        }

        TargetDirectory = dialog.SelectedPath;
        // The chosen folder is saved immediately, so it is remembered even if no operation
        // follows.
        SaveSettings();
        StatusText = $"Target folder selected: {TargetDirectory}";
        return true;
    }

    private bool ConfirmOperation(FileBasketOperation operation, int itemCount)
    {
        var message = operation switch
        {
            FileBasketOperation.Copy => $"Copy {itemCount} selected item(s) to:\n{TargetDirectory}",
            FileBasketOperation.Move => $"Move {itemCount} selected item(s) to:\n{TargetDirectory}\n\nOriginal sources are removed after a successful copy.",
            FileBasketOperation.Delete => $"Delete {itemCount} selected item(s)?\n\nItems are sent to the Recycle Bin.",
            _ => $"Run {operation} for {itemCount} selected item(s)?"
        };

        // Copy gets a question icon. Move and delete get a warning icon.
        var icon = operation == FileBasketOperation.Copy
            ? MessageBoxImage.Question
            : MessageBoxImage.Warning;

        return MessageBox.Show(
            this,
            message,
            $"Confirm {operation}",
            MessageBoxButton.YesNo,
            icon) == MessageBoxResult.Yes;
    }

    private void ApplyResult(BasketItem item, OperationResult result)
    {
        // Completed takes precedence over Skipped, and Skipped over Failed.
        item.Status = result.Completed
            ? "Completed"
            : result.Skipped
                ? "Skipped"
                : "Failed";
        item.Detail = result.Message;
    }

    private void ResetTransferState()
    {
        _operationQueue.Clear();
        _operationSizes.Clear();
        _processedOperationItems.Clear();
        _currentOperationItem = null;
        _completedOperationBytes = 0;
        _currentOperationBytes = 0;
    }

    private void ResetProgressDisplay()
    {
        TotalProgressPercent = 0;
        CurrentProgressPercent = 0;
        TotalProgressText = "0.0% | 0 B / 0 B | 남은 시간 계산 중";
        CurrentProgressText = "0.0% | 0 B / 0 B | 0 B/s";
    }

    private void RefreshTransferProgress(double currentBytesPerSecond = 0)
    {
        if (!IsActiveTransferOperation)
        {
            return;
        }

        // Unmeasured items add zero, so the total can grow as sizes arrive, and the percentage can
        // briefly drop.
        var totalBytes = _operationQueue.Sum(item => _operationSizes.GetValueOrDefault(item));
        var totalProcessedBytes = _completedOperationBytes + _currentOperationBytes;

        if (totalBytes > 0)
        {
            TotalProgressPercent = Math.Clamp(totalProcessedBytes * 100d / totalBytes, 0, 100);
        }
        else
        {
            // When no size is known, the fallback counts items. With 4 queued, 1 done and the
            // current item at 50%, the total is 1.5 / 4 = 37.5%.
            var itemProgress = _processedOperationItems.Count +
                               (_currentOperationItem is null ? 0d : CurrentProgressPercent / 100d);
            TotalProgressPercent = _operationQueue.Count == 0
                ? 0
                : Math.Clamp(itemProgress * 100d / _operationQueue.Count, 0, 100);
        }

        // The current item's size is zero when no item is in progress.
        var currentTotalBytes = _currentOperationItem is null
            ? 0
            : _operationSizes.GetValueOrDefault(_currentOperationItem);

        UpdateProgressText(
            totalProcessedBytes,
            totalBytes,
            _currentOperationBytes,
            currentTotalBytes,
            currentBytesPerSecond);
    }

    private void UpdateProgressText(
        long totalProcessedBytes,
        long totalBytes,
        long currentProcessedBytes,
        long currentTotalBytes,
        double bytesPerSecond)
    {
        // Processed bytes are clamped to the known totals, so the text never shows more than 100%
        // or a negative amount.
        var safeTotalProcessed = totalBytes > 0
            ? Math.Clamp(totalProcessedBytes, 0, totalBytes)
            : Math.Max(0, totalProcessedBytes);
        var safeCurrentProcessed = currentTotalBytes > 0
            ? Math.Clamp(currentProcessedBytes, 0, currentTotalBytes)
            : Math.Max(0, currentProcessedBytes);
        // With no byte total, the text reuses the percentages already computed.
        var totalPercent = totalBytes > 0
            ? safeTotalProcessed * 100d / totalBytes
            : TotalProgressPercent;
        var currentPercent = currentTotalBytes > 0
            ? safeCurrentProcessed * 100d / currentTotalBytes
            : CurrentProgressPercent;

        TotalProgressText = $"{totalPercent:0.0}% | {FormatBytes(safeTotalProcessed)} / {FormatBytes(totalBytes)} | 남은 시간 {FormatEta(totalBytes - safeTotalProcessed, safeTotalProcessed)}";
        // The speed comes only from the latest service report. Refreshes without a report show 0
        // B/s.
        CurrentProgressText = $"{currentPercent:0.0}% | {FormatBytes(safeCurrentProcessed)} / {FormatBytes(currentTotalBytes)} | {FormatBytes((long)Math.Max(0, bytesPerSecond))}/s";
    }

    /// <summary>
    /// Static and free of window state, so it can run on a worker thread. A path that cannot be
    /// measured gets size zero.
    /// </summary>
    private static Dictionary<BasketItem, long> CalculateOperationSizes(IReadOnlyCollection<BasketItem> items)
    {
        var sizes = new Dictionary<BasketItem, long>();
        foreach (var item in items)
        {
            try
            {
                sizes[item] = FileOperationService.GetPathSize(item.SourcePath);
            }
            catch
            {
                sizes[item] = 0;
            }
        }

        return sizes;
    }

    private void SaveSettings()
    {
        _settings.TargetDirectory = TargetDirectory;
        SettingsStore.Save(_settings);
    }

    private void SetActiveOperation(FileBasketOperation? operation)
    {
        _activeOperation = operation;
        // CanAddItems depends on this field, which has no property setter, so its change is raised
        // here by hand.
        OnPropertyChanged(nameof(CanAddItems));
    }

    private bool IsActiveTransferOperation =>
        _activeOperation is FileBasketOperation.Copy or FileBasketOperation.Move;

    /// <summary>
    /// Uses the average speed since the stopwatch started, not the latest rate. For example, 50 MB
    /// done in 10 s is 5 MB/s, so 100 MB left shows 00:00:20. Durations of a day or more look like
    /// "1d 02:03:04".
    /// </summary>
    private string FormatEta(long remainingBytes, long processedBytes)
    {
        if (remainingBytes <= 0)
        {
            return "00:00:00";
        }

        var elapsedSeconds = _operationStopwatch?.Elapsed.TotalSeconds ?? 0;
        // In the first second, or before any bytes are done, the speed is unreliable, so a
        // placeholder is shown.
        if (elapsedSeconds <= 1 || processedBytes <= 0)
        {
            return "계산 중";
        }

        var bytesPerSecond = processedBytes / elapsedSeconds;
        if (bytesPerSecond <= 0)
        {
            return "계산 중";
        }

        var eta = TimeSpan.FromSeconds(remainingBytes / bytesPerSecond);
        return eta.TotalDays >= 1
            ? $"{(int)eta.TotalDays}d {eta:hh\\:mm\\:ss}"
            : eta.ToString(@"hh\:mm\:ss");
    }

    private static string CleanPathInput(string path)
    {
        // Strips whitespace and then surrounding quotes, so a pasted "C:\a b.txt" with quotes
        // becomes a usable path.
        return path.Trim().Trim('"');
    }

    private static string NormalizePath(string path)
    {
        // Makes the path absolute and drops trailing separators, so the same folder with or
        // without a trailing slash compares equal.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var unitIndex = 0;

        // Divides by 1024 until under 1024 or at TB. For example, 1536 gives "1.5 KB", and 500
        // stays "500 B".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0 ? $"{Math.Max(0, bytes)} B" : $"{value:0.##} {units[unitIndex]}";
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when the value is unchanged. CallerMemberName supplies
        // the calling property's name.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
