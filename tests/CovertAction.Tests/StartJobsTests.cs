using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CovertAction.Host.Sdl;
using CovertAction.Settings;
using CovertAction.StandIn;

namespace CovertAction.Tests;

/// <summary>The program's start holds process-wide state (the environment, the console, the current folder,
/// SDL): its runs take turns, alone.</summary>
[CollectionDefinition(nameof(ProgramStart), DisableParallelization = true)]
public sealed class ProgramStart;

/// <summary>The program run as a user runs it, headless: SDL's offscreen video and dummy audio.</summary>
internal static class Start
{
    /// <summary>A folder holding the game's required files, empty.</summary>
    public static string NamesOnlyGame()
    {
        string folder = Temp("game");
        foreach (string name in GameFolderSearch.RequiredFiles) File.WriteAllBytes(Path.Combine(folder, name), []);
        return folder;
    }

    public static string Temp(string name) => Directory.CreateTempSubdirectory("covert-" + name + "-").FullName;

    /// <summary>The process's own environment, which SDL reads at each start (the program starts SDL again
    /// after the launcher and after a failed start) and .NET's variables don't reach.</summary>
    [DllImport("SDL3")]
    static extern int SDL_setenv_unsafe([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int overwrite);

    [DllImport("SDL3")]
    public static extern uint SDL_WasInit(uint flags);

    /// <summary>Program.Main with the environment variables given (null unsets), what it printed, and its
    /// exit code.</summary>
    public static (int Code, string Out, string Error) Run(IReadOnlyDictionary<string, string?>? environment, params string[] args)
    {
        SdlNative.ConfigureLibrary(null);
        SDL_setenv_unsafe("SDL_VIDEODRIVER", "offscreen", 1);
        SDL_setenv_unsafe("SDL_AUDIO_DRIVER", "dummy", 1);
        var variables = new Dictionary<string, string?>
        {
            ["COVERT_GAME_DIR"] = null, ["COVERT_MT32_ROMS"] = null, ["COVERT_KEY_REPEAT"] = null, ["COVERT_SCRIPT"] = null,
            ["COVERT_FRAME_TRACE"] = null, ["COVERT_AUDIO_RECORD"] = null, ["COVERT_AUDIO_MODE"] = null,
        };
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>()) variables[name] = value;
        var before = variables.Keys.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        var (output, error, stdout, stderr) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error);
        try
        {
            foreach (var (name, value) in variables) Environment.SetEnvironmentVariable(name, value);
            Console.SetOut(output);
            Console.SetError(error);
            int code = Program.Main(args);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            foreach (var (name, value) in before) Environment.SetEnvironmentVariable(name, value);
        }
    }

    public static (int Code, string Out, string Error) Run(params string[] args) => Run(null, args);

    /// <summary>The frames shown while <paramref name="run"/> ran, in order: SDL's offscreen video writes each
    /// into the current folder, here <paramref name="folder"/>, drawn without a GPU.</summary>
    public static string[] Frames(string folder, Action run)
    {
        string current = Environment.CurrentDirectory;
        foreach (var (hint, value) in new[] { ("SDL_RENDER_DRIVER", "software"), ("SDL_FRAMEBUFFER_ACCELERATION", "0"), ("SDL_VIDEO_OFFSCREEN_SAVE_FRAMES", "1") })
            SdlNative.SDL_SetHint(hint, value);
        try
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(folder).FullName;
            run();
        }
        finally
        {
            Environment.CurrentDirectory = current;
            SdlNative.SDL_SetHint("SDL_VIDEO_OFFSCREEN_SAVE_FRAMES", "0");
        }
        return [.. Directory.GetFiles(folder).Order()];
    }

    /// <summary>The launcher's picture as the program draws it with these arguments.</summary>
    public static byte[] Screenshot(params string[] args)
    {
        string png = Path.Combine(Temp("shot"), "launcher.png");
        var (code, output, _) = Run([.. args, "--launcher-screenshot", png]);
        Assert.Equal((0, "Launcher: drawn into " + png), (code, output.Trim()));
        return File.ReadAllBytes(png);
    }

    /// <summary>A key as SDL hands it over.</summary>
    public static SdlNative.SdlEvent Key(int key, int scancode = 0, int mod = 0, bool up = false)
    {
        var e = new SdlNative.SdlEvent();
        e.Keyboard.Type = up ? SdlNative.EventKeyUp : SdlNative.EventKeyDown;
        e.Keyboard.Key = key;
        e.Keyboard.Scancode = scancode;
        e.Keyboard.Mod = (ushort)mod;
        e.Keyboard.Down = (byte)(up ? 0 : 1);
        return e;
    }

    /// <summary>A path dropped on the window; the text stays allocated for the run.</summary>
    public static SdlNative.SdlEvent Drop(string path)
    {
        var e = new SdlNative.SdlEvent { Type = SdlNative.EventDropFile };
        e.DropData = Marshal.StringToCoTaskMemUTF8(path);
        return e;
    }

    /// <summary>Pushes the events into SDL's queue, each after the wait before it (milliseconds) and once
    /// the program has SDL started, as a user's keys come.</summary>
    public static Thread Push(params (int Wait, SdlNative.SdlEvent Event)[] events)
    {
        var thread = new Thread(() =>
        {
            // An event finding SDL down (between the launcher's window and the game's) waits for it, asking
            // nothing more of SDL meanwhile.
            foreach (var (wait, e) in events)
            {
                Thread.Sleep(wait);
                var pushed = e;
                while (SDL_WasInit(SdlNative.InitEvents) == 0 || !SdlNative.SDL_PushEvent(ref pushed)) Thread.Sleep(5);
            }
        }) { IsBackground = true };
        thread.Start();
        return thread;
    }

    public static SdlNative.SdlEvent Down => Key(SdlNative.KeyDown);
    public static SdlNative.SdlEvent Escape => Key(SdlNative.KeyEscape);
    public static SdlNative.SdlEvent Enter => Key(SdlNative.KeyReturn);

    /// <summary>The launcher's rows in the order Down walks them, from PLAY round.</summary>
    public static readonly LauncherScreen.Item[] Rows = [.. new[]
    {
        "GameFolder", "GameChange", "Window", "Fullscreen", "Scaling", "Sound", "Test", "Controls", "Saves", "SavesChange", "Roms", "RomsChange",
        "AmigaFiles", "AmigaChange", "AmigaOriginalOnly", "AmigaPictures", "Music", "MixTest", "Effects", "FixOriginalBugs", "FixCampaignBugs",
        "CutCapturedDossier", "CutStandaloneChase", "CutHardestCircuit", "CutFillerTexts", "CutChaseGrounds", "CutHomeRooms",
        "KeyRepeat", "ArrowKeysWalk", "Mouse", "KeyPick", "KeyBind", "KeyClear", "KeysReset", "PadPick", "PadKey", "PadReset", "Save", "Play",
    }.Select(Enum.Parse<LauncherScreen.Item>)];

    /// <summary>Down to each row from PLAY, then the keys given there.</summary>
    public static SdlNative.SdlEvent[] Walk(params (LauncherScreen.Item Row, SdlNative.SdlEvent[] Keys)[] steps)
    {
        var keys = new List<SdlNative.SdlEvent>();
        int at = Array.IndexOf(Rows, LauncherScreen.Item.Play);
        foreach (var (row, then) in steps)
        {
            for (; Rows[at] != row; at = (at + 1) % Rows.Length) keys.Add(Key(SdlNative.KeyDown));
            keys.AddRange(then);
        }
        return [.. keys];
    }

    /// <summary>Keys pushed one after another with no wait.</summary>
    public static Thread Keys(params SdlNative.SdlEvent[] events) => Push([.. events.Select(e => (0, e))]);

    /// <summary>What a scripted run left: its exit code, the parts started in order, the saves folder, the
    /// frame trace's lines.</summary>
    public sealed record Played(int Code, string[] Parts, string Saves, string[] Trace);

    /// <summary>
    /// Runs the program from its start (or what <paramref name="run"/> joins, given the game and saves folders)
    /// on a fresh stand-in folder with the keys given: one key a word, each after a pause (the menus drop the
    /// keys pressed before they show); <c>wN</c> waits N ms more, <c>part</c> waits for the next part; the
    /// script's end ends the run.
    /// </summary>
    public static Played Play(string keys, string? saves = null, Func<string, string, int>? run = null)
    {
        string root = Temp("play");
        string folder = Path.Combine(root, "game"), script = Path.Combine(root, "script"), trace = Path.Combine(root, "trace");
        saves ??= Path.Combine(root, "saves");
        StandInGameFolder.Write(folder);
        var lines = new List<string> { "part", "wait 3000" };
        foreach (string key in keys.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            lines.AddRange(key == "part" ? ["part"] : key[0] == 'w' && key.Length > 1 ? [$"wait {key[1..]}"] : ["wait 2000", key]);
        File.WriteAllLines(script, lines);
        var variables = new Dictionary<string, string> { ["COVERT_SCRIPT"] = script, ["COVERT_FRAME_TRACE"] = trace };
        SdlNative.ConfigureLibrary(null);
        SDL_setenv_unsafe("SDL_VIDEODRIVER", "offscreen", 1);
        SDL_setenv_unsafe("SDL_AUDIO_DRIVER", "dummy", 1);
        foreach ((string name, string value) in variables) Environment.SetEnvironmentVariable(name, value);
        int code;
        try
        {
            code = (run ?? ((folder, saves) => Program.Main([folder, "--no-launcher", "--saves", saves])))(folder, saves);
        }
        finally
        {
            foreach (string name in variables.Keys) Environment.SetEnvironmentVariable(name, null);
        }
        string[] traced = File.Exists(trace) ? File.ReadAllLines(trace) : [];
        return new Played(code, [.. traced.Select(line => Regex.Match(line, @"^# [\d.]+ part (\d+)$")).Where(m => m.Success)
            .Select(m => m.Groups[1].Value)], saves, traced);
    }
}

