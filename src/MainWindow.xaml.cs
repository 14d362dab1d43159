/*
 * Runs the main window of a batch image converter. It collects source files from file dialogs,
 * folder scans and drag-and-drop into an observable list bound to the grid, and loads thumbnails
 * in the background. It converts items in parallel through one shared conversion service. Option
 * controls are filled from the loaded settings in the constructor and written back when the window
 * closes. A conversion run reads those options once and sets a busy flag through SetConverting,
 * which other handlers check, and it marshals per-item updates back to the UI thread through the
 * Dispatcher. The EXIF panel reads metadata off the UI thread and uses a version counter to drop
 * results that arrive after the selection has changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace RENREREL.Materials;

public partial class MainWindow : Window
{
    /// <summary>
    /// Grid source and the single list of queued images. AddPaths keeps it free of duplicate full
    /// paths, compared case-insensitively. Each item's Status string decides whether the retry
    /// button picks it up.
    /// </summary>
    private readonly ObservableCollection<ImageConversionItem> _items = [];
    /// <summary>
    /// Rebuilt from scratch by RefreshExifPanelAsync on every selection change, so it only ever
    /// holds the entries for one image.
    /// </summary>
    private readonly ObservableCollection<ExifEntry> _exifEntries = [];

    /// <summary>
    /// One option per catalog field, in catalog order. A checked option means the field is stripped
    /// during conversion, and the checked keys are also what gets saved to settings.
    /// </summary>
    private readonly List<ExifFieldOption> _exifFieldOptions = ExifFieldCatalog.Fields
        .Select(field => new ExifFieldOption(field))
        .ToList();

    private readonly ImageConversionService _conversionService = new();
    private readonly AppSettings _settings = AppSettings.Load();

    /// <summary>
    /// Non-null only while RunConversionAsync is active: it is created there and disposed and
    /// nulled in that method's finally. Cancel and Closing use ?. because they can run when no
    /// conversion exists.
    /// </summary>
    private CancellationTokenSource? _conversionCancellation;
    /// <summary>
    /// Blocks re-entrant runs and file drops during a run. It is changed only through
    /// SetConverting, so the enabled state of the controls stays in step with it.
    /// </summary>
    private bool _isConverting;
    /// <summary>
    /// Incremented by each EXIF refresh. A read whose captured version no longer matches is stale
    /// and is thrown away.
    /// </summary>
    private int _exifRequestVersion;

    public MainWindow()
    {
        InitializeComponent();
        ImageGrid.ItemsSource = _items;
        ExifItemsControl.ItemsSource = _exifEntries;
        ExifFieldCheckListControl.ItemsSource = _exifFieldOptions;

        // A blank saved directory falls back to a subfolder of the user's Pictures folder. The
        // folder is not created here; RunConversionAsync or OpenOutputButton_Click creates it.
        OutputDirectoryTextBox.Text = !string.IsNullOrWhiteSpace(_settings.OutputDirectory)
            ? _settings.OutputDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RENREREL.Materials");
        KeepMetadataCheckBox.IsChecked = _settings.KeepMetadata;
        IncludeSubfoldersCheckBox.IsChecked = _settings.IncludeSubfolders;
        AutoOrientCheckBox.IsChecked = _settings.AutoOrient;
        // Saved keys are matched ordinally. A saved key that matches no catalog field is simply
        // ignored.
        var removedKeys = new HashSet<string>(_settings.RemovedExifFieldKeys, StringComparer.Ordinal);
        foreach (var option in _exifFieldOptions)
        {
            option.IsChecked = removedKeys.Contains(option.Key);
        }
        // These helpers null-check their target controls because change events from the XAML can
        // reach them while InitializeComponent is still building the tree.
        UpdateRemovedFieldsStatusText();
        UpdateAutoOrientStatusText();
        OutputFormatComboBox.ItemsSource = ImageConversionService.OutputFormats;
        // The saved extension is matched ignoring case, so a saved "JPG" selects a format whose
        // Extension is "jpg". An unknown or empty value falls back to the first format.
        OutputFormatComboBox.SelectedItem = ImageConversionService.OutputFormats
            .FirstOrDefault(f => string.Equals(f.Extension, _settings.OutputFormatExtension, StringComparison.OrdinalIgnoreCase))
            ?? ImageConversionService.OutputFormats[0];
        // The saved quality is clamped to the slider's range, so a value above Maximum becomes
        // Maximum instead of being rejected.
        QualitySlider.Value = Math.Clamp(_settings.Quality, (int)QualitySlider.Minimum, (int)QualitySlider.Maximum);
        UpdateContextMenuButtonText();
        UpdateControls();
    }

    private void ExifFieldCheckBox_Toggled(object sender, RoutedEventArgs e)
    {
        UpdateRemovedFieldsStatusText();
    }

    private void UpdateRemovedFieldsStatusText()
    {
        if (RemovedFieldsStatusText is null)
        {
            return;
        }

        // The labels come out in catalog order, not in the order the user checked them.
        var removedLabels = _exifFieldOptions.Where(option => option.IsChecked).Select(option => option.Label).ToList();
        if (removedLabels.Count == 0)
        {
            RemovedFieldsStatusText.Text = "";
            RemovedFieldsStatusText.Visibility = Visibility.Collapsed;
            return;
        }

        RemovedFieldsStatusText.Text = "⚠ 轉換時將移除 EXIF 欄位：" + string.Join("、", removedLabels);
        RemovedFieldsStatusText.Visibility = Visibility.Visible;
    }

    private void AutoOrientCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        UpdateAutoOrientStatusText();
    }

    private void UpdateAutoOrientStatusText()
    {
        if (AutoOrientStatusText is null)
        {
            return;
        }

        // Using != false treats an indeterminate (null) check state as on, which matches how
        // RunConversionAsync reads the same box.
        if (AutoOrientCheckBox.IsChecked != false)
        {
            AutoOrientStatusText.Text = "";
            AutoOrientStatusText.Visibility = Visibility.Collapsed;
            return;
        }

        AutoOrientStatusText.Text = "⚠ 已關閉自動轉正：輸出圖片會維持原始拍攝方向，可能歪斜或上下顛倒";
        AutoOrientStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Lets code outside the window queue paths through the same filtering, deduplication and
    /// thumbnail loading as the dialogs.
    /// </summary>
    public void AddInitialPaths(IEnumerable<string> paths) => AddPaths(paths);

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "新增圖片",
            Filter = ImageConversionService.FileDialogFilter,
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) == true) AddPaths(dialog.FileNames);
    }

    private async void AddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "新增資料夾",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            // The dialog allows a single folder, so the scan gets a one-element list.
            await ScanFoldersAsync([dialog.FolderName]);
        }
    }

    private async Task ScanFoldersAsync(IEnumerable<string> folders)
    {
        // The checkbox is read on the UI thread before Task.Run, because WPF controls cannot be
        // touched from the worker that does the enumeration.
        var includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        StatusTextBlock.Text = "掃描資料夾中…";

        var paths = await Task.Run(() =>
        {
            var results = new List<string>();
            var option = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var folder in folders)
            {
                // A path that is missing or not a directory is skipped. An exception while
                // enumerating one folder is swallowed, and scanning moves on to the next folder.
                if (!Directory.Exists(folder)) continue;
                try
                {
                    // Every file is taken here. Unsupported types are filtered out later by
                    // AddPaths and show up in its skipped count.
                    results.AddRange(Directory.EnumerateFiles(folder, "*", option));
                }
                catch
                {
                }
            }
            return results;
        });

        AddPaths(paths);
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // The set starts with the paths already in the grid. Add returning false also catches
        // duplicates within the same batch.
        var existingPaths = new HashSet<string>(_items.Select(item => item.SourcePath), StringComparer.OrdinalIgnoreCase);
        var addedItems = new List<ImageConversionItem>();
        var skipped = 0;

        foreach (var rawPath in paths)
        {
            string path;
            try
            {
                // Normalizing to a full path makes relative and absolute forms of the same file
                // compare equal. A malformed path throws and is counted as skipped.
                path = Path.GetFullPath(rawPath);
            }
            catch
            {
                skipped++;
                continue;
            }

            // For example, a batch of a.jpg, a.jpg and notes.txt gives one added item and two
            // skipped, if only a.jpg is supported.
            if (!File.Exists(path) || !_conversionService.IsSupported(path) || !existingPaths.Add(path))
            {
                skipped++;
                continue;
            }

            var item = new ImageConversionItem(path);
            _items.Add(item);
            addedItems.Add(item);
        }

        StatusTextBlock.Text = skipped == 0
            ? $"已加入 {addedItems.Count} 張"
            : $"已加入 {addedItems.Count} 張，略過 {skipped} 個檔案";
        UpdateControls();

        if (addedItems.Count > 0)
        {
            // Thumbnails load fire-and-forget, so the status text and controls update at once.
            // Errors are absorbed inside LoadThumbnailsAsync.
            _ = LoadThumbnailsAsync(addedItems);
        }
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<ImageConversionItem> items)
    {
        // Uses half the logical processors, but at least one: 8 gives 4, and 1 gives Max(1, 0) =
        // 1.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };

        try
        {
            await Parallel.ForEachAsync(items, parallel, async (item, _) =>
            {
                // The thumbnail is built on a pool thread. Only the assignment to the bound item
                // property is sent to the UI thread.
                if (_conversionService.TryCreateThumbnail(item.SourcePath, 64u, out var thumbnail) && thumbnail is not null)
                {
                    await Dispatcher.InvokeAsync(() => item.Thumbnail = thumbnail);
                }
            });
        }
        catch
        {
        }
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing items from _items changes SelectedItems
        // while it is being read.
        var selected = ImageGrid.SelectedItems.Cast<ImageConversionItem>().ToList();
        foreach (var item in selected) _items.Remove(item);
        StatusTextBlock.Text = selected.Count > 0 ? $"已移除 {selected.Count} 張" : "就緒";
        UpdateControls();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        var count = _items.Count;
        _items.Clear();
        StatusTextBlock.Text = count > 0 ? $"已清空 {count} 張" : "就緒";
        UpdateControls();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // A typed path is used as the dialog's start folder only if it exists; otherwise the
        // dialog starts in the Pictures folder.
        var current = OutputDirectoryTextBox.Text.Trim();
        var dialog = new OpenFolderDialog
        {
            Title = "選擇輸出目錄",
            Multiselect = false,
            InitialDirectory = Directory.Exists(current)
                ? current
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };

        if (dialog.ShowDialog(this) == true) OutputDirectoryTextBox.Text = dialog.FolderName;
    }

    private void OpenOutputButton_Click(object sender, RoutedEventArgs e)
    {
        var path = OutputDirectoryTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The directory is created first so that Explorer has a real folder to open even
            // before any conversion has run.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "無法開啟輸出目錄", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OutputFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateQualityControlsVisibility();
    }

    private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // QualityValueText can still be null when the slider's initial value fires this event
        // during InitializeComponent.
        if (QualityValueText is not null) QualityValueText.Text = ((int)e.NewValue).ToString();
    }

    private void UpdateQualityControlsVisibility()
    {
        var selected = OutputFormatComboBox.SelectedItem as OutputFormatOption;
        // The property pattern is false for a null selection, so the quality controls are hidden
        // when no format is selected.
        var visibility = selected is { SupportsQuality: true } ? Visibility.Visible : Visibility.Collapsed;
        QualityLabel.Visibility = visibility;
        QualitySlider.Visibility = visibility;
        QualityValueText.Visibility = visibility;
    }

    private void ContextMenuButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button toggles: if the registration is present it offers removal, otherwise it
            // offers installation.
            if (ShellContextMenuService.IsInstalled)
            {
                if (MessageBox.Show(this, "要從檔案總管右鍵選單移除「使用 MlsOO 轉換圖片」嗎？", "移除右鍵選單", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                ShellContextMenuService.Uninstall();
                StatusTextBlock.Text = "已從右鍵選單移除";
            }
            else
            {
                // Detecting an existing registration only changes the confirmation text and the
                // final status message. Install is called the same way either way.
                var hadExisting = ShellContextMenuService.HasExistingRegistration();
                var overwriteNote = hadExisting
                    ? "偵測到先前殘留的設定（可能指向舊安裝路徑或舊版本），將會先移除再重新寫入。\n\n"
                    : "";
                if (MessageBox.Show(this, $"{overwriteNote}將在「目前使用者帳號」（不需系統管理員權限）的檔案總管右鍵選單加入\n「使用 MlsOO 轉換圖片」，套用到 HEIC/HEIF/JPG/PNG/BMP/TIFF/WebP。\n之後可以再次按這裡移除。是否繼續？", "加入右鍵選單", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                ShellContextMenuService.Install();
                StatusTextBlock.Text = hadExisting ? "已覆蓋舊設定並加入右鍵選單" : "已加入右鍵選單";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "右鍵選單設定失敗", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs even after a declined prompt or an exception, so the button label always
            // reflects the registration state as it is now.
            UpdateContextMenuButtonText();
        }
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var aboutWindow = new AboutWindow
        {
            Owner = this
        };
        aboutWindow.ShowDialog();
    }

    private void UpdateContextMenuButtonText()
    {
        var isInstalled = ShellContextMenuService.IsInstalled;
        ContextMenuButtonText.Text = isInstalled ? "移除右鍵選單" : "加入右鍵選單";
        ContextMenuIcon.Text = isInstalled ? "\uE738" : "\uE710";
    }

    private async void ConvertButton_Click(object sender, RoutedEventArgs e)
    {
        // ToList takes a snapshot so the parallel loop iterates a fixed list rather than the live
        // collection.
        await RunConversionAsync(_items.ToList());
    }

    private async void RetryFailedButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects items whose Status is the exact failure string set in RunConversionAsync's catch
        // block. The two strings must stay identical.
        await RunConversionAsync(_items.Where(item => item.Status == "失敗").ToList());
    }

    private async Task RunConversionAsync(IReadOnlyList<ImageConversionItem> items)
    {
        // Returns silently on an empty list or a run already in progress, before any busy state is
        // set.
        if (_isConverting || items.Count == 0) return;

        string outputDirectory;
        try
        {
            // GetFullPath resolves relative text against the process's current directory. Invalid
            // text or a failed create shows a warning and aborts before SetConverting.
            outputDirectory = Path.GetFullPath(OutputDirectoryTextBox.Text.Trim());
            Directory.CreateDirectory(outputDirectory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "輸出目錄無效", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (OutputFormatComboBox.SelectedItem is not OutputFormatOption format)
        {
            MessageBox.Show(this, "請先選擇輸出格式。", "輸出格式無效", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // All options are captured here on the UI thread. The worker lambdas read only these
        // locals, never the controls.
        var keepMetadata = KeepMetadataCheckBox.IsChecked != false;
        var autoOrient = AutoOrientCheckBox.IsChecked != false;
        // The cast truncates, so a slider value of 85.7 is passed on as 85.
        var quality = (uint)QualitySlider.Value;
        var removedExifFieldKeys = _exifFieldOptions
            .Where(option => option.IsChecked)
            .Select(option => option.Key)
            .ToHashSet(StringComparer.Ordinal);

        _conversionCancellation = new CancellationTokenSource();
        var cancellationToken = _conversionCancellation.Token;
        SetConverting(true);

        ConversionProgressBar.Maximum = items.Count;
        ConversionProgressBar.Value = 0;
        var succeeded = 0;
        var failed = 0;
        var completed = 0;
        // Caps concurrent conversions between 1 and 4: 2 cores gives 2, and 16 cores gives 4.
        var maxParallel = Math.Clamp(Environment.ProcessorCount, 1, 4);

        try
        {
            var parallel = new ParallelOptions
            {
                MaxDegreeOfParallelism = maxParallel,
                CancellationToken = cancellationToken
            };

            // The token in ParallelOptions stops new items from starting after Cancel. The
            // per-item token is also passed to the service so an item in progress can stop.
            await Parallel.ForEachAsync(items, parallel, async (item, itemCancellationToken) =>
            {
                // Clearing the output fields first means that re-converting a finished or failed
                // item does not keep showing its old result while it runs.
                await Dispatcher.InvokeAsync(() =>
                {
                    item.Status = "轉換中";
                    item.OutputPath = "";
                    item.OutputSizeText = "";
                    StatusTextBlock.Text = $"正在轉換 {item.FileName}";
                });

                try
                {
                    // Passing the token to Task.Run as well means the conversion is never started
                    // if cancellation is already requested.
                    var output = await Task.Run(
                        () => _conversionService.ConvertImage(item.SourcePath, outputDirectory, format, quality, autoOrient, keepMetadata, removedExifFieldKeys, itemCancellationToken),
                        itemCancellationToken);
                    // The file size is read on the worker, so the UI-thread lambda only assigns
                    // values.
                    var outputBytes = new FileInfo(output).Length;

                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.OutputPath = output;
                        item.OutputSizeText = item.FormatOutputSize(outputBytes);
                        item.Status = "完成";
                    });
                    // Loop bodies run concurrently, so the shared counters are changed only with
                    // Interlocked.
                    Interlocked.Increment(ref succeeded);
                }
                catch (OperationCanceledException)
                {
                    await Dispatcher.InvokeAsync(() => item.Status = "已取消");
                    // Rethrowing lets ForEachAsync end the whole run and reach the outer catch. A
                    // cancelled item is not added to the completed count.
                    throw;
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        item.Status = "失敗";
                        // The failure reason is stored in OutputPath, so the grid shows the
                        // message in the output column.
                        item.OutputPath = ex.Message;
                    });
                    Interlocked.Increment(ref failed);
                }

                // The incremented value is captured in a local so the progress bar shows this
                // item's count, not a later value of the shared field.
                var done = Interlocked.Increment(ref completed);
                await Dispatcher.InvokeAsync(() => ConversionProgressBar.Value = done);
            });

            // This code runs after the await on the UI thread's context, so it can set the status
            // text directly.
            StatusTextBlock.Text = failed == 0
                ? $"完成 {succeeded} 張"
                : $"完成 {succeeded} 張，失敗 {failed} 張";
        }
        catch (OperationCanceledException)
        {
            // The cancellation message reports only successes; the failure count is not shown.
            StatusTextBlock.Text = $"已取消，完成 {succeeded} 張";
        }
        finally
        {
            // Runs on success, cancellation or any other exception, so the token source is always
            // released and the busy state always cleared.
            _conversionCancellation.Dispose();
            _conversionCancellation = null;
            SetConverting(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled at once so repeated clicks do nothing more. SetConverting(false) leaves it
        // disabled when the run ends.
        CancelButton.IsEnabled = false;
        StatusTextBlock.Text = "正在取消";
        _conversionCancellation?.Cancel();
    }

    private void ImageGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateControls();
        _ = RefreshExifPanelAsync();
    }

    private async Task RefreshExifPanelAsync()
    {
        // For example, selecting A starts version 1, and selecting B during A's read starts
        // version 2. A's result then sees 1 != 2 and is dropped.
        var requestVersion = ++_exifRequestVersion;
        var selected = ImageGrid.SelectedItems.Cast<ImageConversionItem>().ToList();

        // Cleared right away so the previous image's entries are never shown under a new
        // selection.
        _exifEntries.Clear();

        if (selected.Count == 0)
        {
            ExifMessageText.Text = "選取一張圖片查看 EXIF 資訊";
            ExifMessageText.Visibility = Visibility.Visible;
            return;
        }

        if (selected.Count > 1)
        {
            ExifMessageText.Text = $"已選取 {selected.Count} 張，選取單一張以查看 EXIF 資訊";
            ExifMessageText.Visibility = Visibility.Visible;
            return;
        }

        var sourcePath = selected[0].SourcePath;
        ExifMessageText.Text = "讀取中…";
        ExifMessageText.Visibility = Visibility.Visible;

        var info = await Task.Run(() => ExifInfoReader.Read(sourcePath));

        if (requestVersion != _exifRequestVersion)
        {
            return; // selection changed while reading; discard stale result
        }

        foreach (var entry in info.Entries)
        {
            _exifEntries.Add(entry);
        }

        // With no EXIF, the entries from the reader are still listed under a notice instead of the
        // message being hidden.
        ExifMessageText.Text = info.HasExif
            ? ""
            : "此圖片沒有 EXIF 中繼資料，以下為基本資訊：";
        ExifMessageText.Visibility = info.HasExif
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OutputDirectoryTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateControls();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // A copy cursor is offered only for file drops and only when no conversion is running.
        // Handled stops the default drag handling.
        e.Effects = !_isConverting && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // The busy state is checked again here because the drop handler does not depend on what
        // DragOver reported.
        if (_isConverting || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        // Dropped entries are split into files and folders. Entries that are neither are ignored,
        // and files still pass through AddPaths' support and duplicate checks.
        var files = paths.Where(File.Exists).ToList();
        var directories = paths.Where(Directory.Exists).ToList();

        if (files.Count > 0)
        {
            AddPaths(files);
        }

        if (directories.Count > 0)
        {
            await ScanFoldersAsync(directories);
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing is refused while a run is active. Cancellation is requested, and the user must
        // close again once the run has finished.
        if (_isConverting)
        {
            e.Cancel = true;
            _conversionCancellation?.Cancel();
            StatusTextBlock.Text = "請等待目前圖片處理結束";
            return;
        }

        // Settings are saved only on a close that is allowed. Each checkbox uses != false, so an
        // indeterminate state is saved as true.
        _settings.OutputDirectory = OutputDirectoryTextBox.Text.Trim();
        _settings.KeepMetadata = KeepMetadataCheckBox.IsChecked != false;
        _settings.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked != false;
        // Without a selected format, "png" is saved as the format extension.
        _settings.OutputFormatExtension = (OutputFormatComboBox.SelectedItem as OutputFormatOption)?.Extension ?? "png";
        _settings.Quality = (int)QualitySlider.Value;
        _settings.AutoOrient = AutoOrientCheckBox.IsChecked != false;
        _settings.RemovedExifFieldKeys = _exifFieldOptions
            .Where(option => option.IsChecked)
            .Select(option => option.Key)
            .ToList();
        _settings.Save();
    }

    private void SetConverting(bool converting)
    {
        // The flag is set before UpdateControls so that the button states computed there see the
        // new value.
        _isConverting = converting;
        AddButton.IsEnabled = !converting;
        AddFolderButton.IsEnabled = !converting;
        IncludeSubfoldersCheckBox.IsEnabled = !converting;
        KeepMetadataCheckBox.IsEnabled = !converting;
        AutoOrientCheckBox.IsEnabled = !converting;
        ExifFieldCheckListControl.IsEnabled = !converting;
        OutputFormatComboBox.IsEnabled = !converting;
        QualitySlider.IsEnabled = !converting;
        BrowseButton.IsEnabled = !converting;
        OpenOutputButton.IsEnabled = !converting;
        OutputDirectoryTextBox.IsEnabled = !converting;
        // Disabling the grid during a run keeps the user from changing the selection or removing
        // items that are being converted.
        ImageGrid.IsEnabled = !converting;
        CancelButton.IsEnabled = converting;
        UpdateControls();
    }

    private void UpdateControls()
    {
        // Can be called through TextChanged while InitializeComponent is still running, before the
        // named controls exist.
        if (CountTextBlock is null) return;

        CountTextBlock.Text = $"{_items.Count} 張圖片";
        var hasItems = _items.Count > 0;
        var hasOutputDirectory = !string.IsNullOrWhiteSpace(OutputDirectoryTextBox?.Text);
        RemoveButton.IsEnabled = !_isConverting && ImageGrid.SelectedItems.Count > 0;
        ClearButton.IsEnabled = !_isConverting && hasItems;
        ConvertButton.IsEnabled = !_isConverting && hasItems && hasOutputDirectory;
        // Retry is enabled only when a run is possible and at least one item has the failure
        // status.
        RetryFailedButton.IsEnabled = !_isConverting && hasOutputDirectory &&
                                      _items.Any(item => item.Status == "失敗");
    }
}
