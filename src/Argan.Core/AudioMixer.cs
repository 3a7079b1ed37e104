using System;

namespace Argan.Core;

/// <summary>
/// Sums two PCM int16 streams with hard clipping at [-32768, 32767]. Caller owns the
/// unconsumed remainders — when one stream is shorter than the other, the extra samples
/// are returned in <see cref="Mix"/>'s remainder slots so the next mix call can pick up
/// where this one left off.
/// </summary>
public static class AudioMixer
{
    public static (short[] Mixed, short[] RemainingMic, short[] RemainingSys) Mix(short[] mic, short[] sys)
    {
        // An empty side returns the other array itself, not a copy, with both remainders empty.
        if (mic.Length == 0) return (sys, Array.Empty<short>(), Array.Empty<short>());
        if (sys.Length == 0) return (mic, Array.Empty<short>(), Array.Empty<short>());

        var n = Math.Min(mic.Length, sys.Length);
        var mixed = new short[n];
        for (int i = 0; i < n; i++)
        {
            // Summed as int so loud pairs can't wrap: 30000 + 10000 = 40000, clamped to 32767.
            int sum = mic[i] + sys[i];
            // Hard clip. Tasteful AGC/normalization is overkill for v1 dictation;
            // we just don't want corruption on simultaneous loud sources.
            mixed[i] = (short)Math.Clamp(sum, short.MinValue, short.MaxValue);
        }

        // Only the longer input leaves a remainder. For example, mic 5 and sys 3 samples give 3
        // mixed, 2 mic and 0 sys.
        return (mixed, mic[n..], sys[n..]);
    }
}
