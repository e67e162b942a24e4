/*
 * Measures integrated loudness, true peak and loudness range for interleaved float audio that
 * arrives in chunks. AddInterleaved splits each chunk into per-channel buffers and processes the
 * channels in parallel. For each channel it runs the oversampled peak detector on the raw samples,
 * K-weights them in place through two biquads whose state persists, and folds the squared samples
 * into 100 ms step sums plus prefix sums at the fractional offsets where 400 ms and 3 s blocks
 * end. GetResult only reads that state and rebuilds overlapping blocks from the step sums, so no
 * audio is retained. Measure wraps construction, chunked feeding and the final read for one whole
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace LufsUnifier.Core;

/// <summary>
/// ITU-R BS.1770 / EBU R128 loudness meter: K-weighting pre-filter and RLB
/// high-pass, integrated loudness with absolute (-70 LUFS) and relative
/// (-10 LU) gating, 4x oversampled true peak, and LRA from the 10th to 95th
/// percentile of gated 3 s blocks. Streaming; any channel count.
/// </summary>
public sealed class LoudnessMeter
{
    /// <summary>
    /// Gating blocks start every 100 ms step, so consecutive 400 ms blocks overlap by three steps
    /// and 3 s LRA blocks by 29.
    /// </summary>
    private const double GatingBlockSeconds = 0.4;
    private const double StepSeconds = 0.1;
    /// <summary>
    /// Kept as an integer so _lraBlockSize is an exact multiple of the sample rate.
    /// </summary>
    private const int LraBlockSeconds = 3;
    public const double AbsoluteGateLufs = -70.0;
    private const int PreferredChunkMilliseconds = 1000;
    private const int MillisecondsPerSecond = 1000;
    /// <summary>
    /// 4 phases of 12 taps give 48 coefficients; the 11 samples carried between chunks are
    /// TruePeakTaps - 1.
    /// </summary>
    private const int TruePeakTaps = 12;
    private const int TruePeakPhases = 4;

    private readonly int _channels;
    /// <summary>
    /// Sizes in frames per channel, truncated from seconds times sample rate.
    /// </summary>
    private readonly int _stepSize;
    private readonly int _gatingBlockSize;
    private readonly int _lraBlockSize;
    private readonly BlockShape _gatingShape;
    private readonly BlockShape _lraShape;
    private readonly int[] _splitOffsets;  // fractional boundaries, frames since step start, sorted
    /// <summary>
    /// Per-channel multipliers on mean-square power, from GetChannelWeights.
    /// </summary>
    private readonly double[] _weights;
    private readonly (double B0, double B1, double B2, double A1, double A2) _preFilter;
    private readonly (double B0, double B1, double B2, double A1, double A2) _rlb;
    private readonly ChannelState[] _states;

    // Deinterleave buffer, reused across AddInterleaved calls.
    private readonly float[][] _planar;

    /// <summary>
    /// Frames fed across all calls; sets block counts and the divisor for the ungated mean.
    /// </summary>
    private long _totalFrames;

    public LoudnessMeter(int sampleRate, int channels)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0)
            throw new ArgumentOutOfRangeException(nameof(channels));

        _channels = channels;
        _stepSize = (int)(StepSeconds * sampleRate);
        _gatingBlockSize = (int)(GatingBlockSeconds * sampleRate);
        _lraBlockSize = LraBlockSeconds * sampleRate;
        // Rejects rates too low to give at least one frame per step, since all block accounting
        // counts whole steps.
        if (_stepSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // Remainder of each block length over the step; zero means the block is whole steps and
        // needs no split. E.g. a 1102-frame step and a 4410-frame block give 2, so that block is 4
        // steps plus 2 frames.
        _splitOffsets = new[] { _gatingBlockSize % _stepSize, _lraBlockSize % _stepSize }
            .Where(r => r > 0)
            .Distinct()
            .OrderBy(r => r)
            .ToArray();
        // MakeShape looks remainders up in _splitOffsets, so that array must be built first.
        _gatingShape = MakeShape(_gatingBlockSize);
        _lraShape = MakeShape(_lraBlockSize);

        _weights = GetChannelWeights(channels);
        _preFilter = CalcPreFilterCoeffs(sampleRate);
        _rlb = CalcRlbCoeffs(sampleRate);

        // Each channel gets one prefix-sum list per split offset.
        _states = new ChannelState[channels];
        for (int c = 0; c < channels; c++)
            _states[c] = new ChannelState(_splitOffsets.Length);

        // One second of frames; the long cast keeps sampleRate * 1000 from overflowing int.
        PreferredChunkFrames = (int)((long)sampleRate * PreferredChunkMilliseconds / MillisecondsPerSecond);
        _planar = new float[channels][];
        for (int c = 0; c < channels; c++)
            _planar[c] = new float[PreferredChunkFrames];
    }

    public int PreferredChunkFrames { get; }

    /// <summary>
    /// Feeds one chunk of interleaved samples; chunk length may vary between calls and all state
    /// carries over, so results match feeding the same audio in one piece.
    /// </summary>
    public void AddInterleaved(ReadOnlySpan<float> interleaved)
    {
        // A trailing partial frame (length not a multiple of the channel count) is ignored.
        int frames = interleaved.Length / _channels;
        if (frames == 0)
            return;

        for (int ch = 0; ch < _channels; ch++)
        {
            // Buffers grow for larger chunks and are kept at the larger size afterwards.
            if (_planar[ch].Length < frames)
                _planar[ch] = new float[frames];
        }
        Deinterleave(interleaved, _channels, frames, _planar);

        // Channels are fully independent: each needs its own biquad state
        // sequentially over samples, but channels don't share state, so the
        // per-channel pipelines run in parallel.
        Parallel.For(0, _channels, ch =>
        {
            var channelSpan = _planar[ch].AsSpan(0, frames);
            ChannelState st = _states[ch];
            // Must run before the biquads, which overwrite channelSpan in place; the peak is
            // measured on unweighted audio.
            CalculateChannelTruePeak(channelSpan, st);
            ApplyBiquadInPlace(channelSpan, _preFilter, ref st.PreFilter);
            ApplyBiquadInPlace(channelSpan, _rlb, ref st.Rlb);
            AccumulateSteps(channelSpan, st);
        });

        // Updated only after Parallel.For returns, so no worker touches it.
        _totalFrames += frames;
    }

    /// <summary>
    /// Can be called repeatedly and between chunks, since it mutates no state.
    /// </summary>
    public LoudnessResult GetResult()
    {
        // With no audio, both levels are negative infinity and LRA is 0.
        if (_totalFrames == 0)
            return new LoudnessResult(double.NegativeInfinity, double.NegativeInfinity, 0);

        double peak = 0.0;
        foreach (ChannelState s in _states)
        {
            if (s.Peak > peak)
                peak = s.Peak;
        }
        // Peak is a linear amplitude; e.g. 0.5 gives about -6.02 dBTP, and silence gives negative
        // infinity.
        double truePeakDbtp = peak > 0.0 ? 20.0 * Math.Log10(peak) : double.NegativeInfinity;

        double integrated = CalculateIntegratedLoudness();
        double lra = CalculateLra();

        return new LoudnessResult(integrated, truePeakDbtp, lra);
    }

    /// <summary>
    /// Convenience wrapper: feeds samples in one-second chunks, the last possibly shorter, then
    /// returns the result.
    /// </summary>
    public static LoudnessResult Measure(float[] samples, int sampleRate, int channels)
    {
        var meter = new LoudnessMeter(sampleRate, channels);
        int chunk = meter.PreferredChunkFrames * channels;
        for (int i = 0; i < samples.Length; i += chunk)
            meter.AddInterleaved(samples.AsSpan(i, Math.Min(chunk, samples.Length - i)));
        return meter.GetResult();
    }

    // A 400 ms / 3 s window spans floor(L/R) full steps plus, optionally, a
    // fractional-prefix-sum-resolvable remainder at FullSteps*R + splitOffset.
    private BlockShape MakeShape(int blockSize)
    {
        // E.g. with a 1102-frame step, a 4410-frame block gives 4 full steps and the index of
        // offset 2; an exact multiple gives SplitIndex -1.
        int r = blockSize % _stepSize;
        return new BlockShape(blockSize / _stepSize, r > 0 ? Array.IndexOf(_splitOffsets, r) : -1);
    }

    // Sums a block's full steps plus, when present, the fractional remainder
    // that straddles the next step boundary, taken from the split prefix sums.
    private static double BlockSum(ChannelState st, int startStep, BlockShape shape)
    {
        // The block starting at step startStep uses that step and the FullSteps - 1 after it, then
        // the partial sum of the following step up to the split offset.
        double blockSum = 0;
        for (int step = 0; step < shape.FullSteps; step++)
            blockSum += st.StepSums[startStep + step];
        if (shape.SplitIndex >= 0)
            blockSum += st.StepPrefixSums[shape.SplitIndex][startStep + shape.FullSteps];
        return blockSum;
    }

    // Accumulates a single channel's already-filtered samples into the step
    // stream, recording the running sum at each split offset and at the end
    // of each full step.
    private void AccumulateSteps(ReadOnlySpan<float> kWeighted, ChannelState st)
    {
        int i = 0;
        while (i < kWeighted.Length)
        {
            // Split offsets are visited in ascending order before the step end; once all are
            // passed, the target becomes the full step.
            bool isSplit = st.NextSplit < _splitOffsets.Length;
            int target = isSplit ? _splitOffsets[st.NextSplit] : _stepSize;
            // Stops at the next boundary or the chunk end, so a step or split can finish in a
            // later call.
            int take = Math.Min(target - st.PosInStep, kWeighted.Length - i);

            double s = st.CurrentSum;
            foreach (float v in kWeighted.Slice(i, take))
            {
                double vd = v;
                s += vd * vd;
            }
            st.CurrentSum = s;
            st.PosInStep += take;
            i += take;

            // A boundary is reached only when PosInStep hits the target exactly; a chunk ending
            // mid-way leaves CurrentSum and PosInStep to resume next call.
            if (st.PosInStep >= target)
            {
                if (isSplit)
                {
                    // The recorded value is the running total from the step start, not a
                    // difference, so BlockSum can add it directly.
                    st.StepPrefixSums[st.NextSplit].Add(s);
                    st.NextSplit++;
                }
                else
                {
                    // A finished step resets the running sum, position and split cursor for the
                    // next step.
                    st.StepSums.Add(s);
                    st.CurrentSum = 0;
                    st.PosInStep = 0;
                    st.NextSplit = 0;
                }
            }
        }
    }

    // Interleaved -> planar into caller-owned buffers. No allocation.
    private static void Deinterleave(ReadOnlySpan<float> interleaved, int channels, int frames, float[][] dest)
    {
        for (int f = 0; f < frames; f++)
        {
            for (int ch = 0; ch < channels; ch++)
                dest[ch][f] = interleaved[f * channels + ch];
        }
    }

    // Direct Form I biquad. State is a small struct carried across chunks so
    // the filter state truly persists across AddInterleaved calls.
    private static void ApplyBiquadInPlace(
        Span<float> buffer,
        in (double B0, double B1, double B2, double A1, double A2) c,
        ref BiquadState state)
    {
        // Coefficients are already divided by a0, so the recurrence uses an implicit a0 of 1.
        var (b0, b1, b2, a1, a2) = c;
        int n = buffer.Length;

        double x1 = state.X1, x2 = state.X2, y1 = state.Y1, y2 = state.Y2;

        // The filter's one-sample feedback recurrence is a serial dependency
        // chain, so this loop stays scalar.
        for (int i = 0; i < n; i++)
        {
            double x = buffer[i];
            double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            // The buffer gets a float, but the feedback history keeps the double y.
            buffer[i] = (float)y;
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
        }

        state.X1 = x1;
        state.X2 = x2;
        state.Y1 = y1;
        state.Y2 = y2;
    }

    /// <summary>
    /// Shelving biquad via the bilinear transform; k = tan(pi*f0/fs) prewarps the corner so the
    /// response tracks any sample rate.
    /// </summary>
    private static (double B0, double B1, double B2, double A1, double A2) CalcPreFilterCoeffs(double fs)
    {
        const double f0 = 1681.9744509555319;
        const double g = 3.9998438539733472;
        const double q = 0.7071752369554196;

        double k = Math.Tan(Math.PI * f0 / fs);
        double vh = Math.Pow(10.0, g / 20.0);
        double vb = Math.Pow(vh, 0.4996667741545416);

        double a0 = 1.0 + k / q + k * k;
        double b0 = (vh + vb * k / q + k * k) / a0;
        double b1 = 2.0 * (k * k - vh) / a0;
        double b2 = (vh - vb * k / q + k * k) / a0;
        double a1 = 2.0 * (k * k - 1.0) / a0;
        double a2 = (1.0 - k / q + k * k) / a0;

        return (b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// The numerator 1, -2, 1 places a double zero at DC, giving the high-pass; only the feedback
    /// terms depend on fs.
    /// </summary>
    private static (double B0, double B1, double B2, double A1, double A2) CalcRlbCoeffs(double fs)
    {
        const double f0 = 38.13547087602444;
        const double q = 0.5003270373238773;

        double k = Math.Tan(Math.PI * f0 / fs);
        double a0 = 1.0 + k / q + k * k;
        double b0 = 1.0;
        double b1 = -2.0;
        double b2 = 1.0;
        double a1 = 2.0 * (k * k - 1.0) / a0;
        double a2 = (1.0 - k / q + k * k) / a0;

        return (b0, b1, b2, a1, a2);
    }

    private static double[] GetChannelWeights(int channels)
    {
        // Weights multiply channel power. In the 6- and 8-channel layouts index 3 gets 0 and is
        // left out of loudness; the sqrt(2) entries weight those channels up. Other counts weight
        // every channel 1.
        return channels switch
        {
            1 => new[] { 1.0 },
            2 => new[] { 1.0, 1.0 },
            3 => new[] { 1.0, 1.0, 1.0 },
            4 => new[] { 1.0, 1.0, Math.Sqrt(2.0), Math.Sqrt(2.0) },
            5 => new[] { 1.0, 1.0, 1.0, Math.Sqrt(2.0), Math.Sqrt(2.0) },
            6 => new[] { 1.0, 1.0, 1.0, 0.0, Math.Sqrt(2.0), Math.Sqrt(2.0) },
            8 => new[] { 1.0, 1.0, 1.0, 0.0, Math.Sqrt(2.0), Math.Sqrt(2.0), Math.Sqrt(2.0), Math.Sqrt(2.0) },
            _ => DefaultAllOnes(channels),
        };

        static double[] DefaultAllOnes(int n)
        {
            var w = new double[n];
            for (int i = 0; i < n; i++)
                w[i] = 1.0;
            return w;
        }
    }

    /// <summary>
    /// Builds every overlapping 400 ms block from step sums, then applies the absolute and relative
    /// gates.
    /// </summary>
    private double CalculateIntegratedLoudness()
    {
        int channels = _channels;
        int gatingBlockSize = _gatingBlockSize;
        double[] weights = _weights;

        // Audio shorter than one gating block cannot form a block, so the ungated mean of all
        // samples is used.
        if (_totalFrames < gatingBlockSize)
            return CalculateUngatedLoudness();

        // E.g. with a 4800-frame step and a 19200-frame block, 48000 frames give (48000 - 19200) /
        // 4800 + 1 = 7 blocks, the last ending exactly at the final frame.
        int totalBlocks = (int)((_totalFrames - gatingBlockSize) / _stepSize + 1);
        var meanSquaresPerBlock = new double[totalBlocks][];
        var lufsPerBlock = new double[totalBlocks];

        for (int blockIdx = 0; blockIdx < totalBlocks; blockIdx++)
        {
            var channelMeans = new double[channels];
            double weightedPowerSum = 0.0;
            for (int ch = 0; ch < channels; ch++)
            {
                double blockSum = BlockSum(_states[ch], blockIdx, _gatingShape);
                double meanSquare = blockSum / gatingBlockSize;
                channelMeans[ch] = meanSquare;
                weightedPowerSum += weights[ch] * meanSquare;
            }
            meanSquaresPerBlock[blockIdx] = channelMeans;
            // Zero power maps to negative infinity, which always fails the absolute gate below.
            lufsPerBlock[blockIdx] = weightedPowerSum > 0.0
                ? -0.691 + 10.0 * Math.Log10(weightedPowerSum)
                : double.NegativeInfinity;
        }

        var absoluteGated = new List<int>();
        for (int i = 0; i < lufsPerBlock.Length; i++)
        {
            // The gate is strict: a block at exactly -70 LUFS is excluded.
            if (lufsPerBlock[i] > AbsoluteGateLufs)
                absoluteGated.Add(i);
        }
        if (absoluteGated.Count == 0)
            return double.NegativeInfinity;

        // The relative gate sits 10 LU below the mean power of the blocks
        // that passed the absolute gate; only those blocks are candidates.
        var totalPower = new double[channels];
        foreach (int blockIdx in absoluteGated)
        {
            double[] channelMeans = meanSquaresPerBlock[blockIdx];
            for (int ch = 0; ch < channels; ch++)
                totalPower[ch] += channelMeans[ch];
        }

        // Averages each channel's mean square over the surviving blocks, then weights, which
        // equals averaging the blocks' weighted powers.
        double totalWeightedMs = 0.0;
        for (int ch = 0; ch < channels; ch++)
            totalWeightedMs += weights[ch] * totalPower[ch] / absoluteGated.Count;

        double absoluteGateUngatedLufs = totalWeightedMs > 0.0
            ? -0.691 + 10.0 * Math.Log10(totalWeightedMs)
            : double.NegativeInfinity;

        // Blocks must exceed this level to pass; only absolute-gated blocks are tested.
        double relativeThreshold = absoluteGateUngatedLufs - 10.0;
        var relativeGated = new List<int>();
        foreach (int blockIdx in absoluteGated)
        {
            if (lufsPerBlock[blockIdx] > relativeThreshold)
                relativeGated.Add(blockIdx);
        }
        if (relativeGated.Count == 0)
            return double.NegativeInfinity;

        var finalPower = new double[channels];
        foreach (int blockIdx in relativeGated)
        {
            double[] channelMeans = meanSquaresPerBlock[blockIdx];
            for (int ch = 0; ch < channels; ch++)
                finalPower[ch] += channelMeans[ch];
        }

        double finalWeightedMs = 0.0;
        for (int ch = 0; ch < channels; ch++)
            finalWeightedMs += weights[ch] * finalPower[ch] / relativeGated.Count;

        // Same weighted mean as above, restricted to blocks that passed both gates.
        return finalWeightedMs > 0.0
            ? -0.691 + 10.0 * Math.Log10(finalWeightedMs)
            : double.NegativeInfinity;
    }

    /// <summary>
    /// Mean square of every sample fed so far, per channel, then weighted.
    /// </summary>
    private double CalculateUngatedLoudness()
    {
        double totalWeightedMs = 0.0;
        for (int ch = 0; ch < _channels; ch++)
        {
            ChannelState st = _states[ch];
            // CurrentSum holds the squares of the unfinished step, so no sample is left out;
            // prefix sums would double count and are skipped.
            double total = st.CurrentSum;
            foreach (double s in st.StepSums)
                total += s;
            totalWeightedMs += _weights[ch] * total / _totalFrames;
        }
        return totalWeightedMs > 0.0 ? -0.691 + 10.0 * Math.Log10(totalWeightedMs) : double.NegativeInfinity;
    }

    /// <summary>
    /// Loudness range in LU from overlapping 3 s blocks, gated at -70 LUFS and then 20 LU below
    /// their mean power.
    /// </summary>
    private double CalculateLra()
    {
        int channels = _channels;
        int lraBlockSize = _lraBlockSize;
        double[] weights = _weights;

        // Less than one 3 s block gives a range of 0.
        if (_totalFrames < lraBlockSize)
            return 0.0;

        int totalBlocks = (int)((_totalFrames - lraBlockSize) / _stepSize + 1);
        var lufsPerBlock = new List<double>(totalBlocks);

        for (int blockIdx = 0; blockIdx < totalBlocks; blockIdx++)
        {
            double weightedPowerSum = 0.0;
            for (int ch = 0; ch < channels; ch++)
            {
                double blockSum = BlockSum(_states[ch], blockIdx, _lraShape);
                weightedPowerSum += weights[ch] * blockSum / lraBlockSize;
            }
            lufsPerBlock.Add(weightedPowerSum > 0.0
                ? -0.691 + 10.0 * Math.Log10(weightedPowerSum)
                : double.NegativeInfinity);
        }

        List<double> absoluteGated = lufsPerBlock.Where(l => l > AbsoluteGateLufs).ToList();
        // A spread needs at least two blocks; fewer yield 0.
        if (absoluteGated.Count < 2)
            return 0.0;

        // Converts each block back to linear power before averaging, so the mean is taken in
        // power, not in LU.
        double meanPower = absoluteGated.Average(l => Math.Pow(10.0, (l + 0.691) / 10.0));
        double gammaR = -0.691 + 10.0 * Math.Log10(meanPower) - 20.0;

        var relativeGated = absoluteGated.Where(l => l > gammaR).OrderBy(l => l).ToList();
        if (relativeGated.Count < 2)
            return 0.0;

        // Nearest-rank indices into the sorted list; e.g. 50 blocks give ceil(5) - 1 = 4 and
        // ceil(47.5) - 1 = 47.
        int lowPerc = Math.Max(0, (int)Math.Ceiling(relativeGated.Count * 0.10) - 1);
        int highPerc = Math.Min(relativeGated.Count - 1, (int)Math.Ceiling(relativeGated.Count * 0.95) - 1);

        // Both values are in LUFS, so their difference is the range in LU.
        return relativeGated[highPerc] - relativeGated[lowPerc];
    }

    // Flattens the coefficients phase by phase, each phase reversed so that
    // tap t multiplies input sample f + t (the newest sample is the last).
    private static double[] BuildTruePeakCoeffsFlatRev()
    {
        // Phase p occupies indices p*12 to p*12 + 11 of the flat array.
        var flat = new double[TruePeakPhases * TruePeakTaps];
        for (int phase = 0; phase < TruePeakPhases; phase++)
        {
            for (int pos = 0; pos < TruePeakTaps; pos++)
            {
                flat[phase * TruePeakTaps + pos] = TruePeakCoeffs[phase][TruePeakTaps - 1 - pos];
            }
        }
        return flat;
    }

    // 4x oversampled true peak through a 48-tap polyphase FIR. TpBuffer keeps
    // the previous chunk's last 11 samples ahead of the new ones, so a chunk's
    // first outputs reach back across the boundary.
    private static unsafe void CalculateChannelTruePeak(ReadOnlySpan<float> input, ChannelState st)
    {
        // Starts from the stored peak so the maximum accumulates across chunks.
        int frames = input.Length;
        double localPeak = st.Peak;

        // Ensure TpBuffer is large enough to hold the 11 carried samples + frames
        if (st.TpBuffer.Length < 11 + frames)
        {
            // Array.Resize keeps existing elements, so the carried samples at indices 0-10 survive
            // growth.
            Array.Resize(ref st.TpBuffer, 11 + frames);
        }

        double[] tpBuffer = st.TpBuffer;

        // Copy the new samples in behind the carried ones
        for (int i = 0; i < frames; i++)
        {
            // New frame i lands at 11 + i, so the output for frame f reads tpBuffer[f] through
            // tpBuffer[f + 11], the newest last.
            tpBuffer[11 + i] = input[i];
        }

        // Pins the arrays so raw pointers can index them without bounds checks.
        fixed (double* pInput = tpBuffer)
        fixed (double* pCoeffsFlat = TruePeakCoeffsFlatRev)
        fixed (Vector256<double>* pCoeffVecs = TruePeakCoeffVectors)
        {
            int f = 0;
            // Vector path when FMA and 256-bit vectors are available; otherwise the scalar loop
            // does every frame.
            if (Fma.IsSupported && Vector256.IsHardwareAccelerated)
            {
                int vecWidth = Vector256<double>.Count;
                var maxVec = Vector256.Create(localPeak);

                // Each lane j accumulates the output for frame f + j; the last load reads up to f
                // + 14, within the 11 + frames buffer.
                for (; f + vecWidth <= frames; f += vecWidth)
                {
                    var v0 = Vector256.Load(pInput + f);
                    // Each coefficient vector holds one coefficient in every lane, indexed
                    // phase*12 + tap, so the offsets 12, 24 and 36 select phases 1 to 3.
                    var p0 = v0 * pCoeffVecs[0];
                    var p1 = v0 * pCoeffVecs[12];
                    var p2 = v0 * pCoeffVecs[24];
                    var p3 = v0 * pCoeffVecs[36];

                    for (int t = 1; t < TruePeakTaps; t++)
                    {
                        var v = Vector256.Load(pInput + f + t);
                        p0 = Fma.MultiplyAdd(v, pCoeffVecs[t], p0);
                        p1 = Fma.MultiplyAdd(v, pCoeffVecs[12 + t], p1);
                        p2 = Fma.MultiplyAdd(v, pCoeffVecs[24 + t], p2);
                        p3 = Fma.MultiplyAdd(v, pCoeffVecs[36 + t], p3);
                    }

                    // Largest absolute value over the four interpolated phases for each lane.
                    var absMax = Vector256.Max(Vector256.Abs(p0), Vector256.Max(Vector256.Abs(p1), Vector256.Max(Vector256.Abs(p2), Vector256.Abs(p3))));
                    maxVec = Vector256.Max(maxVec, absMax);
                }

                // Folds the lanes into the scalar peak before the tail loop continues from it.
                for (int k = 0; k < vecWidth; k++)
                {
                    if (maxVec[k] > localPeak) localPeak = maxVec[k];
                }
            }

            // Handles the frames left over after the vector loop, or all frames without vector
            // support.
            while (f < frames)
            {
                for (int phase = 0; phase < TruePeakPhases; phase++)
                {
                    double* phasePtr = pCoeffsFlat + phase * TruePeakTaps;
                    double sum = 0.0;
                    for (int t = 0; t < TruePeakTaps; t++)
                    {
                        sum += phasePtr[t] * pInput[f + t];
                    }
                    double absSum = Math.Abs(sum);
                    if (absSum > localPeak)
                    {
                        localPeak = absSum;
                    }
                }
                f++;
            }

            // Moves the last 11 raw samples, at indices frames through frames + 10, to the front
            // as history for the next chunk.
            Buffer.MemoryCopy(pInput + frames, pInput, 11 * sizeof(double), 11 * sizeof(double));
        }

        st.Peak = localPeak;
    }

    // ITU-R BS.1770 Annex 2 polyphase interpolation coefficients: 4 phases
    // of 12 taps, in forward time order per phase.
    private static readonly double[][] TruePeakCoeffs =
    {
        new[] { 0.001708984375, 0.010986328125, -0.0196533203125, 0.033203125, -0.0594482421875, 0.1373291015625, 0.97216796875, -0.102294921875, 0.047607421875, -0.026611328125, 0.014892578125, -0.00830078125 },
        new[] { -0.0291748046875, 0.029296875, -0.0517578125, 0.089111328125, -0.16650390625, 0.465087890625, 0.77978515625, -0.2003173828125, 0.1015625, -0.0582275390625, 0.0330810546875, -0.0189208984375 },
        new[] { -0.0189208984375, 0.0330810546875, -0.0582275390625, 0.1015625, -0.2003173828125, 0.77978515625, 0.465087890625, -0.16650390625, 0.089111328125, -0.0517578125, 0.029296875, -0.0291748046875 },
        new[] { -0.00830078125, 0.014892578125, -0.026611328125, 0.047607421875, -0.102294921875, 0.97216796875, 0.1373291015625, -0.0594482421875, 0.033203125, -0.0196533203125, 0.010986328125, 0.001708984375 },
    };
    /// <summary>
    /// Static initializers run in textual order, so TruePeakCoeffs above is already set when this
    /// runs.
    /// </summary>
    private static readonly double[] TruePeakCoeffsFlatRev = BuildTruePeakCoeffsFlatRev();
    /// <summary>
    /// One broadcast vector per flat coefficient, in the same index order.
    /// </summary>
    private static readonly Vector256<double>[] TruePeakCoeffVectors = TruePeakCoeffsFlatRev.Select(c => Vector256.Create(c)).ToArray();

    /// <summary>
    /// Loudness in LUFS, true peak in dBTP and range in LU.
    /// </summary>
    public record LoudnessResult(double IntegratedLufs, double TruePeakDbtp, double Lra);

    // Streaming-state holder: one per channel. A class (not a struct) so the
    // state is shared by reference.
    private sealed class ChannelState
    {
        /// <summary>
        /// Structs held in fields, so ApplyBiquadInPlace can update them through ref.
        /// </summary>
        public BiquadState PreFilter;
        public BiquadState Rlb;
        /// <summary>
        /// One entry per completed step: the sum of that step's squared K-weighted samples.
        /// </summary>
        public readonly List<double> StepSums = new();
        // Per split offset, the running sum of each step up to that offset.
        public readonly List<double>[] StepPrefixSums;
        public int PosInStep;      // frames accumulated toward the current step
        public int NextSplit;      // index of the next expected split boundary, ascending
        public double CurrentSum;  // partial sum_of_squares for the current step-in-progress
        /// <summary>
        /// Largest absolute interpolated amplitude so far, linear.
        /// </summary>
        public double Peak;
        public double[] TpBuffer = new double[11]; // 4x TP overlap buffer

        public ChannelState(int splitCount)
        {
            StepPrefixSums = new List<double>[splitCount];
            for (int i = 0; i < splitCount; i++)
                StepPrefixSums[i] = new List<double>();
        }
    }

    /// <summary>
    /// FullSteps is the whole steps in a block; SplitIndex is the index into _splitOffsets of its
    /// remainder, or -1 when there is none.
    /// </summary>
    private readonly record struct BlockShape(int FullSteps, int SplitIndex);

    // Direct Form I biquad state — the x/y history terms, carried across
    // chunks.
    private struct BiquadState
    {
        /// <summary>
        /// X1 and X2 are the previous two inputs, Y1 and Y2 the previous two outputs.
        /// </summary>
        public double X1, X2, Y1, Y2;
    }
}
