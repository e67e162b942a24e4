/*
 * Reads WAV files through NAudio into one flat, interleaved float array, and writes float arrays
 * back to WAV at a chosen bit depth. Integer PCM is scaled to roughly [-1, 1], and IEEE float is
 * detected both from the plain float tag and from the extensible SubFormat. Read and write are
 * paired: ReadWavFormat or ReadWavFileEx supply sampleRate, bitsPerSample and isFloat so
 * WriteWavFile can reproduce the source format. Between them sit helpers for RMS in dB,
 * per-channel DC removal with gain, TPDF dither and linear-interpolation resampling. The three
 * result classes carry per-file analysis, iteration and save values.
 */
using NAudio.Wave;

namespace LufsUnifier.Core;

/// <summary>
/// オーディオファイル情報。
/// 分析結果からファイルに関するメタデータを保持する。
/// </summary>
public class AudioFileInfo
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public int Index { get; set; }
    public int SampleRate { get; set; }
    public bool IsFloat { get; set; }
    public double CurrentLufs { get; set; }
    public double RmsDb { get; set; }
    public double CurrentTruePeakDb { get; set; }
    public double RequiredGain { get; set; }
    public double TargetLufs { get; set; }
    public int Iteration { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// No initializer, so this stays null until set, unlike FilePath and FileName, which start as
    /// empty strings.
    /// </summary>
    public string ErrorMessage { get; set; }
}

/// <summary>
/// 反復処理結果。
/// 各イテレーションにおける処理結果を保持する。
/// </summary>
public class IterationResult
{
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Index { get; set; }
    public double AppliedGain { get; set; }
    public double BeforeLufs { get; set; }
    public double AfterLufs { get; set; }
    public double BeforeRms { get; set; }
    public double AfterRms { get; set; }
    public double BeforeTp { get; set; }
    public double AfterTp { get; set; }
    public int SampleRate { get; set; }
    public double TargetLufs { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Null by default; only the string properties with an initializer start as empty strings.
    /// </summary>
    public string ErrorMessage { get; set; }
}

/// <summary>
/// 保存結果。
/// 個別ファイルの保存結果を保持する。
/// </summary>
public class SaveResult
{
    public string FileName { get; set; } = "";
    public string SourceFilePath { get; set; }
    public string OutputPath { get; set; } = "";
    public string OutputFileName { get; set; } = "";
    public bool Success { get; set; }
    /// <summary>
    /// Error and SourceFilePath have no initializer and stay null until assigned.
    /// </summary>
    public string Error { get; set; }
    public double AppliedGain { get; set; }
    public double BeforeRms { get; set; }
    public double AfterRms { get; set; }
    public double BeforeLufs { get; set; }
    public double AfterLufs { get; set; }
    public double BeforeTp { get; set; }
    public double AfterTp { get; set; }
}

/// <summary>
/// 音声処理クラス。
/// オーディオファイルの読み込み、ゲイン適用、RMS計算、書き込み、リサンプリングを行う。
/// </summary>
public static class AudioProcessor
{
    /// <summary>
    /// WAVファイルをfloat配列として読み込む。
    /// </summary>
    public static (float[] samples, int sampleRate, int channels, int bitsPerSample) ReadWavFile(string filePath)
    {
        // Drops the isFloat flag, so callers of this overload cannot tell 32-bit float from 32-bit
        // integer PCM.
        var (samples, sampleRate, channels, bitsPerSample, _) = ReadWavFileEx(filePath);
        return (samples, sampleRate, channels, bitsPerSample);
    }

