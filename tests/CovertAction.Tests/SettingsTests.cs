/*
 * Tests for the settings side of the program: the launcher's picture and screen, how clicks and
 * keys become settings edits, and how the command line, environment and settings file are read and
 * edited. A temporary folder holding the required file names and a fixed launcher context feed the
 * launcher. A scripted surface hands it one batch of input per wait. Edits found by a launcher run
 * are written into the settings template and parsed back, so the edit path and the parse path
 * check each other.
 */
using System.Text.Json.Nodes;
using CovertAction.Settings;
using CovertAction.Settings.Drawing;

namespace CovertAction.Tests;

public class SettingsTests
{
    /// <summary>A folder holding the game's required files (empty: only their names are looked at).</summary>
    static string GameFolder()
    {
        // Each call makes a new folder, so no test sees another's files.
        var folder = Directory.CreateTempSubdirectory("covert-settings-").FullName;
        foreach (var name in GameFolderSearch.RequiredFiles) File.WriteAllBytes(Path.Combine(folder, name), []);
        return folder;
    }

    /// <summary>The launcher's context for a game folder that holds the game, or for none; every glyph a filled block.</summary>
    static LauncherContext Context(string? game, LauncherReason reason = LauncherReason.Setup)
    {
        var start = new StartSettings { GameFolder = game!, SavesFolder = null! };
        // The folder search is the real one, the listing callback returns nothing, and the ROM
        // status reports both flags false for any folder asked, falling back to the name
        // MT32_ROMS.
        return new LauncherContext(new GameSettings { GameFolder = game }, start, "1.2", reason, "", Enumerable.Repeat((byte)0xFF, 4096).ToArray(),
            GameFolderSearch.GameFolderIn, () => [], folder => new RomStatus(folder ?? "MT32_ROMS", false, false), "saves", null!,
            "- **Faster start.** The title shows at once.", "settings.json");
    }

    /// <summary>
    /// Each Wait hands back the next batch of inputs. Once the batches run out it returns a close
    /// request, so a run ends instead of waiting forever. No display size, clipboard or folder
    /// picker is offered.
    /// </summary>
    sealed class Script(params LauncherInput[][] steps) : ILauncherSurface
    {
        readonly Queue<LauncherInput[]> _steps = new(steps);
        public (int Width, int Height)? DisplaySize => null;
        public void Present(ReadOnlySpan<uint> pixels, int width, int height) { }
        public IReadOnlyList<LauncherInput> Wait(TimeSpan? timeout) => _steps.Count > 0 ? _steps.Dequeue() : [new CloseRequested()];
        public string? Clipboard() => null;
        public Func<string, string, string?>? PickFolder => null;
    }

    /// <summary>
    /// Integer halves: an area at X 100 with width 51 gives 100 + 25 = 125.
    /// </summary>
    static (int X, int Y) Centre(Rect area) => (area.X + area.Width / 2, area.Y + area.Height / 2);

    [Fact]
    public void PictureDrawsEachTabAndItsPngReadsBack()
    {
        var found = Context(GameFolder());
        // Tabs 0 to 3 are drawn, and only their pixel arrays are kept.
        var tabs = Enumerable.Range(0, 4).Select(tab => Settings.Launcher.Picture(found, tab: tab).Pixels).ToList();
        // Each tab draws its own rows over the same desk.
        Assert.Equal(4, tabs.Select(p => string.Join(",", p.Where((_, i) => i % 97 == 0))).Distinct().Count());
        // More than ten colours shows the tab is not a flat fill.
        Assert.True(tabs[0].Distinct().Count() > 10);

        var canvas = Settings.Launcher.Picture(Context(null, LauncherReason.GameNotFound));
        Assert.NotEqual(tabs[0], canvas.Pixels);
        // Writing and reading back must give the same 1280×720 size and the very same pixels, so
        // the PNG codec loses nothing.
        var read = Png.Read(Png.Write(new Image(canvas.Width, canvas.Height, canvas.Pixels)));
        Assert.Equal((1280, 720), (read.Width, read.Height));
        Assert.Equal(canvas.Pixels, read.Pixels);
        // The standard PNG signature followed by two stray bytes is cut short and must be refused,
        // not read as an image.
        Assert.Throws<InvalidDataException>(() => Png.Read([137, 80, 78, 71, 13, 10, 26, 10, 0, 0]));
    }

