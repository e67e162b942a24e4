/*
 * Runs the processing steps on real files in order. Each source is decoded to WAV where needed.
 * The engine then analyses, converges and saves, and the converter makes ALAC copies grouped by
 * album and 44.1 kHz 16-bit CD copies. Three tagged tones in WAV, 24-bit FLAC and AAC are used,
 * plus one garbage file. Loudness, formats, names, titles and cover art are asserted along the
 * way. Log lines from parallel work are gathered under a lock. A separate class checks
 * FfmpegService.CheckAvailability with PATH emptied.
 */
using AudioTagCore.Models;
using LufsUnifier.Core;
using Xunit;

namespace LufsUnifier.Tests;

/// <summary>A run through the steps RunProcessingAsync takes, in its order, on real files.</summary>
public sealed class FormatConverterTests : IDisposable
{
    private const double TargetTp = -1.0;
    private const double Convergence = 0.01;
    private readonly TestAudio _audio = new();

    public void Dispose() => _audio.Dispose();

    /// <summary>
    /// Writes a title, and optionally an album and a cover, with one save.
    /// </summary>
    private static void Tag(string path, string title, string? album, string? cover = null)
    {
        var file = new AudioFile(path, readOnly: false);
        file.Title = title;
        if (album != null) file.Album = album;
        if (cover != null) Assert.True(file.AddCoverArt(cover));
        file.Save();
        file.Dispose();
    }

    [Fact]
    public async Task Pipeline_UnifiesLoudnessKeepsFormatAndTags_AndWritesAlacAndCdCopies()
    {
        var cover = _audio.Make("cover.png", "color=red:s=16x16", "-frames:v", "1");
        var wav = _audio.Make("w.wav", "sine=frequency=440:duration=2:sample_rate=44100",
            "-af", "volume=0.5", "-ac", "2", "-c:a", "pcm_s16le");
        var flac = _audio.Make("f.flac", "sine=frequency=1000:duration=2:sample_rate=48000",
            "-af", "volume=0.08", "-ac", "2", "-sample_fmt", "s32", "-bits_per_raw_sample", "24");
        var m4a = _audio.Make("a.m4a", "sine=frequency=660:duration=2:sample_rate=44100",
            "-af", "volume=0.2", "-ac", "2", "-c:a", "aac");
        var bad = _audio.PathOf("bad.flac");
        // 4096 bytes of 0x5A with a ".flac" name, so decoding fails.
        File.WriteAllBytes(bad, Enumerable.Repeat((byte)0x5A, 4096).ToArray());
        Tag(wav, "Wav Song", "Album: One", cover);
        Tag(flac, "Flac Song", "Album: One");
        Tag(m4a, "Aac Song", null);
        var sources = new List<string> { wav, flac, bad, m4a };

        var log = new List<string>();
        var converter = new FormatConverter(new FfmpegService())
        {
            LogMessage = msg => { lock (log) log.Add(msg); },
            TempDir = Path.Combine(_audio.Dir, "work")
        };
        var (workers, _, _, _) = LufsUnifierEngine.CalculateDynamicWorkers(sources, 4);

        // Decoding: WAV is used in place, the garbage file fails alone.
        var process = new List<string>();
        var names = new Dictionary<string, string>();
        var origins = new Dictionary<string, string>();
        foreach (var source in sources)
        {
            // Returns null on failure and records LastError. A WAV comes back as its own path; the
            // others come back as new WAVs whose names carry Constants.TempWavInfix.
            var converted = converter.ConvertToWavIfNeeded(source);
            if (source == bad)
            {
                Assert.Null(converted);
                Assert.Contains(log, l => l.Contains("bad.flac"));
                Assert.StartsWith("bad.flac", converter.LastError);
                continue;
            }
            Assert.NotNull(converted);
            if (source != wav)
            {
                Assert.Contains(Constants.TempWavInfix, Path.GetFileName(converted));
                // The free-space estimate is the decoded size, give or take AAC's padding frames.
                double estimate = converter.EstimateTempWavBytes(source);
                // The estimate must lie within 1% of the decoded file's real size.
                Assert.InRange(new FileInfo(converted).Length, estimate * 0.99, estimate * 1.01);
            }
            process.Add(converted);
            // names maps each working WAV to its source's base name, so "w.wav" yields
            // "w_unified.wav". origins ties it to the source file, and the saved titles match the
            // sources.
            names[converted] = Path.GetFileNameWithoutExtension(source);
            origins[converted] = source;
        }

        var engine = new LufsUnifierEngine
        {
            TargetTpDb = TargetTp, MaxIterations = 10, TpConvergence = Convergence, MaxWorkers = workers,
            LogMessage = msg => { lock (log) log.Add(msg); }
        };
        var (infos, target) = await engine.AnalyzeFilesAsync(process);
        var results = await engine.RunConvergenceLoopAsync(infos, target);
        var outputDir = Path.Combine(_audio.Dir, Constants.OutputDirName);
        var saved = await engine.SaveFinalResultsAsync(results, infos, outputDir, names, origins);

        Assert.All(saved, s => Assert.True(s.Success, s.Error));
        // Outputs keep source order, and the failed file has none.
        Assert.Equal(["w_unified.wav", "f_unified.wav", "a_unified.wav"], saved.Select(s => s.OutputFileName));
        var loudness = saved.Select(s =>
        {
            var (samples, rate, channels, _) = AudioProcessor.ReadWavFile(s.OutputPath);
            return LoudnessMeter.Measure(samples, rate, channels);
        }).ToList();
        // All outputs must lie within 0.2 LU of each other, and every true peak must stay at or
        // below -1 dBTP plus the tolerance.
        Assert.True(loudness.Max(l => l.IntegratedLufs) - loudness.Min(l => l.IntegratedLufs) <= 0.2);
        Assert.All(loudness, l => Assert.True(l.TruePeakDbtp <= TargetTp + Convergence, $"TP {l.TruePeakDbtp}"));
        // The source formats are kept: 44.1 kHz 16-bit, 48 kHz 24-bit, and 44.1 kHz for the
        // decoded AAC.
        Assert.Equal((44100, 16), Format(saved[0].OutputPath));
        Assert.Equal((48000, 24), Format(saved[1].OutputPath));
        Assert.Equal(44100, Format(saved[2].OutputPath).rate);
        Assert.Equal(["Wav Song", "Flac Song", "Aac Song"], saved.Select(s => Title(s.OutputPath)));

        // ALAC: one folder per album (its name made safe), "alac" without one; tags and cover kept.
        var (alacOk, alacFailed) = await converter.CreateAlbumFoldersAndConvertToAlacAsync(saved, outputDir, workers);
        Assert.Equal((3, 0), (alacOk, alacFailed));
        // "Album: One" becomes the folder "Album_ One", with the colon replaced. The file without
        // an album goes to Constants.AlacFallbackDirName.
        var albumDir = Path.Combine(outputDir, "Album_ One");
        foreach (var (m4aPath, title) in new[]
        {
            (Path.Combine(albumDir, "w_unified.m4a"), "Wav Song"),
            (Path.Combine(albumDir, "f_unified.m4a"), "Flac Song"),
            (Path.Combine(outputDir, Constants.AlacFallbackDirName, "a_unified.m4a"), "Aac Song")
        })
        {
            Assert.Equal("alac", TestAudio.Probe(m4aPath, "codec_name"));
            Assert.Equal(title, Title(m4aPath));
        }
        var withCover = new AudioFile(Path.Combine(albumDir, "w_unified.m4a"));
        Assert.Equal(File.ReadAllBytes(cover), withCover.GetCoverArtData());
        Assert.Equal("Album: One", withCover.Album);
        withCover.Dispose();

        // CD copies: the 44.1 kHz 16-bit file is copied, the others resampled and dithered.
        var (cdConverted, copied, failed) = converter.ConvertToCdFormat(saved, outputDir);
        // Expect 2 converted and 1 copied: only the WAV was already 44.1 kHz 16-bit. Every CD copy
        // must carry its output's title.
        Assert.Equal((2, 1, 0), (cdConverted, copied, failed));
        foreach (var s in saved)
        {
            var cd = Path.Combine(outputDir, Constants.CdFormatDirName,
                Path.GetFileNameWithoutExtension(s.OutputFileName) + Constants.CdFileSuffix + ".wav");
            Assert.Equal((44100, 16), Format(cd));
            Assert.Equal(Title(s.OutputPath), Title(cd));
        }

        // The run's work folder, with the decoded WAVs, goes as RunProcessingAsync ends.
        Assert.True(FileUtils.SafeDeleteDirectory(converter.TempDir));
    }

