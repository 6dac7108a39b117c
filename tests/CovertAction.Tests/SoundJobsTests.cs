/*
 * Checks that the program's sound reaches an audio recording. Each run goes through Start with
 * COVERT_AUDIO_RECORD pointing at a PCM file, reads the file back as 16-bit samples, and judges
 * sound by how far they swing. Recorded drives the launcher by keys pushed down to a test row.
 * Played runs the game directly under a script. ROM and Amiga files are written between runs to
 * change which card plays.
 */
using CovertAction.Audio.Amiga;
using CovertAction.Host.Sdl;
using CovertAction.Settings;
using CovertAction.StandIn;
using Item = CovertAction.Settings.LauncherScreen.Item;

namespace CovertAction.Tests;

[Collection(nameof(ProgramStart))]
public class SoundJobsTests
{
    /// <summary>An Amiga tune: one note held on a looping square wave.</summary>
    static byte[] AmigaTune()
    {
        // The layout is a 444-byte header, then one 1024-byte pattern at offset 444, then 512
        // bytes of sample data at 444 + 1024.
        var tune = new byte[444 + 1024 + 512];
        // Sample 1: 256 words at full volume, looping over all of them; one order, pattern 0.
        (tune[4], tune[7], tune[12], tune[243]) = (1, 64, 1, 1);
        // Row 0, voice 0: period 428, sample 1.
        (tune[444], tune[445], tune[446]) = (0x01, 0xAC, 0x10);
        // This builds a square wave of 16 bytes at 100, then 16 at 156, so one cycle is 32 bytes
        // and the 512 bytes hold 16 cycles.
        for (int i = 0; i < 512; i++) tune[444 + 1024 + i] = (byte)(i % 32 < 16 ? 100 : 156);
        return tune;
    }

    /// <summary>The launcher opened from the program's start, a test button pressed and the sound let play
    /// for a while: the PCM COVERT_AUDIO_RECORD recorded, or null for none.</summary>
    static short[]? Recorded(string game, string mode, Item button, string settings, params string[] args)
    {
        string folder = Start.Temp("record"), record = Path.Combine(folder, "sound.pcm"), file = Path.Combine(folder, "settings.json");
        File.WriteAllText(file, settings);
        // Down is pressed from PLAY to the button, then Enter, with no waits. Escape comes 800 ms
        // after the last of those keys, which is the span the sound plays before the launcher
        // closes.
        Start.Push([.. Start.Walk((button, [Start.Enter])).Select(key => (0, key)), (800, Start.Escape)]);
        var environment = new Dictionary<string, string?> { ["COVERT_AUDIO_RECORD"] = record, ["COVERT_AUDIO_MODE"] = mode };
        // The exit code must be 0 even in runs that record nothing.
        Assert.Equal(0, Start.Run(environment, [game, "--settings", file, "--setup", .. args]).Code);
        // No file means the card wrote no audio at all, which the "none" case asserts as null.
        if (!File.Exists(record)) return null;
        byte[] bytes = File.ReadAllBytes(record);
        // Halving the length drops any odd trailing byte; BlockCopy then reads the bytes in the
        // machine's byte order.
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
        return samples;
    }

    /// <summary>
    /// Sound means a peak-to-peak range above 1000. An all-zero recording has range 0 and is false,
    /// and an empty or null one is false too.
    /// </summary>
    static bool Sounds(short[]? samples) => samples is { Length: > 0 } && samples.Max() - samples.Min() > 1000;

