using System.IO;

namespace LufsUnifier.Core;

/// <summary>
/// Brings a batch of WAV files to one integrated loudness under a true-peak limit: analysis picks
/// the target, a per-file loop settles the gain, and the save step writes the results. Each
/// worker holds one file's samples at a time; files are re-read in each step.
/// </summary>
public class LufsUnifierEngine
{
    private const double BytesPerMb = 1024.0 * 1024.0;
    // A very large file caps the batch at this many workers, so at most two such files are in
    // memory at once (each held as floats plus a gained copy).
    private const int VeryLargeFileWorkers = 2;

    public double TargetTpDb { get; set; } = Constants.DefaultTargetTp;
    public int MaxIterations { get; set; } = Constants.DefaultMaxIterations;
    public double TpConvergence { get; set; } = Constants.DefaultTpConvergence;
    public int MaxWorkers { get; set; } = Constants.DefaultMaxWorkers;
    public Func<bool>? CancelCallback { get; set; }
    public Action<string, double>? ProgressCallback { get; set; }
    public Action<string>? LogMessage { get; set; }
    public Func<string, string> DisplayName { get; set; } = path => Path.GetFileName(path);

    /// <summary>
    /// Worker count from file sizes: a file over VeryLargeFileMaxMb gives at most 2; an average
    /// over LargeFileAvgMb halves maxWorkers; an average over MediumFileAvgMb gives
    /// floor(maxWorkers × MediumWorkerRatio); otherwise maxWorkers. Never below 1.
    /// </summary>
    public static (int workers, string description, double avgMb, double maxMb) CalculateDynamicWorkers(
        IList<string> paths, int maxWorkers)
    {
        var sizes = paths.Select(p => new FileInfo(p).Length / BytesPerMb).ToList();
        double avgMb = sizes.Count > 0 ? sizes.Average() : 0;
        double maxMb = sizes.Count > 0 ? sizes.Max() : 0;

        var (workers, description) =
            maxMb > Constants.VeryLargeFileMaxMb ? (Math.Min(maxWorkers, VeryLargeFileWorkers), "very large file")
            : avgMb > Constants.LargeFileAvgMb ? (maxWorkers / 2, "large files")
            : avgMb > Constants.MediumFileAvgMb ? ((int)Math.Floor(maxWorkers * Constants.MediumWorkerRatio), "medium files")
            : (maxWorkers, "small files");
        return (Math.Max(1, workers), description, avgMb, maxMb);
    }

    /// <summary>
    /// Measures every file (results in input order). The target is the loudest level every file
    /// reaches with its true peak at TargetTpDb: the minimum of LUFS + (TargetTpDb − TP). NaN when
    /// no file could be measured.
    /// </summary>
    public async Task<(List<AudioFileInfo> infos, double targetLufs)> AnalyzeFilesAsync(List<string> paths)
    {
        LogMessage?.Invoke($"Analyzing {paths.Count} files... (Parallel: {MaxWorkers} threads)");
        var infos = await ForEachFileAsync(paths.Count, "Analyzing", i => AnalyzeFile(paths[i], i, paths.Count))
            .ConfigureAwait(false);

        var measured = infos.Where(f => f.Success).ToList();
        if (measured.Count == 0)
        {
            LogMessage?.Invoke("No file could be analyzed.");
            return (infos, double.NaN);
        }

        var decisive = measured.MinBy(f => f.CurrentLufs + (TargetTpDb - f.CurrentTruePeakDb))!;
        double target = decisive.CurrentLufs + (TargetTpDb - decisive.CurrentTruePeakDb);
        foreach (var info in measured)
        {
            info.TargetLufs = target;
            info.RequiredGain = target - info.CurrentLufs;
        }

        LogMessage?.Invoke("");
        LogMessage?.Invoke($"Target LUFS: {target:F2} (limited by {decisive.FileName}: " +
            $"LUFS {decisive.CurrentLufs:F2}, TP {decisive.CurrentTruePeakDb:F2} dB)");
        return (infos, target);
    }