[Collection(nameof(ProgramStart))]
public class StartJobsTests
{
    [Fact]
    public void CommandLineHelpErrorsAndEveryOptionReachesTheLauncher()
    {
        var (code, output, _) = Start.Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("--launcher-screenshot-tab", output);
        (code, _, string error) = Start.Run("--scale", "9");
        Assert.Equal(2, code);
        Assert.Contains("--scale needs a whole number from 1 to 8", error);
        Assert.Contains("--launcher-screenshot-tab", error);

        // Each option changes what the launcher shows on its tab, where the start's settings reach it.
        string settings = Path.Combine(Start.Temp("settings"), "none.json"), game = Start.NamesOnlyGame();
        string[][] general = [["--scale", "2"], ["--window", "800x600"], ["--fullscreen"], ["--scaling", "smooth"],
            ["--sound", "tandy"], ["--controls", "keyboard"], ["--saves", Start.Temp("saves")]];
        string[][] controls = [["--key-repeat", "windows"], ["--arrow-keys-walk"], ["--mouse"]];
        foreach (var (tab, options) in new[] { ("general", general), ("advanced", [["--mt32-roms", Start.Temp("roms")], ["--amiga-pictures"]]), ("controls", controls) })
        {
            byte[] plain = Start.Screenshot(game, "--settings", settings, "--launcher-screenshot-tab", tab);
            foreach (string[] option in options)
                Assert.False(plain.AsSpan().SequenceEqual(Start.Screenshot([game, "--settings", settings, "--launcher-screenshot-tab", tab, .. option])), string.Join(" ", option));
        }
        // The car chase's mouse shows beside the menus' mouse.
        Assert.False(Start.Screenshot(game, "--settings", settings, "--launcher-screenshot-tab", "controls", "--mouse").AsSpan()
            .SequenceEqual(Start.Screenshot(game, "--settings", settings, "--launcher-screenshot-tab", "controls", "--mouse", "--mouse-chase")));
        // The game folder given, and none.
        Assert.False(Start.Screenshot(game, "--settings", settings).AsSpan().SequenceEqual(Start.Screenshot("--settings", settings)));
    }

