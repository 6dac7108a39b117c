/*
 * Finds, reads, checks and creates the JSON settings file that fills a GameSettings. SearchPaths
 * builds two candidate paths, next to the program and then the per-user folder; Locate picks the
 * explicit file or the first candidate that exists, and WritablePath picks the program folder only
 * if a probe file can be created there. Load reads the text and passes it to Parse, which skips
 * comments and trailing commas and hands the root object to Reader. Reader overwrites one default
 * per accepted key and adds a message to a shared problems list for each rejected one, so a bad
 * value costs only its own key. TryWriteTemplate writes Template without ever overwriting, and
 * ParseResolution is shared with the resolution check.
 */
namespace CovertAction.Settings;

using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// The optional <c>covertaction.settings.json</c> (<c>SETTINGS.md</c> describes every key). Comments and trailing
/// commas are allowed (JSON5-style), so the file can stay fully commented; with no file the defaults apply. The
/// launcher writes a complete copy on first run and edits it afterwards.
/// </summary>
internal static class SettingsFile
{
    /// <summary>
    /// The same file name is used in both candidate folders, so a file under any other name is only
    /// read when passed explicitly.
    /// </summary>
    public const string FileName = "covertaction.settings.json";

    /// <summary>The folder the per-user copy lives in, <c>%APPDATA%\CovertAction</c>.</summary>
    public const string AppDataFolder = "CovertAction";

    /// <summary>Where the file is looked for, in that order: next to the program, then the per-user folder.</summary>
    public static IReadOnlyList<string> SearchPaths(string? programFolder = null, string? appData = null)
    {
        // A null folder falls back to the running program's base directory; passing folders lets
        // callers resolve paths without touching the real locations.
        var program = programFolder ?? AppContext.BaseDirectory;
        // DoNotVerify returns the path even when the folder does not exist yet, so the per-user
        // path can be built before TryWriteTemplate creates that folder.
        var user = appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        // The order is relied on: Locate takes the first that exists, and WritablePath reads index
        // 0 as the program copy and index 1 as the per-user copy.
        return [Path.Combine(program, FileName), Path.Combine(user, AppDataFolder, FileName)];
    }

    /// <summary>The settings file to read: the explicit one from the command line (which must exist), else the first of
    /// <see cref="SearchPaths"/> that exists, else none (the defaults apply).</summary>
    public static string? Locate(string? explicitFile, string? programFolder = null, string? appData = null)
        => explicitFile ?? SearchPaths(programFolder, appData).FirstOrDefault(File.Exists);

    /// <summary>The file the launcher reads and writes by default: next to the program when that folder is writable
    /// (a portable install), else the per-user copy.</summary>
    public static string WritablePath(string? programFolder = null, string? appData = null)
    {
        // Only the program folder is probed; the per-user path is returned untested as the
        // fallback.
        var paths = SearchPaths(programFolder, appData);
        // The folder comes from the combined file path, so it is the program folder itself. For
        // example, if C:\Games\CA refuses the probe, the result is the per-user file under the
        // application data folder.
        return CanWriteIn(Path.GetDirectoryName(paths[0])!) ? paths[0] : paths[1];
    }

