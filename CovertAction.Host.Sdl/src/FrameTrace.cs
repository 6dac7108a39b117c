using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace CovertAction.Host.Sdl;

/// <summary>
/// Writes one line for every frame shown: the time between one frame's presentation and the next,
/// how much of that was game code and how much was spent showing the screen, what was asked of the
/// waits and what they took, how long conversion, upload and presentation took, the polls and keys
/// taken, the garbage collector's pauses, and the key and sound callback timings of that frame.
/// </summary>
/// <remarks>
/// Sound callbacks arrive on the audio device's thread, which is why their statistics sit under a lock.
/// The statistics written when the trace is disposed summarise every column.
/// </remarks>
internal sealed class FrameTrace : IDisposable
{
    /// <summary>
    /// Multiplying a Stopwatch tick difference by this gives milliseconds, whatever the timer's
    /// frequency.
    /// </summary>
    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

    private readonly StreamWriter _writer;
    private readonly long _sdlOffset;
    private readonly long _start = Stopwatch.GetTimestamp();
    private readonly ConcurrentQueue<string> _audio = new();
    private readonly List<double> _latencies = [];
    private readonly Queue<long> _arrivals = new();
    private readonly List<long> _taken = [];
    private readonly List<double> _gaps = [], _games = [], _shows = [], _oversleeps = [], _frameWaits = [], _starts = [], _allLatencies = [], _callbacks = [], _callbackGaps = [];
    private readonly Dictionary<string, (int Frames, double From, double To)> _parts = new();
    private TimeSpan _gcBefore = GC.GetTotalPauseDuration();
    private double _gcTotal, _asked, _slept, _waitTicks;
    private int _polls, _keysTaken, _frames, _textFrames, _gcFrames, _lateCallbacks;
    private long _lastPresent, _lastStart, _lastCallback;
    private string _part = "start";

    private FrameTrace(string path)
    {
        // Nothing is flushed per line, so lines reach the file only when the buffer fills or on
        // Dispose.
        _writer    = new StreamWriter(path, append: false) { AutoFlush = false };
        // This is Stopwatch time minus SDL time, in Stopwatch ticks. Adding it to a converted SDL
        // timestamp puts that timestamp on the Stopwatch clock. At 10,000,000 ticks a second, 2e9
        // ns becomes 20,000,000 ticks.
        _sdlOffset = Stopwatch.GetTimestamp() - (long)(SdlNative.SDL_GetTicksNS() / 1e9 * Stopwatch.Frequency);
        _lastPresent = _lastStart = _start;
        _writer.WriteLine("# COVERT_FRAME_TRACE: t gap game ask slept conv upload show polls keys gc sgap | key latencies | sound callbacks (ms)");
    }

    /// <summary>A trace written to the file the environment names, if it names one.</summary>
    /// <returns>null when no trace was asked for.</returns>
    public static FrameTrace FromEnvironment() => Environment.GetEnvironmentVariable("COVERT_FRAME_TRACE") is { Length: > 0 } path ? new FrameTrace(path) : null;

    public void Mark(string text)
    {
        _writer.WriteLine($"# {Now().ToString("F1", CultureInfo.InvariantCulture)} {text}");
        // A mark starting "part " also names the part that later frames count towards.
        if (text.StartsWith("part ", StringComparison.Ordinal))
            _part = text[5..];
    }

    /// <summary>Records a wait: what was asked for and what it took.</summary>
    public void Slept(double asked, long start, bool frame = false)
    {
        // The overshoot is elapsed minus asked. Frame waits are kept in their own list so they do
        // not mix with other waits.
        var elapsed = Stopwatch.GetTimestamp() - start;
        _asked += asked;
        _waitTicks += elapsed;
        _slept += elapsed * TicksToMs;
        (frame ? _frameWaits : _oversleeps).Add(elapsed * TicksToMs - asked);
    }

    public void Polled() => _polls++;

    /// <summary>Records when a key arrived (SDL_GetTicksNS clock), or now when the event does not say.</summary>
    public void KeyArrived(ulong sdlNanoseconds)
    {
        // A zero timestamp means the event gave no time, so the arrival counts as now.
        _arrivals.Enqueue(sdlNanoseconds == 0 ? Stopwatch.GetTimestamp() : _sdlOffset + (long)(sdlNanoseconds / 1e9 * Stopwatch.Frequency));
    }

    public void KeyTaken()
    {
        _keysTaken++;
        // Keys are matched to arrivals first in, first out. A key taken with no arrival left
        // counts from now.
        _taken.Add(_arrivals.TryDequeue(out var arrived) ? arrived : Stopwatch.GetTimestamp());
    }

