/*
 * Holds the settings screen's current choices, seeded in the constructor from context.Start and
 * context.Settings, together with a snapshot of each value as the screen opened. The screen moves
 * through choices with the Cycle methods, which wrap around in both directions, and edits key and
 * pad bindings through Bind, ClearKey and CyclePadKey. Changes compares every current value with
 * its snapshot and returns only the differing ones under dotted keys, while Settings writes every
 * value onto a copy of the file's settings. The ROM and Amiga statuses are computed on first read
 * and cached, and SetGameFolder and the file-name setters clear those caches.
 */
using System.Text.Json.Nodes;

namespace CovertAction.Settings;

// what the launcher remembers while it is open: everything the settings screen
// offers and the game folders it found
internal sealed class LauncherModel
{
    // sound cards DOSBox can be told to emulate
    public static readonly IReadOnlyList<(string Id, string Name)> SoundCards =
    [
        ("none", "No sound"),
        ("speaker", "PC speaker"),
        ("adlib", "AdLib"),
        ("mt32", "Roland MT-32"),
        ("tandy", "Tandy"),
    ];
    /// <summary>
    /// the id is what Scaling holds and what Changes writes under display.scaling
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> Scalings =
    [
        ("pixelart", "Pixel art (even pixels)"),
        ("nearest", "Nearest (hard pixels)"),
        ("smooth", "Smooth"),
    ];

    /// <summary>
    /// the id is what Controls holds and what Changes writes under input.controls
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> ControlChoices =
    [
        ("joystick", "Keyboard and joystick"),
        ("keyboard", "Keyboard only"),
    ];

    /// <summary>
    /// the constructor picks "windows" when start.SystemKeyRepeat is true and "pc" otherwise;
    /// Changes writes the id under input.keyRepeat
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> KeyRepeats =
    [
        ("pc", "PC keyboard (10.9 a second)"),
        ("windows", "Windows' own rate"),
    ];
    // the parts of the score, each from its own card, or not at all
    public static readonly IReadOnlyList<(string Id, string Name)> PartCards =
    [
        ("card", "The sound card"),
        ("none", "None"),
        ("speaker", "PC speaker"),
        ("adlib", "AdLib"),
        ("mt32", "Roland MT-32"),
        ("tandy", "Tandy"),
    ];

    /// <summary>
    /// PartCards with "amiga" added last, so cycling forward goes from tandy to amiga and then
    /// wraps back to "card"
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> MusicChoices = [.. PartCards, ("amiga", "Amiga (your own Amiga disks)")];
    /// <summary>
    /// the very same list as MusicChoices, so music and effects cycle through the same choices in
    /// the same order
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> EffectsChoices = MusicChoices;
    /// <summary>
    /// each factor multiplies BaseWidth and BaseHeight in WindowChoices; any product larger than
    /// the display is dropped there
    /// </summary>
    private static readonly int[] WindowScales = [2, 3, 4, 5, 6];

    /// <summary>
    /// these ids match MouseChoice, which derives them from the two booleans Mouse and MouseChase
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> MouseChoices =
    [
        ("none", "No"),
        ("menus", "Menus"),
        ("chase", "Menus and car chase"),
    ];

    private readonly LauncherContext _context;

    // what the screen opened with, so that only what was changed gets written back
    private readonly (string? gameFolder, (int, int) window, bool fullscreen, string scaling, string soundCard, string controls, string? mt32, (string? folder, string keyRepeat, bool arrowKeysWalk) saves)
        _initial;
    /// <summary>
    /// these snapshots are set only in the constructor and are read only by Changes, which writes a
    /// key only when its value differs from the snapshot
    /// </summary>
    private readonly bool _initialMouse;
    private readonly bool _initialMouseChase;
    /// <summary>
    /// Item1 holds the original-bug fix and Item2 the campaign-bug fix, in the order Changes reads
    /// them
    /// </summary>
    private readonly (bool, bool) _initialFixes;
    /// <summary>
    /// the folder shown when the screen opened, which may be one found by looking around; Changes
    /// uses it to hold back such a folder unless the game is being played
    /// </summary>
    private readonly string? _automatic;
    private readonly (string music, string effects) _initialParts;
    private readonly (string? files, bool only) _initialAmiga;
    private readonly bool _initialAmigaPictures;
    /// <summary>
    /// formatted pair strings in list order; Changes compares them entry by entry, so the same
    /// pairs in a different order count as a change
    /// </summary>
    private readonly string[] _initialKeyMap;
    private readonly string[] _initialPadMap;
    private readonly bool _initialCapturedDossier;
    private readonly bool _initialStandaloneChase;
    private readonly bool _initialHardestCircuit;
    private readonly bool _initialFillerTexts;
    private readonly bool _initialChaseGrounds;
    private readonly bool _initialHomeRooms;

