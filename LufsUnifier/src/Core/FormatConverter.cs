using System.Globalization;
using System.IO;

namespace LufsUnifier.Core;

/// <summary>
/// ffmpeg-based conversions: source decoding to temporary WAV, ALAC copies in album folders and
/// CD-format (44.1 kHz / 16-bit) copies. A failed file is logged, counted and kept in LastError;
/// the batch goes on.
/// </summary>
public class FormatConverter
{
    // Room for the fmt, LIST and data chunk headers ffmpeg writes.
    private const long WavHeaderAllowance = 4096;
    // Characters Windows does not allow in a folder name.
    private const string InvalidFolderChars = "<>:\"/\\|?*";

    private readonly FfmpegService _ffmpeg;

    public FormatConverter(FfmpegService ffmpeg)
    {
        _ffmpeg = ffmpeg;
    }

    public Action<string>? LogMessage { get; set; }
    public Func<bool>? CancelCallback { get; set; }
    public string TempDir { get; set; } = Path.GetTempPath();
    public string? LastError { get; set; }

    /// <summary>
    /// A WAV path is returned as is. Any other format is decoded to a WAV in TempDir at the
    /// source's sample rate and bit depth (see <see cref="ChooseWavCodec"/>). Null on failure.
    /// </summary>
    public string? ConvertToWavIfNeeded(string path)
    {
        if (Path.GetExtension(path).Equals(Constants.WavExtension, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        Directory.CreateDirectory(TempDir);
        string output = Path.Combine(TempDir,
            $"{Path.GetFileNameWithoutExtension(path)}{Constants.TempWavInfix}{Guid.NewGuid():N}{Constants.WavExtension}");
        try
        {
            var (codec, _) = ChooseWavCodec(Probe(path));
            if (RunConversion(["-i", path, "-map", "0:a:0", "-c:a", codec, output],
                    Constants.DefaultWavConversionTimeout, path, output))
            {
                return output;
            }
        }
        catch (Exception ex)
        {
            Fail(path, output, ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Size of the WAV that ConvertToWavIfNeeded would write: duration × rate × channels × bytes
    /// per sample, plus headers. Throws when ffprobe cannot read the file.
    /// </summary>
    public long EstimateTempWavBytes(string path)
    {
        var probe = Probe(path);
        double duration = double.Parse(probe["duration"], CultureInfo.InvariantCulture);
        int sampleRate = int.Parse(probe["sample_rate"], CultureInfo.InvariantCulture);
        int channels = int.Parse(probe["channels"], CultureInfo.InvariantCulture);
        var (_, bytesPerSample) = ChooseWavCodec(probe);
        return (long)Math.Ceiling(duration * sampleRate) * channels * bytesPerSample + WavHeaderAllowance;
    }

    /// <summary>
    /// One ALAC .m4a per saved file, in outputDir/&lt;album&gt; or outputDir/alac without an album.
    /// Cover art from the WAV is attached by ffmpeg; tags are then copied from the WAV.
    /// </summary>
    public async Task<(int succeeded, int failed)> CreateAlbumFoldersAndConvertToAlacAsync(
        List<SaveResult> saved, string outputDir, int workers)
    {
        int succeeded = 0;
        int failed = 0;
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, workers) };

        await Parallel.ForEachAsync(saved.Where(s => s.Success), options, (result, _) =>
        {
            // Files not yet started when cancel is requested are skipped and not counted.
            if (CancelCallback?.Invoke() != true)
            {
                if (ConvertToAlac(result.OutputPath, outputDir))
                    Interlocked.Increment(ref succeeded);
                else
                    Interlocked.Increment(ref failed);
            }
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);

        return (succeeded, failed);
    }

    /// <summary>
    /// CD-format copies in outputDir/output_cd44 named &lt;name&gt;_cd.wav. A file already at 44.1 kHz
    /// 16-bit integer is copied; others are resampled with soxr and dithered to 16 bits, then
    /// tagged from the saved WAV.
    /// </summary>
    public (int converted, int copied, int failed) ConvertToCdFormat(List<SaveResult> saved, string outputDir)
    {
        string cdDir = Path.Combine(outputDir, Constants.CdFormatDirName);
        Directory.CreateDirectory(cdDir);
        int converted = 0, copied = 0, failed = 0;

        foreach (var result in saved.Where(s => s.Success))
        {
            if (CancelCallback?.Invoke() == true)
            {
                break;
            }

            string source = result.OutputPath;
            string output = Path.Combine(cdDir,
                Path.GetFileNameWithoutExtension(source) + Constants.CdFileSuffix + Constants.WavExtension);
            try
            {
                var (sampleRate, bits, isFloat) = AudioProcessor.ReadWavFormat(source);
                if (sampleRate == Constants.CdSampleRate && bits == Constants.CdBitsPerSample && !isFloat)
                {
                    File.Copy(source, output, overwrite: true);
                    copied++;
                    LogMessage?.Invoke("  Copied: " + Path.GetFileName(output));
                    continue;
                }

                string filter = $"aresample=resampler=soxr:precision={Constants.CdResamplerPrecision}" +
                    $":osr={Constants.CdSampleRate}:dither_method={Constants.CdDitherMethod}";
                if (!RunConversion(["-i", source, "-map_metadata", "-1", "-map", "0:a:0", "-af", filter, "-c:a", "pcm_s16le", output],
                        Constants.DefaultCdConversionTimeout, source, output))
                {
                    failed++;
                    continue;
                }

                MetadataService.CopyMetadata(source, output);
                converted++;
                LogMessage?.Invoke($"  Converted: {Path.GetFileName(output)} ({sampleRate} Hz/{bits}-bit -> " +
                    $"{Constants.CdSampleRate} Hz/{Constants.CdBitsPerSample}-bit)");
            }
            catch (Exception ex)
            {
                Fail(source, output, ex.Message);
                failed++;
            }
        }

        return (converted, copied, failed);
    }

    private bool ConvertToAlac(string wavPath, string outputDir)
    {
        string? album = MetadataService.GetAlbumName(wavPath);
        string folder = album != null ? SafeFolderName(album) : "";
        string albumDir = Path.Combine(outputDir, folder.Length > 0 ? folder : Constants.AlacFallbackDirName);
        string output = Path.Combine(albumDir, Path.GetFileNameWithoutExtension(wavPath) + Constants.M4aExtension);
        string? cover = MetadataService.ExtractCoverArt(wavPath);
        try
        {
            Directory.CreateDirectory(albumDir);
            List<string> args = cover != null
                ? ["-i", wavPath, "-i", cover, "-map", "0:a:0", "-map", "1:v:0",
                   "-c:v", "copy", "-disposition:v:0", "attached_pic"]
                : ["-i", wavPath, "-map", "0:a:0"];
            // Tags come only from CopyMetadata below, not from ffmpeg's own mapping.
            args.AddRange(["-map_metadata", "-1", "-c:a", "alac", output]);

            if (!RunConversion(args, Constants.DefaultAlacTimeout, wavPath, output))
            {
                return false;
            }

            // The art is already in the file, so only the tag fields are copied.
            if (!MetadataService.CopyMetadata(wavPath, output, copyCoverArt: false))
            {
                LogMessage?.Invoke("  Warning: tags not copied to " + Path.GetFileName(output));
            }
            LogMessage?.Invoke($"  ALAC: {Path.GetFileName(albumDir)}/{Path.GetFileName(output)}");
            return true;
        }
        catch (Exception ex)
        {
            Fail(wavPath, output, ex.Message);
            return false;
        }
        finally
        {
            if (cover != null)
            {
                File.Delete(cover);
            }
        }
    }

    // Runs ffmpeg to write output; a failure is logged and recorded, and the partial file removed.
    private bool RunConversion(IEnumerable<string> args, int timeoutSeconds, string source, string output)
    {
        var (exitCode, _, stderr) = _ffmpeg.RunFfmpeg(
            ["-nostdin", "-hide_banner", "-loglevel", "error", "-y", .. args], timeoutSeconds);
        if (exitCode == 0)
        {
            return true;
        }

        // The last line of ffmpeg's error output usually names the cause.
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Fail(source, output, lines.Length > 0 ? lines[^1] : $"ffmpeg exit code {exitCode}");
        return false;
    }

    private void Fail(string source, string output, string error)
    {
        LastError = $"{Path.GetFileName(source)}: {error}";
        LogMessage?.Invoke("  [ERROR] " + LastError);
        if (File.Exists(output))
        {
            File.Delete(output);
        }
    }

    // First audio stream's format and the duration, keyed by ffprobe's entry names.
    private Dictionary<string, string> Probe(string path)
    {
        var (exitCode, stdout, stderr) = _ffmpeg.RunFfprobe(
            ["-v", "error", "-select_streams", "a:0",
             "-show_entries", "stream=sample_rate,channels,sample_fmt,bits_per_raw_sample:format=duration",
             "-of", "default=nw=1", path],
            Constants.DefaultFfmpegCheckTimeout);
        if (exitCode != 0)
        {
            throw new InvalidDataException("ffprobe failed: " + stderr.Trim());
        }

        var values = new Dictionary<string, string>();
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = line.IndexOf('=');
            if (eq > 0)
            {
                values[line[..eq]] = line[(eq + 1)..];
            }
        }
        if (!values.ContainsKey("sample_fmt"))
        {
            throw new InvalidDataException("no audio stream");
        }
        return values;
    }

    /// <summary>
    /// 16-bit sources stay 16-bit and 32-bit integer sources with 32 significant bits stay 32-bit;
    /// everything else, 24-bit and float (AAC) included, becomes 24-bit integer PCM. Float WAVs are
    /// not written because ffmpeg stores them as WAVE_FORMAT_EXTENSIBLE, which
    /// AudioProcessor.ReadWavFileEx reads as integer samples.
    /// </summary>
    private static (string codec, int bytesPerSample) ChooseWavCodec(Dictionary<string, string> probe)
    {
        string sampleFormat = probe["sample_fmt"];
        probe.TryGetValue("bits_per_raw_sample", out var rawBits);
        return sampleFormat switch
        {
            "s16" or "s16p" or "u8" or "u8p" => ("pcm_s16le", 2),
            "s32" or "s32p" when rawBits == "32" => ("pcm_s32le", 4),
            _ => ("pcm_s24le", 3)
        };
    }

    private static string SafeFolderName(string name)
    {
        var chars = name.Select(c => c < ' ' || InvalidFolderChars.Contains(c) ? '_' : c).ToArray();
        // Windows drops trailing dots and spaces from folder names.
        return new string(chars).Trim().TrimEnd('.');
    }
}
