using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CovertAction.Platform;

namespace CovertAction.Host.Sdl;

/// <summary>
/// The game's sound out: SDL's audio stream on the machine's own device, resampled and converted
/// by SDL to whatever the machine can play. The 44.1 kHz 16-bit stereo mix the player makes is
/// all the game knows. See docs/SOUND.adoc.
/// </summary>
internal sealed class SdlAudioOutput : IPcmOutput, IDisposable
{
    // SDL's sample formats, written out because SDL's formats are enum values and this source
    // does not carry SDL's headers.
    private const uint AudioS16Sys = 0x8010;
    /// <summary>
    /// The two 32-bit formats are the only others Write converts to; any other device format falls
    /// back to 16-bit in TryOpen.
    /// </summary>
    private const uint AudioS32Sys = 0x8020;
    private const uint AudioF32Sys = 0x8120;

    // The block SDL is asked for: 1024 frames, 23.2 ms at 44.1 kHz. A device the driver will not
    // grant it to chooses another; what the buffer came to is what the note says.
    private const int AskedFrames = 1024;

    private readonly nint _stream;
    // Held only to keep the callback from being collected while SDL calls it.
    private readonly SdlNative.AudioStreamCallback? _callback;
    private readonly bool _queue;
    private readonly uint _format;
    private readonly nint _staging;
    private IPcmSource? _source;
    private short[] _buffer = Array.Empty<short>();
    private float[] _floats = Array.Empty<float>();
    private int[] _ints = Array.Empty<int>();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // The position is written on the sound thread and read by the tick; a long does not hold
    // still under a concurrent write.
    private readonly object _positionLock = new();
    /// <summary>
    /// Frames handed to SDL since the start, counted in stereo frames, not samples.
    /// </summary>
    private long _pulled;
    private long _pulledBefore;
    /// <summary>
    /// Ticks of _clock, the same units as Stopwatch.Frequency, which FramesPlayed divides by.
    /// </summary>
    private long _lastCallback;
    private long _lastPiece;
    private long _played;
    private int _peak;
    private Thread? _feeder;
    private volatile bool _closing;
    // The sample written to disk, the game's own and nothing added — COVERT_AUDIO_RECORD
    // names the file; docs/SOUND.adoc § 3.
    private readonly FileStream? _record;

    private SdlAudioOutput(nint stream, int sampleRate, int bufferFrames, SdlNative.AudioStreamCallback? callback,
        string driver, SdlAudioMode mode, uint format, string spec)
    {
        string? record = Environment.GetEnvironmentVariable("COVERT_AUDIO_RECORD");
        // FileMode.Create truncates a file left from an earlier run.
        if (record is not null && record.Length > 0) _record = new FileStream(record, FileMode.Create, FileAccess.Write);
        _stream = stream;
        SampleRate = sampleRate;
        BufferFrames = bufferFrames;
        _callback = callback;
        Driver = driver;
        Mode = mode;
        _queue = mode == SdlAudioMode.Queue;
        _format = format;
        Spec = spec;
        // One block in the written format, freed in Dispose only after the stream is destroyed.
        // Feed writes exactly this much at a time and Pull never writes more.
        _staging = Marshal.AllocHGlobal(BufferBytes);
    }

    /// <summary>
    /// Which way to open, asked for in the environment: Callback — the default — a callback SDL
    /// drains; Queue — a queue the feeder fills; Native — the callback on the device's own
    /// format. Anything but Queue or Native — nothing, or a mistake for either — is Callback.
    /// </summary>
    public static SdlAudioMode ModeAsked => Environment.GetEnvironmentVariable("COVERT_AUDIO_MODE")?.Trim().ToLowerInvariant() switch
    {
        "queue" => SdlAudioMode.Queue,
        "native" => SdlAudioMode.Native,
        _ => SdlAudioMode.Callback,
    };

    /// <summary>How the out was opened and what was asked of it, for the player to say once.</summary>
    public SdlAudioMode Mode { get; }

