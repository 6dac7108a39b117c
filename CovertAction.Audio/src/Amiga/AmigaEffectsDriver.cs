using CovertAction.Platform;

namespace CovertAction.Audio.Amiga;

/// <summary>
/// The Amiga's sound effects: four voices, two on each stereo side, each
/// playing a raw 8-bit signed sample at the rate its period names.
/// </summary>
public sealed class AmigaEffectsDriver : ISoundDriver, IPcmSource
{
    public const int Voices = 4;
    public const int MaximumVolume = 64;
    public const int ScreenWidth = 320;

    // One handler's sample at full scale barely tops its neighbour's otherwise,
    // and the two stereo sides of a cue add where extra cues layer up.
    private const double VoiceGain = 0.75;

    // 20 pixels per band, sixteen bands.
    private const int PanStep = 20;

    // Each side plays at full volume on its own half of the screen and falls
    // off band by band across the other half.
    private static readonly int[] Divisors = [256, 341, 409, 512, 682, 1024, 2048, 16384];

    private readonly AmigaSoundBanks _banks;
    private readonly int _sampleRate;
    private readonly bool _lowPass;
    private readonly double _filterAlpha;

    /// <summary>
    /// Voices 0 and 2 mix into the left side and voices 1 and 3 into the right. Both Render and
    /// Play depend on this layout.
    /// </summary>
    private readonly Voice[] _voices = [new Voice(), new Voice(), new Voice(), new Voice()];

    private double _filteredLeft;
    private double _filteredRight;
    private AmigaBank? _bank;
    private bool _paused;
    private readonly object _lock = new();

    /// <summary>
    /// The Amiga's own loudness: a 4.9 kHz one-pole low-pass standing in for its
    /// output filter. Off, the samples come out raw.
    /// </summary>
    public AmigaEffectsDriver(AmigaSoundBanks banks, int sampleRate, bool lowPass = true)
    {
        _banks = banks;
        _sampleRate = sampleRate;
        _lowPass = lowPass;

        const double Cutoff = 4900.0;
        double rc = 1.0 / (2.0 * Math.PI * Cutoff);
        // This is alpha = dt / (RC + dt). At 44100 Hz, RC is 32.5 µs and dt is 22.7 µs, which
        // gives an alpha of about 0.41.
        _filterAlpha = 1.0 / sampleRate / (rc + 1.0 / sampleRate);
    }

    /// <summary>
    /// The bank every cue sounds from. Setting it stops every voice; null plays nothing.
    /// </summary>
    public AmigaBank? Bank
    {
        get { lock (_lock) { return _bank; } }
        // Assigning any value stops every voice and lifts a pause, even when the value is the same
        // bank.
        set { lock (_lock) { StopAll(); _bank = value; } }
    }

    public bool Playing
    {
        get { lock (_lock) { return _voices.Any(v => v.Busy); } }
    }

    /// <summary>
    /// What one stereo side of a handler's volume comes out at for a sound at
    /// screen x 0-319: the volume times 256 over the divisor of the sound's band
    /// for that side, clamped at 64.
    /// </summary>
    public static int SideVolume(int volume, int x, bool left)
    {
        // There are 16 bands of 20 pixels, and x is clamped first so out-of-range positions use
        // the edge bands. The left side stays at divisor 256 for bands 0 to 8, and the right side
        // for bands 7 to 15.
        int band = Math.Clamp(x, 0, ScreenWidth - 1) / PanStep;
        int index = left ? band - 8 : 7 - band;
        int divisor = Divisors[Math.Clamp(index, 0, Divisors.Length - 1)];
        // For example, volume 63 at x 319 is in band 15, so the left side gets 63 * 256 / 16384 =
        // 0 and the right side gets 63.
        return Math.Min(MaximumVolume, (volume << 8) / divisor);
    }

    /// <summary>
    /// The voice a handler of this channel and this priority gets: the first if
    /// idle, else the second if idle, else the one of the two playing the lower
    /// priority, which it replaces only when its own priority is no lower.
    /// </summary>
    private int ChooseVoice(int first, int second, int priority)
    {
        if (!_voices[first].Busy)
        {
            return first;
        }

        if (!_voices[second].Busy)
        {
            return second;
        }

        (int candidate, int candidatePriority) = _voices[first].Priority < _voices[second].Priority
            ? (first, _voices[first].Priority)
            : (second, _voices[second].Priority);

        // When both priorities are equal, the second voice is the candidate. A result of -1 means
        // this side of the cue is dropped. Each side is chosen on its own, so a cue may sound on
        // only one side.
        return candidatePriority <= priority ? candidate : -1;
    }

    public void Play(AmigaEffect effect, int id, int volume, int x = 160, int periodOffset = 0)
    {
        lock (_lock)
        {
            // Voices 0 and 2 are the left side, 1 and 3 the right.
            Start(ChooseVoice(0, 2, effect.Priority), effect.Left, effect, id, SideVolume(volume, x, left: true), periodOffset);
            Start(ChooseVoice(1, 3, effect.Priority), effect.Right, effect, id, SideVolume(volume, x, left: false), periodOffset);
        }
    }

    private void Start(int voice, AmigaSample sample, AmigaEffect effect, int id, int volume, int periodOffset)
    {
        // A voice of -1 means both voices on this side are busy at a higher priority.
        if (voice >= 0)
        {
            _voices[voice].Start(sample, effect.Priority, id, volume, periodOffset);
        }
    }