    /// <summary>Writes the line for a frame just presented and adds it to the statistics.</summary>
    public void Frame(bool text, long start, long converted, long uploaded, long presented)
    {
        var gap  = (presented - _lastPresent) * TicksToMs;
        var show = (presented - start) * TicksToMs;
        // Game time is whatever the gap leaves after showing and waiting. A 16.7 ms gap with 3.0
        // ms showing and 10.0 ms of waits gives 3.7 ms.
        var game = gap - show - _waitTicks * TicksToMs;
        var gcNow = GC.GetTotalPauseDuration();
        // This is only the pause time since the previous frame, because the baseline moves on each
        // frame.
        var gc = (gcNow - _gcBefore).TotalMilliseconds;
        _gcBefore = gcNow;

        // Latency runs from a key's arrival to the presentation of the frame after it was taken.
        _latencies.Clear();
        foreach (var taken in _taken)
            _latencies.Add((presented - taken) * TicksToMs);
        _taken.Clear();

        // The columns are in the order of the header written by the constructor.
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{(presented - _start) * TicksToMs:F2} {gap:F2} {game:F2} {_asked:F0} {_slept:F2} {(converted - start) * TicksToMs:F2} {(uploaded - converted) * TicksToMs:F2} {(presented - uploaded) * TicksToMs:F2} {_polls} {_keysTaken} {gc:F2} {(start - _lastStart) * TicksToMs:F2}");
        if (text)
            line += " text";
        if (_latencies.Count > 0)
            line += " | keys " + string.Join(",", _latencies.Select(l => l.ToString("F1", CultureInfo.InvariantCulture)));
        var sounds = new List<string>();
        // This drains every sound entry queued since the last frame, so each callback appears on
        // exactly one line.
        while (_audio.TryDequeue(out var sound))
            sounds.Add(sound);
        if (sounds.Count > 0)
            line += " | sound " + string.Join(",", sounds);
        _writer.WriteLine(line);

        _frames++;
        if (text)
            _textFrames++;
        _gaps.Add(gap);
        _starts.Add((start - _lastStart) * TicksToMs);
        _lastStart = start;
        _games.Add(game);
        _shows.Add(show);
        _allLatencies.AddRange(_latencies);
        if (gc > 0)
        {
            _gcFrames++;
            _gcTotal += gc;
        }
        var at = (presented - _start) * TicksToMs;
        // Each part keeps its frame count and the times of its first and latest frames.
        _parts[_part] = _parts.TryGetValue(_part, out var part) ? (part.Frames + 1, part.From, at) : (1, at, at);
        _lastPresent = presented;
        // Waits, polls and keys are per frame, so they start again from zero.
        _asked = _slept = _waitTicks = 0;
        _polls = _keysTaken = 0;
    }

    /// <summary>Records a sound callback, called from the audio device's thread.</summary>
    public void AudioCallback(long start, int frames, int rate)
    {
        var took = (Stopwatch.GetTimestamp() - start) * TicksToMs;
        // The first callback has no gap, and a zero gap is left out of the gap statistics.
        var gap = _lastCallback == 0 ? 0 : (start - _lastCallback) * TicksToMs;
        _lastCallback = start;
        var expected = 1000.0 * frames / rate;
        // A callback is late when its gap exceeds one and a half buffer periods. For 1024 frames
        // at 48000 Hz the period is 21.33 ms, so late means over 32 ms.
        var late = gap > 1.5 * expected && _callbacks.Count > 0;
        // Dispose reads these lists from the game's thread while callbacks add to them.
        lock (_callbacks)
        {
            _callbacks.Add(took);
            if (gap > 0)
                _callbackGaps.Add(gap);
            if (late)
                _lateCallbacks++;
        }
        _audio.Enqueue(string.Create(CultureInfo.InvariantCulture, $"{took:F2}/{gap:F1}{(late ? "!" : "")}"));
    }

    private double Now() => (Stopwatch.GetTimestamp() - _start) * TicksToMs;

    private static string Percentiles(List<double> values)
    {
        if (values.Count == 0)
            return "none";
        var sorted = values.Order().ToArray();
        // The index is the fraction times the count, rounded down and capped at the last element.
        // With 10 values, p50 is element 5 and p99 is element 9.
        double At(double fraction) => sorted[Math.Min(sorted.Length - 1, (int)(fraction * sorted.Length))];
        return string.Create(CultureInfo.InvariantCulture,
            $"n {sorted.Length}, mean {sorted.Average():F2}, p50 {At(0.5):F2}, p90 {At(0.9):F2}, p99 {At(0.99):F2}, max {sorted[^1]:F2}");
    }

    /// <summary>Writes the summary and closes the file.</summary>
    public void Dispose()
    {
        _writer.WriteLine("# summary");
        _writer.WriteLine($"# frames {_frames} (text {_textFrames}) in {Now() / 1000:F1} s");
        foreach (var (name, part) in _parts)
        {
            var seconds = (part.To - part.From) / 1000;
            // A part with one frame has no span, so its rate prints as 0.
            _writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"#   part {name}: {part.Frames} frames, {(seconds > 0 ? part.Frames / seconds : 0):F1} a second"));
        }
        _writer.WriteLine("# gap between frames: " + Percentiles(_gaps));
        _writer.WriteLine("# game code in a gap:  " + Percentiles(_games));
        _writer.WriteLine("# showing a frame:     " + Percentiles(_shows));
        _writer.WriteLine("# between frame starts: " + Percentiles(_starts));
        _writer.WriteLine("# a wait's overshoot:  " + Percentiles(_oversleeps));
        _writer.WriteLine("# a frame wait's:      " + Percentiles(_frameWaits));
        _writer.WriteLine("# key to screen:       " + Percentiles(_allLatencies));
        lock (_callbacks)
        {
            _writer.WriteLine("# sound callback:      " + Percentiles(_callbacks));
            _writer.WriteLine("# between callbacks:   " + Percentiles(_callbackGaps) + $", late {_lateCallbacks}");
        }
        // The collection counts cover the whole process, not just the time traced.
        _writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"# gc: {_gcFrames} frames with a pause, {_gcTotal:F1} ms in all; collections {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}"));
        _writer.Dispose();
    }
}
