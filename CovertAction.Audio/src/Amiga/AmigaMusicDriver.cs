namespace CovertAction.Audio.Amiga;

using CovertAction.Audio;
using CovertAction.Platform;

/// <summary>The music the Amiga played, at the same commands <see cref="AmigaSoundDriver"/> plays the effects at.</summary>
/// <remarks>
/// It is kept as a driver of its own, rather than one more kind of
/// <see cref="AmigaSoundDriver"/>'s: the driver holds one tune at a time and a command changes it.
/// The two are mixed into the one stream by the shell.
/// </remarks>
public sealed class AmigaMusicDriver : ISoundDriver, IPcmSource
{
    private readonly AmigaTunes _tunes;
    private readonly int _sampleRate;

    // Read by the caller of Playing and the thread that renders; kept under a lock rather than
    // declared volatile because the player and the pause are changed together.
    private readonly object _lock = new();

    private GmcPlayer? _player;
    private bool _paused;
    private readonly bool _onlyWhereTheAmigaHadMusic;
    private readonly bool _lowPass;

    /// <param name="tunes">
    /// The three tunes, read off the disc.
    /// </param>
    /// <param name="sampleRate">The output rate; the player's timing and pitch depend on it.</param>
    /// <param name="onlyWhereTheAmigaHadMusic">
    /// True plays only the theme, and no tune for any other command.
    /// </param>
    /// <param name="lowPass">
    /// True rolls the output off above 4.9 kHz.
    /// </param>
    public AmigaMusicDriver(AmigaTunes tunes, int sampleRate, bool onlyWhereTheAmigaHadMusic = false, bool lowPass = true)
    {
        _tunes = tunes;
        _sampleRate = sampleRate;
        _onlyWhereTheAmigaHadMusic = onlyWhereTheAmigaHadMusic;
        _lowPass = lowPass;
    }

    /// <inheritdoc/>
    public bool Playing { get { lock (_lock) return _player != null && !_player.IsFinished; } }

    /// <summary>The tune a command calls for, or null if there is none.</summary>
    /// <remarks>
    /// 2 is the theme, 39 the spy tune, and 40 to 43 alternate between the spy tune and the final one.
    /// </remarks>
    public GmcTune? TuneOf(int command)
    {
        switch (command)
        {
            case 2: return _tunes.Theme;
            case 39 when !_onlyWhereTheAmigaHadMusic:
                return _tunes.Spy;
            case >= 40 and <= 43 when !_onlyWhereTheAmigaHadMusic:
                // Even commands take the spy tune and odd ones the final tune: 40 and 42 play the
                // spy tune, 41 and 43 the final one.
                return command % 2 == 0 ? _tunes.Spy : _tunes.Final;
            default: return null;
        }
    }

    /// <summary>
    /// Starts, stops, pauses or resumes the music, as the command says.
    /// </summary>
    public void PlaySound(int effect) => Command(effect);

    /// <summary>The parameter has no meaning for a tune.</summary>
    public void PlaySound(int effect, int parameter) => Command(effect);

    /// <summary>No mode or variant to a tune.</summary>
    public void PlaySound(int effect, int mode, int variant) => Command(effect);

    private void Command(int command)
    {
        lock (_lock)
        {
            // Any other command is ignored and leaves the music as it was.
            switch (command)
            {
                case 0:
                case 1:
                    _player = null;
                    _paused = false;
                    break;
                case 2:
                case >= 39 and <= 43:
                    // Every start builds a new player, so even the same tune starts again from its
                    // top. A command with no tune stops the music instead. A looping player only
                    // finishes when its first order has no pattern.
                    _player = TuneOf(command) is { } t ? new GmcPlayer(t, _sampleRate, loops: true, _lowPass) : null;
                    _paused = false;
                    break;
                // A pause keeps the player where it was, because Render draws nothing from it
                // while paused; a resume carries on from the same place.
                case 37: _paused = true; break;
                case 38: _paused = false; break;
            }
        }
    }

    /// <summary>Draws the tunes' samples into a stretch of output.</summary>
    public void Render(Span<short> interleavedStereo)
    {
        lock (_lock)
        {
            // Nothing sounding, or a pause, draws silence.
            if (_player == null || _paused) { interleavedStereo.Clear(); return; }
            // Rendering under the lock stops a command from swapping the player part way through a
            // buffer.
            _player.Render(interleavedStereo);
        }
    }
}