    /// <summary>
    /// Plays the current bank's cue for a command: 0 stops every voice, 37
    /// silences the output and 38 lets it sound again. The further parameters
    /// are not used.
    /// </summary>
    public void PlaySound(int effect)
    {
        Command(effect);
    }

    public void PlaySound(int effect, int parameter)
    {
        Command(effect);
    }

    public void PlaySound(int effect, int mode, int variant)
    {
        Command(effect);
    }

    private void Command(int command)
    {
        lock (_lock)
        {
            switch (command)
            {
                case 0:
                    StopAll();
                    break;
                case 37:
                    _paused = true;
                    break;
                case 38:
                    _paused = false;
                    break;
                default:
                    // Find rules out None rows, so the index is never negative here. The count
                    // check skips rows that point past the end of a shorter bank.
                    if (_bank is { } bank && AmigaEffectMap.Find(bank, command) is { Index: var index } row
                        && index < _banks.Of(bank).Effects.Count)
                    {
                        // The voice's Id records the bank index, not the command number.
                        Play(_banks.Of(bank).Effects[index], row.Index, row.Volume, row.PanX);
                    }

                    break;
            }
        }
    }

    private void StopAll()
    {
        foreach (var voice in _voices)
        {
            voice.Stop();
        }

        // Because pause is cleared here, command 0 or a bank change also ends a pause set by 37.
        _paused = false;
    }

    public void Render(Span<short> interleavedStereo)
    {
        lock (_lock)
        {
            // While paused, the voices do not advance and the filter state is kept, so playback
            // resumes exactly where it stopped.
            if (_paused)
            {
                // Paused, the output is silent.
                interleavedStereo.Clear();
                return;
            }

            // If the buffer has an odd length, its last element is left unwritten.
            for (int i = 0; i + 1 < interleavedStereo.Length; i += 2)
            {
                double left = 0;
                double right = 0;

                for (int v = 0; v < Voices; v++)
                {
                    double sample = _voices[v].Next(_sampleRate);

                    if (v is 0 or 2)
                    {
                        left += sample;
                    }
                    else
                    {
                        right += sample;
                    }
                }

                // With two voices at full scale, the sum of about 1.98 becomes 1.49 after the
                // gain, and the clamp below then limits it.
                left *= VoiceGain;
                right *= VoiceGain;

                if (_lowPass)
                {
                    // The filter state carries over between Render calls, so block edges leave no
                    // seam.
                    _filteredLeft += _filterAlpha * (left - _filteredLeft);
                    _filteredRight += _filterAlpha * (right - _filteredRight);
                    left = _filteredLeft;
                    right = _filteredRight;
                }

                // Clamping before the cast makes overflow saturate rather than wrap around.
                interleavedStereo[i] = (short)Math.Clamp(left * 32767.0, short.MinValue, short.MaxValue);
                interleavedStereo[i + 1] = (short)Math.Clamp(right * 32767.0, short.MinValue, short.MaxValue);
            }
        }
    }

    /// <summary>Whether a voice is playing, at what priority and for which id.</summary>
    public (bool Busy, int Priority, int Id) VoiceState(int voice)
    {
        lock (_lock)
        {
            return (_voices[voice].Busy, _voices[voice].Priority, _voices[voice].Id);
        }
    }

    private sealed class Voice
    {
        private AmigaSample? _sample;
        private double _position;
        private double _step;
        private int _passesLeft;
        private int _volume;

        public bool Busy => _sample is not null;

        public int Priority { get; private set; }

        public int Id { get; private set; } = -1;

        public void Start(AmigaSample sample, int priority, int id, int volume, int periodOffset)
        {
            // A period below 124 is raised to 124, whatever the offset.
            int period = Math.Max(sample.Period + periodOffset, 124);

            // An empty sample leaves the voice idle, even though Priority and Id below still take
            // their new values.
            _sample = sample.Data.Length == 0 ? null : sample;
            _position = 0;
            _volume = volume;
            Priority = priority;
            Id = id;
            _step = GmcPlayer.VoiceRate(period);
            // A Passes value of 0 or 1 plays the sample once, since the pass counter is
            // decremented before it is tested.
            _passesLeft = sample.Passes;
        }

        public void Stop()
        {
            _sample = null;
            Priority = 0;
            Id = -1;
        }

        public double Next(int outputRate)
        {
            var sample = _sample;

            if (sample is null)
            {
                return 0;
            }

            sbyte[] data = sample.Data;
            int whole = (int)_position;
            double fraction = _position - whole;
            // On the last frame, an endless sample interpolates toward frame 0, and any other
            // sample holds its last frame.
            int next = whole + 1 < data.Length ? whole + 1 : (sample.Endless ? 0 : whole);
            // Dividing by 128 maps -128..127 onto -1..0.99.
            double raw = (data[whole] + ((data[next] - data[whole]) * fraction)) / 128.0;

            _position += _step / outputRate;

            if (_position >= data.Length)
            {
                if (sample.Endless || --_passesLeft > 0)
                {
                    // Subtracting the length, instead of resetting to 0, keeps the fractional
                    // overshoot so the loop keeps its pitch.
                    _position -= data.Length;
                }
                else
                {
                    Stop();
                }
            }

            // A volume of 64 is unity gain.
            return raw * (_volume / (double)MaximumVolume);
        }
    }
}