    /// <summary>
    /// Reads only the WAV header's sample rate and bit depth.
    /// </summary>
    private static (int rate, int bits) Format(string path)
    {
        var (rate, bits, _) = AudioProcessor.ReadWavFormat(path);
        return (rate, bits);
    }

    /// <summary>
    /// Opens, reads the title and disposes, so no file stays held between checks.
    /// </summary>
    private static string Title(string path)
    {
        var file = new AudioFile(path);
        var title = file.Title;
        file.Dispose();
        return title;
    }
}

/// <summary>
/// DisableParallelization keeps the PATH change from reaching tests running at the same time.
/// </summary>
[CollectionDefinition(nameof(PathChangingTests), DisableParallelization = true)]
public class PathChangingTests;

/// <summary>The FFmpeg check; changes PATH, so it runs alone.</summary>
[Collection(nameof(PathChangingTests))]
public class FormatConverterFfmpegTests
{
    [Fact]
    public void CheckAvailability_ReportsInstalledVersion_OrWarnsWhenMissing()
    {
        // The expected version is the third word of ffmpeg's first output line, after "ffmpeg
        // version".
        var firstLine = TestAudio.Run("ffmpeg", ["-version"]).Split('\n')[0];
        var (available, version) = new FfmpegService().CheckAvailability();
        Assert.True(available);
        Assert.StartsWith("FFmpeg: ffmpeg version " + firstLine.Split(' ')[2], version);

        var path = Environment.GetEnvironmentVariable("PATH");
        var empty = Directory.CreateTempSubdirectory("lufs_nopath_").FullName;
        try
        {
            // PATH points at an empty folder, so no ffmpeg can be found and a warning containing
            // "not found" is expected.
            Environment.SetEnvironmentVariable("PATH", empty);
            var (found, warning) = new FfmpegService().CheckAvailability();
            Assert.False(found);
            Assert.Contains("not found", warning);
        }
        finally
        {
            // PATH is restored in finally, so a failed assertion cannot leave it broken for later
            // tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(empty);
        }
    }
}
