using CovertAction.Audio.Speaker;

namespace CovertAction.Audio.Synthesis;

/// <summary>The PC speaker: channel 2 of the 8253 timer as a square wave, gated onto the speaker.</summary>
/// <remarks>
/// <para>A divisor of zero counts as 0x10000. In square-wave mode the counter spends the larger half of its
/// count high and the rest low. While the speaker is connected its level follows the counter; otherwise it is
/// silent.</para>
/// <para>The output is high-passed, so a level held by the speaker decays to silence rather than staying as a
/// constant offset.</para>
/// </remarks>
/// <param name="sampleRate">The output rate.</param>
public sealed class SpeakerVoice(int sampleRate) : ISpeaker, ISoundSynth
{
    /// <summary>The second 8253 counter's input clock, in counts a second.</summary>
    public const int TimerClock = 1_193_182;

    /// <summary>The output level of a speaker held fully high or low.</summary>
    private const int Amplitude = 6000;

    /// <summary>The feedback coefficient of the one-pole high-pass on the output.</summary>
    private const double HighPass = 0.997;

    // The timer cycles a frame covers are computed from the frame count each time, so their rounding never
    // accumulates.
    private long _frame;
    /// <summary>
    /// Set by the first divisor after StartTone; until then the output holds its level.
    /// </summary>
    private bool _counting;
    private bool _high = true;
    /// <summary>
    /// Timer cycles left in the current half-wave.
    /// </summary>
    private long _left;

    /// <summary>The reload waiting for the current half-wave to finish, or zero for none.</summary>
    private int _pending;

    /// <summary>Whether the speaker is connected, and so whether the output follows the counter.</summary>
    private bool _connected;

    /// <summary>The count the counter reloads with.</summary>
    private int _divisor = 65536;

    private double _lastInput;
    private double _lastOutput;

    /// <inheritdoc/>
    public bool Connected => _connected;

    /// <summary>Stops the counter, so the next divisor starts a fresh tone from its high half.</summary>
    public void StartTone()
    {
        _counting = false;
        _high = true;
        _pending = 0;
    }

    public void SetDivisor(ushort divisor)
    {
        // Zero is 0x10000 to the counter.
        var reload = divisor == 0 ? 0x10000 : divisor;

        // While counting, a new divisor takes effect when the current half-wave ends.
        if (_counting)
        {
            // Taken at the next half-wave boundary in Level.
            _pending = reload;
        }
        else
        {
            _divisor = reload;
            _counting = true;
            Restart();
        }
    }

    public void Connect()
    {
        // Only a fresh connection restarts the half-wave; connecting while already connected keeps
        // its place.
        if (!_connected && _counting)
            Restart();

        _connected = true;
    }

    public void Disconnect() => _connected = false;

    /// <summary>Starts a new high half, taking any pending divisor first.</summary>
    private void Restart()
    {
        if (_pending != 0)
        {
            _divisor = _pending;
            _pending = 0;
        }

        _high = true;
        _left = Half();
    }

    /// <summary>
    /// An odd divisor gives the high half the extra cycle: 5 is 3 high and 2 low.
    /// </summary>
    private long Half() => _high ? (_divisor + 1) / 2 : _divisor / 2;

    public void Render(Span<short> interleavedStereo)
    {
        for (var i = 0; i + 1 < interleavedStereo.Length; i += 2)
        {
            // The timer cycles between the start of this frame and the start of the next.
            var first = _frame * TimerClock / sampleRate;
            var last = ++_frame * TimerClock / sampleRate;

            // Level is evaluated only while connected, so the counter does not advance while the
            // speaker is disconnected; Connect restarts it.
            var target = _connected ? Amplitude * Level(last - first) : 0.0;

            // y[n] = x[n] − x[n−1] + R·y[n−1]: a one-pole high-pass that removes any constant level.
            _lastOutput = target - _lastInput + HighPass * _lastOutput;
            _lastInput = target;

            // With R = 0.997 a held level falls to about 37% in some 333 frames, about 7.6 ms at
            // 44,100 Hz.
            var sample = (short)Math.Clamp(Math.Round(_lastOutput), short.MinValue, short.MaxValue);
            interleavedStereo[i] = interleavedStereo[i + 1] = sample;
        }
    }

    /// <summary>The mean level of the square wave over the given number of timer cycles, advancing the counter.</summary>
    private double Level(long cycles)
    {
        // Without a running counter the speaker holds its last level.
        if (!_counting || !_connected)
            return _high ? 1 : -1;

        long high = 0, cyclesLeft = cycles;

        while (cyclesLeft > 0)
        {
            // A frame is split at half-wave ends; high counts high cycles minus low ones, so 10
            // high and 17 low give (10 − 17) / 27, about −0.26.
            var run = Math.Min(cyclesLeft, _left);
            high += _high ? run : -run;
            cyclesLeft -= run;
            _left -= run;

            if (_left == 0)
            {
                _high = !_high;

                // A pending divisor is taken at the toggle, before the next half is measured.
                if (_pending != 0)
                {
                    _divisor = _pending;
                    _pending = 0;
                }

                _left = Half();
            }
        }

        return (double)high / cycles;
    }
}