    /// <summary>
    /// display may be null, in which case WindowChoices keeps every scale; Windows must be built
    /// before WindowIndex because the index is looked up in it
    /// </summary>
    public LauncherModel(LauncherContext context, (int Width, int Height)? display)
    {
        _context = context;
        var settings = context.Settings;
        var start = context.Start;

        var chosen = (start.Width, start.Height);
        Windows = WindowChoices(display, chosen);
        // never -1, because WindowChoices always adds the chosen size when it is missing
        WindowIndex = Windows.IndexOf(chosen);
        Fullscreen = start.Fullscreen;
        Scaling = start.Scaling;
        SoundCard = start.SoundCard;
        Controls = start.Controls;
        // a fixed key shows the start's value, otherwise the file's own value with a blank one
        // turned into null
        _mt32Roms = IsFixed("sound.mt32Roms", out _) ? start.Mt32Roms : Blank(settings.Mt32Roms);
        SavesFolder = IsFixed("savesFolder", out _) ? start.SavesFolder : Blank(settings.SavesFolder);
        KeyRepeat = start.SystemKeyRepeat ? "windows" : "pc";
        // a value missing from the file reads as false
        ArrowKeysWalk = IsFixed("input.arrowKeysWalk", out _) ? start.ArrowKeysWalk : settings.ArrowKeysWalk ?? false;
        // the chained assignment sets the current value and its snapshot together
        Mouse = _initialMouse = start.Mouse;
        MouseChase = _initialMouseChase = start.MouseChase;
        FixOriginalBugs = start.FixOriginalBugs;
        FixCampaignBugs = start.FixCampaignBugs;
        _initialFixes = (FixOriginalBugs, FixCampaignBugs);
        Found = context.FoundGameFolders();
        var automatic = Blank(settings.GameFolder);
        // the start's folder is shown only when gameFolder is fixed; otherwise shown is null and
        // the file's folder is used, with no source text
        var shown = IsFixed("gameFolder", out var fixedBy) ? Blank(start.GameFolder) : null;
        SetGameFolder(shown ?? automatic, shown is null ? null : $"set by {fixedBy}");
        // a game with no remembered folder opens with whatever a look around found first
        if (GameFolderChecked is null && Found.Count > 0)
            SetGameFolder(Found[0].folder, Found[0].source);
        // the snapshot keeps the file's folder rather than the one shown, so a folder picked from
        // Found differs from it; if the file has none and Found[0] was taken, Changes sees that
        // folder as new
        _initial = (automatic, Windows[WindowIndex], Fullscreen, Scaling, SoundCard, Controls,
            Mt32Roms, (SavesFolder, KeyRepeat, ArrowKeysWalk));
        // read after the look around, so it is whatever the screen ended up showing
        _automatic = GameFolder;

        (MusicCard, EffectsCard) = _initialParts = (start.MusicCard, start.EffectsCard);
        _amigaFiles = Blank(start.AmigaFiles);
        AmigaOriginalOnly = start.AmigaOriginalOnly;
        _initialAmiga = (_amigaFiles, AmigaOriginalOnly);
        AmigaPictures = _initialAmigaPictures = start.AmigaPictures;
        CutCapturedDossier = _initialCapturedDossier = start.CutCapturedDossier;
        CutStandaloneChase = _initialStandaloneChase = start.CutStandaloneChase;
        CutHardestCircuit = _initialHardestCircuit = start.CutHardestCircuit;
        CutFillerTexts = _initialFillerTexts = start.CutFillerTexts;
        CutChaseGrounds = _initialChaseGrounds = start.CutChaseGrounds;
        CutHomeRooms = _initialHomeRooms = start.CutHomeRooms;

        var keyMisreadings = new List<string>();
        // keyboard and pad lists are parsed with a different second argument, and both put their
        // misread entries in the same list
        KeyMap = KeyBindings.ParsePairs(start.KeyMap, false, "input.keyMap", keyMisreadings);
        PadMap = KeyBindings.ParsePairs(start.PadMap, true, "input.padMap", keyMisreadings);
        _initialKeyMap = KeyMap.Select(KeyBindings.Format).ToArray();
        _initialPadMap = PadMap.Select(KeyBindings.Format).ToArray();
    }

