/*
 * Tests for SilenceTrimmer, covering its trim-point search, its single-file trim and its batch
 * run. Some tests build float samples in memory and call FindTrimPoints directly, checking sample
 * indexes converted to seconds. Others write WAV files, either with ffmpeg through TestAudio or
 * with AudioProcessor. They then trim those files and read back the samples, format and tags. The
 * ranges in the assertions leave room for the trimmer working in frames instead of single samples.
 */
using AudioTagCore.Models;
using LufsUnifier.Core;
using Xunit;

namespace LufsUnifier.Tests;

public class SilenceTrimmerTests : IDisposable
{
    private const int Rate = 44100;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly TestAudio _audio = new();

    public void Dispose() => _audio.Dispose();

    /// <summary>Mono samples: silence, then a 440 Hz tone of the given amplitude, then silence.</summary>
    private static float[] ToneBetweenSilence(double before, double tone, double after, double amplitude = 0.5)
    {
        // The sine phase comes from the absolute index i, not the tone's offset. For example, (1,
        // 1, 1) gives 132300 samples, with the tone filling indexes 44100 to 88199.
        var samples = new float[(int)((before + tone + after) * Rate)];
        for (int i = (int)(before * Rate); i < (int)((before + tone) * Rate); i++)
            samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * 440 * i / Rate));
        return samples;
    }

    [Fact]
    public async Task ProcessFilesAsync_WritesTrimmedCopiesWithMarginsAndTags()
    {
        var sources = new List<string>();
        // ffmpeg writes the float file with an extensible format header.
        foreach (var (name, codec) in new[] { ("first", "pcm_s16le"), ("second", "pcm_f32le") })
        {
            // The doubled backslashes reach ffmpeg as "\," so the commas stay inside the if()
            // expression. The result is 5 s of audio with a 0.5 tone only from 2 s to 3 s, written
            // once as 16-bit integer and once as 32-bit float.
            sources.Add(_audio.Make(name + ".wav",
                "aevalsrc=if(between(t\\,2\\,3)\\,0.5*sin(2*PI*440*t)\\,0):s=44100:d=5",
                "-c:a", codec, "-metadata", "title=Tone " + name, "-metadata", "artist=Tester"));
        }
        var trimmer = new SilenceTrimmer();

        var (trimmed, infos) = await trimmer.ProcessFilesAsync(sources, _audio.PathOf("trimmed"), 2);

        Assert.Equal(2, trimmed.Count);
        foreach (var info in infos)
        {
            Assert.True(info.Success, info.ErrorMessage);
            // The tone starts at 2 s and ends at 3 s: 0.2 s of head and 1.0 s of tail stay.
            Assert.InRange(info.HeadRemoved, 1.70, 1.80);
            Assert.InRange(info.TailRemoved, 1.00, 1.10);
            var (samples, rate, channels, bits, isFloat) = AudioProcessor.ReadWavFileEx(info.OutputPath);
            var floatSource = info.InputPath == sources[1];
            // The output must keep the source's rate, channel count, bit depth and sample type.
            Assert.Equal((44100, 1, floatSource ? 32 : 16, floatSource), (rate, channels, bits, isFloat));
            // 0.2 s of kept head, 1 s of tone and 1 s of kept tail make about 2.2 s.
            Assert.InRange(samples.Length / (double)rate, 2.15, 2.25);
            // A peak still near 0.5 shows the trimmer cuts samples without changing their level.
            Assert.InRange(samples.Max(), 0.49, 0.51);

            var tags = new AudioFile(info.OutputPath);
            // The titles were "Tone first" and "Tone second", so the file name gives the expected
            // title.
            Assert.Equal("Tone " + Path.GetFileNameWithoutExtension(info.InputPath), tags.Title);
            Assert.Equal("Tester", tags.Artist);
        }
    }

    [Fact]
    public void FindTrimPoints_TreatsToneUnderThresholdAsSilence()
    {
        var quiet = ToneBetweenSilence(1, 1, 1, amplitude: 0.001);   // about -63 dB RMS

        // The default threshold must count this tone as silence, leaving the start at 0. At -70 dB
        // the tone counts as sound, so the start lands about 0.2 s before the tone at 1 s.
        var (defaultStart, _) = new SilenceTrimmer().FindTrimPoints(quiet, 1, Rate);
        var (lowStart, lowEnd) = new SilenceTrimmer { SilenceThresholdDb = -70 }.FindTrimPoints(quiet, 1, Rate);

        Assert.Equal(0, defaultStart);
        Assert.InRange(lowStart / (double)Rate, 0.75, 0.85);
        Assert.InRange(lowEnd / (double)Rate, 2.9, 3.0);
    }

    [Fact]
    public void FindTrimPoints_KeepsLeadingSilenceShorterThanMinimum()
    {
        // There is 0.3 s of silence before the tone. With a 0.1 s head keep the cut falls near 0.2
        // s, but a 0.5 s minimum makes this 0.3 s gap too short to trim.
        var samples = ToneBetweenSilence(0.3, 1, 0.5);

        var (shortMinimum, _) = new SilenceTrimmer { HeadKeepDuration = 0.1 }.FindTrimPoints(samples, 1, Rate);
        var (longMinimum, _) = new SilenceTrimmer { HeadKeepDuration = 0.1, MinSilenceDuration = 0.5 }
            .FindTrimPoints(samples, 1, Rate);

        Assert.InRange(shortMinimum / (double)Rate, 0.1, 0.2);
        Assert.Equal(0, longMinimum);
    }

    [Fact]
    public void FindTrimPoints_HeadAndTailKeepMoveTheCuts()
    {
        // The tone runs from 2 s to 3 s in a 6 s buffer. A 0.5 s head keep and a 2 s tail keep
        // should put the cuts near 1.5 s and 5.0 s.
        var samples = ToneBetweenSilence(2, 1, 3);

        var (start, end) = new SilenceTrimmer { HeadKeepDuration = 0.5, TailKeepDuration = 2.0 }
            .FindTrimPoints(samples, 1, Rate);
        var toneToTheEnd = ToneBetweenSilence(1, 2, 0);
        // When the tone runs to the last sample, the end index must equal the buffer length and
        // not go past it.
        var (_, endOfTone) = new SilenceTrimmer().FindTrimPoints(toneToTheEnd, 1, Rate);

        Assert.InRange(start / (double)Rate, 1.40, 1.50);
        Assert.InRange(end / (double)Rate, 4.90, 5.00);
        Assert.Equal(toneToTheEnd.Length, endOfTone);
    }

    [Theory]
    [InlineData(3.0, false)]   // all silent: nothing is cut from the head
    [InlineData(0.05, true)]   // shorter than one analysis frame: copied whole
    public void TrimSilence_KeepsWholeFileWhenNothingCanBeCut(double seconds, bool withTone)
    {
        // 0.05 s is 2205 samples. That is under the 4410-sample (0.1 s) allowance used in the
        // length check below.
        var samples = withTone ? ToneBetweenSilence(0, seconds, 0) : new float[(int)(seconds * Rate)];
        var input = _audio.PathOf("in.wav");
        AudioProcessor.WriteWavFile(input, samples, Rate, 1, 16);

        var info = new SilenceTrimmer().TrimSilence(input, _audio.PathOf("out.wav"));

        Assert.True(info.Success, info.ErrorMessage);
        Assert.Equal(0, info.HeadRemoved);
        // An all-silent file loses at most the part after its last whole analysis frame.
        Assert.InRange(AudioProcessor.ReadWavFile(info.OutputPath).samples.Length, samples.Length - Rate / 10, samples.Length);
    }

    [Fact]
    public void TrimSilence_ReportsUnreadableInputAsFailure()
    {
        var input = _audio.PathOf("broken.wav");
        // The file has a .wav name but text content, so reading it should fail and give an error
        // message instead of throwing.
        File.WriteAllText(input, "not audio");

        var info = new SilenceTrimmer().TrimSilence(input, _audio.PathOf("out.wav"));

        Assert.False(info.Success);
        Assert.False(string.IsNullOrEmpty(info.ErrorMessage));
    }
}