    [Fact]
    public void SettingsFileFoundReadOutrankedThenWrittenFromTheTemplateAndEdited()
    {
        // Found in the user's folder; its problems told; the environment outranks it and the command line both.
        string home = Start.Temp("config"), fromFile = Start.Temp("file"), fromEnvironment = Start.Temp("env"), given = Start.Temp("given");
        Directory.CreateDirectory(Path.Combine(home, SettingsFile.AppDataFolder));
        File.WriteAllText(Path.Combine(home, SettingsFile.AppDataFolder, SettingsFile.FileName),
            $$"""{ "gameFolder": "{{fromFile}}", "display": { "scale": 9 } }""");
        foreach (var (variable, args, named) in new (string?, string[], string)[] { (null, [], fromFile), (fromEnvironment, [], fromEnvironment), (fromEnvironment, [given], given) })
        {
            var (code, _, error) = Start.Run(new Dictionary<string, string?> { ["XDG_CONFIG_HOME"] = home, ["COVERT_GAME_DIR"] = variable }, [.. args, "--no-launcher"]);
            Assert.Equal(1, code);
            Assert.Contains("display.scale", error);
            Assert.Contains("CovertAction: no game in " + named + " ", error);
        }

        // The launcher's first change writes the template with it; the next edits it, keeping both.
        string game = Start.NamesOnlyGame(), path = Path.Combine(Start.Temp("settings"), "new", "covert.json");
        Start.Keys(Start.Down, Start.Down, Start.Down, Start.Key(SdlNative.KeyRight), Start.Escape);
        Assert.Equal(0, Start.Run(game, "--settings", path, "--setup").Code);
        Start.Keys(Start.Down, Start.Down, Start.Down, Start.Down, Start.Enter, Start.Escape);
        Assert.Equal(0, Start.Run(game, "--settings", path, "--setup").Code);
        string text = File.ReadAllText(path);
        Assert.StartsWith(SettingsFile.Template[..200], text);
        var load = SettingsFile.Parse(text);
        Assert.Empty(load.Problems);
        Assert.Equal((true, null), (load.Settings.Fullscreen, load.Settings.GameFolder));
        Assert.NotEqual(StartSettings.DefaultScale, load.Settings.Scale ?? StartSettings.DefaultScale);
    }