    /// <summary>
    /// Returns true only when a file can actually be created in the folder; exceptions other than
    /// the two caught ones propagate to the caller.
    /// </summary>
    private static bool CanWriteIn(string folder)
    {
        // Putting the process id in the probe name keeps two instances probing the same folder at
        // once from colliding on one file.
        try
        {
            // Write a probe the OS removes on close (DeleteOnClose), so nothing is left behind.
            using var probe = File.Create(
                Path.Combine(folder, $".covert-write-check-{Environment.ProcessId}"),
                1, FileOptions.DeleteOnClose);
            // Creating the file is the whole test; the using disposes it on return, and
            // DeleteOnClose then removes it.
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Read and parse a settings file; a damaged file gives the defaults plus the problems found.</summary>
    public static SettingsLoad Load(string path)
    {
        // A read failure does not throw: the caller gets defaults and a single problem, the same
        // shape as a damaged file.
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // This message already carries the "settings:" prefix and the path, so it bypasses the
            // prefixing below, and the load's Path is not set.
            return new SettingsLoad(new GameSettings(),
                Problems: [$"settings: cannot read {path}: {exception.Message}"]);
        }

        // The path is made absolute before taking its folder, so a bare "my.json" resolves
        // relative paths against the current folder instead of an empty one.
        var result = Parse(text, Path.GetDirectoryName(Path.GetFullPath(path)));
        // Parse reports problems without a file name; each one is prefixed here. For example,
        // "unknown key \"foo\" ignored" read from cfg\a.json becomes "settings: cfg\a.json:
        // unknown key \"foo\" ignored".
        return result with
        {
            Path = path,
            Problems = [.. result.Problems.Select(p => $"settings: {path}: {p}")]
        };
    }

    /// <summary>Parse the JSON text; relative paths are relative to <paramref name="baseFolder"/>.</summary>
    public static SettingsLoad Parse(string text, string? baseFolder = null)
    {
        // Starts from the defaults; each accepted key overwrites one property, so keys left out
        // keep their default values.
        var settings = new GameSettings();
        var problems = new List<string>();
        JsonDocument document;
        try
        {
            // Only syntax is checked here. One syntax error discards the whole file, while a wrong
            // value further on discards only its own key.
            document = JsonDocument.Parse(text, ReadOptions);
        }
        catch (JsonException exception)
        {
            // The settings returned are the untouched defaults.
            problems.Add($"not valid JSON ({exception.Message}); every setting ignored");
            return new SettingsLoad(settings, Problems: problems);
        }

        // The document is disposed after the walk; its elements are only read inside this block,
        // and only copied strings and numbers are stored in the settings.
        using (document)
        {
            // The reader appends to the same list that is returned, so its messages come back in
            // document order.
            var reader = new Reader(problems, baseFolder);
            reader.Root(document.RootElement, settings);
        }

        return new SettingsLoad(settings, Problems: problems);
    }

    /// <summary>
    /// Comments are skipped rather than read, and trailing commas are accepted, so the commented
    /// Template parses as written.
    /// </summary>
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>The walker behind <see cref="Parse"/>.</summary>
    private sealed class Reader(List<string> problems, string? baseFolder)
    {
        /// <summary>
        /// Applies each top-level key in document order; if a key appears twice, the later value is
        /// applied last and so wins.
        /// </summary>
        public void Root(JsonElement root, GameSettings settings)
        {
            // An array or a single value at the top gives one problem and leaves every default.
            if (root.ValueKind != JsonValueKind.Object)
            {
                problems.Add("the top level must be an object; every setting ignored");
                return;
            }

            // Key names are matched exactly, case included, so "GameFolder" is reported as
            // unknown.
            foreach (var property in root.EnumerateObject())
            {
                switch (property.Name)
                {
                    // Unlike the section keys, a null, empty or blank folder is stored as null
                    // here, clearing any earlier value instead of keeping it.
                    case "gameFolder":
                        settings.GameFolder = FilePath(property.Name, property.Value);
                        break;
                    case "savesFolder":
                        settings.SavesFolder = FilePath(property.Name, property.Value);
                        break;
                    // Each section shares the same walk and supplies its own handler, which
                    // receives the section name to build dotted keys such as "display.scale".
                    case "display":
                        Section(property.Name, property.Value, settings, Display);
                        break;
                    case "sound":
                        Section(property.Name, property.Value, settings, Sound);
                        break;
                    case "startup":
                        Section(property.Name, property.Value, settings, Startup);
                        break;
                    case "input":
                        Section(property.Name, property.Value, settings, Input);
                        break;
                    case "graphics":
                        Section(property.Name, property.Value, settings, Graphics);
                        break;
                    case "fixes":
                        Section(property.Name, property.Value, settings, Fixes);
                        break;
                    case "cutContent":
                        Section(property.Name, property.Value, settings, CutContent);
                        break;
                    default:
                        Unknown(property.Name);
                        break;
                }
            }

            // A window size replaces the multiplier, whichever the file lists first.
            if (settings.Resolution != null) settings.Scale = null;
        }

        /// <summary>
        /// A null section is skipped silently, just like a missing one; any other non-object gives
        /// one problem and none of its keys are applied.
        /// </summary>
        private void Section(string name, JsonElement value, GameSettings settings,
            Action<string, JsonProperty, GameSettings> apply)
        {
            if (value.ValueKind == JsonValueKind.Null) return;
            if (value.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"\"{name}\" must be an object; ignored");
                return;
            }

            foreach (var property in value.EnumerateObject())
            {
                apply(name, property, settings);
            }
        }

        /// <summary>
        /// Keys are matched case-sensitively within the section as well.
        /// </summary>
        private void Display(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                case "scale":
                    // Integer has already reported a wrong type; null or an unusable number skips
                    // the range check and keeps the current scale.
                    if (Integer(key, property.Value) is not { } scale) break;
                    // A value of 0 or 9 is rejected with a message; only 1 to 8 is stored.
                    if (scale is < 1 or > 8)
                        problems.Add($"\"{key}\" must be a whole number from 1 to 8; ignored");
                    else settings.Scale = scale;
                    break;
                case "resolution":
                    // Empty or blank text gives null here, leaving the resolution unset, which is
                    // what "" in the template means.
                    if (Text(key, property.Value) is not { } resolution) break;
                    // ParseResolution only validates; the text is stored as written. For example,
                    // "1280 x 960" passes because each part is trimmed, and it is kept with its
                    // spaces.
                    if (SettingsFile.ParseResolution(resolution) == null)
                        problems.Add($"\"{key}\" must be WIDTHxHEIGHT with positive numbers, e.g. \"1280x960\" "
                            + $"(not \"{resolution}\"); ignored");
                    else settings.Resolution = resolution;
                    break;
                case "fullscreen":
                    // A null or rejected value leaves the current setting; the same pattern holds
                    // for every true/false key below.
                    settings.Fullscreen = Boolean(key, property.Value) ?? settings.Fullscreen;
                    break;
                case "scaling":
                    // OneOf returns the entry from the choices list, so the stored value has the
                    // list's spelling whatever case the file used.
                    settings.Scaling = OneOf(key, property.Value, GameSettings.Scalings) ?? settings.Scaling;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// The music and effects choices are separate lists from the sound card list, each
        /// validated against its own list.
        /// </summary>
        private void Sound(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                // The "setup" check comes before OneOf, so that value gives no problem message and
                // clears the card instead of keeping its previous value.
                case "card":
                    // A file that still names the former "setup" choice leaves the card unset.
                    if (IsFormerSetupCard(property.Value))
                        settings.SoundCard = null;
                    else
                        settings.SoundCard = OneOf(key, property.Value, GameSettings.SoundCards) ?? settings.SoundCard;
                    break;
                case "mt32Roms":
                    // Paths go through FilePath, so an empty value clears the setting and a
                    // relative one is resolved against the settings file's folder.
                    settings.Mt32Roms = FilePath(key, property.Value);
                    break;
                case "music":
                    settings.MusicCard = OneOf(key, property.Value, GameSettings.MusicChoices) ?? settings.MusicCard;
                    break;
                case "amigaFiles":
                    settings.AmigaFiles = FilePath(key, property.Value);
                    break;
                case "amigaOriginalOnly":
                    settings.AmigaOriginalOnly = Boolean(key, property.Value) ?? settings.AmigaOriginalOnly;
                    break;
                case "effects":
                    settings.EffectsCard = OneOf(key, property.Value, GameSettings.EffectsChoices) ?? settings.EffectsCard;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// Any letter case and surrounding spaces match, e.g. " SETUP "; values that are not
        /// strings never match and are left to OneOf to report.
        /// </summary>
        private static bool IsFormerSetupCard(JsonElement value)
            => value.ValueKind == JsonValueKind.String
                && string.Equals(value.GetString()?.Trim(), "setup", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// skipSetup is accepted silently and changes nothing; every other key in this section is
        /// reported as unknown.
        /// </summary>
        private void Startup(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                // A former setting, accepted and ignored.
                case "skipSetup":
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// Input settings; the two remap lists go through KeyBindings rather than a simple choice
        /// check.
        /// </summary>
        private void Input(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                case "controls":
                    settings.Controls = OneOf(key, property.Value, GameSettings.ControlChoices) ?? settings.Controls;
                    break;
                case "keyRepeat":
                    settings.KeyRepeat = OneOf(key, property.Value, GameSettings.KeyRepeats) ?? settings.KeyRepeat;
                    break;
                case "arrowKeysWalk":
                    settings.ArrowKeysWalk = Boolean(key, property.Value) ?? settings.ArrowKeysWalk;
                    break;
                case "keyMap":
                    // An array, even an empty one, replaces the current list; only null or a
                    // non-array keeps it.
                    settings.KeyMap = Pairs(key, property.Value, pad: false) ?? settings.KeyMap;
                    break;
                case "padMap":
                    // The two map keys differ only in the pad flag handed on to
                    // KeyBindings.ParsePairs.
                    settings.PadMap = Pairs(key, property.Value, pad: true) ?? settings.PadMap;
                    break;
                case "mouse":
                    settings.Mouse = Boolean(key, property.Value) ?? settings.Mouse;
                    break;
                case "mouseChase":
                    settings.MouseChase = Boolean(key, property.Value) ?? settings.MouseChase;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// The only key in this section is "amiga", a plain true/false.
        /// </summary>
        private void Graphics(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                case "amiga":
                    settings.AmigaPictures = Boolean(key, property.Value) ?? settings.AmigaPictures;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// The two fix switches are read independently; neither depends on the other here.
        /// </summary>
        private void Fixes(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                case "originalBugs":
                    settings.FixOriginalBugs = Boolean(key, property.Value) ?? settings.FixOriginalBugs;
                    break;
                case "campaignBugs":
                    settings.FixCampaignBugs = Boolean(key, property.Value) ?? settings.FixCampaignBugs;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// Every key here is a plain true/false read through Boolean.
        /// </summary>
        private void CutContent(string section, JsonProperty property, GameSettings settings)
        {
            var key = section + "." + property.Name;
            switch (property.Name)
            {
                case "capturedDossier":
                    settings.CutCapturedDossier = Boolean(key, property.Value) ?? settings.CutCapturedDossier;
                    break;
                case "standaloneChase":
                    settings.CutStandaloneChase = Boolean(key, property.Value) ?? settings.CutStandaloneChase;
                    break;
                case "hardestCircuit":
                    settings.CutHardestCircuit = Boolean(key, property.Value) ?? settings.CutHardestCircuit;
                    break;
                case "fillerTexts":
                    settings.CutFillerTexts = Boolean(key, property.Value) ?? settings.CutFillerTexts;
                    break;
                case "chaseGrounds":
                    settings.CutChaseGrounds = Boolean(key, property.Value) ?? settings.CutChaseGrounds;
                    break;
                case "homeRooms":
                    settings.CutHomeRooms = Boolean(key, property.Value) ?? settings.CutHomeRooms;
                    break;
                default:
                    Unknown(key);
                    break;
            }
        }

        /// <summary>
        /// The message carries the dotted key but no file name; Load adds the file name.
        /// </summary>
        private void Unknown(string key) => problems.Add($"unknown key \"{key}\" ignored");

        /// <summary>
        /// Matching trims the text and ignores case, but the message quotes the text untrimmed. For
        /// example, with choices ["a", "b"], " B " returns "b", and "c" adds a problem and returns
        /// null.
        /// </summary>
        private string? OneOf(string key, JsonElement value, IReadOnlyList<string> choices)
        {
            if (Text(key, value) is not { } text) return null;
            var choice = choices.FirstOrDefault(c =>
                string.Equals(c, text.Trim(), StringComparison.OrdinalIgnoreCase));
            // A null result makes each caller's ?? keep the current value, so a misspelt choice
            // falls back to the default.
            if (choice == null)
                problems.Add($"\"{key}\" must be one of {string.Join(", ", choices)} (not \"{text}\"); ignored");
            return choice;
        }

        /// <summary>
        /// Null and blank text are silent "use the default" values; only a non-string, such as the
        /// number 5, adds a problem.
        /// </summary>
        private string? Text(string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind != JsonValueKind.String)
            {
                problems.Add($"\"{key}\" must be a string; ignored");
                return null;
            }

            // Whitespace-only text counts as empty, so "  " behaves like "".
            return string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString();
        }

        /// <summary>Environment variables expanded; relative paths resolved against the settings file's folder.</summary>
        private string? FilePath(string key, JsonElement value)
        {
            // Empty or blank text returns null, which the callers store directly to mean "use the
            // default folder".
            if (Text(key, value) is not { } text) return null;
            // Variables are expanded before the rooted check, so a value that starts with a
            // variable holding an absolute path is not joined to the base folder; unknown
            // variables are left as written.
            text = Environment.ExpandEnvironmentVariables(text);
            // With no base folder (Parse called on its own), relative paths are kept as written.
            // With base C:\CA, "roms" becomes C:\CA\roms and "..\roms" becomes C:\roms.
            return baseFolder != null && !Path.IsPathRooted(text)
                ? Path.GetFullPath(Path.Combine(baseFolder, text))
                : text;
        }

        /// <summary>
        /// <c>(YOUR KEY, THE ORIGINAL'S KEY)</c> pairs, each listed as <c>your-key=original</c>; the pairs itself:
        /// <see cref="KeyBindings.ParsePairs"/>, shared with the launcher's remap list.
        /// </summary>
        private List<string>? Pairs(string key, JsonElement value, bool pad)
        {
            // Null keeps the current list with no message; only an array goes on to be parsed.
            if (value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind != JsonValueKind.Array)
            {
                problems.Add($"\"{key}\" must be a list of texts like \"Q=Up\"; ignored");
                return null;
            }

            // Elements that are not strings become null entries instead of being dropped, so
            // ParsePairs still sees every position; it also receives the key and the problems list
            // to add its own messages.
            var texts = value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String
                ? e.GetString() : null);
            // Each parsed pair is formatted back into text, so the stored list holds KeyBindings'
            // form rather than the file's spelling.
            return KeyBindings.ParsePairs(texts, pad, key, problems).Select(KeyBindings.Format).ToList();
        }

        /// <summary>
        /// Only the JSON literals are accepted; the string "true" or the number 1 gives a problem
        /// and null.
        /// </summary>
        private bool? Boolean(string key, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                default:
                    problems.Add($"\"{key}\" must be true or false; ignored");
                    return null;
            }
        }

        /// <summary>
        /// TryGetInt32 fails on fractions such as 2.5 and on values past the int range such as
        /// 3000000000; both are reported as not whole numbers.
        /// </summary>
        private int? Integer(string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
            problems.Add($"\"{key}\" must be a whole number; ignored");
            return null;
        }
    }

    /// <summary>The settings template: every setting with its default and explanation (comments allowed in the file).
    /// The launcher writes this when there is no settings file, then lets you edit it.</summary>
    public const string Template = """
        // Covert Action (C# rewrite) settings. Comments (// and /* */) and trailing commas are allowed.
        // The launcher ("CovertAction Launcher.exe", or CovertAction.exe --setup, or Shift held as it starts) edits this file.
        // Each key shows its default; "" (empty text) means the default described above it, and a key left out takes its default.
        // Precedence: command line > environment variables > this file > defaults.
        // Relative paths are taken relative to this file's folder; %VARIABLES% are expanded.
        // File lookup: --settings <file>, else next to the program, else %APPDATA%\CovertAction\covertaction.settings.json.
        {
          // Your copy of Sid Meier's Covert Action: the folder with COVERT.EXE, INTRO.EXE, FINAL.EXE, MGRAPHIC.EXE, FONTS.CV ...
          // (or a folder above it with a Covert subfolder). "": the program's folder, the one above it, the current folder.
          // Command line: the first argument; environment: COVERT_GAME_DIR.
          "gameFolder": "",

          // Where your saved games (CV0.SVE .. CV3.SVE) and the Hall of Fame go; the game folder itself is never changed.
          // "": Saves beside the program, else CovertAction\Saves in your local application data. Command line: --saves <folder>.
          "savesFolder": "",

          "display": {
            // The window is 320x240 times this whole number (the picture's 4:3 shape), 1 to 8. Command line: --scale N.
            "scale": 3,
            // Or any window size, "WIDTHxHEIGHT" such as "1280x960"; when set it replaces scale. Command line: --window WxH.
            "resolution": "",
            // Command line: --fullscreen.
            "fullscreen": false,
            // How the 320x200 picture is enlarged: "pixelart" (every game pixel the same size, only the edges between
            // them blended), "nearest" (hard pixels; some a window pixel wider than others) or "smooth" (blurred).
            // Command line: --scaling <name>.
            "scaling": "pixelart"
          },

          "sound": {
            // The card the game plays on (the set-up screen's sound question of the original): "none", "speaker"
            // (PC speaker), "tandy", "adlib" or "mt32" (Roland MT-32). Command line: --sound <card>.
            "card": "adlib",
            // The folder with your MT-32 (or CM-32L) ROM files. "": MT32_ROMS next to the program.
            // Without the ROMs the AdLib driver plays instead (one line on the console says so).
            // Command line: --mt32-roms <folder>; environment: COVERT_MT32_ROMS.
            "mt32Roms": "",
            // Music on one card, sound effects on another, mixed: "card" (the sound card plays both, as the original),
            // or "none", "speaker", "tandy", "adlib", "mt32" for the tunes, and for the effects (D-620). The tunes may also
            // be "amiga": the Amiga version's music, played from your own Amiga files (D-640); the effects likewise (D-641).
            "music": "card",
            "effects": "card",
            // The folder with your Amiga files: the music (thememusic.dat, finalmusic.dat, spy6music.dat; the Amiga disk 1)
            // and the sound effects (gamesnd.dat, tacsnd.dat, codesnd.dat, bugsnd.dat; disk 2, chasesnd.dat; disk 3).
            // "": amiga/files next to the program, or next to the game. Without them the sound card plays instead.
            "amigaFiles": "",
            // true: the Amiga music and effects only where the Amiga game had them (music: the title, the menus and FINAL; the
            // selection screens' and the vacations' tunes stay silent; effects: those the Amiga game does not play stay silent).
            // false: the sound card plays those.
            "amigaOriginalOnly": false
          },

          "graphics": {
            // true: the Amiga version's pictures, read from your own Amiga files (the folder of sound.amigaFiles; the .pix
            // files of the three disks), in place of the PC's where the Amiga version has the same picture on the same
            // layout (D-642). false: the PC's pictures. Without the files the PC's pictures show.
            "amiga": false
          },

          "input": {
            // The controls (the set-up screen's controls question of the original): "joystick" (keyboard and joystick:
            // the game has the joystick or gamepad calibrated first) or "keyboard" (keyboard only).
            // Command line: --controls <joystick|keyboard>.
            "controls": "joystick",
            // How a held key repeats: "pc" (as the PC keyboard: after half a second, 10.9 times a second) or "windows"
            // (Windows' own delay and rate). Command line: --key-repeat <pc|windows>; environment: COVERT_KEY_REPEAT=system.
            "keyRepeat": "pc",

            // true: in a building raid the grey arrow keys walk the agent like the keypad's digits, and Shift with an
            // arrow lunges. false: the original's keys (the keypad walks, the grey arrows lunge). Command line:
            // --arrow-keys-walk.
            "arrowKeysWalk": false,

            // Key remapping (not in the original): a list of "your key=the original's key", e.g. ["Q=Up", "CapsLock=Esc"].
            // Keys are named as in SETTINGS.md; empty: the original's keys. The launcher's Controls tab edits it.
            "keyMap": [],
            // Gamepad buttons beyond the joystick's four (not in the original): a list of "button=the original's key", e.g.
            // ["Start=Esc"]. Buttons: LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, Start, Back, LeftStick, RightStick.
            "padMap": [],

            // true: the mouse in the menus, lists and maps (not in the original): pointing moves the highlight, a left
            // click takes the choice, a right click is Esc. Command line: --mouse, --no-mouse.
            "mouse": false,

            // true: the mouse in the car chase as well (needs "mouse": true; not in the original): a click on the map or
            // the street view turns the car as the arrow key would, the windscreen and bonnet shift gears, a right click
            // is the arrest key. Command line: --mouse-chase, --no-mouse-chase.
            "mouseChase": false
          },

          "fixes": {
            // true: fix the original's bugs that do not change the story (a clue text, a key left in the buffer, the
            // name field's Delete key, the chief's comment after a capture, the Tandy driver's second pause, and
            // others the release notes list). false: the original's bugs, as it played in 1990.
            "originalBugs": false,
            // true: also fix the bugs of the campaign's logic. false: as the original.
            "campaignBugs": false
          },

          "cutContent": {
            // true: the dossier page stamped CAPTURED (CAPTRD01.PAN, which the original ships but never plays) is shown
            // when a cast member is captured, before the chief's comment. false: as the original.
            "capturedDossier": false,
            // true: the practice menu has a fifth choice, the car chase on its own as the original's program still
            // carries it (a random map, places labelled Loc1, Loc2 ..., a random start and goal, every place shown).
            // false: as the original.
            "standaloneChase": false,
            // true: the electronics board has a difficulty more, the fourth the game's own code carries: on the hardest
            // level an agent of the lowest electronics rating gets a board that shows only its last column of chips and
            // has eight fixed hidden ones. false: as the original (the hardest board is the third).
            "hardestCircuit": false,
            // true: the filler sentence of a coded message is one of all 16 in TEXT.DTA; the game's code asks for 12 and
            // never shows the last four ("Extreme caution is advised ...", "Do not hesitate to act in a decisive manner",
            // ...). false: as the original.
            "fillerTexts": false,
            // true: the car chase's map draws its ground pictures from all 20 cells of CHASE.PIC; the generator asks for
            // 16 and never shows the last four. false: as the original.
            "chaseGrounds": false,
            // true: a building's medium rooms may also be a Bed Room or a Kitchen, the two room types the game's table
            // switches off; their furniture (bed, range, refrigerator, television) comes with them, the drawers not.
            // false: as the original.
            "homeRooms": false
          }
        }
        """;

    /// <summary>Write <see cref="Template"/> at <paramref name="path"/> unless a file is already there (creating the
    /// folder): never overwrites, the player's copy is the player's.</summary>
    public static bool TryWriteTemplate(string path, out string message)
    {
        // Returns false with a message instead of throwing for an existing file or for the I/O,
        // permission and path errors caught below.
        try
        {
            // The full path gives a bare file name the current folder; the empty check covers a
            // root path, whose folder name is null.
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // CreateDirectory does nothing when the folder already exists, and creates any missing
            // parents.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // CreateNew fails when the file exists, so the existence check and the creation happen
            // in one step and a file that appears in between is not overwritten.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            // The encoding writes UTF-8 without a byte order mark.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(Template);
            message = $"wrote the settings template {path}";
            return true;
        }
        catch (IOException exception) when (File.Exists(path))
        {
            // The first catch clause that matches wins; its filter picks out the existing-file
            // case, and any other IOException falls to the next clause.
            message = $"{path} already exists ({exception.Message}); not overwritten";
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Covers a folder that cannot be written and a path in an unsupported form; other
            // exceptions are not caught.
            message = $"cannot write {path}: {exception.Message}";
            return false;
        }
    }

    /// <summary>A window size: two whole numbers separated by "x" (either case), e.g. "1280x960". null when the text is not one.</summary>
    public static (int Width, int Height)? ParseResolution(string? text)
    {
        // Null becomes "", which splits into one part and so fails the two-part test below;
        // "1280x960x2" fails the same way with three parts.
        var parts = (text ?? "").Split('x', 'X');
        // NumberStyles.None allows digits only, with no sign, separators or spaces, which is why
        // each part is trimmed first. "1280x960" gives (1280, 960); "-5x3" fails to parse, and
        // "0x10" parses but fails the positive check.
        return parts.Length == 2
            && int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var width)
            && int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var height)
            && width > 0 && height > 0
            ? (width, height)
            : null;
    }
}