    public bool AmigaPictures { get; set; }
    public bool CutCapturedDossier { get; set; }
    public bool CutStandaloneChase { get; set; }
    public bool CutHardestCircuit { get; set; }
    public bool CutFillerTexts { get; set; }
    public bool CutChaseGrounds { get; set; }
    public bool CutHomeRooms { get; set; }

    public List<(string Physical, string Original)> KeyMap { get; }
    public List<(string Physical, string Key)> PadMap { get; }

    // the key and the pad button being shown, one at a time
    public int KeyIndex { get; set; }
    public int PadIndex { get; set; }

    /// <summary>
    /// indexes the list directly, so a KeyIndex set from outside must already be in range; CycleKey
    /// keeps it there
    /// </summary>
    public KeyName ShownKey => KeyBindings.OriginalKeys[KeyIndex];
    public PadButton ShownPad => KeyBindings.PadButtons[PadIndex];
    /// <summary>
    /// the double modulo keeps a negative step in range: with 10 keys, index 0 and step -1 gives
    /// (-1 % 10 + 10) % 10 = 9
    /// </summary>
    public void CycleKey(int step) => KeyIndex = ((KeyIndex + step) % KeyBindings.OriginalKeys.Count + KeyBindings.OriginalKeys.Count) % KeyBindings.OriginalKeys.Count;
    public void CyclePad(int step) => PadIndex = ((PadIndex + step) % KeyBindings.PadButtons.Count + KeyBindings.PadButtons.Count) % KeyBindings.PadButtons.Count;

    /// <summary>
    /// every physical key whose pair sends this original; the ! relies on each stored physical name
    /// being one Find knows
    /// </summary>
    public IEnumerable<KeyName> KeysSending(KeyName original) =>
        KeyMap.Where(p => p.Original == original.Name).Select(p => KeyBindings.Find(p.Physical)!);

    // one key standing for another, replacing whichever one it stood for before
    public bool Bind(KeyName original, int scancode)
    {
        var physical = KeyBindings.ByScancode(scancode);
        if (physical is null)
            return false;
        KeyMap.RemoveAll(p => p.Physical == physical.Name);
        // binding a key to itself only removes its old pair, so it goes back to sending itself
        // with no entry
        if (physical.Name != original.Name)
            KeyMap.Add((physical.Name, original.Name));
        return true;
    }

    /// <summary>
    /// removes every physical key that sends this original, not just one of them
    /// </summary>
    public void ClearKey(KeyName original) => KeyMap.RemoveAll(p => p.Original == original.Name);
    public void ResetKeys() => KeyMap.Clear();

    public KeyName? PadTarget(PadButton button)
    {
        // FirstOrDefault on a value tuple gives a default with a null Physical when no pair
        // matches, which is what the next line checks
        var pair = PadMap.FirstOrDefault(p => p.Physical == button.Name);
        return pair.Physical is null ? null : KeyBindings.Find(pair.Key);
    }

    public void CyclePadKey(PadButton button, int step)
    {
        var choices = KeyBindings.OriginalKeys;
        var target = PadTarget(button);
        // none first, then each key in turn, wrapping both ways
        var slots = choices.Count + 1;
        // slot 0 is none and slot i+1 is key i; with 5 keys, none and step -1 gives ((0 - 1) % 6 +
        // 6) % 6 - 1 = 4, the last key, and from key 4 with step +1 it gives 6 % 6 - 1 = -1, none
        var next = (((target is not null ? choices.ToList().FindIndex(k => k.Name == target.Name) : -1) + 1 + step) % slots + slots) % slots - 1;
        // dropping the old pair first keeps a single target per button
        PadMap.RemoveAll(p => p.Physical == button.Name);
        if (next >= 0)
            PadMap.Add((button.Name, choices[next].Name));
    }

    public void ResetPad() => PadMap.Clear();

    /// <summary>
    /// an empty or whitespace-only value counts the same as null
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    // the game folders found on this computer, in the order they were looked at
    public IReadOnlyList<(string folder, string source)> Found { get; }

    /// <summary>
    /// what was asked for, kept even when the check fails; GameFolderChecked holds
    /// CheckGameFolder's result, and the ROM and Amiga lookups use that result
    /// </summary>
    public string? GameFolder { get; private set; }
    public string? GameFolderChecked { get; private set; } // null while we do not know it is one
    public string? GameFolderSource { get; private set; }