    /// <summary>
    /// WAVファイルをfloat配列として読み込む。
    /// 読み込みファイルのサンプルレート・チャンネルは、元ファイルのままであることを契約とする。
    /// 元ファイルがIEEE浮動小数点形式か否かを判定し返す。
    /// </summary>
    public static (float[] samples, int sampleRate, int channels, int bitsPerSample, bool isFloat) ReadWavFileEx(string filePath)
    {
        using var reader = new WaveFileReader(filePath);
        var fmt = reader.WaveFormat;

        int sampleRate = fmt.SampleRate;
        int channels = fmt.Channels;
        int bitsPerSample = fmt.BitsPerSample;
        bool isFloat = IsFloatFormat(fmt);
        int bytesPerSample = bitsPerSample / 8;

        var allSamples = new List<float>();
        // The buffer is a whole number of frames (bytesPerSample * channels * 4096), so each full
        // read ends on a frame boundary.
        byte[] buffer = new byte[bytesPerSample * channels * 4096];
        int bytesRead;

        while ((bytesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Counts individual samples across all channels, so allSamples stays interleaved; for
            // example, 8 bytes of 16-bit stereo give 4 samples in the order L, R, L, R.
            int count = bytesRead / bytesPerSample;
            for (int i = 0; i < count; i++)
            {
                int offset = i * bytesPerSample;
                float sample;

                // Integer PCM is divided by 2^(bits-1), so for 16-bit, -16384 / 32768 = -0.5; the
                // range is [-1, 1), with +1.0 never reached exactly.
                if (isFloat)
                {
                    sample = bitsPerSample switch
                    {
                        32 => BitConverter.ToSingle(buffer, offset),
                        64 => (float)BitConverter.ToDouble(buffer, offset),
                        _ => 0f,
                    };
                }
                else
                {
                    // 整数PCM: 24bit は3バイトリトルエンディアンを符号付き32bitへ拡張する
                    sample = bitsPerSample switch
                    {
                        16 => BitConverter.ToInt16(buffer, offset) / 32768.0f,
                        24 => Int24ToFloat(buffer, offset),
                        32 => BitConverter.ToInt32(buffer, offset) / 2147483648.0f,
                        _ => 0f,
                    };
                }

                allSamples.Add(sample);
            }
        }

        return (allSamples.ToArray(), sampleRate, channels, bitsPerSample, isFloat);
    }

    // NAudio の WaveFileReader で WAVE_FORMAT_IEEE_FLOAT は WaveFormatEncoding.IeeeFloat で返される。
    // WAVE_FORMAT_EXTENSIBLE では追加データ6バイト目からの SubFormat が浮動小数点か否かを示す。
    private static bool IsFloatFormat(WaveFormat fmt) =>
        fmt.Encoding == WaveFormatEncoding.IeeeFloat
        || (fmt.Encoding == WaveFormatEncoding.Extensible && fmt is WaveFormatExtraData extra
            && new Guid(extra.ExtraData.AsSpan(6, 16)) == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);

    // 24bit 整数PCMサンプルをfloatへ変換する。
    private static float Int24ToFloat(byte[] buffer, int offset)
    {
        // 24bit 符号付きリトルエンディアンを符号付き32bit へ拡張してからfloatへ変換する
        int sample = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16);
        if ((sample & 0x00800000) != 0)
            sample |= unchecked((int)0xFF000000);
        return sample / 8388608.0f;
    }

    /// <summary>
    /// WAVファイルのフォーマット情報（サンプルレート・ビット深度・浮動小数点か否か）のみを読み込む。
    /// 書き込み時に元ファイルと同じフォーマットで出力するために使用する。
    /// 読み込み失敗（破損ファイル・非対応形式）時は例外を投げる。
    /// </summary>
    public static (int sampleRate, int bitsPerSample, bool isFloat) ReadWavFormat(string filePath)
    {
        // Only the header format is taken here; no sample data is read.
        using var reader = new WaveFileReader(filePath);
        var fmt = reader.WaveFormat;
        return (fmt.SampleRate, fmt.BitsPerSample, IsFloatFormat(fmt));
    }

