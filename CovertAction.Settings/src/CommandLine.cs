using System.Globalization;

namespace CovertAction.Settings;

/// <summary>
/// The command line. This version's options, as the original's were, are where the
/// data is, which card to play and how the game is shown, plus the player's own
/// choices of how it is run.
///
/// The sound card and the controls are the original's own set-up choices (COVERT.EXE
/// asks for them after the country), here options - with none given the game starts
/// at the title of the set-up screen, as the original does, rather than at the
/// launcher; --setup, or Shift held as the game starts, brings the launcher up.
/// </summary>
internal sealed class CommandLine
{
    /// <summary>The usage text, printed for --help and for a mistake in the command line.</summary>
    public const string Usage =
        """
        Covert Action (C# rewrite, an unofficial fan project; you need your own copy of the game)

          CovertAction [game folder] [options]

        Without options the game starts with the title of the original's set-up screen, as COVERT.EXE did; the sound card
        and the controls it asked for are settings here (--sound, --controls). The launcher (the settings
        screen) opens with --setup, while Shift is held as the program starts, or when the game folder is not found;
        "CovertAction Launcher.exe" beside the program opens it too. Its settings are kept in covertaction.settings.json
        (csharp/docs/SETTINGS.md); what is given here wins over that file for this run.

        game folder        your copy of the game (the folder with COVERT.EXE, INTRO.EXE, FINAL.EXE, MGRAPHIC.EXE, FONTS.CV
                           and the other files); else COVERT_GAME_DIR, else the settings file, else the program's folder,
                           the one above it, or the current folder
        --saves <folder>   where saved games and the Hall of Fame go (default: Saves beside the program, else
                           CovertAction\Saves in local application data)
        --scale <n>        window pixels per game pixel, 1..8 (the window is 320x240 times n; default 3)
        --window <WxH>     any window size, e.g. 1280x960
        --fullscreen       fill the screen
        --scaling <name>   pixelart (default), nearest or smooth
        --sound <card>     none, speaker, tandy, adlib (default) or mt32
        --controls <how>   joystick (keyboard and joystick; default) or keyboard (keyboard only)
        --mt32-roms <dir>  the MT-32 ROM files' folder (default MT32_ROMS next to the program; COVERT_MT32_ROMS)
        --arrow-keys-walk  in a building raid the grey arrows walk like the keypad (Shift+arrow lunges)
        --key-repeat <how> pc (the PC keyboard's repeat; default) or windows (COVERT_KEY_REPEAT=system)
        --mouse, --no-mouse  the mouse in the menus, lists and maps (not in the original; default: off)
        --mouse-chase, --no-mouse-chase  the mouse in the car chase, as well (needs --mouse; default: off)
        --amiga-pictures   the Amiga's pictures and animations from your Amiga files, where they are (default: off)
        --settings <file>  read and save this settings file instead of the one found
        --setup            open the launcher first; its Play starts the game
        --no-launcher      never open the launcher (a missing game folder ends the program with a message)
        --launcher-screenshot <file.png>
                           draw the launcher as it would open into a PNG file, without a window, and end
        --launcher-screenshot-tab <tab>
                           with --launcher-screenshot: the tab to draw, general (default), advanced, cut or controls
        --practice <part>  a developer's shortcut past the set-up and the menus: crypto (decode a message) or chase
        --level <n>        the practice's difficulty, 0 (Local Disturbance, the default) to 3 (Global Crisis)
        --help             this text
        """;

    /// <summary>The game folder the command line gave, or null to look.</summary>
    public string? GameFolder { get; private set; }

    /// <summary>The saves folder the command line gave, or null.</summary>
    public string? SavesFolder { get; private set; }

    /// <summary>An integer scale the command line gave, or null.</summary>
    public int? Scale { get; private set; }

    /// <summary>A free window size the command line gave ("WxH"), or null.</summary>
    public string? Resolution { get; private set; }

    /// <summary>Whether the command line asked for fullscreen, or null if it said nothing.</summary>
    public bool? Fullscreen { get; private set; }

    /// <summary>The picture's scaling the command line asked for, or null.</summary>
    public string? Scaling { get; private set; }

    /// <summary>The sound card the command line asked for, or null.</summary>
    public string? SoundCard { get; private set; }