    [Fact]
    public void ScreenSaysWhenTheGameIsNotFound()
    {
        // An empty folder lacks every required file, matching the GameNotFound reason.
        var context = Context(Directory.CreateTempSubdirectory("covert-empty-").FullName, LauncherReason.GameNotFound);
        var screen = new LauncherScreen(new LauncherModel(context, null), context, new Script());
        screen.Render(new Canvas(1280, 720));
        Assert.Equal(LauncherScreen.Item.GameFolder, screen.Focus);
        Assert.Contains("was not found", screen.DetailsShown);
        // PLAY (up from the folder row) without a game sends the player back to the folder.
        screen.Handle(new KeyPressed(LauncherKey.Up));
        Assert.Equal(LauncherScreen.Item.Play, screen.Focus);
        // Handle gives null when a key leads to no choice; Escape, below, gives Quit.
        Assert.Null(screen.Handle(new KeyPressed(LauncherKey.Enter)));
        Assert.Equal((LauncherScreen.Item.GameFolder, "Choose the folder of your copy of Covert Action first."), (screen.Focus, screen.Message));
        Assert.Equal(LauncherChoice.Quit, screen.Handle(new KeyPressed(LauncherKey.Escape)));
    }

    [Fact]
    public void ClicksAndKeysBecomeSettingsEdits()
    {
        var context = Context(GameFolder());
        // The areas come from a screen drawn as the launcher draws its first frame, and its Controls tab.
        var probe = new LauncherScreen(new LauncherModel(context, null), context, new Script());
        var canvas = new Canvas(1280, 720);
        probe.Render(canvas);
        // One click on the centre of the Sound row's next arrow steps the card, which the run
        // reports as mt32.
        var (soundX, soundY) = Centre(probe.Area(LauncherScreen.Item.Sound, LauncherScreen.Part.Next));
        var (playX, playY) = Centre(probe.Area(LauncherScreen.Item.Play));
        var tab = new KeyPressed(LauncherKey.Tab, Control: true);
        var down = new KeyPressed(LauncherKey.Down);

        // Scancode 20 is the code the host tests map to 'q', which is why the edit reads Q=Up.
        var result = new Settings.Launcher().Run(context, new Script(
            [new PointerPressed(soundX, soundY)],
            // Controls, then down to "Sent by" (key repeat, arrow keys, mouse, original key, sent by): Q sends Up.
            [tab, tab, tab, down, down, down, down, new KeyPressed(LauncherKey.Enter), new KeyPressed(LauncherKey.Other, Scancode: 20)],
            [new PointerPressed(playX, playY), new PointerReleased(playX, playY)]));

        Assert.Equal(LauncherChoice.Play, result.Choice);
        Assert.Equal("mt32", result.Settings!.SoundCard);
        Assert.Equal(["Q=Up"], result.Settings.KeyMap!);
        // Changes holds just the two keys edited, ordered so the comparison does not hang on
        // dictionary order.
        Assert.Equal(["input.keyMap", "sound.card"], result.Changes.Keys.Order());

        // The edits go into the template, whose own comment text must survive and parse with no
        // problems.
        var edited = SettingsFileEdits.Set(SettingsFile.Template, result.Changes);
        Assert.Contains("// The launcher (\"CovertAction Launcher.exe\"", edited);
        var load = SettingsFile.Parse(edited);
        Assert.Empty(load.Problems);
        Assert.Equal(("mt32", "Q=Up"), (load.Settings.SoundCard, load.Settings.KeyMap!.Single()));
    }

