using CovertAction.Audio;
using CovertAction.Audio.Adlib;
using CovertAction.Audio.Amiga;
using CovertAction.Audio.Mt32;
using CovertAction.Audio.Roland;
using CovertAction.Audio.Speaker;
using CovertAction.Audio.Tandy;
using CovertAction.Content;
using CovertAction.Drivers;
using CovertAction.Platform;

namespace CovertAction.Launcher;

/// <summary>
/// The game's sound driver: the card for the letter the opening chose (N none, I the PC speaker,
/// T the Tandy, A the AdLib, R the MT-32, which falls back to the AdLib when it can't open), or a
/// card for the music and another for the effects, either of which may be the Amiga's (G). It plays
/// into the host's output, which it starts once, and stays silent until <see cref="Choose"/>.
/// </summary>
public sealed class SoundDriverChoice : ISoundDriver, IPcmSource
{
    private const char None = 'N', Speaker = 'I', Tandy = 'T', Adlib = 'A', Roland = 'R', Amiga = 'G';

    private readonly GameFolder _folder;
    private readonly IHost _host;
    private readonly Action<string> _warn;
    private readonly string? _romFolder;
    private readonly char? _musicLetter;
    private readonly char? _effectsLetter;
    private readonly string? _amigaFolder;
    private readonly bool _amigaOnlyWhereOriginal;
    private readonly bool _fixOriginalBugs;
    private readonly int _sampleRate;

    private ISoundDriver _music = new SilentSoundDriver();
    private ISoundDriver _effects;
    private AmigaEffectsRouter? _amigaEffects;
    private AmigaBank? _bank;
    /// <summary>What the output renders; null, for silence, until a card is chosen.</summary>
    private volatile PcmMixer? _mixer;

    /// <param name="warn">Hears of a fallback; null writes it to standard error.</param>
    /// <param name="musicLetter">The music's card; null for the chosen card.</param>
    /// <param name="effectsLetter">The effects' card; null for the chosen card.</param>
    /// <param name="amigaFolder">The Amiga files' folder; null or empty to search for it.</param>
    /// <param name="amigaOnlyWhereOriginal">The Amiga's music and effects only where the Amiga had them.</param>
    /// <param name="fixOriginalBugs">Mends the Tandy driver's second pause.</param>
    public SoundDriverChoice(GameFolder folder, IHost host, Action<string>? warn, string? mt32RomFolder,
        char? musicLetter, char? effectsLetter, string? amigaFolder, bool amigaOnlyWhereOriginal,
        bool fixOriginalBugs)
    {
        _folder = folder;
        _host = host;
        _warn = warn ?? Console.Error.WriteLine;
        _romFolder = mt32RomFolder;
        _musicLetter = musicLetter;
        _effectsLetter = effectsLetter;
        _amigaFolder = amigaFolder;
        _amigaOnlyWhereOriginal = amigaOnlyWhereOriginal;
        _fixOriginalBugs = fixOriginalBugs;
        _effects = _music;
        _sampleRate = host.Audio.SampleRate;
        host.Audio.Start(this);
    }

    /// <summary>Each request, as the command and its arguments, before it reaches a card.</summary>
    public event Action<int[]>? Requested;

    /// <summary>Each write a card makes to its device.</summary>
    public event Action<SoundDeviceEvent>? DeviceEvent;

    /// <summary>The bank the Amiga's effects cue from, set by the part that runs; null in the menus.</summary>
    public AmigaBank? AmigaBank
    {
        get => _bank;
        set
        {
            _bank = value;
            if (_amigaEffects is not null) _amigaEffects.Bank = value;
        }
    }

    /// <summary>Builds the cards for the letter the opening chose, and starts them sounding.</summary>
    public void Choose(char letter)
    {
        char music = _musicLetter ?? letter, effects = _effectsLetter ?? letter;
        if (music == effects && music != Amiga)
            _music = _effects = Card(music);
        else
        {
            _music = music == Amiga ? AmigaMusic() ?? Card(letter) : Card(music);
            _effects = effects == Amiga ? AmigaEffects(letter) ?? Card(letter) : Card(effects);
        }
        var sources = new[] { _music, _effects }.Distinct().OfType<IPcmSource>().ToArray();
        _mixer = new PcmMixer(sources);
    }

    public void PlaySound(int effect)
    {
        Requested?.Invoke([effect]);
        foreach (var driver in DriversOf(effect)) driver.PlaySound(effect);
    }

    public void PlaySound(int effect, int parameter)
    {
        Requested?.Invoke([effect, parameter]);
        foreach (var driver in DriversOf(effect)) driver.PlaySound(effect, parameter);
    }

    public void PlaySound(int effect, int mode, int variant)
    {
        Requested?.Invoke([effect, mode, variant]);
        foreach (var driver in DriversOf(effect)) driver.PlaySound(effect, mode, variant);
    }

