using CovertAction.Audio.Adlib;

namespace CovertAction.Audio.Synthesis;

/// <summary>An OPL3 behind the FM port, resampled to the output rate.</summary>
/// <remarks>Chip samples are generated at <see cref="Opl3.SampleRate"/> and interpolated linearly between the
/// last two.</remarks>
public sealed class OplSynth(
    int sampleRate        // The output rate.
) : IOplChip, ISoundSynth
{
    /// <summary>The factor the chip's output is scaled by.</summary>
    private const int Gain = 2;

    /// <summary>Chip samples per output sample.</summary>
    private readonly double _step = Opl3.SampleRate / sampleRate;

    private readonly Opl3 _chip = new();
    private double _position = 1;   // Start by generating a chip sample.
    private int _previousLeft;
    private int _previousRight;
    private int _currentLeft;
    private int _currentRight;

    /// <inheritdoc/>
    public void Write(int register, byte value) => _chip.Write(register, value);

    /// <inheritdoc/>
    public byte ReadStatus() => _chip.Status;

    /// <inheritdoc/>
    public void Render(Span<short> interleavedStereo)
    {
        // An odd final element is left unwritten.
        for (var i = 0; i + 1 < interleavedStereo.Length; i += 2)
        {
            // The position is how far past the previous chip sample the output stands; at 44,100
            // Hz each output frame advances it about 1.127 chip samples.
            for (; _position >= 1; _position--)
            {
                _previousLeft = _currentLeft;
                _previousRight = _currentRight;

                _chip.Generate(out _currentLeft, out _currentRight);
            }

            interleavedStereo[i] = Clip(_previousLeft + (_currentLeft - _previousLeft) * _position);
            interleavedStereo[i + 1] = Clip(_previousRight + (_currentRight - _previousRight) * _position);

            _position += _step;
        }
    }

    /// <summary>
    /// Scaled by Gain before clamping, so loud sums saturate rather than wrap.
    /// </summary>
    private static short Clip(double value) => (short)Math.Clamp(value * Gain, short.MinValue, short.MaxValue);
}