    /// <summary>SDL's name for what the out is, e.g. "pipewire" or "pulseaudio".</summary>
    public string Driver { get; }

    /// <summary>What was written and what SDL hands the device, as text.</summary>
    public string Spec { get; }

    /// <summary>
    /// The out, named for the player to confirm or deny without debug output: the path it is
    /// on, SDL's driver, what was written and what the device is handed over to.
    /// </summary>
    public string Description => $"SDL audio driver {Driver}, {Spec}";

    public long FramesPulled { get { lock (_positionLock) return _pulled; } }

    /// <summary>
    /// The loudest sample since the last call, then resets. Measured on every block rendered:
    /// the feeder's on the queue path, the callback's where a callback drains the stream.
    /// </summary>
    public int TakePeak() => Interlocked.Exchange(ref _peak, 0);

    /// <summary>Measured, not kept: SDL is asked each time.</summary>
    public string Status => SdlNative.SDL_AudioStreamDevicePaused(_stream) ? "paused" : "playing";

    public int SampleRate { get; }

    public int BufferFrames { get; }

    /// <summary>
    /// Bytes of one block: 1024 frames × 2 channels × 2 bytes is 4096 for 16-bit, and 8192 for
    /// either 32-bit format.
    /// </summary>
    private int BufferBytes => BufferFrames * 2 * SampleBytes;

    public long FramesPlayed
    {
        get
        {
            if (_queue)
            {
                // Frames pulled less what SDL still holds queued.
                int backlog = Math.Max(0, SdlNative.SDL_GetAudioStreamQueued(_stream)) / (2 * SampleBytes);
                lock (_positionLock)
                {
                    // Never back: a measurement taken while the feeder is adding does not move
                    // the position backwards.
                    _played = Math.Max(_played, _pulled - backlog);
                    return _played;
                }
            }
            lock (_positionLock)
            {
                // Nothing is heard before the first block is rendered.
                if (_pulled == 0) return 0;
                // One block behind the start of the last block SDL took, advanced at wall-clock
                // rate since that callback; never back, and never past what was pulled before it.
                double elapsed = (_clock.ElapsedTicks - _lastCallback) / (double)Stopwatch.Frequency * SampleRate;
                // For example, with 4096 pulled before a last piece of 1024 and 10 ms since it was
                // taken (441 frames at 44.1 kHz), the estimate is 3072 + 441 = 3513.
                long estimate = _pulledBefore - _lastPiece + (long)elapsed;
                // Clamping keeps the result from going back, and from reaching frames SDL has not
                // yet been given.
                estimate = Math.Clamp(estimate, _played, Math.Max(_played, _pulledBefore));
                _played = estimate;
                return estimate;
            }
        }
    }

    /// <summary>
    /// How far behind the mix the sound is heard: four buffers on the queue path, two where a
    /// callback drains the stream.
    /// </summary>
    public int LatencyFrames => (_queue ? 4 : 2) * BufferFrames;