    public List<(int Width, int Height)> Windows { get; }
    public int WindowIndex { get; set; }
    public bool Fullscreen { get; set; }
    public string Scaling { get; set; }
    public string SoundCard { get; set; }
    public string Controls { get; set; }
    public string? SavesFolder { get; set; }
    public string KeyRepeat { get; set; } // "pc" (the game's own 10.9 a second) or "windows"
    public bool ArrowKeysWalk { get; set; }

    public string MusicCard { get; set; }
    public string EffectsCard { get; set; }
    /// <summary>
    /// true as soon as either part comes from anything other than the sound card
    /// </summary>
    public bool Mixing => MusicCard != "card" || EffectsCard != "card";
    public bool AmigaMusic => MusicCard == "amiga";
    public bool AmigaEffects => EffectsCard == "amiga";
    public bool AmigaOriginalOnly { get; set; }
    public string? AmigaFiles
    {
        get => _amigaFiles;
        set { _amigaFiles = value; _amiga = null; }
    }

    /// <summary>
    /// cached until AmigaFiles or the game folder changes, since both setters clear _amiga
    /// </summary>
    public AmigaStatus? Amiga => _amiga ??= _context.DescribeAmiga?.Invoke(AmigaFiles, GameFolderChecked);

    /// <summary>
    /// "card" resolves to the chosen SoundCard; any other id, "amiga" included, passes through
    /// unchanged
    /// </summary>
    public string CardOf(string part) => part == "card" ? SoundCard : part;
    public bool Mouse { get; set; }
    public bool MouseChase { get; set; }
    public string MouseChoice => !Mouse ? "none" : !MouseChase ? "menus" : "chase";
    /// <summary>
    /// order is none, then menus, then chase, then back to none; MouseChase set while Mouse is
    /// false still reads as "none" and steps to "menus"
    /// </summary>
    public void CycleMouse() => (Mouse, MouseChase) = MouseChoice switch
    {
        "none" => (true, false),
        "menus" => (true, true),
        _ => (false, false),
    };
    public bool FixOriginalBugs { get; set; }
    public bool FixCampaignBugs { get; set; }

    public string? Mt32Roms
    {
        get => _mt32Roms;
        set { _mt32Roms = value; _roms = null; }
    }

    // what the files now named would give you; recomputed whenever the folder or the file names change
    public RomStatus? Roms => _roms ??=
        (Mt32Roms is null && _context.AutomaticRoms is not null
            ? _context.AutomaticRoms(GameFolderChecked)
            : _context.DescribeRoms(Mt32Roms));
    private string? _mt32Roms;
    private RomStatus? _roms;
    private string? _amigaFiles;
    private AmigaStatus? _amiga;

    public bool CanPlay => GameFolderChecked is not null;
    /// <summary>
    /// keys are the same dotted names that Changes writes
    /// </summary>
    public bool IsFixed(string key, out string? by) => _context.Start.FixedKeys.TryGetValue(key, out by);

    /// <summary>
    /// both caches are cleared because both lookups depend on GameFolderChecked; the source is kept
    /// only for a folder that checks out
    /// </summary>
    public void SetGameFolder(string? folder, string? source = null)
    {
        GameFolder = folder;
        GameFolderChecked = folder is null ? null : _context.CheckGameFolder(folder);
        GameFolderSource = GameFolderChecked is null ? null : source;
        _roms = null;
        _amiga = null;
    }

    // step through the folders this computer is already known to keep, in the order they were found
    public void CycleFoundFolder(int step)
    {
        if (Found.Count == 0)
            return;
        // a folder that is not in Found, or no folder at all, jumps to the first entry whatever
        // the step
        var at = Found.ToList().FindIndex(f => f.folder == GameFolder);
        // with 3 folders, index 0 and step -1 gives (0 - 1 + 3) % 3 = 2, the last one
        at = at < 0 ? 0 : (at + step + Found.Count) % Found.Count;
        SetGameFolder(Found[at].folder, Found[at].source);
    }

    /// <summary>
    /// wraps the same way as CycleFoundFolder, over the sizes WindowChoices built
    /// </summary>
    public void CycleWindow(int step) => WindowIndex = (WindowIndex + step + Windows.Count) % Windows.Count;
    public void CycleSoundCard(int step) => SoundCard = Step(SoundCards, SoundCard, step);
    public void CycleControls(int step) => Controls = Step(ControlChoices, Controls, step);
    public void CycleScaling(int step) => Scaling = Step(Scalings, Scaling, step);
    public void CycleKeyRepeat(int step) => KeyRepeat = Step(KeyRepeats, KeyRepeat, step);
    public void CycleMusicCard(int step) => MusicCard = Step(MusicChoices, MusicCard, step);
    public void CycleEffectsCard(int step) => EffectsCard = Step(EffectsChoices, EffectsCard, step);