    /// <summary>The controls the command line asked for, or null.</summary>
    public string? Controls { get; private set; }

    /// <summary>Whether the command line asked for the arrow keys to walk, or null if it said nothing.</summary>
    public bool? ArrowKeysWalk { get; private set; }

    /// <summary>The MT-32 ROM folder the command line gave, or null.</summary>
    public string? Mt32Roms { get; private set; }

    /// <summary>The key repeat the command line asked for, or null.</summary>
    public string? KeyRepeat { get; private set; }

    /// <summary>Whether the command line turned the mouse on or off, or null if it said nothing.</summary>
    public bool? Mouse { get; private set; }

    /// <summary>Whether the command line turned the mouse in the car chase on or off, or null if it said nothing.</summary>
    public bool? MouseChase { get; private set; }

    /// <summary>Whether the command line asked for the Amiga's pictures, or null if it said nothing.</summary>
    public bool? AmigaPictures { get; private set; }

    /// <summary>The settings file the command line asked to be read and saved instead, or null for the default.</summary>
    public string? SettingsFile { get; private set; }

    /// <summary>Whether the command line asked for the launcher to open (--setup).</summary>
    public bool Setup { get; private set; }

    /// <summary>Whether the command line asked that the launcher never open (--no-launcher).</summary>
    public bool NoLauncher { get; private set; }

    /// <summary>Whether the command line asked for the usage text (--help).</summary>
    public bool Help { get; private set; }

    /// <summary>
    /// The file the command line asked the launcher to be drawn into before the
    /// program ends (--launcher-screenshot), no game needed, or null.
    /// </summary>
    public string? LauncherScreenshot { get; private set; }

    /// <summary>The tab --launcher-screenshot draws: 0 general, 1 advanced, 2 cut, 3 controls (--launcher-screenshot-tab).</summary>
    public int LauncherScreenshotTab { get; private set; }

    /// <summary>The difficulty a practice starts at, 0 to 3 (--level).</summary>
    public int Level { get; private set; }

    /// <summary>The part to go straight to - "crypto" or "chase" (--practice) - or empty.</summary>
    public string Practice { get; private set; } = "";

    /// <summary>The problem with the command line, or null.</summary>
    public string? Error { get; private set; }