    /// <summary>
    /// Per measured file: applies the gain (with DC removal), re-measures and corrects it by the
    /// smaller of the LUFS shortfall and the true-peak headroom, until that correction is within
    /// TpConvergence or MaxIterations is reached. A file limited by its peak ends below target.
    /// </summary>
    public async Task<List<IterationResult>> RunConvergenceLoopAsync(List<AudioFileInfo> infos, double targetLufs)
    {
        LogMessage?.Invoke("");
        LogMessage?.Invoke($"Adjusting gain... (Target LUFS {targetLufs:F2}, TP limit {TargetTpDb:F1} dB)");
        return await ForEachFileAsync(infos.Count, "Adjusting", i => Converge(infos[i], targetLufs, infos.Count))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes {name}_unified.wav per successful result in the processed WAV's format (dither for
    /// 16-bit) and copies the tags of the user's original file onto it. The format is read from
    /// each processed WAV, so <paramref name="infos"/> is not consulted.
    /// </summary>
    public async Task<List<SaveResult>> SaveFinalResultsAsync(List<IterationResult> results, List<AudioFileInfo> infos,
        string outputDir, Dictionary<string, string> originalNames, Dictionary<string, string> originalSourcePaths)
    {
        Directory.CreateDirectory(outputDir);
        LogMessage?.Invoke($"Saving {results.Count} files to: {outputDir}");
        return await ForEachFileAsync(results.Count, "Saving", i =>
        {
            var result = results[i];
            string name = originalNames.TryGetValue(result.FilePath, out var n)
                ? n
                : Path.GetFileNameWithoutExtension(result.FilePath);
            string source = originalSourcePaths.TryGetValue(result.FilePath, out var s) ? s : result.FilePath;
            return SaveFile(result, Path.Combine(outputDir, name + Constants.UnifiedFileSuffix + Constants.WavExtension),
                source, results.Count);
        }).ConfigureAwait(false);
    }

    private AudioFileInfo AnalyzeFile(string path, int index, int total)
    {
        var info = new AudioFileInfo { FilePath = path, FileName = DisplayName(path), Index = index };
        try
        {
            var (samples, sampleRate, channels, _, isFloat) = AudioProcessor.ReadWavFileEx(path);
            var loudness = LoudnessMeter.Measure(samples, sampleRate, channels);
            // Silence has no integrated loudness (−∞) and cannot be brought to a target.
            if (!double.IsFinite(loudness.IntegratedLufs) || !double.IsFinite(loudness.TruePeakDbtp))
            {
                throw new InvalidDataException("no measurable loudness (silent file)");
            }

            info.SampleRate = sampleRate;
            info.IsFloat = isFloat;
            info.CurrentLufs = loudness.IntegratedLufs;
            info.CurrentTruePeakDb = loudness.TruePeakDbtp;
            info.RmsDb = AudioProcessor.CalculateRmsDb(samples);
            info.Success = true;
            LogMessage?.Invoke($"  [{index + 1}/{total}] {info.FileName}: LUFS {info.CurrentLufs:F2}, " +
                $"TP {info.CurrentTruePeakDb:F2} dB, RMS {info.RmsDb:F2} dB");
        }
        catch (Exception ex)
        {
            info.ErrorMessage = ex.Message;
            LogMessage?.Invoke($"  [{index + 1}/{total}] [FAILED] {info.FileName}: {ex.Message}");
        }
        return info;
    }

    private IterationResult Converge(AudioFileInfo info, double targetLufs, int total)
    {
        var result = new IterationResult
        {
            FileName = info.FileName,
            FilePath = info.FilePath,
            Index = info.Index,
            SampleRate = info.SampleRate,
            TargetLufs = targetLufs,
            BeforeLufs = info.CurrentLufs,
            BeforeRms = info.RmsDb,
            BeforeTp = info.CurrentTruePeakDb,
            ErrorMessage = info.ErrorMessage
        };
        if (!info.Success)
        {
            return result;
        }

        try
        {
            var (samples, sampleRate, channels, _, _) = AudioProcessor.ReadWavFileEx(info.FilePath);
            double gain = targetLufs - info.CurrentLufs;
            int iteration = 0;
            while (true)
            {
                iteration++;
                var gained = AudioProcessor.ApplyGain(samples, channels, gain);
                var loudness = LoudnessMeter.Measure(gained, sampleRate, channels);
                result.AppliedGain = gain;
                result.AfterLufs = loudness.IntegratedLufs;
                result.AfterTp = loudness.TruePeakDbtp;
                result.AfterRms = AudioProcessor.CalculateRmsDb(gained);

                // Gain moves LUFS and TP alike, so the smaller of the two distances is the step
                // that reaches the target without passing the peak limit.
                double correction = Math.Min(targetLufs - result.AfterLufs, TargetTpDb - result.AfterTp);
                if (Math.Abs(correction) <= TpConvergence || iteration >= MaxIterations)
                {
                    break;
                }
                gain += correction;
            }

            result.Success = true;
            info.Iteration = iteration;
            LogMessage?.Invoke($"  [{info.Index + 1}/{total}] {info.FileName}: LUFS {result.BeforeLufs:F2} -> " +
                $"{result.AfterLufs:F2}, TP {result.BeforeTp:F2} -> {result.AfterTp:F2} dB, " +
                $"gain {gain:+0.00;-0.00} dB ({iteration} iteration{(iteration == 1 ? "" : "s")})");
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            LogMessage?.Invoke($"  [{info.Index + 1}/{total}] [FAILED] {info.FileName}: {ex.Message}");
        }
        return result;
    }

    private SaveResult SaveFile(IterationResult result, string outputPath, string sourcePath, int total)
    {
        var saved = new SaveResult
        {
            FileName = result.FileName,
            SourceFilePath = sourcePath,
            OutputPath = outputPath,
            OutputFileName = Path.GetFileName(outputPath),
            AppliedGain = result.AppliedGain,
            BeforeRms = result.BeforeRms,
            AfterRms = result.AfterRms,
            BeforeLufs = result.BeforeLufs,
            AfterLufs = result.AfterLufs,
            BeforeTp = result.BeforeTp,
            AfterTp = result.AfterTp,
            Error = result.ErrorMessage
        };
        if (!result.Success)
        {
            return saved;
        }

        try
        {
            var (samples, sampleRate, channels, bits, isFloat) = AudioProcessor.ReadWavFileEx(result.FilePath);
            var gained = AudioProcessor.ApplyGain(samples, channels, result.AppliedGain, applyDither: bits == 16);
            AudioProcessor.WriteWavFile(outputPath, gained, sampleRate, channels, bits, isFloat);
            if (!MetadataService.CopyMetadata(sourcePath, outputPath))
            {
                LogMessage?.Invoke($"  Warning: tags not copied to {saved.OutputFileName}");
            }

            saved.Success = true;
            LogMessage?.Invoke($"  [{result.Index + 1}/{total}] Saved: {saved.OutputFileName}");
        }
        catch (Exception ex)
        {
            saved.Error = ex.Message;
            LogMessage?.Invoke($"  [{result.Index + 1}/{total}] [FAILED] {saved.FileName}: {ex.Message}");
        }
        return saved;
    }

    // Runs work for items 0..count-1 on up to MaxWorkers threads; results keep the input order.
    // Items not started when cancel is requested are left out.
    private async Task<List<T>> ForEachFileAsync<T>(int count, string stage, Func<int, T> work) where T : class
    {
        var results = new T?[count];
        int done = 0;
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxWorkers) };
        await Parallel.ForEachAsync(Enumerable.Range(0, count), options, (i, _) =>
        {
            if (CancelCallback?.Invoke() != true)
            {
                results[i] = work(i);
                ProgressCallback?.Invoke(stage, Interlocked.Increment(ref done) * 100.0 / count);
            }
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);
        return results.OfType<T>().ToList();
    }
}