    private static string Step(IReadOnlyList<(string Id, string Name)> choices, string current, int step)
    {
        // an unrecognised current id counts as index 0, so a step of 1 from it lands on the second
        // choice
        var at = Math.Max(0, choices.ToList().FindIndex(c => c.Id == current));
        return choices[((at + step) % choices.Count + choices.Count) % choices.Count].Id;
    }

    // "SoundCards" etc are choice lists indexed by (id, name); a missing id falls back to the first one
    public static string Label(IReadOnlyList<(string Id, string Name)> choices, string value) =>
        choices.FirstOrDefault(c => c.Id == value).Name ?? choices[0].Name;
    /// <summary>
    /// text for a window size, shown as width x height
    /// </summary>
    public static string SizeLabel((int Width, int Height) size) => $"{size.Width} x {size.Height}";

    // what has changed since the screen opened; only these keys get written back over
    // the file, so anything the file already chose is left as it is
    public IReadOnlyDictionary<string, JsonNode?> Changes(bool playing = true)
    {
        var sets = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // only a folder that passed the check is ever written
        if (GameFolder != _initial.gameFolder && GameFolderChecked is not null)
        {
            // a folder the command line fixed is not written over one the file remembers; a folder only
            // found by looking around is written when the game is played
            var mayWrite = _initial.gameFolder is null || !IsFixed("gameFolder", out _);
            // a folder found at startup equals _automatic and is written only when playing; a
            // folder chosen on the screen differs from it and is written either way
            if (mayWrite && (playing || GameFolder != _automatic))
                sets["gameFolder"] = Written(GameFolder);
        }

        var window = Windows[WindowIndex];
        if (window != _initial.window)
        {
            // a whole multiple of their four-by-three shape keeps the game's own pixels round; anything
            // else has DOSBox stretch each of them differently and they no longer look the same size
            if (window.Width % StartSettings.BaseWidth == 0 && window.Height == window.Width / StartSettings.BaseWidth * StartSettings.BaseHeight)
            {
                sets["display.scale"] = window.Width / StartSettings.BaseWidth;
                sets["display.resolution"] = ""; // "" puts the game back on its own size
            }
            else
            {
                // written as width x height joined by an x, for example 1000x700
                sets["display.resolution"] = $"{window.Width}x{window.Height}";
            }
        }
        if (Fullscreen != _initial.fullscreen)
            sets["display.fullscreen"] = Fullscreen;
        if (Scaling != _initial.scaling)
            sets["display.scaling"] = Scaling;
        if (SoundCard != _initial.soundCard)
            sets["sound.card"] = SoundCard;
        if (Controls != _initial.controls)
            sets["input.controls"] = Controls;
        // Written turns null into "", so clearing the ROM names writes an empty string
        if (Mt32Roms != _initial.mt32)
            sets["sound.mt32Roms"] = Written(Mt32Roms);
        if (SavesFolder != _initial.saves.Item1)
            sets["savesFolder"] = Written(SavesFolder);
        if (KeyRepeat != _initial.saves.Item2)
            sets["input.keyRepeat"] = KeyRepeat;
        if (ArrowKeysWalk != _initial.saves.Item3)
            sets["input.arrowKeysWalk"] = ArrowKeysWalk;
        // any difference in content or order rewrites the whole list, not just the changed pairs
        if (!KeyMap.Select(KeyBindings.Format).SequenceEqual(_initialKeyMap))
            sets["input.keyMap"] = new JsonArray(KeyMap.Select(p => (JsonNode?)JsonValue.Create(KeyBindings.Format(p))).ToArray());
        if (!PadMap.Select(KeyBindings.Format).SequenceEqual(_initialPadMap))
            sets["input.padMap"] = new JsonArray(PadMap.Select(p => (JsonNode?)JsonValue.Create(KeyBindings.Format(p))).ToArray());
        if (MusicCard != _initialParts.music)
            sets["sound.music"] = MusicCard;
        if (EffectsCard != _initialParts.effects)
            sets["sound.effects"] = EffectsCard;
        if (AmigaFiles != _initialAmiga.files)
            sets["sound.amigaFiles"] = Written(AmigaFiles);
        if (AmigaOriginalOnly != _initialAmiga.only)
            sets["sound.amigaOriginalOnly"] = AmigaOriginalOnly;
        if (Mouse != _initialMouse)
            sets["input.mouse"] = Mouse;
        if (MouseChase != _initialMouseChase)
            sets["input.mouseChase"] = MouseChase;
        if (FixOriginalBugs != _initialFixes.Item1)
            sets["fixes.originalBugs"] = FixOriginalBugs;
        if (FixCampaignBugs != _initialFixes.Item2)
            sets["fixes.campaignBugs"] = FixCampaignBugs;
        if (AmigaPictures != _initialAmigaPictures)
            sets["graphics.amiga"] = AmigaPictures;
        if (CutCapturedDossier != _initialCapturedDossier)
            sets["cutContent.capturedDossier"] = CutCapturedDossier;
        if (CutStandaloneChase != _initialStandaloneChase)
            sets["cutContent.standaloneChase"] = CutStandaloneChase;
        if (CutHardestCircuit != _initialHardestCircuit)
            sets["cutContent.hardestCircuit"] = CutHardestCircuit;
        if (CutFillerTexts != _initialFillerTexts)
            sets["cutContent.fillerTexts"] = CutFillerTexts;
        if (CutChaseGrounds != _initialChaseGrounds)
            sets["cutContent.chaseGrounds"] = CutChaseGrounds;
        if (CutHomeRooms != _initialHomeRooms)
            sets["cutContent.homeRooms"] = CutHomeRooms;
        return sets;
    }

