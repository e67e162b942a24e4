/*
 * Removes leading and trailing quiet from WAV audio. DetectSilenceBoundaries measures the RMS of
 * half-overlapping windows and marks quiet runs. FindTrimPoints turns the first and last loud
 * windows, plus head and tail margins, into a frame range. TrimSilence reads the file through
 * AudioProcessor, copies that range, writes it with the parameters that were read and then copies
 * metadata. ProcessFilesAsync runs TrimSilence over a list of files, either one by one or with
 * bounded concurrency, and gathers a TrimInfo per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace LufsUnifier.Core
{
    /// <summary>
    /// Silence trimmer for removing leading and trailing silence from audio files
    /// </summary>
    public class SilenceTrimmer
    {
        /// <summary>
        /// Silence threshold in dB, default -50dB
        /// </summary>
        public double SilenceThresholdDb { get; set; } = Constants.DefaultSilenceThreshold;

        /// <summary>
        /// Minimum silence duration in seconds, default 0.05s
        /// </summary>
        public double MinSilenceDuration { get; set; } = Constants.DefaultSilenceMinDuration;

        /// <summary>
        /// Keep duration from start, default 0.2s (short head can preserve slight breath sounds)
        /// </summary>
        public double HeadKeepDuration { get; set; } = Constants.DefaultHeadKeep;

        /// <summary>
        /// Keep duration from end, default 1.0s (reverb tail obvious, needs long tail to avoid choppy effect)
        /// </summary>
        public double TailKeepDuration { get; set; } = Constants.DefaultTailKeep;

        /// <summary>
        /// Frame length, 100ms
        /// </summary>
        public double FrameLength { get; set; } = Constants.DefaultSilenceFrameLength;

        /// <summary>
        /// Verbose logging
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// 取消检查回调
        /// </summary>
        public Func<bool>? CancelCallback { get; set; }

        /// <summary>
        /// 日志输出回调
        /// </summary>
        public Action<string>? LogMessage { get; set; }

        /// <summary>
        /// 文件显示名回调（用于并行处理日志）
        /// </summary>
        public Func<string, string> DisplayName { get; set; } = path => Path.GetFileName(path);

        /// <summary>
        /// Detect silence frames in audio, returns boolean array array, true means silence, and corresponding time point array
        /// </summary>
        public (bool[], double[], int) DetectSilenceBoundaries(float[] samples, int channels, int sampleRate)
        {
            // Converts the dB threshold to a linear amplitude so it can be compared with window
            // RMS; -50 dB gives 10^(-2.5), about 0.00316.
            double silenceThresholdLinear = Math.Pow(10, SilenceThresholdDb / 20.0);

            // Window length in sample frames, where one frame is one sample per channel; with
            // FrameLength 0.1 at 48000 Hz this is 4800, and the hop of 2400 makes each window
            // overlap the next by half.
            int frameLength = (int)(sampleRate * FrameLength);
            int hopSize = frameLength / 2;

            // samples holds all channels interleaved, so dividing by channels gives the count of
            // frames.
            int numFrames = samples.Length / channels;

            var rmsValues = new List<double>();

            // Only whole windows are measured, so a file shorter than one window yields empty
            // arrays; for example, 48000 frames with window 4800 and hop 2400 gives starts 0 to
            // 43200, which is 19 windows.
            for (int i = 0; i <= numFrames - frameLength; i += hopSize)
            {
                double sum = 0;
                int count = 0;

                for (int j = 0; j < frameLength; j++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        // Frame f of channel ch sits at f*channels+ch; all channels are pooled
                        // into one RMS, so a window is quiet only when the channels together fall
                        // below the threshold.
                        float sample = samples[(i + j) * channels + ch];
                        sum += (double)sample * sample;
                        count++;
                    }
                }

                double rms = Math.Sqrt(sum / count);
                rmsValues.Add(rms);
            }

            bool[] isSilence = new bool[rmsValues.Count];
            for (int i = 0; i < rmsValues.Count; i++)
            {
                isSilence[i] = rmsValues[i] < silenceThresholdLinear;
            }

            // Minimum silent run expressed in hops and truncated: 0.05 s at 48000 Hz with a 2400
            // hop gives 1, so no run is too short, while 0.2 s would give 4, and runs of 1 to 3
            // quiet windows would be relabeled as sound.
            int minSilenceFrames = (int)(MinSilenceDuration * sampleRate / hopSize);
            bool[] isSilenceSmoothed = (bool[])isSilence.Clone();

            // 过滤掉比 minSilenceDuration 更短且比阈值低的静音段
            int idx = 0;
            // Walks each run of consecutive quiet windows to its end before checking its length,
            // so idx always moves forward and the loop terminates.
            while (idx < isSilenceSmoothed.Length)
            {
                if (isSilenceSmoothed[idx])
                {
                    int startIdx = idx;
                    while (idx < isSilenceSmoothed.Length && isSilenceSmoothed[idx])
                    {
                        idx++;
                    }

                    int silenceLength = idx - startIdx;
                    if (silenceLength < minSilenceFrames)
                    {
                        // A run that is too short counts as sound; when it sits at the very start
                        // or end, FindTrimPoints keeps it instead of cutting it.
                        for (int j = startIdx; j < idx; j++)
                        {
                            isSilenceSmoothed[j] = false;
                        }
                    }
                }
                else
                {
                    idx++;
                }
            }

            double[] timePoints = new double[isSilenceSmoothed.Length];
            for (int i = 0; i < isSilenceSmoothed.Length; i++)
            {
                // Start time in seconds of window i; for example, window 3 with a 2400 hop at
                // 48000 Hz starts at 0.15 s.
                timePoints[i] = i * hopSize / (double)sampleRate;
            }

            // hopSize is returned so callers can turn window indices back into frame positions.
            return (isSilenceSmoothed, timePoints, hopSize);
        }

        /// <summary>
        /// Find trim points based on detected silence boundaries
        /// Avoid mistakenly cutting in the middle of speech
        /// Non-default parameters allow keeping certain silence as required
        /// </summary>
        public (int startSample, int endSample) FindTrimPoints(float[] samples, int channels, int sampleRate)
        {
            var (isSilence, timePoints, hopSize) = DetectSilenceBoundaries(samples, channels, sampleRate);

            int numFrames = samples.Length / channels;

            // If no window is loud, or none was measured, start stays 0 and end stays the window
            // count, so nothing is cut from the head and the end becomes count*hop frames.
            int startSilenceFrameIdx = 0;
            for (int i = 0; i < isSilence.Length; i++)
            {
                if (!isSilence[i])
                {
                    // Head margin in whole hops: 0.2 s at 48000 Hz with a 2400 hop gives 4, so a
                    // first loud window of 10 starts the trim at window 6, which is frame 14400;
                    // Math.Max stops it going below the file start.
                    int keepFrames = (int)(HeadKeepDuration * sampleRate / hopSize);
                    startSilenceFrameIdx = Math.Max(0, i - keepFrames);
                    break;
                }
            }

            int endSilenceFrameIdx = isSilence.Length;
            for (int i = isSilence.Length - 1; i >= 0; i--)
            {
                if (!isSilence[i])
                {
                    int keepFrames = (int)(TailKeepDuration * sampleRate / hopSize);
                    // The tail margin is counted from the start of the last non-silent window (1.0
                    // s gives 20 hops); past the last window it reaches the end of the file.
                    endSilenceFrameIdx = i + keepFrames;
                    break;
                }
            }

            // Window index times hop gives a frame offset, not an interleaved sample index;
            // TrimSilence multiplies by channels when it copies.
            int startSample = startSilenceFrameIdx * hopSize;
            // The tail margin can run past the file; for example, last loud window 18 plus 20 keep
            // hops gives 38*2400 = 91200, which is clamped to 48000 frames.
            int endSample = Math.Min(endSilenceFrameIdx * hopSize, numFrames);

            return (startSample, endSample);
        }

        /// <summary>
        /// Trim silence from specified WAV file
        /// </summary>
        public TrimInfo TrimSilence(string inputPath, string outputPath)
        {
            try
            {
                // The bit depth and float flag that are read are handed back to WriteWavFile, so
                // the output is written with the same parameters.
                var (samples, sampleRate, channels, bits, isFloat) = AudioProcessor.ReadWavFileEx(inputPath);
                int totalFrames = samples.Length / channels;
                double originalDuration = (double)totalFrames / sampleRate;

                var (startSample, endSample) = FindTrimPoints(samples, channels, sampleRate);

                int trimmedFrames = endSample - startSample;
                // A non-positive range arises, for example, when no window fit and both points are
                // 0; the whole file is then copied from frame 0.
                if (trimmedFrames <= 0)
                {
                    trimmedFrames = totalFrames;
                }

                // Copies trimmedFrames frames of every channel, starting at frame startSample,
                // into a new interleaved buffer.
                float[] trimmedSamples = new float[trimmedFrames * channels];
                for (int i = 0; i < trimmedFrames; i++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        trimmedSamples[i * channels + ch] = samples[(startSample + i) * channels + ch];
                    }
                }

                double trimmedDuration = (double)trimmedFrames / sampleRate;

                AudioProcessor.WriteWavFile(outputPath, trimmedSamples, sampleRate, channels, bits, isFloat);

                // 复制元数据到裁剪后的文件
                MetadataService.CopyMetadata(inputPath, outputPath, true);

                // Removed head and tail are reported in seconds from frame positions; for example,
                // a start of 14400 at 48000 Hz means 0.3 s was removed.
                return new TrimInfo
                {
                    FileName = DisplayName(inputPath),
                    InputPath = inputPath,
                    OutputPath = outputPath,
                    OriginalDuration = originalDuration,
                    TrimmedDuration = trimmedDuration,
                    HeadRemoved = (double)startSample / sampleRate,
                    TailRemoved = originalDuration - ((double)endSample / sampleRate),
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // Any exception from reading, trimming, writing or metadata copying becomes a
                // failed TrimInfo that carries the message, with durations left at 0, so one bad
                // file does not stop a batch.
                return new TrimInfo
                {
                    FileName = DisplayName(inputPath),
                    InputPath = inputPath,
                    OutputPath = outputPath,
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Build output path for trimmed file, preserving original extension
        /// </summary>
        private static string BuildTrimmedOutputPath(string sourcePath, string trimmedDir)
        {
            string name = Path.GetFileNameWithoutExtension(sourcePath);
            string ext = Path.GetExtension(sourcePath);
            // The output name is the source name, then TrimmedFileSuffix, then the original
            // extension, placed inside trimmedDir.
            return Path.Combine(trimmedDir, name + Constants.TrimmedFileSuffix + ext);
        }

        public async Task<(List<string> trimmedFiles, List<TrimInfo> trimStats)> ProcessFilesAsync(IList<string> wavFiles, string trimmedDir, int coresToUse = 1, bool parallel = true)
        {
            // Creates the output folder up front; Directory.CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory(trimmedDir);

            var trimmedFiles = new List<string>();
            var trimStats = new List<TrimInfo>();
            var lockObj = new object();

            int total = wavFiles.Count;
            int completed = 0;

            // Takes the concurrent path only when it is requested and more than one core is
            // allowed; otherwise files are handled in input order.
            if (parallel && coresToUse > 1)
            {
                // One task is started per file, and the semaphore caps running trims at
                // coresToUse; each task checks cancellation only after getting a slot, so a cancel
                // skips files not yet started while running trims finish.
                var semaphore = new System.Threading.SemaphoreSlim(coresToUse);
                var tasks = new List<Task>();

                foreach (var wavFile in wavFiles)
                {
                    var task = Task.Run(async () =>
                    {
                        await semaphore.WaitAsync();
                        try
                        {
                            if (CancelCallback?.Invoke() == true) return;

                            string outputPath = BuildTrimmedOutputPath(wavFile, trimmedDir);
                            var info = TrimSilence(wavFile, outputPath);

                            // The result lists are shared by all tasks, so adds happen under the
                            // lock; entries appear in completion order, not input order.
                            lock (lockObj)
                            {
                                if (info != null)
                                {
                                    trimStats.Add(info);
                                    if (info.Success)
                                    {
                                        trimmedFiles.Add(outputPath);
                                    }
                                }
                            }

                            // Interlocked keeps the progress count correct across tasks; files
                            // skipped by cancellation are not counted.
                            int done = System.Threading.Interlocked.Increment(ref completed);
                            LogMessage?.Invoke($"  Completed ({done}/{total}): {DisplayName(wavFile)}");
                        }
                        finally
                        {
                            // Released in finally so the slot frees even when the task returns
                            // early on cancel or throws.
                            semaphore.Release();
                        }
                    });
                    tasks.Add(task);
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            else
            {
                foreach (var wavFile in wavFiles)
                {
                    // Cancellation is polled before each file; a true result stops the loop, and
                    // later files appear in neither list.
                    if (CancelCallback?.Invoke() == true) break;

                    string outputPath = BuildTrimmedOutputPath(wavFile, trimmedDir);
                    var info = TrimSilence(wavFile, outputPath);
                    if (info != null)
                    {
                        trimStats.Add(info);
                        if (info.Success)
                        {
                            trimmedFiles.Add(outputPath);
                        }
                    }

                    int done = System.Threading.Interlocked.Increment(ref completed);
                    LogMessage?.Invoke($"  Completed ({done}/{total}): {DisplayName(wavFile)}");
                }
            }

            // trimmedFiles holds outputs of successful trims only, while trimStats holds one entry
            // per attempted file, failures included.
            return (trimmedFiles, trimStats);
        }
    }

    /// <summary>
    /// Trim information for a single file
    /// </summary>
    public class TrimInfo
    {
        public string FileName { get; set; } = "";
        public string InputPath { get; set; } = "";
        public string OutputPath { get; set; } = "";
        /// <summary>
        /// The four duration fields are in seconds and stay 0 on failure.
        /// </summary>
        public double OriginalDuration { get; set; }
        public double TrimmedDuration { get; set; }
        public double HeadRemoved { get; set; }
        public double TailRemoved { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