    [Fact]
    public void CommandLineBeatsEnvironmentBeatsFile()
    {
        // Scale 2 gives 640×480, and the card name MT32 comes out lower-case.
        var cli = CommandLine.Parse(["games/covert", "--scale", "2", "--sound", "MT32", "--mouse"]);
        Assert.Null(cli.Error);
        var file = SettingsFile.Parse("""{ "gameFolder": "file", "display": { "resolution": "1920x1080" }, "sound": { "card": "tandy" } }""").Settings;
        Func<string, string?> environment = name => name == StartSettings.GameFolderVariable ? "env" : null;

        var start = StartSettings.Resolve(cli, environment, file);
        Assert.Equal(("games/covert", 640, 480, "mt32", true), (start.GameFolder, start.Width, start.Height, start.SoundCard, start.Mouse));
        Assert.Equal("the command line (--scale)", start.FixedKeys["display.resolution"]);
        // Without the command line the environment wins over the file; a blank variable does not.
        Assert.Equal("env", StartSettings.Resolve(CommandLine.Parse([]), environment, file).GameFolder);
        // A variable that is only a space counts as unset, so the file's folder wins.
        var fromFile = StartSettings.Resolve(CommandLine.Parse([]), _ => " ", file);
        Assert.Equal(("file", 1920, 1080, "tandy"), (fromFile.GameFolder, fromFile.Width, fromFile.Height, fromFile.SoundCard));
        Assert.Empty(fromFile.FixedKeys);

        // Scale 9 is outside the accepted range of 1 to 8.
        Assert.Equal("--scale needs a whole number from 1 to 8", CommandLine.Parse(["--scale", "9"]).Error);
        Assert.Equal("unknown argument \"two\"", CommandLine.Parse(["one", "two"]).Error);
        // The tab named Controls is index 3, the tab that three Control+Tab presses reach above.
        Assert.Equal(3, CommandLine.Parse(["--launcher-screenshot", "a.png", "--launcher-screenshot-tab", "Controls"]).LauncherScreenshotTab);
    }

    [Fact]
    public void DamagedSettingsFallBackAndEditsKeepComments()
    {
        // The leading comment and trailing comma are accepted. Scale 9, card gus and the bare
        // entry Q are the three problems; each bad value falls back to null while the good keyMap
        // entry is kept.
        var load = SettingsFile.Parse("""
            // mine
            { "display": { "scale": 9, "scaling": "smooth", }, "sound": { "card": "gus" }, "input": { "keyMap": ["Q=Up", "Q"] } }
            """);
        Assert.Equal((null, "smooth", null), (load.Settings.Scale, load.Settings.Scaling, load.Settings.SoundCard));
        Assert.Equal(["Q=Up"], load.Settings.KeyMap!);
        Assert.Equal(3, load.Problems.Count);
        // An unclosed object is one problem, not an exception.
        Assert.Single(SettingsFile.Parse("{ nope").Problems);

        var text = "{\n  // the folder\n  \"gameFolder\": \"C:/old\"\n}";
        // The existing value is replaced in place with its comment kept, a comma is added, and a
        // missing section is appended as a new nested object.
        var edited = SettingsFileEdits.Set(text, new Dictionary<string, JsonNode?> { ["gameFolder"] = "D:/new", ["display.scale"] = 4 });
        Assert.Equal("{\n  // the folder\n  \"gameFolder\": \"D:/new\",\n  \"display\": { \"scale\": 4 }\n}", edited);
        // A member of an object in an array is not the top-level member of its name, and a stray
        // brace in an array is refused rather than read forever.
        Assert.Equal("""{ "scale": 4, "pads": [{ "scale": 2 }] }""",
            SettingsFileEdits.Set("""{ "scale": 1, "pads": [{ "scale": 2 }] }""", new Dictionary<string, JsonNode?> { ["scale"] = 4 }));
        // The brace closing inside the array makes the edit throw FormatException.
        Assert.Throws<FormatException>(() => SettingsFileEdits.Set("""{ "keyMap": ["Q=Up", }] }""", new Dictionary<string, JsonNode?> { ["scale"] = 4 }));
    }
}
