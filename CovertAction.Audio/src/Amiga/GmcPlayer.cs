namespace CovertAction.Audio.Amiga;

using CovertAction.Platform;

/// <summary>
/// Plays a GMC module.
/// </summary>
/// <remarks>
/// <para>
/// The four voices are one per channel, and each row of a pattern gives every channel its note as a
/// <i>period value</i> — a number of hardware clocks — which <see cref="GmcCell.Period"/> holds as
/// read out of the file.
/// </para>
/// <para>
/// The clock is Paula's, <see cref="PaulaClock"/> cycles per second, so a voice plays its sample at
/// <c>PaulaClock / period</c> hertz.
/// </para>
/// </remarks>
public sealed class GmcPlayer : IPcmSource
{
    /// <summary>Paula's clock, in cycles per second.</summary>
    public const double PaulaClock = 3.546895e6;

    /// <summary>ProTracker's tick rate — the Amiga's timer interrupt, 50 a second in Europe.</summary>
    public const int TicksPerSecond = 50;

    /// <summary>The speed a tune starts at, in ticks to a row.</summary>
    public const int DefaultSpeed = 6;

    /// <summary>The cell command that sets the speed to its parameter.</summary>
    public const int SetSpeedCommand = 8;

    /// <summary>The output filter's cut-off, in hertz.</summary>
    public const double LowPassHz = 4900;

    private readonly GmcTune _tune;
    private readonly int _sampleRate;
    private readonly bool _loops;
    private readonly Voice[] _voices = [new(), new(), new(), new()];

    // The output filter's state, carried from one call to the next rather than starting at zero.
    private readonly bool _lowPass;
    private readonly double _filterAlpha;
    private double _filteredLeft, _filteredRight;

    private long _frame;
    private long _tickCount;
    private int _order, _row, _ticksLeftInRow;

    /// <summary>
    /// A tune, the rate to play it at, and whether its order list runs from the top when it comes
    /// to the end.
    /// </summary>
    /// <param name="tune">The tune to play.</param>
    /// <param name="sampleRate">The output rate.  Every voice's own rate is worked out from this and its period.</param>
    /// <param name="loops">
    /// True repeats the tune from the top; false plays it once and stops.
    /// </param>
    /// <param name="lowPass">
    /// True rolls the output off above <see cref="LowPassHz"/>.
    /// </param>
    public GmcPlayer(GmcTune tune, int sampleRate, bool loops, bool lowPass = true)
    {
        _tune = tune;
        _sampleRate = sampleRate;
        _loops = loops;
        _lowPass = lowPass;

        // A one-pole low-pass, y[n] = y[n-1] + alpha * (x[n] - y[n-1]), cut off at LowPassHz.
        double rc = 1 / (2 * Math.PI * LowPassHz);
        // alpha = dt / (RC + dt) with dt = 1 / sampleRate; at 44100 Hz, dt ≈ 22.7 µs and RC ≈ 32.5
        // µs, so alpha ≈ 0.41.
        _filterAlpha = 1d / sampleRate / (rc + 1d / sampleRate);

        Speed = DefaultSpeed;
    }

    /// <summary>True once a tune that does not loop has come to its end.</summary>
    public bool IsFinished { get; private set; }

    /// <summary>The current speed, in ticks to a row.  It starts at <see cref="DefaultSpeed"/>, and a set-speed command changes it.</summary>
    public int Speed { get; private set; }

    /// <summary>The position in the order list.</summary>
    public int Order => _order;

    /// <summary>The row within the pattern.</summary>
    public int Row => _row;

    /// <summary>The ticks played so far.</summary>
    public long Ticks => _tickCount;

    /// <summary>The rate, in hertz, a voice plays its sample at for this period.</summary>
    public static double VoiceRate(int period) => PaulaClock / period;

    /// <summary>The period voice 0–3 is sounding now.</summary>
    public int PeriodOf(int voice) => _voices[voice].Period;

    /// <summary>The volume voice 0–3 is sounding now.</summary>
    public int VolumeOf(int voice) => _voices[voice].Volume;

    /// <summary>True while voice 0–3 has a sample alive and audible.</summary>
    public bool Sounds(int voice) => _voices[voice].Sounds;

    // How much of each voice is also heard on the other side.
    private const double CrossMix = 0.3;

    // Scales the four voices down before the mix is clipped to 16 bits.
    private const double OutputGain = 0.4;

    // An 8-bit sample's full scale and the hardware's full volume.
    private const double SampleFull = 128;
    private const double VolumeFull = 64;

    /// <inheritdoc/>
    public void Render(Span<short> interleavedStereo)
    {
        int frames = interleavedStereo.Length / 2;
        int frame = 0;
        while (frame < frames)
        {
            // Once the tune has ended there is nothing left to compute.
            if (IsFinished)
            {
                interleavedStereo[(2 * frame)..].Clear();
                _frame += frames - frame;
                return;
            }

            // The tick that is due now comes first, and the frames run up to the next one.
            long tickAt = _tickCount * _sampleRate / TicksPerSecond;
            if (_frame >= tickAt)
            {
                Tick();
                _tickCount++;
                // Loops back to check for an end, or for another tick due at the same frame,
                // before any frame is drawn.
                continue;
            }

            int until = (int)Math.Min(frames - frame, tickAt - _frame);
            for (int i = 0; i < until; i++)
            {
                RenderFrame(out short l, out short r);
                interleavedStereo[2 * (frame + i)] = l;
                interleavedStereo[2 * (frame + i) + 1] = r;
            }

            _frame += until;
            frame += until;
        }
    }