    /// <summary>
    /// float配列をWAVファイルとして書き込む。
    /// 32bit で isFloat=true の場合、および16/24/32以外のビット深度では IEEE 754 浮動小数点で書き込み、
    /// それ以外は整数PCMで書き込む。
    /// </summary>
    public static void WriteWavFile(string filePath, float[] samples, int sampleRate, int channels,
        int bitsPerSample, bool isFloat = true)
    {
        // The 64-bit and fallback branches create a 32-bit IEEE float format, so the written depth
        // can differ from the bitsPerSample passed in.
        WaveFormat waveFormat = bitsPerSample switch
        {
            16 => new WaveFormat(sampleRate, 16, channels),
            24 => new WaveFormat(sampleRate, 24, channels),
            32 => isFloat
                ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)
                : new WaveFormat(sampleRate, 32, channels),
            64 => WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels),
            _ => WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels),
        };

        using var writer = new WaveFileWriter(filePath, waveFormat);
        // WriteSample converts each float to a 16-bit integer for this PCM format, and the clamp
        // keeps values above full scale from going out of range.
        if (bitsPerSample == 16)
        {
            for (int index = 0; index < samples.Length; index++)
                writer.WriteSample(Math.Clamp(samples[index], -1.0f, 1.0f));
        }
        else if (bitsPerSample == 24)
        {
            // A scale of 8388607 maps +1.0 to the largest 24-bit value; the ±1 range bounds are
            // passed again as integer limits.
            WriteIntegerPcm(writer, samples, 3, 8388607.0, -8388608, 8388607);
        }
        else if (bitsPerSample == 32 && !isFloat)
        {
            WriteIntegerPcm(writer, samples, 4, 2147483647.0, int.MinValue, int.MaxValue);
        }
        else
        {
            // Covers 32-bit float as well as 64-bit and other depths, all of which were given a
            // 32-bit float format above.
            writer.WriteSamples(samples, 0, samples.Length);
        }
    }

    /// <summary>
    /// Encodes at most 65536 samples per Write call, which bounds the scratch buffer to 65536 *
    /// bytesPerSample bytes.
    /// </summary>
    private const int WriteChunkSamples = 65536;

    private static void WriteIntegerPcm(WaveFileWriter writer, float[] samples, int bytesPerSample, double scale,
        int minValue, int maxValue)
    {
        byte[] buffer = new byte[WriteChunkSamples * bytesPerSample];
        for (int offset = 0; offset < samples.Length; offset += WriteChunkSamples)
        {
            int count = Math.Min(WriteChunkSamples, samples.Length - offset);
            int index = 0;
            for (int i = 0; i < count; i++)
            {
                // The cast truncates toward zero, so 0.5 * 8388607 = 4194303.5 becomes 4194303,
                // and -1.0 gives -8388607; the minimum value is never produced by scaling.
                int value = (int)(Math.Clamp((double)samples[offset + i], -1.0, 1.0) * scale);
                value = Math.Clamp(value, minValue, maxValue);
                // Emits the low byte first (little-endian), taking only bytesPerSample bytes; for
                // example, -1 in 24-bit becomes FF FF FF.
                for (int b = 0; b < bytesPerSample; b++)
                    buffer[index++] = (byte)(value >> (b * 8));
            }

            // Writes only the filled part, so the last chunk can be shorter than
            // WriteChunkSamples.
            writer.Write(buffer, 0, count * bytesPerSample);
        }
    }

    /// <summary>
    /// RMSレベル（dB）を計算する。空配列または無音の場合は負の無限大を返す。
    /// </summary>
    public static double CalculateRmsDb(float[] samples)
    {
        if (samples.Length == 0)
            return double.NegativeInfinity;

        double sumSquares = 0;
        // Squares are summed in double to limit accumulated rounding over long files.
        for (int i = 0; i < samples.Length; i++)
            sumSquares += (double)samples[i] * samples[i];

        double rms = Math.Sqrt(sumSquares / samples.Length);
        // For example, a constant 0.5 signal gives rms 0.5 and 20 * log10(0.5) ≈ -6.02 dB;
        // all-zero input returns negative infinity instead of calling Log10(0).
        return rms > 0 ? 20.0 * Math.Log10(rms) : double.NegativeInfinity;
    }

    /// <summary>
    /// チャンネルごとにDC成分を除去してゲインを適用する。
    /// applyDither が true の場合、出力前に三角分布ディザを適用する。
    /// </summary>
    public static float[] ApplyGain(float[] samples, int channels, double gainDb, bool applyDither = false)
    {
        // Converts dB to linear amplitude; for example, -6 dB gives 10^(-0.3) ≈ 0.501, and 0 dB
        // gives 1.
        double gain = Math.Pow(10.0, gainDb / 20.0);

        int len = samples.Length;
        int numSamples = len / channels;

        // Writes into a new array, so the caller's samples are left unchanged.
        var result = new float[len];

        // チャンネルごとにDC平均を1回計算してから適用する
        for (int ch = 0; ch < channels; ch++)
        {
            double sum = 0;
            for (int i = ch; i < len; i += channels)
                sum += samples[i];
            // numSamples is frames per channel, so this mean covers only this channel's
            // interleaved positions; with empty input the loops below do not run.
            double dcMean = sum / numSamples;

            for (int i = ch; i < len; i += channels)
            {
                // Subtracting the mean before scaling keeps the gain from amplifying a DC offset.
                double val = (samples[i] - dcMean) * gain;
                result[i] = (float)val;
            }
        }

        // Dither is added after gain, and in place on result.
        if (applyDither)
            ApplyTriangularDither(result);

        return result;
    }

    /// <summary>
    /// One 16-bit LSB: 1 / 32768 ≈ 3.05e-5.
    /// </summary>
    private const double DitherMagnitude = 1.0 / (1u << 15); // 16bit PCM の 1LSB

    /// <summary>
    /// 三角分布（TPDF）の小振幅ディザを加算する。
    /// </summary>
    public static void ApplyTriangularDither(float[] samples)
    {
        // The two uniform values minus 1 give a triangular value in (-1, 1), so each sample moves
        // by less than one 16-bit LSB.
        for (int i = 0; i < samples.Length; i++)
        {
            // 2つの一様乱数の和で三角分布のディザを生成する
            double dither = (Random.Shared.NextDouble() - 0.5 + Random.Shared.NextDouble() - 0.5) * DitherMagnitude;
            samples[i] = (float)(samples[i] + dither);
        }
    }

    /// <summary>
    /// サンプルレート変換（float配列）。線形補間で行う。
    /// </summary>
    public static float[] Resample(float[] samples, int channels,
        int sourceSampleRate, int targetSampleRate)
    {
        // Returns the same array instance, not a copy, when no conversion is needed.
        if (sourceSampleRate == targetSampleRate)
            return samples;

        int numSamples = samples.Length / channels;
        double ratio = (double)targetSampleRate / sourceSampleRate;
        // Truncates the output frame count; for example, 48000 frames at 48000 → 44100 Hz gives
        // ratio 0.91875 and 44100 frames.
        int outNumSamples = (int)(numSamples * ratio);

        var result = new float[outNumSamples * channels];

        for (int ch = 0; ch < channels; ch++)
        {
            for (int i = 0; i < outNumSamples; i++)
            {
                double srcPos = i / ratio;
                int srcIdx = (int)srcPos;
                // Clamping to the last frame keeps the final output positions inside the input; at
                // the end s0 and s1 are the same frame.
                int srcNext = Math.Min(srcIdx + 1, numSamples - 1);
                double frac = srcPos - srcIdx;

                float s0 = samples[srcIdx * channels + ch];
                float s1 = samples[srcNext * channels + ch];
                // Linear blend: with s0 = 0.2, s1 = 0.4 and frac = 0.25, the result is 0.25.
                result[i * channels + ch] = (float)(s0 + (s1 - s0) * frac);
            }
        }

        return result;
    }
}