    [Fact]
    public void TestSoundOnEachCardInEachAudioMode()
    {
        string game = Start.Temp("sound"), roms = Start.Temp("roms");
        StandInGameFolder.Write(game);
        Assert.Null(Recorded(game, "callback", Item.Test, "{}", "--sound", "none"));
        Assert.True(Sounds(Recorded(game, "queue", Item.Test, "{}", "--sound", "speaker")));
        Assert.True(Sounds(Recorded(game, "native", Item.Test, "{}", "--sound", "tandy")));
        Assert.True(Sounds(Recorded(game, "callback", Item.Test, "{}", "--sound", "adlib")));
        // Without ROMs the MT-32 falls back to the AdLib; with them its stand-in plays, silent.
        Assert.True(Sounds(Recorded(game, "callback", Item.Test, "{}", "--sound", "mt32", "--mt32-roms", roms)));
        File.WriteAllBytes(Path.Combine(roms, "MT32_CONTROL.ROM"), new byte[64]);
        File.WriteAllBytes(Path.Combine(roms, "MT32_PCM.ROM"), new byte[64]);
        var mt32 = Recorded(game, "callback", Item.Test, "{}", "--sound", "mt32", "--mt32-roms", roms);
        Assert.True(mt32 is { Length: > 0 } && !Sounds(mt32));
    }

    [Fact]
    public void TestMixPlaysTheMusicAndTheEffectsEachOnItsCard()
    {
        string game = Start.Temp("sound");
        StandInGameFolder.Write(game);
        // The music card from the settings plays even though the command line's sound card is
        // none.
        Assert.True(Sounds(Recorded(game, "callback", Item.MixTest, """{ "sound": { "music": "speaker", "effects": "none" } }""", "--sound", "none")));
        Assert.Null(Recorded(game, "callback", Item.MixTest, """{ "sound": { "music": "none", "effects": "none" } }""", "--sound", "adlib"));
        // The Amiga's music from an Amiga folder; without it the card, here none, plays.
        string amiga = Start.Temp("amiga");
        string settings = $$"""{ "sound": { "music": "amiga", "effects": "none", "amigaFiles": "{{amiga}}" } }""";
        // The Amiga folder is still empty here, so the music falls back to the card, which is
        // none, and stays silent.
        Assert.False(Sounds(Recorded(game, "queue", Item.MixTest, settings, "--sound", "none")));
        foreach (string name in new[] { AmigaTunes.ThemeFile, AmigaTunes.FinalFile, AmigaTunes.SpyFile })
            File.WriteAllBytes(Path.Combine(amiga, name), AmigaTune());
        // Once the three tune files exist, the Amiga music is heard.
        Assert.True(Sounds(Recorded(game, "queue", Item.MixTest, settings, "--sound", "none")));
    }

    [Fact]
    public void TheGamePlaysItsMusicOnTheChosenCards()
    {
        string game = Start.Temp("sound"), folder = Start.Temp("game-sound"), script = Path.Combine(folder, "script");
        StandInGameFolder.Write(game);
        // The script waits for the next part to start, then 500 ms more.
        File.WriteAllText(script, "part\nwait 500");
        short[]? Played(string settings, params string[] args)
        {
            string record = Path.Combine(folder, "sound.pcm"), file = Path.Combine(folder, "settings.json");
            File.WriteAllText(file, settings);
            var environment = new Dictionary<string, string?> { ["COVERT_AUDIO_RECORD"] = record, ["COVERT_SCRIPT"] = script };
            // --no-launcher goes straight into the game, with saves kept apart in this run's
            // folder.
            Assert.Equal(0, Start.Run(environment, [game, "--settings", file, "--no-launcher", "--saves", Path.Combine(folder, "saves"), .. args]).Code);
            // Unlike Recorded, no existence check is made, so every Played run must leave a
            // recording.
            byte[] bytes = File.ReadAllBytes(record);
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }
        // The theme is music: it plays on the music's own card, beside the sound card (here the MT-32's silent stand-in).
        Assert.True(Sounds(Played("{}", "--sound", "speaker")));
        string roms = Start.Temp("roms");
        File.WriteAllBytes(Path.Combine(roms, "MT32_CONTROL.ROM"), new byte[64]);
        File.WriteAllBytes(Path.Combine(roms, "MT32_PCM.ROM"), new byte[64]);
        Assert.True(Sounds(Played("""{ "sound": { "music": "speaker" } }""", "--sound", "mt32", "--mt32-roms", roms)));
        // Music set to none silences the theme even on a sounding card.
        Assert.False(Sounds(Played("""{ "sound": { "music": "none" } }""", "--sound", "speaker")));
    }
}