    public static SdlAudioOutput? TryOpen(out string? error, SdlAudioMode? mode = null)
    {
        error = null;
        SdlAudioMode chosenMode = mode ?? ModeAsked;
        // Native writes in the device's own rate and format where SDL knows them; the others
        // write 44.1 kHz 16-bit stereo and SDL converts.
        bool native = chosenMode == SdlAudioMode.Native;
        // The asked-for block, before anything opens that waits on it.
        if (!SdlNative.SDL_InitSubSystem(SdlNative.InitAudio)) { error = SdlNative.GetErrorText(); return null; }
        // Set before the device opens, since the hint is read when it opens.
        SdlNative.SDL_SetHint("SDL_AUDIO_DEVICE_SAMPLE_FRAMES", AskedFrames.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SdlNative.SdlAudioSpec spec = new()
        {
            Format = AudioS16Sys, // SDL_AUDIO_S16
            Channels = 2,
            Freq = 44100,
        };
        // The default device's format is read before opening; only Native mode uses it, and only
        // when known is true.
        bool known = SdlNative.SDL_GetAudioDeviceFormat(SdlNative.AudioDeviceDefaultPlayback, out SdlNative.SdlAudioSpec device, out int deviceFrames);
        if (native && known)
        {
            spec.Freq = device.Freq > 0 ? device.Freq : 44100;
            // A device format this class cannot write falls back to 16-bit.
            spec.Format = FormatName(device.Format) == "?" ? AudioS16Sys : device.Format;
        }
        SdlAudioOutput? output = null;
        // The lambda reads output when called, not when made, so a callback arriving before the
        // constructor returns writes nothing.
        SdlNative.AudioStreamCallback? callback = chosenMode == SdlAudioMode.Queue ? null : (_, stream, additional, _) => output?.Pull(stream, additional);
        nint stream = SdlNative.SDL_OpenAudioDeviceStream(
            SdlNative.AudioDeviceDefaultPlayback, ref spec,
            callback is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
        if (stream == IntPtr.Zero)
        {
            error = SdlNative.GetErrorText();
            // Only the audio subsystem is shut down, undoing the init above and leaving video to
            // the host.
            SdlNative.SDL_QuitSubSystem(SdlNative.InitAudio);
            return null;
        }
        // What the opened device actually runs at, for the note.
        if (SdlNative.SDL_GetAudioDeviceFormat(SdlNative.SDL_GetAudioStreamDevice(stream), out SdlNative.SdlAudioSpec handed, out int frames))
        {
            device = handed;
            deviceFrames = frames;
        }
        // Native mode takes the device's own block size; every other mode, and a device reporting
        // none, keeps 1024.
        int bufferFrames = native && deviceFrames > 0 ? deviceFrames : AskedFrames;
        string notes = $"{chosenMode.ToString().ToLowerInvariant()} mode; written {spec.Freq} Hz, {spec.Channels} channels, format 0x{spec.Format:X4} " +
            $"({FormatName(spec.Format)}), {bufferFrames} frames a buffer; the device: {device.Freq} Hz, {device.Channels} channels, " +
            $"format 0x{device.Format:X4} ({FormatName(device.Format)}), {deviceFrames} frames a buffer (SDL converts)";
        if (native && !known)
            Console.Error.WriteLine("Sound: the audio device's own format is not known: " + notes + ".");
        output = new SdlAudioOutput(stream, spec.Freq, bufferFrames, callback, SdlNative.Text(SdlNative.SDL_GetCurrentAudioDriver()) ?? "?", chosenMode, spec.Format, notes);
        return output;
    }

    private static string FormatName(uint format) => format switch
    {
        AudioS16Sys => "signed 16-bit",
        AudioS32Sys => "signed 32-bit",
        AudioF32Sys => "32-bit float",
        _ => "?",
    };

    /// <summary>
    /// Bytes of one channel sample: 4 for the 32-bit formats, otherwise 2.
    /// </summary>
    private int SampleBytes => _format is AudioS32Sys or AudioF32Sys ? 4 : 2;

    /// <summary>The position starts at the source's start, and no sound is played before it.</summary>
    public void Start(IPcmSource source)
    {
        // The source is set and the feeder started before the device resumes, so the first block
        // is the source's; before Start, Render writes silence.
        _source = source;
        if (_queue)
        {
            _feeder = new Thread(Feed) { IsBackground = true, Name = "SDL audio queue" };
            _feeder.Start();
        }
        SdlNative.SDL_ResumeAudioStreamDevice(_stream);
    }

    /// <summary>
    /// Keeps the stream full: renders when it has under three buffers queued — two that play
    /// while the next is made, a third as a margin — and sleeps a little when it has enough.
    /// </summary>
    private void Feed()
    {
        short[] samples = new short[BufferFrames * 2];
        int bytes = BufferBytes;
        while (!_closing)
        {
            // Three blocks of 16-bit stereo at 1024 frames is 12288 bytes.
            if (SdlNative.SDL_GetAudioStreamQueued(_stream) >= 3 * bytes)
            {
                Thread.Sleep(2);
                continue;
            }
            Render(samples);
            Write(samples, samples.Length, _staging);
            if (!SdlNative.SDL_PutAudioStreamData(_stream, _staging, bytes))
            {
                // A write that cannot take what was handed it fails on every attempt after too;
                // say it once and stop rather than render into an error.
                Console.Error.WriteLine("Sound: SDL_PutAudioStreamData failed: " + SdlNative.GetErrorText());
                return;
            }
        }
    }

    private void Pull(nint stream, int additional)
    {
        long tick = Stopwatch.GetTimestamp(); // read before the work
        int frameBytes = 2 * SampleBytes;
        // Rounded up to whole frames of both channels.
        int asked = (additional + frameBytes - 1) / frameBytes * frameBytes;
        int left = asked;
        while (left > 0 && !_closing)
        {
            // Pieces of at most one block, because _staging holds only one.
            int pieceBytes = Math.Min(left, BufferBytes);
            Fill(_staging, pieceBytes);
            SdlNative.SDL_PutAudioStreamData(stream, _staging, pieceBytes);
            left -= pieceBytes;
        }
        Trace?.AudioCallback(tick, asked / frameBytes, SampleRate);
    }

    internal FrameTrace? Trace { get; set; }

    private void Fill(nint target, int length)
    {
        int count = length / SampleBytes;
        // The buffer grows to fit and never shrinks, and is never smaller than one block.
        if (_buffer.Length < count) _buffer = new short[Math.Max(count, BufferBytes / SampleBytes)];
        Render(_buffer.AsSpan(0, count));
        Write(_buffer, count, target);
    }

    // The mix is always 16-bit; the stream is written in its own format, converted here.
    private void Write(short[] samples, int count, nint target)
    {
        switch (_format)
        {
            case AudioF32Sys:
                if (_floats.Length < count) _floats = new float[Math.Max(count, BufferBytes / SampleBytes)];
                // Divided by 32768, so -32768 maps to -1.0 and 32767 to just under 1.0.
                for (int i = 0; i < count; i++) _floats[i] = samples[i] / 32768f;
                Marshal.Copy(_floats, 0, target, count);
                break;
            case AudioS32Sys:
                if (_ints.Length < count) _ints = new int[Math.Max(count, BufferBytes / SampleBytes)];
                // The 16-bit value moves to the high half: 0x7FFF becomes 0x7FFF0000.
                for (int i = 0; i < count; i++) _ints[i] = samples[i] << 16;
                Marshal.Copy(_ints, 0, target, count);
                break;
            default: // S16
                Marshal.Copy(samples, 0, target, count);
                break;
        }
    }

    private void Render(Span<short> buffer)
    {
        if (_source is null) buffer.Clear(); else _source.Render(buffer);
        // The loudest sample, kept until TakePeak reads and clears it.
        int peak = 0;
        // Math.Abs is given the short as an int, so -32768 yields 32768 without overflow.
        foreach (short sample in buffer) peak = Math.Max(peak, Math.Abs((int)sample));
        if (peak > Volatile.Read(ref _peak)) Volatile.Write(ref _peak, peak);
        // COVERT_AUDIO_RECORD's file: the mix as the player rendered it, nothing written over
        // it, in every mode.
        _record?.Write(MemoryMarshal.AsBytes(buffer));
        lock (_positionLock)
        {
            _pulledBefore = _pulled;
            // Interleaved stereo, so two samples make one frame.
            _lastPiece = buffer.Length / 2;
            _pulled += _lastPiece;
            _lastCallback = _clock.ElapsedTicks;
        }
    }

    public void Dispose()
    {
        _closing = true;
        // Waits at most 500 ms for the feeder.
        _feeder?.Join(500); // the feeder is out before the stream goes
        SdlNative.SDL_DestroyAudioStream(_stream);
        SdlNative.SDL_QuitSubSystem(SdlNative.InitAudio);
        // Freed only after the stream is destroyed, so nothing is written into freed memory.
        Marshal.FreeHGlobal(_staging);
        _record?.Dispose();
    }
}
