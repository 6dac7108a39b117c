using CovertAction.Platform;

namespace CovertAction.Audio;

/// <summary>
/// A sound program and the device it writes to, run on a timer of their own: the game's requests become the
/// program's commands, and each stretch of output is rendered from the device with the program's timer
/// interrupts falling between its samples at the rate the program set, 1,193,182 / divisor a second.
/// </summary>
/// <remarks>
/// Requests come on the game's thread and <see cref="Render"/> on the audio thread, so both take one lock.
/// While nothing renders (an output that never asks), the timer keeps time by the clock instead, so the
/// program still moves on.
/// </remarks>
public sealed class ClockedSoundDriver : ISoundDriver, IPcmSource
{
    /// <summary>The interrupt timer's input clock, in counts a second.</summary>
    public const int TimerClock = 1_193_182;

    /// <summary>How long no output may ask for samples before the clock keeps the timer's time.</summary>
    private const double IdleMilliseconds = 250;

    private readonly int _sampleRate;
    private readonly IClock _clock;
    private readonly ISoundProgram _program;
    private readonly ISoundSynth _synth;
    private readonly Action<SoundDeviceEvent>? _watch;
    private readonly object _lock = new();

    /// <summary>The count of the period in progress, 65536 (the BIOS's) until the program sets its own.</summary>
    private int _divisor = 0x10000;

    /// <summary>The count last set, which the timer takes up as the period in progress ends, as the PIT does.</summary>
    private int _nextDivisor = 0x10000;

    /// <summary>Timer counts since the last interrupt, times the sample rate, so frames add them exactly.</summary>
    private long _elapsed;

    /// <summary>When output was last rendered, or time last kept by the clock.</summary>
    private double _lastTime;

    /// <param name="sampleRate">The output rate.</param>
    /// <param name="clock">The clock that keeps the timer's time while nothing renders.</param>
    /// <param name="build">Makes the program on the timer it is given, and the device it renders from.</param>
    /// <param name="watch">Told of every timer setting and interrupt; null tells nobody.</param>
    public ClockedSoundDriver(int sampleRate, IClock clock, Func<ISoundTimer, (ISoundProgram, ISoundSynth)> build,
        Action<SoundDeviceEvent>? watch)
    {
        _sampleRate = sampleRate;
        _clock = clock;
        _watch = watch;
        (_program, _synth) = build(new Timer(this));
        _lastTime = clock.PreciseMilliseconds;
        _program.Start();
    }

    public void PlaySound(int effect) => PlaySound(effect, 0, 0);

    public void PlaySound(int effect, int parameter) => PlaySound(effect, parameter, 0);

    public void PlaySound(int effect, int mode, int variant)
    {
        lock (_lock)
        {
            KeepTime();
            _program.Play(effect, mode, variant);
        }
    }

    /// <inheritdoc/>
    public void Render(Span<short> interleavedStereo)
    {
        lock (_lock)
        {
            _lastTime = _clock.PreciseMilliseconds;
            Run(interleavedStereo, interleavedStereo.Length / 2);
            // An odd final element is silence.
            if (interleavedStereo.Length % 2 != 0)
                interleavedStereo[^1] = 0;
        }
    }

    /// <summary>Runs the timer over the time the clock has moved on while no output asked for samples.</summary>
    private void KeepTime()
    {
        double now = _clock.PreciseMilliseconds;
        if (now - _lastTime < IdleMilliseconds)
            return;
        Run([], (long)((now - _lastTime) * _sampleRate / 1000));
        _lastTime = now;
    }

    /// <summary>
    /// Passes the given number of frames, rendering them into the output unless it is empty, with each
    /// interrupt run once the frames before it are rendered.
    /// </summary>
    private void Run(Span<short> output, long frames)
    {
        long done = 0;
        while (done < frames)
        {
            long period = (long)_divisor * _sampleRate;
            // Each frame is TimerClock of the scaled counts; the interrupt comes after the frame that
            // reaches the period.
            long untilInterrupt = Math.Max(0, (period - _elapsed + TimerClock - 1) / TimerClock);
            long run = Math.Min(frames - done, untilInterrupt);
            if (!output.IsEmpty)
                _synth.Render(output.Slice((int)done * 2, (int)run * 2));
            done += run;
            _elapsed += run * TimerClock;
            if (_elapsed >= period)
            {
                // The rest carries into the next period, so the rate holds on average.
                _elapsed -= period;
                _divisor = _nextDivisor;
                _watch?.Invoke(new SoundDeviceEvent(SoundDeviceEventKind.TimerTick));
                _program.TimerInterrupt();
                _watch?.Invoke(new SoundDeviceEvent(SoundDeviceEventKind.TimerTickEnd));
            }
        }
    }

    /// <summary>The timer the program programs; a divisor of 0 counts as 65536. A new divisor takes effect
    /// from the next interrupt on.</summary>
    private sealed class Timer(ClockedSoundDriver driver) : ISoundTimer
    {
        public void SetInterruptDivisor(int divisor)
        {
            driver._watch?.Invoke(new SoundDeviceEvent(SoundDeviceEventKind.TimerRate, divisor));
            driver._nextDivisor = divisor == 0 ? 0x10000 : divisor;
        }
    }
}