    [Fact]
    public void GameFolderSearchedForElseTheLauncherSaysWhy()
    {
        string game = Start.NamesOnlyGame(), empty = Start.Temp("empty"), settings = Path.Combine(empty, "none.json");
        string current = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = game;
            byte[] found = Start.Screenshot("--settings", settings);
            Environment.CurrentDirectory = empty;
            Assert.False(found.AsSpan().SequenceEqual(Start.Screenshot("--settings", settings)));
            var (code, _, error) = Start.Run("--settings", settings, "--no-launcher");
            Assert.Equal(1, code);
            Assert.Contains("CovertAction: no game folder found", error);
            // Without --no-launcher the launcher opens on it; Esc leaves.
            Start.Keys(Start.Escape);
            Assert.Equal(0, Start.Run("--settings", settings).Code);
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    [DllImport("SDL3")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [Fact]
    public void LauncherRowsChangedAreSavedToTheSettingsFile()
    {
        // The game found in the current folder and in a Steam library; the file names a third.
        string home = Start.Temp("home"), current = Environment.CurrentDirectory, inFile = Start.NamesOnlyGame();
        string steam = Path.Combine(home, ".steam", "steam", "steamapps", "common", "Sid Meiers Covert Action");
        Directory.CreateDirectory(Path.GetDirectoryName(steam)!);
        Directory.Move(Start.NamesOnlyGame(), steam);
        string path = Path.Combine(Start.Temp("settings"), "covert.json"), saves = Start.Temp("saves"), roms = Start.Temp("roms"), amiga = Start.Temp("amiga");
        File.WriteAllText(path, $$"""{ "gameFolder": "{{inFile}}" }""");
        var environment = new Dictionary<string, string?> { ["HOME"] = home };
        var (right, enter, q) = (Start.Key(SdlNative.KeyRight), Start.Key(SdlNative.KeyReturn), Start.Key(SdlNative.KeyQ, 20));
        SdlNative.SdlEvent[] Enter(int times) => [.. Enumerable.Repeat(enter, times)];
        var keys = Start.Walk(
            (LauncherScreen.Item.GameFolder, [right, right]), (LauncherScreen.Item.Window, [right]), (LauncherScreen.Item.Fullscreen, [enter]),
            (LauncherScreen.Item.Scaling, [right]), (LauncherScreen.Item.Sound, [right]), (LauncherScreen.Item.Controls, [right]),
            (LauncherScreen.Item.Saves, [Start.Drop(saves)]), (LauncherScreen.Item.Roms, [Start.Key(SdlNative.KeyV, 25, SdlNative.KeyModLeftCtrl)]),
            (LauncherScreen.Item.AmigaFiles, [Start.Drop(amiga)]), (LauncherScreen.Item.AmigaOriginalOnly, [enter]), (LauncherScreen.Item.AmigaPictures, [enter]),
            (LauncherScreen.Item.Music, [right]), (LauncherScreen.Item.Effects, [right, right]), (LauncherScreen.Item.FixOriginalBugs, [enter]),
            (LauncherScreen.Item.FixCampaignBugs, [enter]), (LauncherScreen.Item.CutCapturedDossier, [enter]), (LauncherScreen.Item.CutStandaloneChase, [enter]),
            (LauncherScreen.Item.CutHardestCircuit, [enter]), (LauncherScreen.Item.CutFillerTexts, [enter]), (LauncherScreen.Item.CutChaseGrounds, [enter]),
            (LauncherScreen.Item.CutHomeRooms, [enter]), (LauncherScreen.Item.KeyRepeat, [right]), (LauncherScreen.Item.ArrowKeysWalk, [enter]),
            (LauncherScreen.Item.Mouse, [enter, enter]),
            // Q sends Up; the next key gets W, then loses it again.
            (LauncherScreen.Item.KeyBind, [enter, q]), (LauncherScreen.Item.PadKey, [right]), (LauncherScreen.Item.Save, []),
            (LauncherScreen.Item.KeyPick, [right]), (LauncherScreen.Item.KeyBind, [enter, Start.Key('w', 26)]), (LauncherScreen.Item.KeyClear, [enter]),
            (LauncherScreen.Item.Save, [enter]));
        try
        {
            Environment.CurrentDirectory = Start.NamesOnlyGame();
            SetClipboardOnceUp(roms);
            Start.Keys(keys);
            Assert.Equal(0, Start.Run(environment, "--settings", path, "--setup").Code);
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
        var saved = SettingsFile.Load(path);
        Assert.Empty(saved.Problems);
        var s = saved.Settings;
        Assert.Equal((steam, saves, roms, amiga), (s.GameFolder, s.SavesFolder, s.Mt32Roms, s.AmigaFiles));
        Assert.NotEqual(StartSettings.DefaultScale, s.Scale ?? StartSettings.DefaultScale);
        Assert.Equal((true, "nearest", "mt32", "keyboard"), (s.Fullscreen, s.Scaling, s.SoundCard, s.Controls));
        Assert.Equal((true, true, "none", "speaker"), (s.AmigaOriginalOnly, s.AmigaPictures, s.MusicCard, s.EffectsCard));
        bool?[] toggles = [s.FixOriginalBugs, s.FixCampaignBugs, s.CutCapturedDossier, s.CutStandaloneChase, s.CutHardestCircuit,
            s.CutFillerTexts, s.CutChaseGrounds, s.CutHomeRooms, s.ArrowKeysWalk, s.Mouse, s.MouseChase];
        Assert.All(toggles, toggle => Assert.True(toggle));
        Assert.Equal(("windows", "Q=Up"), (s.KeyRepeat, Assert.Single(s.KeyMap!)));
        Assert.Single(s.PadMap!);

        // Reset: no key remapped, no button sending one.
        Start.Keys(Start.Walk((LauncherScreen.Item.KeysReset, [enter]), (LauncherScreen.Item.PadReset, [enter]), (LauncherScreen.Item.Save, [enter])));
        Assert.Equal(0, Start.Run(environment, "--settings", path, "--setup").Code);
        Assert.Equal(0, SettingsFile.Load(path).Settings.KeyMap!.Count + SettingsFile.Load(path).Settings.PadMap!.Count);
    }

    /// <summary>Puts the text on SDL's clipboard once the program has started SDL.</summary>
    static void SetClipboardOnceUp(string text) => new Thread(() =>
    {
        while (!SDL_SetClipboardText(text)) Thread.Sleep(5);
    }) { IsBackground = true }.Start();

    /// <summary>A pixel of a frame SDL saved: a 24-bit BMP, bottom row first.</summary>
    static (byte R, byte G, byte B) Pixel(byte[] bmp, int x, int y)
    {
        int width = BitConverter.ToInt32(bmp, 18), height = BitConverter.ToInt32(bmp, 22);
        int at = 54 + (height - 1 - y) * ((width * 3 + 3) & ~3) + x * 3;
        return (bmp[at + 2], bmp[at + 1], bmp[at]);
    }

    /// <summary>The frame trace's frame lines: the keys the game took in each.</summary>
    static int KeysTaken(string trace) => File.ReadLines(trace).Where(line => !line.StartsWith('#'))
        .Sum(line => int.Parse(line.Split(' ')[9]));

    [Fact]
    public void GameWindowShowsThePictureScaledInFourByThreeAndTakesRemappedRepeatingKeys()
    {
        string root = Start.Temp("window"), game = Path.Combine(root, "game"), trace = Path.Combine(root, "trace");
        StandInGameFolder.Write(game);
        string settings = Path.Combine(root, "settings.json");
        // Print Screen, which the game never sees, sends the down arrow.
        File.WriteAllText(settings, """{ "input": { "keyMap": ["PrintScreen=Down"] } }""");
        // The tenth frame shown, on the text screen.
        byte[] Tenth(string name, Dictionary<string, string?> environment, params string[] args) => File.ReadAllBytes(Start.Frames(Path.Combine(root, name), () =>
            Assert.Equal(0, Start.Run(environment, [game, "--settings", settings, "--no-launcher", "--window", "96x48", "--saves", Path.Combine(root, "saves"), .. args]).Code))[10]);
        // Held for a second and a half in the menus, then let go, and the window closed.
        var quit = new SdlNative.SdlEvent { Type = SdlNative.EventQuit };
        Start.Push((4500, Start.Key(0x40000046, 70)), (1500, Start.Key(0x40000046, 70, up: true)), (1000, quit));
        byte[] bmp = Tenth("frames", new() { ["COVERT_FRAME_TRACE"] = trace });
        Assert.InRange(KeysTaken(trace), 5, 20);
        // The text screen's blue band in 4:3 in the middle of the wide window, black bars beside it.
        Assert.Equal((96, 48), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22)));
        Assert.Equal((0, 0, 0), Pixel(bmp, 8, 5));
        Assert.Equal((0, 0, 0), Pixel(bmp, 88, 5));
        Assert.True(Pixel(bmp, 48, 5) is { B: > 100, R: < 50 });
        // Scaled another way, it shows otherwise.
        File.WriteAllText(Path.Combine(root, "script"), "wait 400");
        Assert.False(bmp.AsSpan().SequenceEqual(Tenth("smooth", new() { ["COVERT_SCRIPT"] = Path.Combine(root, "script") }, "--scaling", "smooth")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void TheMainMenuShowsItsLines()
    {
        string root = Start.Temp("menu");
        byte[] menu = File.ReadAllBytes(Start.Frames(Path.Combine(root, "frames"), () => Start.Play("", run: (folder, saves) =>
            Program.Main([folder, "--no-launcher", "--saves", saves, "--scale", "1", "--scaling", "nearest"])))[^1]);
        // Inside the menu's magenta box, the white of its title.
        var box = (from x in Enumerable.Range(0, BitConverter.ToInt32(menu, 18)) from y in Enumerable.Range(0, BitConverter.ToInt32(menu, 22))
            where Pixel(menu, x, y) == (170, 0, 170) select (X: x, Y: y)).ToArray();
        Assert.Contains((255, 255, 255), from x in Enumerable.Range(box.Min(p => p.X), box.Max(p => p.X) - box.Min(p => p.X))
            from y in Enumerable.Range(box.Min(p => p.Y), box.Max(p => p.Y) - box.Min(p => p.Y)) select ((int, int, int))Pixel(menu, x, y));
        Directory.Delete(root, true);
    }

    [Fact]
    public void PracticesAndAmigaPicturesReachTheGame()
    {
        string root = Start.Temp("practice"), game = Path.Combine(root, "game"), script = Path.Combine(root, "script");
        StandInGameFolder.Write(game);
        File.WriteAllText(script, "wait 300");
        var environment = new Dictionary<string, string?> { ["COVERT_SCRIPT"] = script };
        string[] start = [game, "--settings", Path.Combine(root, "settings.json"), "--no-launcher", "--saves", Path.Combine(root, "saves")];
        // The Amiga's pictures asked for are looked for; without Amiga files the game's own show, and it says so.
        var (code, output, error) = Start.Run(environment, [.. start, "--practice", "crypto", "--level", "2", "--amiga-pictures"]);
        Assert.Equal((0, "Practice: PracticeResult { Solved = False, Minutes = 0 }"), (code, output.Trim()));
        Assert.Contains("warning: the Amiga pictures need your Amiga files", error);
        (code, output, error) = Start.Run(environment, [.. start, "--practice", "chase"]);
        Assert.Equal(0, code);
        Assert.StartsWith("Practice: ChaseResult {", output);
        Assert.DoesNotContain("Amiga", error);
        Directory.Delete(root, true);
    }

    [Fact]
    public void PlayStartsTheGame()
    {
        string root = Start.Temp("play"), game = Path.Combine(root, "game"), script = Path.Combine(root, "script"), trace = Path.Combine(root, "trace");
        StandInGameFolder.Write(game);
        File.WriteAllText(script, "wait 300");
        string[] start = ["--settings", Path.Combine(root, "settings.json"), "--setup", "--saves", Path.Combine(root, "saves")];
        var environment = new Dictionary<string, string?> { ["COVERT_SCRIPT"] = script, ["COVERT_FRAME_TRACE"] = trace };
        Start.Keys(Start.Enter);
        Assert.Equal(0, Start.Run(environment, [game, .. start]).Code);
        Assert.Matches(@"# frames [1-9]", File.ReadAllText(trace));
        Directory.Delete(root, true);
    }

    [DllImport("SDL3")]
    static extern void SDL_SetModState(ushort modstate);

    [DllImport("SDL3")]
    static extern nint SDL_GetKeyboardFocus();

    [DllImport("SDL3")]
    static extern nint SDL_GetWindowTitle(nint window);

    [Fact]
    public void ShiftHeldAsTheGameStartsOpensTheLauncherWhosePlayStartsTheGame()
    {
        string root = Start.Temp("shift"), game = Path.Combine(root, "game"), script = Path.Combine(root, "script"), settings = Path.Combine(root, "settings.json");
        StandInGameFolder.Write(game);
        File.WriteAllText(script, "wait 300");
        // Shift held as the game's window opens; once the launcher's window has the keyboard, its keys: the window's
        // size, then PLAY.
        new Thread(() =>
        {
            while (Start.SDL_WasInit(SdlNative.InitVideo) == 0) Thread.Sleep(1);
            SDL_SetModState(SdlNative.KeyModLeftShift);
            while (Marshal.PtrToStringUTF8(SDL_GetWindowTitle(SDL_GetKeyboardFocus()))?.EndsWith("settings") != true) Thread.Sleep(5);
            var up = Start.Key(SdlNative.KeyUp);
            Start.Keys(Start.Down, Start.Down, Start.Down, Start.Key(SdlNative.KeyRight), up, up, up, Start.Enter);
        }) { IsBackground = true }.Start();
        var environment = new Dictionary<string, string?> { ["COVERT_SCRIPT"] = script };
        int code = Start.Run(environment, game, "--settings", settings, "--saves", Path.Combine(root, "saves")).Code;
        SDL_SetModState(0);
        Assert.Equal(0, code);
        Assert.NotEqual(StartSettings.DefaultScale, SettingsFile.Load(settings).Settings.Scale ?? StartSettings.DefaultScale);
        Directory.Delete(root, true);
    }

    [Fact]
    public void LauncherShowsTheReleaseNotesAndWhatTheRomAndAmigaFoldersHold()
    {
        string game = Start.NamesOnlyGame(), roms = Start.Temp("roms"), settings = Path.Combine(roms, "none.json");
        string[] advanced = [game, "--settings", settings, "--mt32-roms", roms, "--launcher-screenshot-tab", "advanced"];
        byte[] plain = Start.Screenshot(advanced);
        File.WriteAllBytes(Path.Combine(roms, "MT32_CONTROL.ROM"), new byte[64]);
        File.WriteAllBytes(Path.Combine(roms, "MT32_PCM.ROM"), new byte[64]);
        byte[] withRoms = Start.Screenshot(advanced);
        Assert.False(plain.AsSpan().SequenceEqual(withRoms));
        // The Amiga's music found beside the game.
        Directory.CreateDirectory(Path.Combine(game, "amiga", "files"));
        File.WriteAllBytes(Path.Combine(game, "amiga", "files", "thememusic.dat"), []);
        Assert.False(withRoms.AsSpan().SequenceEqual(Start.Screenshot(advanced)));

        // The notes shipped beside the program, then put aside.
        string notes = Path.Combine(AppContext.BaseDirectory, "RELEASE_NOTES.md");
        byte[] shipped = Start.Screenshot(game, "--settings", settings);
        try
        {
            File.Move(notes, notes + ".aside");
            Assert.False(shipped.AsSpan().SequenceEqual(Start.Screenshot(game, "--settings", settings)));
        }
        finally
        {
            File.Move(notes + ".aside", notes);
        }
    }

    /// <summary>SDL's description of a virtual joystick, as far as a gamepad needs it.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 136)]
    struct VirtualPad
    {
        [FieldOffset(0)] public uint Version;
        [FieldOffset(4)] public ushort Type;
        [FieldOffset(12)] public ushort Axes;
        [FieldOffset(14)] public ushort Buttons;
        [FieldOffset(40)] public nint Name;
    }

    [DllImport("SDL3")]
    static extern uint SDL_AttachVirtualJoystick(ref VirtualPad description);

    [DllImport("SDL3")]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool SDL_SetJoystickVirtualButton(nint joystick, int button, [MarshalAs(UnmanagedType.U1)] bool down);

    [Fact]
    public void AGamepadPluggedInIsTheJoystickItsButtonSendsItsKeyAndTheSystemRepeats()
    {
        string root = Start.Temp("pad"), game = Path.Combine(root, "game"), trace = Path.Combine(root, "trace"), settings = Path.Combine(root, "settings.json");
        StandInGameFolder.Write(game);
        File.WriteAllText(settings, """{ "input": { "padMap": ["LeftShoulder=Down"] } }""");
        var pad = new Thread(() =>
        {
            while (Start.SDL_WasInit(SdlNative.InitJoystick) == 0) Thread.Sleep(5);
            var description = new VirtualPad { Version = 136, Type = 1, Axes = 6, Buttons = 26, Name = Marshal.StringToCoTaskMemUTF8("Test pad") };
            nint joystick = SdlNative.SDL_OpenJoystick(SDL_AttachVirtualJoystick(ref description));
            Thread.Sleep(4500);
            SDL_SetJoystickVirtualButton(joystick, 9, true);
            Thread.Sleep(300);
            SDL_SetJoystickVirtualButton(joystick, 9, false);
        }) { IsBackground = true };
        pad.Start();
        // With the system's key repeat, its repeats are typed too.
        var repeat = Start.Key(SdlNative.KeyDown, 81);
        repeat.Keyboard.Repeat = 1;
        Start.Push((5000, repeat), (1500, new SdlNative.SdlEvent { Type = SdlNative.EventQuit }));
        var environment = new Dictionary<string, string?> { ["COVERT_FRAME_TRACE"] = trace };
        Assert.Equal(0, Start.Run(environment, game, "--settings", settings, "--no-launcher", "--key-repeat", "windows", "--saves", Path.Combine(root, "saves")).Code);
        Assert.Contains(File.ReadLines(trace), line => line.EndsWith(" joystick Test pad"));
        Assert.Equal(2, KeysTaken(trace));
        Directory.Delete(root, true);
    }

    [Fact]
    public void TheMousePointsAtAMenuChoice()
    {
        string root = Start.Temp("mouse"), game = Path.Combine(root, "game"), frames = Path.Combine(root, "frames");
        StandInGameFolder.Write(game);
        Directory.CreateDirectory(frames);
        string current = Environment.CurrentDirectory;
        foreach (var (hint, value) in new[] { ("SDL_RENDER_DRIVER", "software"), ("SDL_FRAMEBUFFER_ACCELERATION", "0") })
            SdlNative.SDL_SetHint(hint, value);
        // The frames shown for a moment, into their own folder.
        string Shown(string name)
        {
            SdlNative.SDL_SetHint("SDL_VIDEO_OFFSCREEN_SAVE_FRAMES", "1");
            Thread.Sleep(150);
            SdlNative.SDL_SetHint("SDL_VIDEO_OFFSCREEN_SAVE_FRAMES", "0");
            string folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            foreach (string file in Directory.GetFiles(frames)) File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
            return Directory.GetFiles(folder).Order().LastOrDefault() ?? folder;
        }
        string before = "", after = "";
        var user = new Thread(() =>
        {
            Thread.Sleep(4500);
            before = Shown("before");
            var motion = new SdlNative.SdlEvent();
            (motion.Motion.Type, motion.Motion.X, motion.Motion.Y) = (SdlNative.EventMouseMotion, 120, 125);
            SdlNative.SDL_PushEvent(ref motion);
            Thread.Sleep(300);
            after = Shown("after");
            var quit = new SdlNative.SdlEvent { Type = SdlNative.EventQuit };
            SdlNative.SDL_PushEvent(ref quit);
        }) { IsBackground = true };
        try
        {
            Environment.CurrentDirectory = frames;
            user.Start();
            Assert.Equal(0, Start.Run(game, "--settings", Path.Combine(root, "settings.json"), "--no-launcher", "--scale", "1", "--mouse",
                "--saves", Path.Combine(root, "saves")).Code);
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
        // The highlight, on the first choice, moves to the second, where the pointer is.
        static bool Lit((byte R, byte G, byte B) pixel) => pixel is { R: > 200, G: > 200, B: < 150 };
        Assert.Equal((true, false), (Lit(Pixel(File.ReadAllBytes(before), 120, 115)), Lit(Pixel(File.ReadAllBytes(before), 120, 125))));
        Assert.Equal((false, true), (Lit(Pixel(File.ReadAllBytes(after), 120, 115)), Lit(Pixel(File.ReadAllBytes(after), 120, 125))));
        Directory.Delete(root, true);
    }
}
