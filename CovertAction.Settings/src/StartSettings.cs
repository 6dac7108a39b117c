/*
 * Builds one StartSettings record from the command line, the environment and the parsed settings
 * file. Resolve gives each layered setting the first value found in the order command line,
 * environment, file, then a built-in default. Every key taken from the command line or the
 * environment is recorded in FixedKeys, with a readable note of where it came from. The window
 * size is settled on its own, and settings that only the file can supply are copied across with
 * defaults for nulls.
 */
using System;
using System.Collections.Generic;

namespace CovertAction.Settings;

/// <summary>What the game needs when it starts, with every source of that settled.
/// The default window of 960x720 shows the 320x240 source at three times its size
/// on both sides.</summary>
internal sealed record StartSettings
{
    public const int BaseWidth = 320;
    public const int BaseHeight = 240;
    public const int DefaultScale = 3;

    public const string GameFolderVariable = "COVERT_GAME_DIR";
    public const string RomFolderVariable = "COVERT_MT32_ROMS";
    public const string KeyRepeatVariable = "COVERT_KEY_REPEAT";

    public required string GameFolder { get; init; }
    public required string SavesFolder { get; init; }
    public int Width { get; init; } = BaseWidth * DefaultScale;
    public int Height { get; init; } = BaseHeight * DefaultScale;
    public bool Fullscreen { get; init; }
    public string Scaling { get; init; } = "pixelart";
    public string SoundCard { get; init; } = "adlib";
    public string Controls { get; init; } = "joystick";
    /// <summary>
    /// The comparison is exact and case-sensitive, so "Joystick" or any other value gives false.
    /// </summary>
    public bool Joystick => Controls == "joystick";
    public string? Mt32Roms { get; init; }
    public bool SystemKeyRepeat { get; init; }
    public bool ArrowKeysWalk { get; init; }
    public IReadOnlyList<string> KeyMap { get; init; } = [];
    public IReadOnlyList<string> PadMap { get; init; } = [];
    public string MusicCard { get; init; } = "card";
    public string EffectsCard { get; init; } = "card";
    public string? AmigaFiles { get; init; }
    public bool AmigaOriginalOnly { get; init; }
    public bool Mouse { get; init; }
    public bool MouseChase { get; init; }
    public bool FixOriginalBugs { get; init; }
    public bool FixCampaignBugs { get; init; }
    public bool CutCapturedDossier { get; init; }
    public bool CutStandaloneChase { get; init; }
    public bool CutHardestCircuit { get; init; }
    public bool CutFillerTexts { get; init; }
    public bool CutChaseGrounds { get; init; }
    public bool CutHomeRooms { get; init; }
    public bool AmigaPictures { get; init; }

