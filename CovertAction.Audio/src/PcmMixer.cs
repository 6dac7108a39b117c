using CovertAction.Platform;

namespace CovertAction.Audio;

/// <summary>
/// Several sources played as one: each renders the same stretch, and the samples are summed, a sum past
/// the 16-bit range held at its end rather than wrapping.
/// </summary>
public sealed class PcmMixer(params IPcmSource[] sources) : IPcmSource
{
    private short[] _source = [];
    private int[] _sum = [];

    /// <inheritdoc/>
    public void Render(Span<short> interleavedStereo)
    {
        int length = interleavedStereo.Length;
        if (_sum.Length < length)
        {
            _source = new short[length];
            _sum = new int[length];
        }

        Array.Clear(_sum, 0, length);
        foreach (IPcmSource source in sources)
        {
            Span<short> samples = _source.AsSpan(0, length);
            source.Render(samples);
            for (int i = 0; i < length; i++)
                _sum[i] += samples[i];
        }

        for (int i = 0; i < length; i++)
            interleavedStereo[i] = (short)Math.Clamp(_sum[i], short.MinValue, short.MaxValue);
    }
}
