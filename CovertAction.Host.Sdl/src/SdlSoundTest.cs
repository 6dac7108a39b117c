using System.Diagnostics;
using CovertAction.Content;
using CovertAction.Launcher;
using CovertAction.Platform;
using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>The launcher's sound test. It plays the game's theme on one card, or on a music card with
/// an effects card mixed in. Playback runs for a fixed length on a stopwatch. A new request or Stop
/// ends it.</summary>
internal sealed class SdlSoundTest : ISoundTest
{
    private static readonly TimeSpan Length = TimeSpan.FromSeconds(12);
    /// <summary>During a mix, one test effect is played at each interval over the music.</summary>
    private static readonly TimeSpan EffectInterval = TimeSpan.FromSeconds(2);

    private SdlAudioOutput? _output;
    private Stopwatch? _playing;
    private ISoundDriver? _mix;
    private int _effectsPlayed;

    public string? Status { get; private set; }
    public bool Playing
    {
        get
        {
            // Reading Playing has side effects: it ends playback once the stopwatch passes Length
            // (12 s), so a caller must poll it for the test to stop.
            if (_playing is not null && _playing.Elapsed > Length)
            {
                Stop();
                Status = null;
            }
            // Effect k (from 0) fires once the elapsed time passes 2·(k+1) s, so at 2, 4, 6, 8 and
            // 10 s. The stop check comes first, so no effect fires at 12 s. One effect per read at
            // most; the index wraps over TestEffects.
            if (_mix is not null && _playing is not null
                && _playing.Elapsed > EffectInterval * (_effectsPlayed + 1))
                _mix.PlaySound(SoundCheck.TestEffects[_effectsPlayed++
                    % SoundCheck.TestEffects.Count]);
            // Reports true for as long as an output device is held.
            return _output is not null;
        }
    }

    public void Play(SoundTestRequest request)
    {
        // Closes any earlier device and clears its status before a new one is opened.
        Stop();
        // A non-null effects card always takes the mix path, even when that card is Nothing.
        if (request.EffectsCard is not null)
        {
            PlayMix(request);
            return;
        }
        char letter = GameSettings.SoundLetter(request.Card);
        if (letter == 'N')
        {
            Status = "Nothing to play: choose a sound card.";
            return;
        }
        // The device is opened only after the card checks pass, so a request with nothing to play
        // opens none.
        SdlAudioOutput? output = SdlAudioOutput.TryOpen(out string? reason);
        if (output is null)
        {
            Status = "No sound device: " + (reason ?? "SDL could not open one") + ".";
            return;
        }
        string? warning = null;
        try
        {
            SoundCheck.PlayTheme(new GameFolder(request.GameFolder), new TestHost(output), letter,
                request.RomFolder, message => warning = message);
        }
        catch (Exception error)
        when (error is FileNotFoundException || error is InvalidDataException || error is IOException)
        {
            // The device opened above is released on these failures. The test stays stopped and
            // shows the message.
            output.Dispose();
            Status = "Could not play: " + error.Message;
            return;
        }
        // State is set only after playback has started.
        _output = output;
        _playing = Stopwatch.StartNew();
        string card = LauncherModel.Label(LauncherModel.SoundCards, request.Card);
        Status = warning is null ? "Playing the theme on the " + card + "…"
            : "No MT-32 ROMs: playing the theme on the AdLib instead (D-20)…";
    }

    /// <summary>The theme on the music card and the sound effects on the effects card; either card may
    /// be Nothing. One host drives both. When either card is the Amiga, the sound card is passed on as
    /// well.</summary>
    private void PlayMix(SoundTestRequest request)
    {
        char music = GameSettings.SoundLetter(request.Card);
        char effects = GameSettings.SoundLetter(request.EffectsCard!);
        // 'G' on either side passes the sound card's letter on as the fallback when Amiga files
        // are absent.
        bool sample = music == 'G' || effects == 'G';
        // Nothing plays only when both card parts are off.
        if (music == 'N' && effects == 'N')
        {
            Status = "Nothing to play: choose a card for the music or for the effects.";
            return;
        }
        SdlAudioOutput? output = SdlAudioOutput.TryOpen(out string? reason);
        if (output is null)
        {
            Status = "No sound device: " + (reason ?? "SDL could not open one") + ".";
            return;
        }
        string? warning = null;
        try
        {
            _mix = SoundCheck.PlayMix(new GameFolder(request.GameFolder), new TestHost(output),
                music, effects, request.RomFolder,
                message => warning = message,
                sample ? GameSettings.SoundLetter(request.SoundCard) : null, request.AmigaFolder,
                request.AmigaOriginalOnly);
        }
        catch (Exception error)
        when (error is FileNotFoundException || error is InvalidDataException || error is IOException)
        {
            output.Dispose();
            Status = "Could not play: " + error.Message;
            return;
        }
        _output = output;
        // Restarts the effect schedule so the first effect comes 2 s into this run.
        _effectsPlayed = 0;
        _playing = Stopwatch.StartNew();
        string musicLabel = LauncherModel.Label(LauncherModel.MusicChoices, request.Card);
        string effectsLabel = LauncherModel.Label(LauncherModel.EffectsChoices, request.EffectsCard);
        // A warning means a fallback: missing Amiga files when the Amiga is chosen, missing MT-32 ROMs
        // otherwise.
        Status = $"Playing: the theme on {musicLabel}, effects on {effectsLabel}…"
            + (warning is null ? ""
            : sample ? " (no Amiga files: the sound card plays, D-640, D-641)"
            : " (no MT-32 ROMs: AdLib for it, D-20)");
    }

    public void Stop()
    {
        _output?.Dispose();
        _output = null;
        // Clearing _mix stops the Playing getter from firing more effects.
        _mix = null;
        _playing = null;
        Status = null;
    }

    public void Dispose() => Stop();

    /// <summary>The minimum the theme's player needs on this host: a clock and the audio output. It has
    /// no video and no input.</summary>
    private sealed class TestHost : IHost, IClock
    {
        private readonly Stopwatch _watch;
        private readonly IPcmOutput _audio;
        /// <summary>
        /// The clock counts from when this host is made, that is, from the start of this test.
        /// </summary>
        public TestHost(IPcmOutput audio) { _audio = audio; _watch = Stopwatch.StartNew(); }
        public IVideo Video => throw new NotSupportedException("the sound test has no picture");
        public IInput Input => throw new NotSupportedException("the sound test has no keyboard");
        public IPcmOutput? Audio => _audio;
        public IClock Clock => this;
        public long Milliseconds => _watch.ElapsedMilliseconds;
        public long UnixSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public double PreciseMilliseconds => _watch.Elapsed.TotalMilliseconds;
        /// <summary>
        /// Negative waits are clamped to zero. Thread.Sleep treats -1 as infinite and throws on
        /// other negatives.
        /// </summary>
        public void Sleep(int milliseconds) => Thread.Sleep(Math.Max(0, milliseconds));
    }
}