    /// <summary>
    /// backslashes become forward slashes and null becomes ""; other characters are kept
    /// </summary>
    private static string Written(string? folder) => folder?.Replace('\\', '/') ?? "";

    // written onto a copy of the settings; everything the launcher left alone is kept as the file had it
    public GameSettings Settings()
    {
        // unlike Changes, every value is written whether it changed or not, and the file's folder
        // stays when the current one did not check out
        var settings = _context.Settings.Copy();
        var window = Windows[WindowIndex];
        var whole = window.Width % StartSettings.BaseWidth == 0 && window.Height == window.Width / StartSettings.BaseWidth * StartSettings.BaseHeight;
        settings.GameFolder = GameFolderChecked is not null ? GameFolder : settings.GameFolder;
        // exactly one of Scale and Resolution is set; the other is null, with the same
        // whole-multiple test that Changes uses
        settings.Scale = whole ? window.Width / StartSettings.BaseWidth : null;
        settings.Resolution = whole ? null : $"{window.Width}x{window.Height}";
        settings.Fullscreen = Fullscreen;
        settings.Scaling = Scaling;
        settings.SoundCard = SoundCard;
        settings.Controls = Controls;
        settings.Mt32Roms = Mt32Roms;
        settings.SavesFolder = SavesFolder;
        settings.KeyRepeat = KeyRepeat;
        settings.ArrowKeysWalk = ArrowKeysWalk;
        settings.KeyMap = KeyMap.Select(KeyBindings.Format).ToList();
        settings.PadMap = PadMap.Select(KeyBindings.Format).ToList();
        settings.MusicCard = MusicCard;
        settings.EffectsCard = EffectsCard;
        settings.AmigaFiles = AmigaFiles;
        settings.AmigaOriginalOnly = AmigaOriginalOnly;
        settings.Mouse = Mouse;
        settings.MouseChase = MouseChase;
        settings.FixOriginalBugs = FixOriginalBugs;
        settings.FixCampaignBugs = FixCampaignBugs;
        settings.AmigaPictures = AmigaPictures;
        settings.CutCapturedDossier = CutCapturedDossier;
        settings.CutStandaloneChase = CutStandaloneChase;
        settings.CutHardestCircuit = CutHardestCircuit;
        settings.CutFillerTexts = CutFillerTexts;
        settings.CutChaseGrounds = CutChaseGrounds;
        settings.CutHomeRooms = CutHomeRooms;
        return settings;
    }

    // whole multiples of the game's own size that fit the display, plus the size already chosen
    private static List<(int Width, int Height)> WindowChoices((int Width, int Height)? display, (int Width, int Height) current)
    {
        var choices = WindowScales
            .Select(f => (Width: StartSettings.BaseWidth * f, Height: StartSettings.BaseHeight * f))
            .Where(size => display is not { } d || size.Width <= d.Width && size.Height <= d.Height)
            .ToList();
        if (choices.Count == 0)
            choices.Add((640, 480));
        if (!choices.Contains(current))
        {
            choices.Add(current);
            choices.Sort((a, b) => a.Width.CompareTo(b.Width));
        }
        return choices;
    }
}