    public void Render(Span<short> interleavedStereo)
    {
        if (_mixer is { } mixer) mixer.Render(interleavedStereo);
        else interleavedStereo.Clear();
    }

    /// <summary>The tunes are 2 and 39 to 43; stopping (0, 1) and pausing (37, 38) reach both
    /// cards, as the Amiga's router sends them to both sides.</summary>
    private static SoundRole RoleOf(int command) => command switch
    {
        2 or (>= 39 and <= 43) => SoundRole.Music,
        0 or 1 or 37 or 38 => SoundRole.Both,
        _ => SoundRole.Effect,
    };

    private ISoundDriver[] DriversOf(int command) => RoleOf(command) switch
    {
        SoundRole.Music => [_music],
        SoundRole.Effect => [_effects],
        _ => _music == _effects ? [_music] : [_music, _effects],
    };

    /// <summary>The card for a letter, built on the game's driver file for it.</summary>
    private ISoundDriver Card(char letter)
    {
        IClock clock = _host.Clock;
        switch (letter)
        {
            case Speaker:
                return IbmSoundDriver.OnSpeaker(SpeakerDriverFile.Read(_folder.Read("ISOUND.CA")), _sampleRate,
                    clock, Watch);
            case Tandy:
                return TandySoundDriver.OnChip(TandyDriverFile.Segment(_folder.Read("TSOUND.CA")), _sampleRate,
                    clock, _fixOriginalBugs, Watch);
            case Adlib:
                return AdlibSoundDriver.OnOpl(AdlibDriverFile.Read(_folder.Read("ASOUND.CA")), _sampleRate,
                    clock, Watch);
            case Roland:
                string folder = _romFolder is { Length: > 0 } ? _romFolder : SoundCheck.DefaultRomFolder;
                // The MT-32's ROMs are preferred to the CM-32L's.
                Mt32Synth? synth = Mt32Synth.TryOpen(folder, RolandModule.Mt32, _sampleRate, out string? message)
                    ?? Mt32Synth.TryOpen(folder, RolandModule.Cm32l, _sampleRate, out _);
                if (synth is null)
                {
                    _warn($"{message}: the AdLib plays instead.");
                    return Card(Adlib);
                }
                return RolandSoundDriver.OnMidi(RolandDriverFile.Read(_folder.Read("RSOUND.CA")), synth,
                    _sampleRate, clock, Watch);
            default:
                // N, and any letter the opening has no card for.
                return new SilentSoundDriver();
        }
    }

    /// <summary>The Amiga's music, or null when its files are not found.</summary>
    private AmigaMusicDriver? AmigaMusic()
    {
        string? folder = _amigaFolder is { Length: > 0 } chosen
            ? AmigaFolderSearch.Resolve(chosen) : AmigaFolderSearch.Automatic(_folder.Path)?.Folder;
        var missing = AmigaFolderSearch.Missing(folder);
        if (missing.Count > 0)
        {
            _warn($"warning: the Amiga music needs your Amiga files ({string.Join(", ", missing)} missing); "
                + "the sound card plays the music instead.");
            return null;
        }
        // The three tunes are together, on disk 1.
        string tunesFolder = Path.GetDirectoryName(AmigaFolderSearch.FindFile(folder, AmigaTunes.ThemeFile))!;
        return new AmigaMusicDriver(AmigaTunes.Read(tunesFolder), _sampleRate, _amigaOnlyWhereOriginal);
    }

    /// <summary>The Amiga's effects, with the card for <paramref name="letter"/> playing those the
    /// bank has no cue for (none where only the Amiga's are wanted); null when the files are not found.</summary>
    private AmigaEffectsRouter? AmigaEffects(char letter)
    {
        string? folder = _amigaFolder is { Length: > 0 } chosen
            ? AmigaFolderSearch.ResolveBanks(chosen) : AmigaFolderSearch.AutomaticBanks(_folder.Path)?.Folder;
        var missing = AmigaFolderSearch.MissingBanks(folder);
        if (missing.Count > 0)
        {
            _warn($"warning: the Amiga effects need your Amiga files ({string.Join(", ", missing)} missing); "
                + "the sound card plays the effects instead.");
            return null;
        }
        var banks = AmigaSoundBanks.Read(name => File.ReadAllBytes(AmigaFolderSearch.FindFile(folder, name)!));
        _amigaEffects = new AmigaEffectsRouter(new AmigaEffectsDriver(banks, _sampleRate),
            _amigaOnlyWhereOriginal ? null : Card(letter))
        {
            Bank = _bank,
        };
        return _amigaEffects;
    }

    private void Watch(SoundDeviceEvent written) => DeviceEvent?.Invoke(written);
}