    private void Tick()
    {
        // A row is started only when the last one has run out. At the end of a tune that does not
        // loop, the tick does nothing.
        if (_ticksLeftInRow == 0 && !StartRow()) return;

        // The row ends, not begins, on its last tick - so the notes are read on the first one, and
        // a row's duration is what its speed says it is.
        if (--_ticksLeftInRow == 0 && ++_row == GmcTune.RowsPerPattern) { _row = 0; _order++; }
    }

    private bool StartRow()
    {
        if (!HasPattern())
        {
            if (!_loops) { IsFinished = true; return false; }

            // The loop goes all the way back to the top.
            _order = 0;
            _row = 0;
            // A speed set on the previous pass does not carry into the next one.
            Speed = DefaultSpeed;
            // A tune with no pattern at its first order ends even when it loops.
            if (!HasPattern()) { IsFinished = true; return false; }
        }

        int pattern = _tune.Orders[_order];
        int newSpeed = 0;
        for (int v = 0; v < _voices.Length; v++)
        {
            GmcCell cell = _tune.Cell(pattern, _row, v);
            _voices[v].Play(cell, _tune.Samples);
            // Only a nonzero parameter sets the speed; when several voices set it, the
            // highest-numbered voice wins.
            if (cell.Command == SetSpeedCommand && cell.Parameter != 0) newSpeed = cell.Parameter;
        }

        if (newSpeed != 0) Speed = newSpeed;
        _ticksLeftInRow = Speed;
        return true;
    }

    /// <summary>
    /// False past the end of the order list, at its end marker (63), or at a pattern the tune does not have.
    /// </summary>
    private bool HasPattern() =>
        _order < _tune.Orders.Count
        && _tune.Orders[_order] != GmcTune.EndPattern
        && _tune.Orders[_order] < _tune.PatternCount;

    private void RenderFrame(out short left, out short right)
    {
        const int channels = 4;

        // The four channels, folded to a Left and Right pair: channels 0 and 3 to the left,
        // 1 and 2 to the right, each also heard at CrossMix on the other side.
        double sumLeft = 0, sumRight = 0;
        for (int v = 0; v < channels; v++)
        {
            double sample = _voices[v].Next(_sampleRate, _tune.Samples);
            if (v is 0 or 3) { sumLeft += sample; sumRight += sample * CrossMix; }
            else { sumRight += sample; sumLeft += sample * CrossMix; }
        }

        sumLeft *= OutputGain;
        sumRight *= OutputGain;
        if (_lowPass)
        {
            // The same filter on both sides, and its state carried between frames.
            _filteredLeft += _filterAlpha * (sumLeft - _filteredLeft);
            _filteredRight += _filterAlpha * (sumRight - _filteredRight);
            sumLeft = _filteredLeft;
            sumRight = _filteredRight;
        }

        // At full volume, two voices on one side plus two at CrossMix sum to 2.6, and times
        // OutputGain that is 1.04, so loud passages clip.
        left = (short)Math.Clamp(sumLeft * 32767, -32768, 32767);
        right = (short)Math.Clamp(sumRight * 32767, -32768, 32767);
    }

    private sealed class Voice
    {
        private double _position;
        private bool _ended;

        // -1 when the voice has no sample.
        private int _sample = -1;

        public int Period { get; private set; }
        public int Volume { get; private set; }

        public bool Sounds => _sample >= 0 && Period > 0 && Volume > 0 && !_ended;

        public void Play(GmcCell cell, IReadOnlyList<GmcSample> samples)
        {
            if (cell.IsNoteCut)
            {
                // A note cut silences the voice; the period stays.
                Volume = 0;
                // With no sample, a later note alone stays silent until a cell names an instrument
                // again.
                _sample = -1;
                return;
            }

            // Sample numbers count from 1; 0 or a number above the instrument count keeps the
            // current instrument.
            if (cell.Sample != 0 && cell.Sample <= samples.Count)
            {
                // A new instrument replaces the old one, at its own volume.
                _sample = cell.Sample - 1;
                // The volume is reset even without a note, and the sample is not restarted.
                Volume = samples[_sample].Volume;
            }

            // A note sets the period and restarts the sample.
            if (cell.Period != 0)
            {
                Period = cell.Period;
                _position = 0;
                _ended = false;
            }
        }

        /// <summary>The voice's next sample, in −1…1 — 8-bit signed over 128, times the volume over 64.</summary>
        public double Next(int outputRate, IReadOnlyList<GmcSample> samples)
        {
            if (!Sounds) return 0;

            GmcSample sample = samples[_sample];
            sbyte[] data = sample.Data;
            if (data.Length == 0) return 0;

            int index = (int)_position;
            double fraction = _position - index;
            int next = index + 1;
            // At the last byte a looping sample blends towards its loop start, while one that does
            // not loop holds its last byte.
            if (next >= data.Length) next = sample.Loops ? sample.LoopStart : index;
            // A byte of 64 at volume 32 gives 64/128 × 32/64 = 0.25.
            double value = (data[index] + ((data[next] - data[index]) * fraction)) / SampleFull * (Volume / VolumeFull);

            // Period 428 runs at 3546895 / 428 ≈ 8287 Hz, which is a step of about 0.188 bytes a
            // frame at 44100 Hz.
            _position += VoiceRate(Period) / outputRate;
            if (_position >= data.Length)
            {
                // The modulo keeps a step longer than the loop inside it: with a loop start of 100
                // and a length of 20, position 125 goes to 105.
                if (sample.Loops)
                {
                    // Wraps within the loop.
                    _position = sample.LoopStart + ((_position - sample.LoopStart) % sample.LoopLength);
                }
                else
                {
                    // The position is left past the end. Sounds turns false, so Next returns
                    // before indexing until a note restarts the voice.
                    _ended = true;
                }
            }
            return value;
        }
    }
}
