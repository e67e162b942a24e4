/*
 * Runs a WPF window that collects audio files, takes processing settings from sliders and check
 * boxes, and runs a multi-step loudness pipeline on a thread-pool thread. Files come in through
 * dialogs or drag and drop and go into an observable list. Start_Click checks the files and the
 * disk space, copies the settings into a snapshot and passes it to RunProcessingAsync. That method
 * converts non-WAV input, can trim silence, normalizes with LufsUnifierEngine, and can then
 * convert to ALAC and CD format. Worker code reaches controls only through AppendLog, SetStatus
 * and Dispatcher.Invoke, and it polls a cancel flag that Cancel_Click sets. Settings round-trip
 * through a YAML file, and a file beside the executable is loaded at startup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LufsUnifier.Core;
using Microsoft.Win32;
using NAudio.Wave;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace LufsUnifier;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lower-case extensions with a leading dot. AddPaths uses them for folder scans and to check
    /// single files.
    /// </summary>
    private static readonly string[] SupportedExtensions = Constants.SupportedExtensions;

    /// <summary>
    /// Backs the list box directly, so adding, removing and reordering here updates the view
    /// without further calls. The order of items is the order in which files are handed to
    /// processing.
    /// </summary>
    private readonly ObservableCollection<FileItem> _files = new();
    private readonly FfmpegService _ffmpeg = new();
    /// <summary>
    /// True from just before the controls are locked until the finally block of Start_Click.
    /// UpdateFileInfo reads it so the Start button stays disabled during a run.
    /// </summary>
    private bool _processing;
    /// <summary>
    /// Written on the UI thread by Cancel_Click and read from worker threads through the
    /// CancelCallback lambdas and the checks between steps. It is reset at the start of each run.
    /// </summary>
    private bool _cancelRequested;
    // Counts UpdateFileInfo calls, so only the newest duration sum writes the file info line.
    private int _fileInfoVersion;
    /// <summary>
    /// Divisor for showing byte counts in the space warning. For example, 5,368,709,120 bytes shows
    /// as 5.0 GB.
    /// </summary>
    private const double BytesPerGb = 1024.0 * 1024.0 * 1024.0;
    /// <summary>
    /// Pairs of label and pattern for the file dialog. The first pair lists the three supported
    /// audio types together.
    /// </summary>
    private const string FileFilter = "Audio Files|*.wav;*.flac;*.m4a|WAV Files|*.wav|FLAC Files|*.flac|M4A Files|*.m4a|All Files|*.*";

    public MainWindow()
    {
        InitializeComponent();
        // Binding the observable collection means later changes to _files show up without
        // refreshing ItemsSource.
        FileListBox.ItemsSource = _files;
        UpdateWorkFolderText();

        // CPU-based default: half the logical processors, minimum 4
        int defaultWorkers = Math.Max(Constants.DefaultMaxWorkers, Environment.ProcessorCount / 2);
        // Caps the worker default at the logical processor count. On a 2-processor machine the
        // default is at most 2, whatever the Max step produced.
        defaultWorkers = Math.Min(defaultWorkers, Environment.ProcessorCount);
        // Set before TryAutoLoadConfig, so a max_workers value in the config file overrides this
        // CPU-based default.
        SliderMaxWorkers.Value = defaultWorkers;

        // Runs after every slider has its default, so only the keys present in the file change
        // anything.
        TryAutoLoadConfig();
        // Not awaited. The constructor returns at once and the status text is filled in when the
        // check finishes.
        CheckFfmpegAsync();
    }

    // Load the config file next to the executable (if any) at startup so
    // "config settings apply at launch". A missing or invalid file is not
    // an error - the defaults selected above stand.
    private void TryAutoLoadConfig()
    {
        // Looks in the executable's directory, not the current working directory, so a shortcut
        // with another start folder still finds the file.
        string defaultPath = Path.Combine(AppContext.BaseDirectory, "lufs_unifier.yaml");
        if (!File.Exists(defaultPath))
        {
            AppendLog("No configuration file found - using default settings.");
            return;
        }

        // On failure, sliders assigned before the failing key keep their new values, because
        // TryLoadConfigFromPath applies keys one by one.
        if (TryLoadConfigFromPath(defaultPath, out string error))
        {
            AppendLog("Configuration loaded from: " + Path.GetFileName(defaultPath));
        }
        else
        {
            AppendLog("Could not load config file: " + error + "\nUsing default settings.");
        }
    }

    /// <summary>
    /// async void because it is started from the constructor. Every exception is caught here, since
    /// one escaping an async void method would reach the dispatcher unhandled.
    /// </summary>
    private async void CheckFfmpegAsync()
    {
        try
        {
            // The availability probe runs on the thread pool so the window stays responsive. The
            // second value becomes the status text whether or not FFmpeg was found.
            var (available, version) = await Task.Run(() => _ffmpeg.CheckAvailability());
            if (!available)
            {
                SetStatus("Warning: " + version);
            }
            else
            {
                SetStatus(version);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Warning: FFmpeg check failed: " + ex.Message);
        }
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = FileFilter,
            Multiselect = true,
            Title = "Select Audio Files"
        };
        if (dialog.ShowDialog() == true)
        {
            // Selected files go through the same filtering and duplicate checks as folders and
            // dropped items.
            AddPaths(dialog.FileNames);
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Folder Containing Audio Files"
        };
        if (dialog.ShowDialog() == true)
        {
            // A folder is wrapped in a one-element array so AddPaths scans its top level for
            // supported files.
            AddPaths(new[] { dialog.FolderName });
        }
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Copies the selection first, because removing from _files changes SelectedItems and would
        // break enumerating it directly.
        var selected = FileListBox.SelectedItems.Cast<FileItem>().ToList();
        foreach (var item in selected)
        {
            _files.Remove(item);
        }
        // Refreshes the count, the total duration and the Start button's enabled state after
        // removal.
        UpdateFileInfo();
    }

    private void ClearFiles_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        UpdateFileInfo();
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        var idx = FileListBox.SelectedIndex;
        // An index of 0 is already at the top, and -1 means nothing is selected. Both are ignored.
        if (idx > 0)
        {
            _files.Move(idx, idx - 1);
            // Reselecting the moved item lets repeated clicks keep moving the same file.
            FileListBox.SelectedIndex = idx - 1;
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        var idx = FileListBox.SelectedIndex;
        // Excludes -1 (no selection) and the last index, which cannot move further down.
        if (idx >= 0 && idx < _files.Count - 1)
        {
            _files.Move(idx, idx + 1);
            FileListBox.SelectedIndex = idx + 1;
        }
    }

    private void FileListBox_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // For FileDrop the payload is an array of paths to files and folders, which AddPaths
            // tells apart.
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            AddPaths(paths);
        }
    }

    private void FileListBox_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops, so dragged text or other data cannot be
        // dropped.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Expands folders to their top-level files with supported extensions and skips paths already
    /// in the list. It refreshes the file info once at the end, not once per added file.
    /// </summary>
    private void AddPaths(string[] paths)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                foreach (var ext in SupportedExtensions)
                {
                    // Subfolders are not searched. Each extension is scanned separately, so files
                    // are added grouped by extension and not in one sorted order.
                    foreach (var file in Directory.GetFiles(path, "*" + ext, SearchOption.TopDirectoryOnly))
                    {
                        // Compares path strings exactly. The same file reached by a different
                        // spelling or casing of its path can be added twice.
                        if (!_files.Any(f => f.FullPath == file))
                        {
                            _files.Add(new FileItem(file));
                        }
                    }
                }
            }
            else if (File.Exists(path))
            {
                // Lower-casing lets a dropped "TRACK.WAV" match the lower-case list.
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (SupportedExtensions.Contains(ext) && !_files.Any(f => f.FullPath == path))
                {
                    _files.Add(new FileItem(path));
                }
            }
        }
        // Called once after all paths, so a large drop starts only one background duration sum.
        UpdateFileInfo();
    }

    /// <summary>
    /// Updates the Start button at once, then sums durations in the background. _fileInfoVersion
    /// tags each call so a slower, older sum cannot overwrite a newer one.
    /// </summary>
    private void UpdateFileInfo()
    {
        // Start needs at least one file and no run in progress.
        BtnStart.IsEnabled = _files.Count > 0 && !_processing;
        // Captured before the task starts. The dispatcher callback compares it with the field,
        // which later calls will have incremented.
        var version = ++_fileInfoVersion;

        if (_files.Count == 0)
        {
            FileInfoText.Text = "0 files | 00:00:00";
            return;
        }

        // Paths and count are copied on the UI thread, so the background task never reads the
        // collection while the user edits it.
        var paths = _files.Select(f => f.FullPath).ToList();
        var fileCount = _files.Count;

        // The duration sum is fire-and-forget. If it is called twice in quick succession, only
        // the task of the last call writes the text.
        _ = Task.Run(() =>
        {
            double totalSec = 0;
            foreach (var path in paths)
            {
                try
                {
                    using var reader = new AudioFileReader(path);
                    // Files that cannot be opened add nothing, so the total covers only readable
                    // files while the count still includes all of them.
                    totalSec += reader.TotalTime.TotalSeconds;
                }
                catch (Exception)
                {
                    // Skip unreadable files
                }
            }

            var ts = TimeSpan.FromSeconds(totalSec);
            // Invoke returns to the UI thread, where both the version check and the text write
            // happen, so they cannot interleave with another UpdateFileInfo call.
            Dispatcher.Invoke(() =>
            {
                // Hours are counted in full, so a total of 25 hours shows as 25:00:00.
                if (version == _fileInfoVersion)
                    FileInfoText.Text = $"{fileCount} files | {(int)ts.TotalHours:00}:{ts:mm\\:ss}";
            });
        });
    }

    /// <summary>
    /// Checks that the files and work folder exist and that there is enough space, locks the
    /// settings, then awaits the whole pipeline on the thread pool. The finally block always
    /// unlocks the UI, whether the run completes, is cancelled or fails.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
        {
            return;
        }

        // Catches files moved or deleted after they were added, before any temporary folder is
        // created.
        var missing = _files.Where(f => !File.Exists(f.FullPath)).ToList();
        if (missing.Count > 0)
        {
            MessageBox.Show($"{missing.Count} file(s) not found.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Snapshot of the order and paths, so later list edits cannot affect the run.
        var filePaths = _files.Select(f => f.FullPath).ToList();

        var workFolder = ResolveWorkFolder();
        // The work folder must already exist. Only its per-run subfolder is created later.
        if (!Directory.Exists(workFolder))
        {
            MessageBox.Show(
                "Work folder not found:\n" + workFolder,
                "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Estimate the free space the temporary WAVs may need and compare it
        // with the free space of the work folder's drive. This runs before the
        // UI is switched to the processing state, so a warning here simply
        // returns control to the still-enabled UI. A check FAILURE (e.g.
        // unsupported file format) only produces a warning and never blocks
        // the run - the same conversion error surfaces during processing.
        string? spaceCheckWarning = null;
        // Read here on the UI thread, because the estimate below runs on the thread pool and must
        // not touch the check box.
        bool trimming = ChkSilenceTrimming.IsChecked == true;

        // Disabled while the estimate runs so a second click cannot start another check or run.
        BtnStart.IsEnabled = false;
        try
        {
            // Probing every non-WAV file can take time, so it runs off the UI thread.
            long neededBytes = await Task.Run(() => EstimateWorkFolderBytes(filePaths, trimming));

            // The per-run folder is created later; resolve its drive via the
            // root of the work folder's full path.
            string fullWorkFolder = Path.GetFullPath(workFolder);
            string? rootDir = Path.GetPathRoot(fullWorkFolder);

            // The null-forgiving operator relies on the full path always having a root. Any
            // exception here, including from DriveInfo, goes to the catch below.
            DriveInfo drive = new DriveInfo(rootDir!);
            long freeBytes = drive.AvailableFreeSpace;

            // For example, 12 GB needed against 8 GB free stops the run here, before any temporary
            // file is written.
            if (freeBytes < neededBytes)
            {
                MessageBox.Show(
                    $"Not enough free space for the work folder:\n{workFolder}\n\n" +
                    $"Required: {neededBytes / BytesPerGb:F1} GB\nFree: {freeBytes / BytesPerGb:F1} GB",
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Restores the button the same way UpdateFileInfo would, since the run never
                // started.
                BtnStart.IsEnabled = _files.Count > 0;
                return;
            }
        }
        catch (Exception checkEx)
        {
            // Saved now and logged after LogTextBox.Clear below, so the clear does not wipe the
            // warning.
            spaceCheckWarning = "Warning: Could not check free space of the work folder: " + checkEx.Message;
        }

        _processing = true;
        _cancelRequested = false;

        BtnStart.IsEnabled = false;
        BtnCancel.IsEnabled = true;
        // Locks the settings controls for the run. The values are copied into settings just below
        // anyway.
        SettingsPanel.IsEnabled = false;

        ProgressBar.IsIndeterminate = true;
        // Cleared per run, so the saved log file holds only this run's output.
        LogTextBox.Clear();
        SetStatus("Processing...");
        if (spaceCheckWarning != null)
        {
            AppendLog(spaceCheckWarning);
        }

        // The pipeline gets its own settings object, so changes such as the worker reduction in
        // RunProcessingAsync never reach the sliders.
        var settings = new ProcessingSettings
        {
            TargetTpDb = SliderTargetTp.Value,
            MaxIterations = (int)SliderMaxIter.Value,
            MaxWorkers = (int)SliderMaxWorkers.Value,
            TpConvergence = SliderTpConvergence.Value,
            EnableSilenceTrimming = ChkSilenceTrimming.IsChecked == true,
            SilenceThresholdDb = SliderSilenceThreshold.Value,
            MinSilenceDuration = SliderMinDuration.Value,
            HeadKeepDuration = SliderHeadKeep.Value,
            TailKeepDuration = SliderTailKeep.Value,
            FrameLength = SliderFrameLength.Value,
            EnableAlacConversion = ChkAlacConversion.IsChecked == true,
            EnableCdFormat = ChkCdFormat.IsChecked == true,
            EnableSaveLog = ChkSaveLog.IsChecked == true,
            WorkFolder = workFolder
        };

        try
        {
            // Task.Run with ConfigureAwait(false) inside keeps the pipeline and its continuations
            // on pool threads. All UI access there must go through the dispatcher.
            await Task.Run(async () =>
            {
                try
                {
                    await RunProcessingAsync(filePaths, settings).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppendLog($"\n=== INTERNAL ERROR ===\n{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                    // Rethrown so the outer catch sets the Error status and shows the message box.
                    // The error is therefore logged twice, once from each catch.
                    throw;
                }
            });

            ProgressBar.IsIndeterminate = false;
            // Cancellation ends RunProcessingAsync with a normal return, not an exception, so the
            // flag alone decides between Completed and Cancelled.
            if (!_cancelRequested)
            {
                SetStatus("Completed");
                MessageBox.Show("Processing completed successfully!", "Complete",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SetStatus("Cancelled");
            }
        }
        catch (Exception ex)
        {
            ProgressBar.IsIndeterminate = false;
            SetStatus("Error");
            AppendLog($"\n=== ERROR ===\n{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            MessageBox.Show("Processing error:\n" + ex.GetType().Name + ": " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _processing = false;
            BtnStart.IsEnabled = _files.Count > 0;
            BtnCancel.IsEnabled = false;
            SettingsPanel.IsEnabled = true;
            ProgressBar.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// Only raises the flag. Work stops when the trimmer or engine polls CancelCallback or at the
    /// next check between steps.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cancelRequested = true;
        AppendLog("\n=== Cancellation requested ===");
        SetStatus("Cancelling...");
    }

    /// <summary>
    /// Runs the pipeline: convert to WAV, optional trim, LUFS analysis and convergence, saving,
    /// optional ALAC and CD conversion, and an optional log save. All temporary files go into one
    /// per-run folder, which the finally block deletes on every exit path.
    /// </summary>
    private async Task RunProcessingAsync(List<string> filePaths, ProcessingSettings settings)
    {
        // Per-run private subdirectory for intermediate files, removed in `finally`.
        var runDir = Path.Combine(settings.WorkFolder, $"{Constants.WorkRunDirPrefix}{Guid.NewGuid():N}");
        // The GUID in "N" format (32 hex digits) keeps runs from colliding when they share one
        // work folder.
        Directory.CreateDirectory(runDir);

        // One converter serves the source conversions, the ALAC step and the CD step. All of them
        // write temporaries into runDir.
        var converter = new FormatConverter(_ffmpeg)
        {
            LogMessage = msg => AppendLog(msg),
            CancelCallback = () => _cancelRequested,
            TempDir = runDir
        };

        try
        {
            var stopwatch = Stopwatch.StartNew();

            AppendLog("【Processing Options】");
            AppendLog("  LUFS Normalization: ENABLED (always)");
            AppendLog($"  Target True Peak: {settings.TargetTpDb:F1} dB");
            AppendLog($"  Max Iterations: {settings.MaxIterations}");
            AppendLog($"  Max Workers: {settings.MaxWorkers}");
            AppendLog($"  TP Convergence: {settings.TpConvergence:F2} dB");
            AppendLog("  Silence Trimming: " + (settings.EnableSilenceTrimming ? "ENABLED" : "DISABLED"));
            AppendLog("  ALAC Conversion: " + (settings.EnableAlacConversion ? "ENABLED" : "DISABLED"));
            AppendLog("  CD Format Conversion: " + (settings.EnableCdFormat ? "ENABLED" : "DISABLED"));
            AppendLog("  Save Log: " + (settings.EnableSaveLog ? "ENABLED" : "DISABLED"));
            AppendLog("  Work Folder: " + settings.WorkFolder);
            AppendLog("");

            // May lower the worker count based on file sizes. The lowered value replaces
            // settings.MaxWorkers for trimming, normalization and ALAC conversion in this run.
            var (calculatedWorkers, fileSizeDesc, avgFileSizeMb, maxFileSizeMb) =
                LufsUnifierEngine.CalculateDynamicWorkers(filePaths, settings.MaxWorkers);
            if (calculatedWorkers != settings.MaxWorkers)
            {
                AppendLog($"MEMORY SAFE: File sizes - Avg: {avgFileSizeMb:F1}MB, Max: {maxFileSizeMb:F1}MB ({fileSizeDesc})");
                AppendLog($"MEMORY SAFE: Dynamic workers: {calculatedWorkers} (from {settings.MaxWorkers})");
                AppendLog("");
                settings.MaxWorkers = calculatedWorkers;
            }

            var processFiles = new List<string>();
            // Both maps are keyed by the path currently being processed (source, converted or
            // trimmed). They map back to the original base name and source path for output naming
            // and log display.
            var originalNames = new Dictionary<string, string>();
            var originalSourcePaths = new Dictionary<string, string>();

            foreach (var filePath in filePaths)
            {
                if (_cancelRequested)
                {
                    // A plain return still runs the finally cleanup, and Start_Click reports
                    // Cancelled.
                    return;
                }

                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                var baseName = Path.GetFileNameWithoutExtension(filePath);

                if (ext == Constants.WavExtension)
                {
                    processFiles.Add(filePath);
                    originalNames[filePath] = baseName;
                    originalSourcePaths[filePath] = filePath;
                }
                else
                {
                    // For example, ".flac" is logged as "FLAC".
                    AppendLog("Converting " + ext.TrimStart('.').ToUpper() + ": " + Path.GetFileName(filePath));
                    var converted = converter.ConvertToWavIfNeeded(filePath);
                    // A failed conversion is logged and skipped, and the other files go on.
                    if (converted != null)
                    {
                        processFiles.Add(converted);
                        originalNames[converted] = baseName;
                        originalSourcePaths[converted] = filePath;
                    }
                    else
                    {
                        AppendLog("  [FAILED] Could not convert: " + Path.GetFileName(filePath));
                    }
                }
            }

            if (processFiles.Count == 0)
            {
                AppendLog("No valid files to process.");
                // Thrown, not returned, so Start_Click takes its error path instead of reporting
                // success.
                throw new InvalidOperationException("No valid files to process.");
            }

            // Output goes next to the first listed file, even when other files come from other
            // folders.
            var baseDir = Path.GetDirectoryName(filePaths[0]) ?? ".";
            var outputDir = Path.Combine(baseDir, Constants.OutputDirName);

            // STEP 1: Silence Trimming
            if (settings.EnableSilenceTrimming)
            {
                AppendLog("\n【STEP 1】 Silence trimming...");
                AppendLog("");
                AppendLog($"Settings: Threshold {settings.SilenceThresholdDb:F1}dB, Head protection {settings.HeadKeepDuration:F1}s, Tail protection {settings.TailKeepDuration:F1}s");
                AppendLog("");

                var trimmer = new SilenceTrimmer
                {
                    SilenceThresholdDb = settings.SilenceThresholdDb,
                    MinSilenceDuration = settings.MinSilenceDuration,
                    HeadKeepDuration = settings.HeadKeepDuration,
                    TailKeepDuration = settings.TailKeepDuration,
                    FrameLength = settings.FrameLength,
                    CancelCallback = () => _cancelRequested,
                    LogMessage = msg => AppendLog(msg),
                    DisplayName = p => Path.GetFileName(
                        originalSourcePaths.TryGetValue(p, out var name) ? name : p)
                };

                var trimmedDir = Path.Combine(runDir, Constants.TrimmedDirName);
                // Trimmed copies go under runDir, so the finally block removes them with the rest.
                var (trimmedFiles, trimInfos) = await trimmer.ProcessFilesAsync(
                    processFiles, trimmedDir, settings.MaxWorkers).ConfigureAwait(false);

                AppendLog("");
                int idx = 0;
                foreach (var info in trimInfos)
                {
                    idx++;
                    if (info.Success)
                    {
                        var totalRemovedSec = info.HeadRemoved + info.TailRemoved;
                        // For example, 1.5 s head plus 2.5 s tail of a 200 s file gives 4 s, or
                        // 2.0%. A zero duration shows 0% instead of dividing by zero.
                        var percentRemoved = info.OriginalDuration > 0
                            ? totalRemovedSec / info.OriginalDuration * 100
                            : 0;
                        AppendLog($"  [{idx}/{trimInfos.Count}] {info.FileName}");
                        AppendLog($"    Removed: Head {info.HeadRemoved:F2}s + Tail {info.TailRemoved:F2}s = {totalRemovedSec:F2}s ({percentRemoved:F1}%)");
                    }
                    else
                    {
                        AppendLog($"  [{idx}/{trimInfos.Count}] [FAILED] {info.FileName}: {info.ErrorMessage}");
                    }
                }

                AppendLog("");
                AppendLog($"Silence trimming completed: {trimmedFiles.Count} files");

                if (trimmedFiles.Count > 0)
                {
                    foreach (var info in trimInfos)
                    {
                        if (info.Success)
                        {
                            // Copies the name and source mappings from each input path to its
                            // trimmed output path, so the normalization step still finds the
                            // original names.
                            if (originalNames.TryGetValue(info.InputPath, out var originalName))
                            {
                                originalNames[info.OutputPath] = originalName;
                            }
                            if (originalSourcePaths.TryGetValue(info.InputPath, out var sourcePath))
                            {
                                originalSourcePaths[info.OutputPath] = sourcePath;
                            }
                        }
                    }
                    // When trimming produced no files, processFiles is left as is and the
                    // untrimmed files go to normalization.
                    processFiles = trimmedFiles;
                }
            }
            else
            {
                AppendLog("\n[Silence Trimming SKIPPED - Option disabled]");
            }

            if (_cancelRequested)
            {
                return;
            }

            // STEP 2: LUFS Normalization
            AppendLog("\n【STEP 2】 LUFS Normalization...");
            AppendLog("");

            var engine = new LufsUnifierEngine
            {
                TargetTpDb = settings.TargetTpDb,
                MaxIterations = settings.MaxIterations,
                TpConvergence = settings.TpConvergence,
                MaxWorkers = settings.MaxWorkers,
                CancelCallback = () => _cancelRequested,
                ProgressCallback = (msg, pct) => { },
                LogMessage = msg => AppendLog(msg),
                DisplayName = p => Path.GetFileName(
                    originalSourcePaths.TryGetValue(p, out var name) ? name : p)
            };

            // Analysis returns the per-file data and the target loudness that every file is
            // brought to in the convergence loop.
            var (fileInfos, targetLufs) = await engine.AnalyzeFilesAsync(processFiles).ConfigureAwait(false);
            if (_cancelRequested)
            {
                return;
            }

            var iterationResults = await engine.RunConvergenceLoopAsync(fileInfos, targetLufs).ConfigureAwait(false);
            if (_cancelRequested)
            {
                return;
            }

            AppendLog("");
            // Not followed by a cancel check. Once convergence finishes, the results are saved
            // even if cancel was pressed during saving.
            var savedFiles = await engine.SaveFinalResultsAsync(
                iterationResults, fileInfos, outputDir, originalNames, originalSourcePaths).ConfigureAwait(false);

            // Quality enhancement summary
            AppendLog("");
            AppendLog("Audio Quality Enhancement Applied:");
            AppendLog("  - DC component removal for accurate peak measurement");
            AppendLog("  - Float64 precision calculation for minimal cumulative error");
            AppendLog("  - Triangular dithering (16-bit integer output only)");
            AppendLog("");

            // Processing report
            AppendLog("【Processing Report】");
            var successResults = savedFiles.Where(s => s.Success).ToList();
            AppendLog($"{"File Name",-39} {"AG",7} {"RMS Change",14} {"LUFS Change",15} {"TP Change",14}");
            AppendLog(new string('-', 94));

            foreach (var result in successResults)
            {
                // Names over 37 characters are cut to 34 plus "...", which is 37 characters and
                // fits the 39-wide column.
                var outputName = result.OutputFileName.Length > 37
                    ? result.OutputFileName.Substring(0, 34) + "..."
                    : result.OutputFileName;

                AppendLog($"{outputName,-39} {result.AppliedGain,7:F2}  {result.BeforeRms:F1} -> {result.AfterRms:F1}    {result.BeforeLufs:F1} -> {result.AfterLufs:F1}     {result.BeforeTp:F1} -> {result.AfterTp:F1}");
            }

            AppendLog(new string('-', 94));

            int successCount = savedFiles.Count(s => s.Success);

            AppendLog("");
            AppendLog($"Processed files: {savedFiles.Count}");
            AppendLog($"Successfully saved: {successCount}");

            stopwatch.Stop();
            AppendLog($"Processing time: {stopwatch.Elapsed.TotalSeconds:F1} seconds");

            // LUFS Unification Results
            var lufsList = successResults.Select(s => s.AfterLufs).ToList();
            if (lufsList.Count > 0)
            {
                var avgLufs = lufsList.Average();
                // Population standard deviation (divides by Count). For example, after-LUFS values
                // of -14 and -16 give a mean of -15 and sqrt((1+1)/2) = 1.00 dB.
                var stdDev = lufsList.Count > 1
                    ? Math.Sqrt(lufsList.Sum(l => (l - avgLufs) * (l - avgLufs)) / lufsList.Count)
                    : 0;
                // For example, values of -14.1, -14.0 and -13.9 give a range of 0.20 dB.
                var range = lufsList.Max() - lufsList.Min();

                AppendLog("");
                AppendLog("LUFS Unification Results:");
                AppendLog($"  Target LUFS: {targetLufs:F1} dB");

                var beforeLufsList = successResults.Select(s => s.BeforeLufs).ToList();
                var avgBefore = beforeLufsList.Average();
                var stdDevBefore = beforeLufsList.Count > 1
                    ? Math.Sqrt(beforeLufsList.Sum(l => (l - avgBefore) * (l - avgBefore)) / beforeLufsList.Count)
                    : 0;
                AppendLog($"  Standard deviation before: {stdDevBefore:F2} dB");
                AppendLog($"  Standard deviation after: {stdDev:F2} dB");
                AppendLog($"  Range after processing: {range:F2} dB");

                // True Peak
                var maxTp = successResults.Max(s => s.AfterTp);
                AppendLog("");
                AppendLog("True Peak Control Results:");
                AppendLog($"  Max True Peak: {maxTp:F1} dB (Limit: {settings.TargetTpDb:F1} dB)");
                // The convergence margin is allowed above the limit. For example, with -1.0 dB and
                // 0.05 dB, a maximum of -0.96 dB still counts as OK.
                AppendLog(maxTp <= settings.TargetTpDb + settings.TpConvergence
                    ? "  -> Within limit: OK"
                    : "  -> OVER LIMIT!");
            }

            AppendLog("");
            AppendLog("Main LUFS processing completed successfully.");
            AppendLog("Output files saved in: " + outputDir);

            // Failures are listed after the summary, which covers only successful saves.
            foreach (var result in savedFiles.Where(s => !s.Success))
            {
                AppendLog("  [FAILED] " + result.FileName + ": " + result.Error);
            }

            // STEP 3: ALAC Conversion
            if (settings.EnableAlacConversion && !_cancelRequested)
            {
                AppendLog("\n【STEP 3】 ALAC Conversion...");
                AppendLog("");
                AppendLog($"Converting to ALAC... (Parallel: {settings.MaxWorkers} threads)");

                // Works from savedFiles in the output folder, not from the temporary files.
                var (alacSuccess, alacFailure) = await converter.CreateAlbumFoldersAndConvertToAlacAsync(
                    savedFiles, outputDir, settings.MaxWorkers).ConfigureAwait(false);

                AppendLog("");
                AppendLog($"Successfully converted {alacSuccess} files with metadata preservation");
                if (alacFailure > 0 && converter.LastError != null)
                {
                    AppendLog($"  Failed: {alacFailure}, Last error: {converter.LastError}");
                }
            }
            else if (!settings.EnableAlacConversion)
            {
                AppendLog("\n[ALAC Conversion SKIPPED - Option disabled]");
            }

            // STEP 4: CD Format Conversion
            if (settings.EnableCdFormat && !_cancelRequested)
            {
                AppendLog("");
                AppendLog("Converting to CD format...");
                AppendLog("Resampling method: soxr HQ (high quality)");
                AppendLog("Dithering: TPDF triangular (16-bit conversion)");
                AppendLog("Output directory: " + Path.Combine(outputDir, Constants.CdFormatDirName));
                AppendLog("");

                // Runs synchronously on this pool thread and returns counts of converted and
                // copied files.
                var (convertedCount, copiedCount, _) = converter.ConvertToCdFormat(savedFiles, outputDir);

                AppendLog("");
                AppendLog($"CD format conversion completed");
                AppendLog($"  Converted: {convertedCount} file(s)");
                AppendLog($"  Copied: {copiedCount} file(s)");
                AppendLog("  Output: " + Path.Combine(outputDir, Constants.CdFormatDirName));
            }
            else if (!settings.EnableCdFormat)
            {
                AppendLog("\n[CD Format Conversion SKIPPED - Option disabled]");
            }

            AppendLog("\n=== All processing completed ===");
            AppendLog("Output: " + outputDir);

            if (settings.EnableSaveLog && !_cancelRequested)
            {
                // The timestamp in the name keeps each run's log from overwriting earlier ones.
                var logFileName = $"{Constants.LogFileNamePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                var logPath = Path.Combine(outputDir, logFileName);
                try
                {
                    string logContent = "";
                    // The text box belongs to the UI thread, so its text is read through the
                    // dispatcher. The "log saved" line is appended after this read and does not
                    // appear in the file.
                    Dispatcher.Invoke(() =>
                    {
                        logContent = LogTextBox.Text;
                    });
                    File.WriteAllText(logPath, logContent);
                    AppendLog("Processing log saved: " + logFileName);
                }
                catch (Exception ex)
                {
                    AppendLog("Warning: Could not save log: " + ex.Message);
                }
            }
        }
        finally
        {
            // Runs after success, cancellation and exceptions alike. A failed delete is only
            // logged, so the run's result stands.
            if (!FileUtils.SafeDeleteDirectory(runDir))
            {
                AppendLog("Warning: Could not delete work folder: " + runDir);
            }
        }
    }

    private void SliderTargetTp_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers ValueChanged firing while InitializeComponent is still building
        // controls, before the text field is assigned.
        if (TxtTargetTp != null)
        {
            TxtTargetTp.Text = SliderTargetTp.Value.ToString("F1");
        }
    }

    private void SliderMaxIter_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtMaxIter != null)
        {
            // Shown as a whole number, the same value that is cast into settings and the saved
            // config.
            TxtMaxIter.Text = ((int)SliderMaxIter.Value).ToString();
        }
    }

    private void SliderMaxWorkers_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtMaxWorkers != null)
        {
            TxtMaxWorkers.Text = ((int)SliderMaxWorkers.Value).ToString();
        }
    }

    private void SliderTpConvergence_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtTpConvergence != null)
        {
            // Three decimals, unlike the two used in the run log, so small margins stay visible.
            TxtTpConvergence.Text = SliderTpConvergence.Value.ToString("F3");
        }
    }

    private void SliderSilenceThreshold_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtSilenceThreshold != null)
        {
            // The int cast truncates toward zero, so -40.7 is shown as -40 while the slider keeps
            // -40.7.
            TxtSilenceThreshold.Text = ((int)SliderSilenceThreshold.Value).ToString();
        }
    }

    private void SliderMinDuration_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtMinDuration != null)
        {
            TxtMinDuration.Text = SliderMinDuration.Value.ToString("F2");
        }
    }

    private void SliderHeadKeep_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtHeadKeep != null)
        {
            TxtHeadKeep.Text = SliderHeadKeep.Value.ToString("F1");
        }
    }

    private void SliderTailKeep_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtTailKeep != null)
        {
            TxtTailKeep.Text = SliderTailKeep.Value.ToString("F1");
        }
    }

    private void SliderFrameLength_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtFrameLength != null)
        {
            TxtFrameLength.Text = SliderFrameLength.Value.ToString("F2");
        }
    }

    /// <summary>
    /// Empty means no folder was chosen. ResolveWorkFolder and the display text then use the system
    /// temp path.
    /// </summary>
    private string _workFolder = "";

    // The work folder only provides space for the temporary WAVs (source
    // conversions and the silence-trimmed copies). Without a chosen folder the
    // system temp folder is used.
    private string ResolveWorkFolder()
    {
        if (!string.IsNullOrEmpty(_workFolder))
        {
            return _workFolder;
        }

        // The temp path is read on each call, so it follows any change to the environment.
        return Path.GetTempPath();
    }

    private void UpdateWorkFolderText()
    {
        // Shows which folder will really be used, including the default, not just the stored
        // setting.
        TxtWorkFolder.Text = string.IsNullOrEmpty(_workFolder)
            ? Path.GetTempPath() + " (default)"
            : _workFolder;
    }

    private void BrowseWorkFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select work folder",
            InitialDirectory = ResolveWorkFolder()
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Only stored here. Start_Click checks that the folder exists when a run begins.
        _workFolder = dialog.FolderName;
        UpdateWorkFolderText();
    }

    // Estimate the temporary-disk footprint of a run. WAV input is not
    // converted and only needs room for a trimmed copy when silence trimming
    // is on; any other format is measured by FormatConverter.EstimateTempWavBytes
    // and needs a second copy of that size when trimming.
    private long EstimateWorkFolderBytes(IEnumerable<string> paths, bool trimming)
    {
        var converter = new FormatConverter(_ffmpeg);
        long total = 0;
        foreach (var path in paths)
        {
            // Case-insensitive match, so ".WAV" counts as WAV here as in AddPaths.
            if (Path.GetExtension(path).Equals(Constants.WavExtension, StringComparison.OrdinalIgnoreCase))
            {
                if (trimming)
                {
                    // WAV input is not converted; the trimming step writes one
                    // additional trimmed copy of each when silence trimming is on.
                    total += new FileInfo(path).Length;
                }
            }
            else
            {
                // Each non-WAV file needs its decoded WAV, and, when trimming, a trimmed copy of
                // about the same size. For example, 500 MB becomes 1000 MB.
                long fromDecode = converter.EstimateTempWavBytes(path);
                total += trimming ? fromDecode * 2 : fromDecode;
            }
        }

        return total;
    }

    private void ResetProcessingDefaults_Click(object sender, RoutedEventArgs e)
    {
        SliderTargetTp.Value = Constants.DefaultTargetTp;
        SliderMaxIter.Value = Constants.DefaultMaxIterations;

        // Repeats the constructor's computation, so a reset gives the same worker count as a fresh
        // start.
        int defaultWorkers = Math.Max(Constants.DefaultMaxWorkers, Environment.ProcessorCount / 2);
        defaultWorkers = Math.Min(defaultWorkers, Environment.ProcessorCount);
        SliderMaxWorkers.Value = defaultWorkers;

        SliderTpConvergence.Value = Constants.DefaultTpConvergence;
    }

    private void ResetSilenceDefaults_Click(object sender, RoutedEventArgs e)
    {
        SliderSilenceThreshold.Value = Constants.DefaultSilenceThreshold;
        SliderMinDuration.Value = Constants.DefaultSilenceMinDuration;
        SliderHeadKeep.Value = Constants.DefaultHeadKeep;
        SliderTailKeep.Value = Constants.DefaultTailKeep;
        SliderFrameLength.Value = Constants.DefaultSilenceFrameLength;
    }

    private void ResetWorkFolder_Click(object sender, RoutedEventArgs e)
    {
        _workFolder = "";
        UpdateWorkFolderText();
    }

    private void ResetAllDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Applies all three resets only after confirmation. They are the same handlers as the
        // individual reset buttons.
        if (MessageBox.Show("Reset all settings to defaults?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ResetProcessingDefaults_Click(sender, e);
            ResetSilenceDefaults_Click(sender, e);
            ResetWorkFolder_Click(sender, e);
        }
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "YAML Files|*.yaml|All Files|*.*",
            FileName = "lufs_unifier.yaml"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The section and key names must match those read in TryLoadConfigFromPath, or a saved
        // file will not load back.
        var config = new Dictionary<string, object>
        {
            ["processing"] = new Dictionary<string, object>
            {
                ["target_tp_db"] = SliderTargetTp.Value,
                ["max_iterations"] = (int)SliderMaxIter.Value,
                ["max_workers"] = (int)SliderMaxWorkers.Value,
                ["tp_convergence_margin"] = SliderTpConvergence.Value
            },
            ["silence_trimming"] = new Dictionary<string, object>
            {
                ["threshold_db"] = SliderSilenceThreshold.Value,
                ["min_silence_duration"] = SliderMinDuration.Value,
                ["head_keep_duration"] = SliderHeadKeep.Value,
                ["tail_keep_duration"] = SliderTailKeep.Value,
                ["frame_length"] = SliderFrameLength.Value
            },
            ["work"] = new Dictionary<string, object>
            {
                ["folder"] = _workFolder
            }
        };

        var serializer = new SerializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .Build();

        // The header lines are YAML comments, so the loader ignores them.
        var yaml = "# LUFS Unifier Configuration" + "\n" +
            $"# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}" + "\n\n" +
            serializer.Serialize(config);

        try
        {
            File.WriteAllText(dialog.FileName, yaml);
            AppendLog("Settings saved: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to save settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "YAML Files|*.yaml|All Files|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (TryLoadConfigFromPath(dialog.FileName, out string error))
        {
            AppendLog("Settings loaded: " + dialog.FileName);
        }
        else
        {
            MessageBox.Show("Failed to load settings: " + error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool TryLoadConfigFromPath(string path, out string error)
    {
        error = "";

        try
        {
            var yaml = File.ReadAllText(path);

            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(UnderscoredNamingConvention.Instance)
                .Build();

            var config = deserializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(yaml);
            // An empty file deserializes to null and is rejected here instead of silently changing
            // nothing.
            if (config == null)
            {
                error = "Invalid configuration file.";
                return false;
            }

            if (config.TryGetValue("processing", out var processing))
            {
                if (processing.TryGetValue("target_tp_db", out var tp))
                {
                    // Assigning a slider's Value coerces it into the slider's Minimum–Maximum
                    // range, so out-of-range values are clamped, not rejected.
                    SliderTargetTp.Value = Convert.ToDouble(tp, CultureInfo.InvariantCulture);
                }
                if (processing.TryGetValue("max_iterations", out var iter))
                {
                    SliderMaxIter.Value = Convert.ToDouble(iter, CultureInfo.InvariantCulture);
                }
                if (processing.TryGetValue("max_workers", out var workers))
                {
                    SliderMaxWorkers.Value = Convert.ToDouble(workers, CultureInfo.InvariantCulture);
                }
                if (processing.TryGetValue("tp_convergence_margin", out var margin))
                {
                    SliderTpConvergence.Value = Convert.ToDouble(margin, CultureInfo.InvariantCulture);
                }
            }

            if (config.TryGetValue("silence_trimming", out var st))
            {
                if (st.TryGetValue("threshold_db", out var thresh))
                {
                    SliderSilenceThreshold.Value = Convert.ToDouble(thresh, CultureInfo.InvariantCulture);
                }
                if (st.TryGetValue("min_silence_duration", out var minDur))
                {
                    SliderMinDuration.Value = Convert.ToDouble(minDur, CultureInfo.InvariantCulture);
                }
                if (st.TryGetValue("head_keep_duration", out var head))
                {
                    SliderHeadKeep.Value = Convert.ToDouble(head, CultureInfo.InvariantCulture);
                }
                if (st.TryGetValue("tail_keep_duration", out var tail))
                {
                    SliderTailKeep.Value = Convert.ToDouble(tail, CultureInfo.InvariantCulture);
                }
                if (st.TryGetValue("frame_length", out var frame))
                {
                    SliderFrameLength.Value = Convert.ToDouble(frame, CultureInfo.InvariantCulture);
                }
            }

            if (config.TryGetValue("work", out var work))
            {
                if (work.TryGetValue("folder", out var folder))
                {
                    // A YAML null gives an empty string, which means the temp-folder default.
                    _workFolder = folder?.ToString() ?? "";
                    UpdateWorkFolderText();
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // Keys applied before the exception keep their new values. Only the message is passed
            // back.
            error = ex.Message;
            return false;
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ReadMe_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute makes the shell open the page in the default browser instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo("https://lufs-unifier.example/software/lufs_unifier_gui_readme.html")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to open ReadMe: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // The owner makes the dialog modal over this window.
        var dlg = new AboutWindow
        {
            Owner = this
        };
        dlg.ShowDialog();
    }

    private void AppendLog(string message)
    {
        // Invoke blocks the caller until the text is appended, so log lines from parallel workers
        // keep their arrival order. On the UI thread it runs directly.
        Dispatcher.Invoke(() =>
        {
            LogTextBox.AppendText(message + "\n");
            LogTextBox.ScrollToEnd();
        });
    }

    /// <summary>
    /// Synchronous like AppendLog, so a status change is visible before the caller goes on.
    /// </summary>
    private void SetStatus(string status) =>
        Dispatcher.Invoke(() => StatusText.Text = status);

    private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider) return;

        // Tries TickFrequency first, then SmallChange, then 1. For example, a TickFrequency of 0
        // and a SmallChange of 0.1 give steps of 0.1.
        double step = slider.TickFrequency > 0 ? slider.TickFrequency
                    : slider.SmallChange   > 0 ? slider.SmallChange
                    : 1;
        double delta = (e.Delta > 0 ? step : -step);

        // Clamped so a wheel step past either end stops at Minimum or Maximum.
        slider.Value = Math.Clamp(slider.Value + delta, slider.Minimum, slider.Maximum);
        // Marked handled so an enclosing scroll viewer does not also scroll with the wheel.
        e.Handled = true;
    }
}
