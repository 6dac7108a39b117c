using CovertAction.Audio.Amiga;
using CovertAction.Audio.Mt32;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Launcher;

/// <summary>
/// The launcher's sound test: the theme on one card, or the theme on a music card with effects on
/// another, through the game's own sound drivers as the game chooses them.
/// </summary>
public static class SoundCheck
{
    /// <summary>The command that plays the theme.</summary>
    private const int Theme = 2;

    /// <summary>The effects a mix plays over the music, in turn: a shot, the Uzi and a door.</summary>
    public static IReadOnlyList<int> TestEffects { get; } = [33, 6, 13];

    /// <summary>MT32_ROMS beside the program.</summary>
    public static string DefaultRomFolder => Path.Combine(AppContext.BaseDirectory, "MT32_ROMS");

    /// <summary>Whether the folder holds the MT-32's ROMs, and whether the CM-32L's.</summary>
    public static (bool Mt32, bool Cm32l) Roms(string folder)
        => (Mt32Roms.Find(folder, RolandModule.Mt32, out _) is not null,
            Mt32Roms.Find(folder, RolandModule.Cm32l, out _) is not null);

    /// <summary>Plays the theme on the card of <paramref name="letter"/> through the host's output;
    /// <paramref name="warn"/> hears of a fallback (the AdLib for an MT-32 without ROMs).</summary>
    public static void PlayTheme(GameFolder folder, IHost host, char letter, string? romFolder,
        Action<string> warn)
    {
        var sound = new SoundDriverChoice(folder, host, warn, romFolder, null, null, null, false, false);
        sound.Choose(letter);
        sound.PlaySound(Theme);
    }

    /// <summary>Plays the theme on the music's card with the effects' card beside it, and returns the
    /// driver the test effects are played through. <paramref name="cardLetter"/> is the sound card
    /// that plays an Amiga part whose files are missing.</summary>
    public static ISoundDriver PlayMix(GameFolder folder, IHost host, char music, char effects,
        string? romFolder, Action<string> warn, char? cardLetter, string? amigaFolder, bool amigaOriginalOnly)
    {
        var sound = new SoundDriverChoice(folder, host, warn, romFolder, music, effects, amigaFolder,
            amigaOriginalOnly, false);
        sound.Choose(cardLetter ?? music);
        // The test effects are the raid's.
        sound.AmigaBank = AmigaBank.Tac;
        sound.PlaySound(Theme);
        return sound;
    }
}
