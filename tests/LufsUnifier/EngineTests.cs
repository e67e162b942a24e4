/*
 * Tests LufsUnifierEngine on stereo float WAVs generated from formulas, and on empty files of
 * chosen sizes. It covers three things: how many workers the file sizes allow, which loudness
 * target AnalyzeFilesAsync picks, and whether RunConvergenceLoopAsync holds the peak limit. Every
 * engine uses the same settings: a -1 dBTP peak target, 0.01 tolerance, at most 10 iterations and
 * two workers. The assertions reuse those constants.
 */
using LufsUnifier.Core;
using Xunit;

namespace LufsUnifier.Tests;

/// <summary>The engine's rules: worker count, choice of target, convergence under the peak limit.</summary>
public sealed class EngineTests : IDisposable
{
    private const int Rate = 48000;
    private const double TargetTp = -1.0;
    private const double Convergence = 0.01;
    private readonly TestAudio _audio = new();

    public void Dispose() => _audio.Dispose();

    private LufsUnifierEngine Engine() =>
        new() { TargetTpDb = TargetTp, MaxIterations = 10, TpConvergence = Convergence, MaxWorkers = 2 };

    /// <summary>Writes 2 s of stereo 32-bit float audio from a function of time.</summary>
    private string Wav(string name, Func<double, double> signal)
    {
        // 2 s × 48000 Hz × 2 channels = 192000 floats. The loop runs over 96000 frames and writes
        // the same value to left and right.
        var samples = new float[Rate * 2 * 2];
        for (int i = 0; i < samples.Length / 2; i++)
        {
            samples[2 * i] = samples[2 * i + 1] = (float)signal((double)i / Rate);
        }
        var path = _audio.PathOf(name);
        AudioProcessor.WriteWavFile(path, samples, Rate, 2, 32, isFloat: true);
        return path;
    }

    private static double Sine(double t, double amplitude) => amplitude * Math.Sin(2 * Math.PI * 1000 * t);

    /// <summary>
    /// Rows give file sizes in MB, the requested maximum and the expected worker count. Larger
    /// files lower the count: one 250 MB file among three 10 MB ones allows 2 of 8. A maximum of 1
    /// stays 1.
    /// </summary>
    [Theory]
    [InlineData(new[] { 10.0, 20.0 }, 8, 8)]
    [InlineData(new[] { 40.0, 80.0 }, 8, 6)]
    [InlineData(new[] { 120.0, 150.0 }, 8, 4)]
    [InlineData(new[] { 10.0, 10.0, 10.0, 250.0 }, 8, 2)]
    [InlineData(new[] { 120.0 }, 1, 1)]
    public void CalculateDynamicWorkers_LowersWorkersForLargeFiles(double[] sizesMb, int maxWorkers, int expected)
    {
        var paths = sizesMb.Select((mb, i) =>
        {
            var path = _audio.PathOf($"{i}.wav");
            using var stream = new FileStream(path, FileMode.Create);
            // SetLength gives each file its exact byte size without any audio, so the worker count
            // here can depend on size alone.
            stream.SetLength((long)(mb * 1024 * 1024));
            return path;
        }).ToList();

        var (workers, _, avgMb, maxMb) = LufsUnifierEngine.CalculateDynamicWorkers(paths, maxWorkers);

        Assert.Equal(expected, workers);
        // Averages and maxima come back in MB; for the row 10, 10, 10, 250 they are 70 and 250.
        Assert.Equal(sizesMb.Average(), avgMb, 6);
        Assert.Equal(sizesMb.Max(), maxMb, 6);
    }

    [Fact]
    public async Task Analyze_TargetIsSetByTheFileWithLeastHeadroom_AndAFailingFileIsReported()
    {
        var bad = _audio.PathOf("bad.wav");
        File.WriteAllText(bad, "not a wav file");
        var paths = new List<string>
        {
            Wav("quiet.wav", t => Sine(t, 0.03)),
            // One spike near full scale: mid loudness, least headroom.
            Wav("spiky.wav", t => Sine(t, 0.1) + (Math.Abs(t - 1) < 0.5 / Rate ? 0.8 : 0)),
            bad,
            Wav("loud.wav", t => Sine(t, 0.5)),
        };
        var log = new List<string>();
        var engine = Engine();
        engine.LogMessage = msg => { lock (log) log.Add(msg); };

        var (infos, target) = await engine.AnalyzeFilesAsync(paths);

        Assert.Equal(paths, infos.Select(i => i.FilePath));
        var spiky = infos[1];
        // The target is the spiky file's loudness plus the gain that brings its true peak to -1
        // dBTP. For example, -20 LUFS with a -4 dBTP peak gives -17. It lies between the quiet and
        // loud files.
        Assert.Equal(spiky.CurrentLufs + (TargetTp - spiky.CurrentTruePeakDb), target, 9);
        Assert.InRange(target, infos[0].CurrentLufs, infos[3].CurrentLufs);
        // The failing file keeps its place in the results, marked unsuccessful with a message, and
        // is named in the log.
        Assert.False(infos[2].Success);
        Assert.False(string.IsNullOrEmpty(infos[2].ErrorMessage));
        Assert.Contains(log, l => l.Contains("[FAILED] bad.wav"));
    }

    [Fact]
    public async Task Convergence_HoldsThePeakLimitWhenDcRemovalRaisesThePeak()
    {
        // A positive offset with brief negative pulses: removing the offset deepens the pulses,
        // so the peak after DC removal is higher than the one measured for the target.
        var offset = Wav("offset.wav", t => t % 0.1 < 0.001 ? -0.3 : 0.4 + Sine(t, 0.2));
        var plain = Wav("plain.wav", t => Sine(t, 0.1));
        var engine = Engine();
        var (infos, target) = await engine.AnalyzeFilesAsync([offset, plain]);
        Assert.Equal(infos[0].CurrentLufs + (TargetTp - infos[0].CurrentTruePeakDb), target, 9);

        var results = await engine.RunConvergenceLoopAsync(infos, target);

        var limited = results[0];
        // AfterTp minus AppliedGain is the peak before gain; it must exceed the analysed peak by
        // over 0.5 dB. That shows DC removal raised it.
        Assert.True(limited.AfterTp - limited.AppliedGain > limited.BeforeTp + 0.5, "DC removal raised the peak");
        Assert.InRange(limited.AfterTp, TargetTp - Convergence, TargetTp + Convergence);
        // For the limited file the peak limit wins, so its loudness ends below target while its
        // peak lands within tolerance of -1 dBTP.
        Assert.True(limited.AfterLufs < target);
        Assert.InRange(results[1].AfterLufs, target - Convergence, target + Convergence);
        Assert.True(results[1].AfterTp <= TargetTp);
    }
}
