using CovertAction.Content;
using CovertAction.Launcher;
using CovertAction.Settings;
using CovertAction.Settings.Drawing;

namespace CovertAction.Host.Sdl;

/// <summary>
/// The program's start: the command line, the settings file, the game folder, the launcher when it
/// is asked for or needed, then the game in an SDL window.
/// </summary>
internal static class Program
{
    private const string Title = "Covert Action";

    internal static int Main(string[] args)
    {
        var cli = CommandLine.Parse(args);
        if (cli.Error is not null)
        {
            Console.Error.WriteLine("CovertAction: " + cli.Error);
            Console.Error.WriteLine();
            Console.Error.WriteLine(CommandLine.Usage);
            return 2;
        }
        if (cli.Help)
        {
            Console.WriteLine(CommandLine.Usage);
            return 0;
        }
        SdlNative.ConfigureLibrary(null);
        // The settings file: the one named, else the first found; a new one goes where it can be
        // written. Its problems are told and the rest of it applies.
        string? found = SettingsFile.Locate(cli.SettingsFile);
        var settings = new GameSettings();
        if (found is not null)
        {
            var load = SettingsFile.Load(found);
            settings = load.Settings;
            foreach (string problem in load.Problems) Console.Error.WriteLine(problem);
        }
        string settingsPath = found ?? SettingsFile.WritablePath();
        var start = StartSettings.Resolve(cli, Environment.GetEnvironmentVariable, settings);
        string? folder = FindGame(start, out string missing);
        if (cli.LauncherScreenshot is { } png)
            return Screenshot(png, cli.LauncherScreenshotTab, folder is null ? LauncherReason.GameNotFound : LauncherReason.Setup, missing, settings, start, settingsPath);
        // The launcher opens when asked for, when there is no game, or after a failed start.
        LauncherReason? reason = cli.Setup ? LauncherReason.Setup : null;
        string problemText = "";
        while (true)
        {
            if (folder is null)
            {
                reason = LauncherReason.GameNotFound;
                problemText = missing;
            }
            if (reason is { } why)
            {
                if (cli.NoLauncher)
                {
                    Console.Error.WriteLine("CovertAction: " + problemText);
                    return 1;
                }
                if (LauncherHost.Run(why, problemText, settings, start, settingsPath) is not { } chosen) return 0;
                settings = chosen;
                start = StartSettings.Resolve(cli, Environment.GetEnvironmentVariable, settings);
                folder = FindGame(start, out missing);
                if (folder is null) continue;
            }
            try
            {
                // Shift held as the game's window first has the keyboard opens the launcher, as --setup does.
                if (!Play(cli, start, folder!, reason is null && !cli.NoLauncher)) return 0;
                reason = LauncherReason.Setup;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // A missing or damaged game file: told, then back to the launcher.
                Console.Error.WriteLine("CovertAction: the game could not start: " + error.Message);
                reason = LauncherReason.StartFailed;
                problemText = error.Message;
                if (cli.NoLauncher) return 1;
            }
        }
    }

    /// <summary>The game folder the settings name, else the first found; null with what is wrong.</summary>
    private static string? FindGame(StartSettings start, out string problem)
    {
        problem = "";
        if (!string.IsNullOrWhiteSpace(start.GameFolder))
        {
            if (GameFolderSearch.GameFolderIn(start.GameFolder) is { } given) return given;
            problem = $"no game in {start.GameFolder} (it needs {string.Join(", ", GameFolderSearch.RequiredFiles)})";
            return null;
        }
        if (GameFolderSearch.FindFirst(AppContext.BaseDirectory, Environment.CurrentDirectory) is { } first) return first.Path;
        problem = "no game folder found: give the folder of your copy of the game (the one with COVERT.EXE)";
        return null;
    }

    /// <summary>Draws the launcher as it would open into a PNG file, with no window.</summary>
    private static int Screenshot(string path, int tab, LauncherReason reason, string problem,
        GameSettings settings, StartSettings start, string settingsPath)
    {
        using var soundTest = new SdlSoundTest();
        var context = LauncherHost.Context(reason, problem, settings, start, settingsPath, soundTest);
        var canvas = CovertAction.Settings.Launcher.Picture(context, null, false, tab);
        File.WriteAllBytes(path, Png.Write(new Image(canvas.Width, canvas.Height, canvas.Pixels)));
        Console.WriteLine("Launcher: drawn into " + path);
        return 0;
    }

    /// <summary>The game, or the practice asked for, in an SDL window, until it ends; true where Shift asked for the launcher.</summary>
    private static bool Play(CommandLine cli, StartSettings start, string folder, bool shiftOpensLauncher)
    {
        var scaling = start.Scaling switch { "nearest" => PictureScaling.Nearest, "smooth" => PictureScaling.Smooth, _ => PictureScaling.PixelArt };
        var remap = new KeyRemap(start.KeyMap, start.PadMap);
        using var host = new SdlHost(Title, new SdlWindowOptions(start.Width, start.Height, start.Fullscreen, scaling,
            start.SystemKeyRepeat, start.Mouse, remap)) { ShiftOpensLauncher = shiftOpensLauncher };
        string saves = string.IsNullOrWhiteSpace(start.SavesFolder) ? SavesFolder.Default : start.SavesFolder;
        var options = new GameOptions(GameSettings.SoundLetter(start.SoundCard), start.Joystick,
            string.IsNullOrWhiteSpace(start.Mt32Roms) ? RomFolderSearch.Automatic(folder).Folder : start.Mt32Roms,
            AskSetUpQuestions: false, start.ArrowKeysWalk,
            GameSettings.PartLetter(start.MusicCard), GameSettings.PartLetter(start.EffectsCard), start.Mouse,
            start.AmigaFiles, start.AmigaOriginalOnly, start.AmigaPictures, start.FixOriginalBugs, start.FixCampaignBugs,
            start.MouseChase, start.CutCapturedDossier, start.CutStandaloneChase, start.CutHardestCircuit,
            start.CutFillerTexts, start.CutChaseGrounds, start.CutHomeRooms);
        var game = new Game(new GameFolder(folder), host, saves, options);
        game.PartStarting += code => host.PartStarting(code);
        switch (cli.Practice)
        {
            case "crypto":
                Console.WriteLine("Practice: " + game.PlayCryptoPractice(cli.Level));
                break;
            case "chase":
                Console.WriteLine("Practice: " + game.PlayChasePractice(cli.Level));
                break;
            default:
                game.Main();
                break;
        }
        return host.LauncherAsked;
    }
}
