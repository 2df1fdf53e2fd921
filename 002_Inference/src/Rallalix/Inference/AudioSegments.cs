/*
 * Splits samples at 16 kHz into contiguous ranges of at most 60 seconds, cutting long audio at its
 * quietest moment. Plan walks forward and asks QuietestPoint for a boundary within the ten seconds
 * before each nominal end.
 */
namespace Rallalix.Inference;

internal static class AudioSegments
{
    private const int SampleRate = 16000;
    public const int MinSamples = SampleRate / 10;
    public const int MaxSegmentSamples = SampleRate * 60;
    private const int SearchSamples = SampleRate * 10;
    private const int MinTailSamples = SampleRate;
    private const int FrameSamples = SampleRate / 10;
    private const int HopSamples = SampleRate / 100;

    /// <summary>
    /// The ranges cover every sample in order; empty input yields the single range (0, 0).
    /// </summary>
    public static List<(int Start, int Length)> Plan(ReadOnlySpan<float> samples)
    {
        var ranges = new List<(int Start, int Length)>();
        var start = 0;
        while (samples.Length - start > MaxSegmentSamples)
        {
            // Capping the nominal end one second before the end keeps the final range over a
            // second long; e.g. 150 s (2400000 samples) gives nominal 960000, searched from
            // 800000.
            var nominal = Math.Min(start + MaxSegmentSamples, samples.Length - MinTailSamples);
            var boundary = QuietestPoint(samples, Math.Max(start + MinTailSamples, nominal - SearchSamples), nominal);
            ranges.Add((start, boundary - start));
            start = boundary;
        }

        ranges.Add((start, samples.Length - start));
        return ranges;
    }

    private static int QuietestPoint(ReadOnlySpan<float> samples, int from, int to)
    {
        // This fallback is kept when no whole 100 ms frame fits; otherwise the result is the
        // centre of the lowest-energy frame, stepping 10 ms, with the earliest frame winning ties.
        var best = from + FrameSamples / 2;
        var bestEnergy = double.MaxValue;
        for (var frame = from; frame + FrameSamples <= to; frame += HopSamples)
        {
            var energy = 0d;
            foreach (var sample in samples.Slice(frame, FrameSamples))
            {
                energy += (double)sample * sample;
            }
            if (energy < bestEnergy)
            {
                bestEnergy = energy;
                best = frame + FrameSamples / 2;
            }
        }
        return best;
    }
}