    /// <summary>Reads the command line.</summary>
    public static CommandLine Parse(IReadOnlyList<string> args)
    {
        // Parse doesn't throw on a bad command line. The first problem goes into Error, which the
        // caller has to check, and --help doesn't stop the reading.
        var options = new CommandLine();
        int i = 0;
        // Value returns the next argument as this option's value and moves i onto it. At the end
        // of the arguments it returns null without moving, so the loop's i++ still ends the loop.
        // Whatever follows is taken, even another option: --saves --setup gives a saves folder
        // named --setup.
        string? Value()
        {
            return i + 1 < args.Count ? args[++i] : null;
        }

        // Reading stops at the first problem, so the arguments after it aren't checked and Error
        // names only that one.
        while (i < args.Count && options.Error is null)
        {
            string arg = args[i];
            switch (arg)
            {
                // /? has to be matched here, because it has no leading dash and default would take
                // it as the game folder.
                case "--help": case "-h": case "-?": case "/?":
                    options.Help = true;
                    break;
                case "--setup":
                    options.Setup = true;
                    break;
                case "--no-launcher":
                    options.NoLauncher = true;
                    break;
                // There is no --no-fullscreen or --no-arrow-keys-walk, so these two are only ever
                // true or null from here; null means the command line said nothing.
                case "--fullscreen":
                    options.Fullscreen = true;
                    break;
                case "--arrow-keys-walk":
                    options.ArrowKeysWalk = true;
                    break;
                case "--mouse":
                    options.Mouse = true;
                    break;
                case "--no-mouse":
                    options.Mouse = false;
                    break;
                case "--mouse-chase":
                    options.MouseChase = true;
                    break;
                case "--no-mouse-chase":
                    options.MouseChase = false;
                    break;
                case "--amiga-pictures":
                    options.AmigaPictures = true;
                    break;
                case "--saves":
                    options.SavesFolder = Value() ?? options.Fail("--saves needs a folder");
                    break;
                case "--settings":
                    options.SettingsFile = Value() ?? options.Fail("--settings needs a file");
                    break;
                case "--mt32-roms":
                    options.Mt32Roms = Value() ?? options.Fail("--mt32-roms needs a folder");
                    break;
                case "--launcher-screenshot-tab":
                    // A missing value comes here as null and falls to the last arm, like an
                    // unknown tab. The tab then stays 0, with Error set.
                    options.LauncherScreenshotTab = Value()?.ToLowerInvariant() switch
                    {
                        "general" => 0,
                        "advanced" => 1,
                        "cut" => 2,
                        "controls" => 3,
                        _ => options.FailNumber("--launcher-screenshot-tab needs general, advanced, cut or controls") ?? 0,
                    };
                    break;
                case "--launcher-screenshot":
                    options.LauncherScreenshot = Value() ?? options.Fail("--launcher-screenshot needs a file");
                    break;
                case "--scale":
                    // NumberStyles.None takes digits only, so a sign, a space or a thousands
                    // separator ("+3", " 3") fails. A bad value leaves Scale null, while Level, an
                    // int, needs the ?? 0.
                    options.Scale = int.TryParse(Value(), NumberStyles.None,
                            CultureInfo.InvariantCulture, out int scale) && scale is >= 1 and <= 8
                        ? scale
                        : options.FailNumber("--scale needs a whole number from 1 to 8");
                    break;
                case "--level":
                    options.Level = int.TryParse(Value(), NumberStyles.None,
                            CultureInfo.InvariantCulture, out int level) && level is >= 0 and <= 3
                        ? level
                        : options.FailNumber("--level needs 0, 1, 2 or 3") ?? 0;
                    break;
                case "--window":
                {
                    string? window = Value();
                    // The text is kept as written, not as the parsed size. ParseResolution only
                    // decides whether it is accepted.
                    options.Resolution = CovertAction.Settings.SettingsFile.ParseResolution(window) is not null
                        ? window
                        : options.Fail("--window needs WIDTHxHEIGHT, e.g. 1280x960");
                    break;
                }
                case "--scaling":
                    // OneOf matches in any case but returns the list's own spelling, so --sound
                    // ADLIB stores the list's entry. A missing value matches nothing and fails.
                    options.Scaling = options.OneOf("--scaling", Value(), GameSettings.Scalings);
                    break;
                case "--sound":
                    options.SoundCard = options.OneOf("--sound", Value(), GameSettings.SoundCards);
                    break;
                case "--controls":
                    options.Controls = options.OneOf("--controls", Value(), GameSettings.ControlChoices);
                    break;
                case "--key-repeat":
                    options.KeyRepeat = options.OneOf("--key-repeat", Value(), GameSettings.KeyRepeats);
                    break;
                case "--practice":
                {
                    string? part = Value();
                    // Unlike the choices OneOf checks, crypto and chase are matched only in this
                    // exact case. A failure leaves Practice empty, not null.
                    options.Practice = part is "crypto" or "chase"
                        ? part : options.Fail("--practice needs crypto or chase") ?? "";
                    break;
                }
                default:
                    // Only the first argument without a leading dash is the game folder, and a
                    // second one is an error. A folder whose name starts with a dash can't be
                    // given this way.
                    if (!arg.StartsWith('-') && options.GameFolder is null)
                    {
                        options.GameFolder = arg; // the game folder, the one thing a launcher passes
                    }
                    else
                    {
                        options.Fail($"unknown argument \"{arg}\"");
                    }
                    break;
            }
            // This steps past the option itself. An option with a value has already moved i onto
            // that value in Value.
            i++;
        }
        return options;
    }

    /// <summary>
    /// Fail returns null typed as the option that failed, so it can close a ?? into a string?
    /// property. ??= keeps the first message if more come.
    /// </summary>
    private string? Fail(string message)
    {
        Error ??= message;
        return null;
    }

    /// <summary>
    /// This is the same for int? options, so --scale can be left null and --level given 0 with ??
    /// 0.
    /// </summary>
    private int? FailNumber(string message)
    {
        Error ??= message;
        return null;
    }

    private string? OneOf(string option, string? value, IReadOnlyList<string> choices)
    {
        return choices.FirstOrDefault(c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase))
            ?? Fail($"{option} needs one of {string.Join(", ", choices)}");
    }
}