    /// <summary>The layers that came from somewhere else, each with where it came from.</summary>
    public IReadOnlyDictionary<string, string> FixedKeys { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Environment lookups go through the environment delegate rather than the process, so any
    /// name-to-value function can be supplied here.
    /// </summary>
    public static StartSettings Resolve(CommandLine cli, Func<string, string?> environment, GameSettings file)
    {
        // Keys are dotted setting names compared ordinally, and a later write for the same key
        // replaces the earlier source text.
        var fixedKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        // A value from the file is returned without a FixedKeys entry, and null is returned when
        // all three layers are null. For example, a null fromCli with an environment value of
        // "D:\\game" returns that path and records "the environment (COVERT_GAME_DIR)".
        string? Layered(string key, string? fromCli, string option, string? fromEnv, string? variable, string? fromFile)
        {
            if (fromCli is not null)
            {
                fixedKeys[key] = "the command line (" + option + ")";
                return fromCli;
            }
            if (fromEnv is not null)
            {
                fixedKeys[key] = "the environment (" + variable + ")";
                return fromEnv;
            }
            return fromFile;
        }

        // Flags have no environment layer, and a flag given by neither the command line nor the
        // file is false.
        bool Flag(string key, bool? fromCli, string option, bool? fromFile)
        {
            if (fromCli is { } value)
            {
                fixedKeys[key] = "the command line (" + option + ")";
                return value;
            }
            return fromFile ?? false;
        }

        // An empty or whitespace-only variable counts as unset, so the lookup falls through to the
        // file.
        string? Variable(string name)
        {
            var value = environment(name);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        var gameFolder = Layered("gameFolder", cli.GameFolder, "the game folder", Variable(GameFolderVariable), GameFolderVariable, file.GameFolder)!;
        // Passing null for both environment arguments skips that layer, so the saves folder comes
        // only from the command line or the file.
        var savesFolder = Layered("savesFolder", cli.SavesFolder, "--saves", null, null, file.SavesFolder)!;
        var mt32 = Layered("sound.mt32Roms", cli.Mt32Roms, "--mt32-roms", Variable(RomFolderVariable), RomFolderVariable, file.Mt32Roms);

        var repeatVariable = Variable(KeyRepeatVariable);
        // "System" or "WINDOWS" maps to "windows", and any other non-blank value, such as "off",
        // maps to "pc". A set variable therefore always fixes input.keyRepeat, unless the command
        // line already did.
        var repeatFromEnv = repeatVariable is null ? null
            : string.Equals(repeatVariable, "system", StringComparison.OrdinalIgnoreCase)
              || string.Equals(repeatVariable, "windows", StringComparison.OrdinalIgnoreCase) ? "windows" : "pc";
        // Only the exact string "windows" turns on SystemKeyRepeat below, so every other
        // command-line or file value means off.
        var keyRepeat = Layered("input.keyRepeat", cli.KeyRepeat, "--key-repeat", repeatFromEnv, KeyRepeatVariable, file.KeyRepeat) ?? "pc";

        var scaling = Layered("display.scaling", cli.Scaling, "--scaling", null, null, file.Scaling) ?? "pixelart";
        var sound = Layered("sound.card", cli.SoundCard, "--sound", null, null, file.SoundCard) ?? "adlib";
        var controls = Layered("input.controls", cli.Controls, "--controls", null, null, file.Controls) ?? "joystick";
        var fullscreen = Flag("display.fullscreen", cli.Fullscreen, "--fullscreen", file.Fullscreen);
        var arrows = Flag("input.arrowKeysWalk", cli.ArrowKeysWalk, "--arrow-keys-walk", file.ArrowKeysWalk);
        // The recorded option follows the value given, so an explicit false is reported as
        // --no-mouse.
        var mouse = Flag("input.mouse", cli.Mouse, cli.Mouse == false ? "--no-mouse" : "--mouse", file.Mouse);
        var mouseChase = Flag("input.mouseChase", cli.MouseChase, cli.MouseChase == false ? "--no-mouse-chase" : "--mouse-chase", file.MouseChase);

        // The window: --window names it, --scale names its multiplier, and where
        // neither speaks the file decides, then the fixed multiplier.
        (int Width, int Height) ResolveWindow()
        {
            // If either option is present, both display keys are fixed and the file's resolution
            // and scale are ignored. A parsed --window wins over --scale. For example, --scale 2
            // alone gives 640x480.
            if (cli.Resolution is not null || cli.Scale is not null)
            {
                fixedKeys["display.scale"] = fixedKeys["display.resolution"] =
                    "the command line (" + (cli.Resolution is not null ? "--window" : "--scale") + ")";
                return SettingsFile.ParseResolution(cli.Resolution) ?? ((BaseWidth * cli.Scale!.Value, BaseHeight * cli.Scale!.Value));
            }
            // The file's resolution is tried first, then its scale, then 3. A file scale of 4
            // gives 1280x960, and no values at all give 960x720.
            return SettingsFile.ParseResolution(file.Resolution) ?? ((BaseWidth * (file.Scale ?? DefaultScale), BaseHeight * (file.Scale ?? DefaultScale)));
        }

        var (width, height) = ResolveWindow();

        // Settings read only from the file never appear in FixedKeys. The AmigaPictures flag
        // writes into the same dictionary during this initializer, so its entry is part of
        // FixedKeys.
        return new StartSettings
        {
            GameFolder = gameFolder,
            SavesFolder = savesFolder,
            Width = width,
            Height = height,
            Fullscreen = fullscreen,
            Scaling = scaling,
            SoundCard = sound,
            Controls = controls,
            Mt32Roms = mt32,
            SystemKeyRepeat = keyRepeat == "windows",
            ArrowKeysWalk = arrows,
            KeyMap = file.KeyMap ?? [],
            PadMap = file.PadMap ?? [],
            MusicCard = file.MusicCard ?? "card",
            EffectsCard = file.EffectsCard ?? "card",
            AmigaFiles = file.AmigaFiles,
            AmigaOriginalOnly = file.AmigaOriginalOnly ?? false,
            Mouse = mouse,
            MouseChase = mouseChase,
            FixOriginalBugs = file.FixOriginalBugs ?? false,
            FixCampaignBugs = file.FixCampaignBugs ?? false,
            CutCapturedDossier = file.CutCapturedDossier ?? false,
            CutStandaloneChase = file.CutStandaloneChase ?? false,
            CutHardestCircuit = file.CutHardestCircuit ?? false,
            CutFillerTexts = file.CutFillerTexts ?? false,
            CutChaseGrounds = file.CutChaseGrounds ?? false,
            CutHomeRooms = file.CutHomeRooms ?? false,
            AmigaPictures = Flag("graphics.amiga", cli.AmigaPictures, "--amiga-pictures", file.AmigaPictures),
            FixedKeys = fixedKeys,
        };
    }
}
