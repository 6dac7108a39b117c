using CovertAction.Audio.Tandy;

namespace CovertAction.Audio.Synthesis;

/// <summary>The SN76496 sound chip: three square-wave tone channels and a noise channel.</summary>
/// <remarks>Each output frame is the mean of the chip steps that fall within it.</remarks>
public sealed class Sn76496Voice(
    int sampleRate        // The output rate.
) : ISoundChip, ISoundSynth
{
    /// <summary>
    /// Steps run at 3,579,545 / 16, about 223,722 a second, some 5.07 per frame at 44,100 Hz.
    /// </summary>
    public const int Clock = 3579545;

    /// <summary>The chip's clock divided by sixteen, the rate its tone and noise counters are clocked at.</summary>
    public const double StepRate = Clock / 16.0;

    private const int ToneChannels = 3;
    private const int NoiseChannel = 3;
    private const int Silent = 15;
    /// <summary>
    /// A single set bit at the top of the 15-bit shift register.
    /// </summary>
    private const int ShiftRegisterStart = 16384;
    /// <summary>
    /// Four channels at full level sum to 8800, well inside a short.
    /// </summary>
    private const int Amplitude = 2200;

    private readonly double _stepsPerFrame = StepRate / sampleRate;
    private readonly int[] _period = new int[ToneChannels] { 1, 1, 1 };
    private readonly int[] _count = new int[ToneChannels];
    private readonly bool[] _high = [true, true, true];
    /// <summary>
    /// All four channels start silent.
    /// </summary>
    private readonly int[] _attenuation = [Silent, Silent, Silent, Silent];
    private int _noiseControl;
    private bool _noiseHigh = true;
    private int _noiseCount;
    private int _shift = ShiftRegisterStart;
    private int _latchedChannel;
    private bool _latchedAttenuation;
    private double _owed;

    /// <inheritdoc/>
    public void Write(byte value)
    {
        if ((value & 0x80) != 0)
        {
            // A latch byte: bits 5 and 6 pick the channel, bit 4 picks attenuation over period,
            // and the low four bits are data; later data bytes go to the same register.
            _latchedChannel = (value >> 5) & 3;
            _latchedAttenuation = (value & 0x10) != 0;
            Set(value & 0xF, firstBits: true);
        }
        else
        {
            // A data byte carries the high six bits of a period.
            Set(value & 0x3F, firstBits: false);
        }
    }

    private void Set(int bits, bool firstBits)
    {
        if (_latchedAttenuation)
        {
            _attenuation[_latchedChannel] = bits & Silent;
        }
        else if (_latchedChannel == NoiseChannel)
        {
            // With the noise channel latched, a data byte also lands here and rewrites the
            // control.
            _noiseControl = bits & 7;

            // A write to the noise control resets the shift register.
            _shift = ShiftRegisterStart;
        }
        else if (firstBits)
        {
            _period[_latchedChannel] = (_period[_latchedChannel] & 0x3F0) | bits;
        }
        else
        {
            // 0x8E then 0x0F gives channel 0 a period of 0xFE, 254 steps a half-wave, about 440
            // Hz.
            _period[_latchedChannel] = (_period[_latchedChannel] & 0x00F) | (bits << 4);
        }
    }

    /// <summary>A period of zero counts as 1024.</summary>
    private int ToneLength(int channel) => _period[channel] == 0 ? 1024 : _period[channel];

    /// <summary>
    /// Control values 0 to 2 give 16, 32 and 64 steps; 3 follows tone channel 2.
    /// </summary>
    private int NoiseLength => (_noiseControl & 3) == 3 ? ToneLength(2) : 16 << (_noiseControl & 3);

    /// <summary>Silent is zero, and each step of attenuation is two decibels down.</summary>
    private static double Level(int attenuation) =>
        attenuation >= Silent ? 0 : Amplitude * Math.Pow(10, -attenuation * 2 / 20d);

    public void Render(Span<short> interleavedStereo)
    {
        for (var i = 0; i + 1 < interleavedStereo.Length; i += 2)
        {
            // The fraction left over is carried into the next frame, so over time the steps
            // average out to StepRate.
            _owed += _stepsPerFrame;
            var steps = (int)_owed;
            _owed -= steps;

            var sum = 0d;

            for (var step = 0; step < steps; step++)
                sum += Step();

            // The frame is the mean of the chip steps it covers.
            var mono = steps == 0 ? 0d : sum / steps;

            interleavedStereo[i] = interleavedStereo[i + 1] = (short)Math.Clamp(Math.Round(mono), short.MinValue, short.MaxValue);
        }
    }

    /// <summary>One step of every counter: a tone counter counts down and toggles at zero, and the noise counter
    /// shifts the noise register on every second toggle.</summary>
    private double Step()
    {
        var sum = 0d;

        for (var channel = 0; channel < ToneChannels; channel++)
        {
            var count = --_count[channel];
            if (count <= 0)
            {
                _count[channel] = ToneLength(channel);
                _high[channel] = !_high[channel];
            }

            // Attenuation 1 gives 2200 × 10^−0.1, about 1747.
            sum += (_high[channel] ? 1d : -1d) * Level(_attenuation[channel]);
        }

        // The noise counter counts the same way, and shifts the register on each rising edge.
        if (--_noiseCount <= 0)
        {
            // The length is read at each toggle, so control and period changes take effect at the
            // next edge.
            _noiseCount = NoiseLength;
            _noiseHigh = !_noiseHigh;

            if (_noiseHigh)
                ShiftNoise();
        }

        // The register's bit zero is the noise output.
        return sum + ((_shift & 1) != 0 ? 1d : -1d) * Level(_attenuation[NoiseChannel]);
    }

    /// <summary>
    /// One shift, with the feedback going into bit 14: white noise feeds back bits zero and one XORed together,
    /// periodic noise feeds back bit zero alone.
    /// </summary>
    private void ShiftNoise()
    {
        // Control bit 2 selects white noise.
        var feed = (_noiseControl & 4) != 0 ? ((_shift ^ (_shift >> 1)) & 1) : (_shift & 1);
        _shift = (_shift >> 1) | (feed << 14);
    }
}
