/*
 * Holds the fixed table of named keys with their scancodes and labels, plus the pad buttons a
 * mapping can name, and turns mapping text into checked name pairs. Build fills the key list once,
 * and OriginalKeys, Find and ByScancode all read from it. Find and ByScancode fall back to
 * FromNumber for scancodes written as "KeyN". ParsePairs uses Find and FindPad to check each
 * "from=to" string and keeps only pairs whose target is a key marked original. UsSymbol and
 * UsShift give the character a scancode types on a US layout, without and with shift.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CovertAction.Settings;

/// <summary>
/// Key names and pad buttons that the settings can use, and the parsing of key mappings.
/// </summary>
internal static class KeyBindings
{
    /// <summary>Pad button ids from this value on stand for trigger axes.</summary>
    public const int TriggerBase = 1000;

    /// <summary>Axis value from which a trigger counts as pressed.</summary>
    public const int TriggerPressed = 16384;

    /// <summary>
    /// Declared first because static initializers run in text order, and OriginalKeys on the next
    /// line filters this list.
    /// </summary>
    static readonly List<KeyName>                           Keys = Build();
    /// <summary>
    /// Keeps Build's order, so it starts with the arrow keys and leaves out the F11 to Menu block
    /// marked not original.
    /// </summary>
    public static   IReadOnlyList<KeyName>                  OriginalKeys    { get; } = new ReadOnlyCollection<KeyName>(Keys.Where(k => k.Original).ToList());
    /// <summary>
    /// Ids below TriggerBase are plain buttons; the two triggers come out as 1004 and 1005.
    /// </summary>
    public static   IReadOnlyList<PadButton>                PadButtons      { get; } =
    [
        new PadButton("LeftShoulder",   "Left shoulder", 9),
        new PadButton("RightShoulder",  "Right shoulder", 10),

        // Triggers are axes; their ids lie above TriggerBase.
        new PadButton("LeftTrigger",    "Left trigger", TriggerBase + 4),
        new PadButton("RightTrigger",   "Right trigger", TriggerBase + 5),
        new PadButton("Start",          "Start", 6),
        new PadButton("Back",           "Back / Select", 4),
        new PadButton("LeftStick",      "Left stick click", 7),
        new PadButton("RightStick",     "Right stick click", 8),
    ];

    /// <summary>
    /// Every key name that the settings can name, with its scancode.
    /// </summary>
    static List<KeyName> Build()
    {
        var list = new List<KeyName>();
        // Original defaults to true, so only the final block of keys passes false.
        void Add(string name, int scancode, string label, bool original = true) => list.Add(new KeyName(name, scancode, label, original));

        Add("Up",           82,                     "Up arrow");
        Add("Down",         81,                     "Down arrow");
        Add("Left",         80,                     "Left arrow");
        Add("Right",        79,                     "Right arrow");
        Add("Home",         74,                     "Home");
        Add("End",          77,                     "End");
        Add("PageUp",       75,                     "Page up");
        Add("PageDown",     78,                     "Page down");
        Add("Insert",       73,                     "Insert");
        Add("Delete",       76,                     "Delete");
        // Keypad1 to Keypad9 get 89 to 97 (Keypad5 is 88 + 5 = 93); Keypad0 comes next at 98
        // because 88 belongs to KeypadEnter.
        for (var i = 1; i <= 9; i++)
            Add($"Keypad{i}", 88 + i, $"Keypad {i}");
        Add("Keypad0",      98,                     "Keypad 0");
        Add("KeypadPeriod", 99,                     "Keypad .");
        Add("KeypadDivide", 84,                     "Keypad /");
        Add("KeypadMultiply", 85,                   "Keypad *");
        Add("KeypadMinus",  86,                     "Keypad -");
        Add("KeypadPlus",   87,                     "Keypad +");
        Add("KeypadEnter",  88,                     "Keypad Enter");
        Add("Enter",        40,                     "Enter");
        Add("Esc",          41,                     "Esc");
        Add("Space",        44,                     "Space");
        Add("Tab",          43,                     "Tab");
        Add("Backspace",    42,                     "Backspace");
        Add("Minus",        45,                     "-");
        Add("Equals",       46,                     "=");
        
        // F1 to F10 get 58 to 67; F11 and F12 continue the run at 68 and 69 in the non-original
        // block.
        for (var i = 1; i <= 10; i++)
            Add($"F{i}", 57 + i, $"F{i}");
        // Letters take 4 to 29 in alphabet order; 'W' is 4 + 22 = 26, the number in Find's "Key26"
        // example.
        for (var c = 'A'; c <= 'Z'; c++)
            Add(c.ToString(), 4 + (c - 'A'), c.ToString());
        // Digit1 to Digit9 take 30 to 38 and Digit0 follows at 39, so the run keeps the keyboard
        // row order 1…9, 0; each label is the bare digit.
        for (var i = 1; i <= 9; i++)
            Add($"Digit{i}", 29 + i, i.ToString());
        Add("Digit0",       39,                     "0");
        Add("LeftBracket",  47,                     "[");
        Add("RightBracket", 48,                     "]");
        Add("Backslash",    49,                     "\\");
        Add("Semicolon",    51,                     ";");
        Add("Apostrophe",   52,                     "'");
        Add("Grave",        53,                     "`");
        Add("Comma",        54,                     ",");
        Add("Period",       55,                     ".");
        Add("Slash",        56,                     "/");

        // Keys the original game does not use.
        Add("F11",           68,                        "F11", original: false);
        Add("F12",           69,                        "F12", original: false);
        Add("CapsLock",      57,                        "Caps Lock", original: false);
        Add("PrintScreen",   70,                        "Print Screen", original: false);
        Add("ScrollLock",    71,                        "Scroll Lock", original: false);
        Add("Pause",         72,                        "Pause", original: false);
        Add("NumLock",       83,                        "Num Lock", original: false);
        Add("NonUsBackslash", 100,                      "< > (extra key)", original: false);
        Add("Menu", 101, "Menu", original: false);

        return list;
    }

    /// <summary>
    /// Scancodes 224 to 231 count as modifiers; FromNumber, ByScancode and the source check in
    /// ParsePairs all turn them away, so a modifier can never be a mapping source.
    /// </summary>
    public static bool IsModifier(int scancode) => scancode is >= 224 and <= 231;

    /// <summary>Key by its name ("W") or its number ("Key26"), or null.</summary>
    public static KeyName? Find(string name) =>
        name is null
        ? null
        : Keys.FirstOrDefault(k => string.Equals(k.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) ?? FromNumber(name.Trim());

    /// <summary>
    /// Accepts "Key" in any case followed by an integer from 1 to 511 that is not a modifier. For
    /// example, "key26" yields a new entry named "Key26" and labelled "Key 26", with Original
    /// false. ParsePairs therefore accepts such a name as a source but never as a target. Find only
    /// gets here when no named entry matched the trimmed text.
    /// </summary>
    static KeyName? FromNumber(string name)
    {
        if (!name.StartsWith("Key", StringComparison.OrdinalIgnoreCase) || !int.TryParse(name.AsSpan(3), out var scancode) || scancode is <= 0 or >= 512 || IsModifier(scancode))
            return null;

        return new KeyName($"Key{scancode}", scancode, $"Key {scancode}", false);
    }

    /// <summary>
    /// A named entry wins. Otherwise a "KeyN" entry is built: 50 has no name in Build and comes
    /// back as "Key50", while 0 or 512 give null through FromNumber's range check.
    /// </summary>
    public static KeyName? ByScancode(int scancode) => IsModifier(scancode) ? null : Keys.FirstOrDefault(k => k.Scancode == scancode) ?? FromNumber("Key" + scancode);

    /// <summary>
    /// A null name goes through name?.Trim() as null, matches no button and gives null.
    /// </summary>
    public static PadButton? FindPad(string name) => PadButtons.FirstOrDefault(b => string.Equals(b.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The character this key types on a US layout without shift; 0 if none.
    /// </summary>
    public static int UsSymbol(int scancode) => scancode switch
    {
        >= 4 and <= 29                                      => 'a' + (scancode - 4),
        >= 30 and <= 38                                     => '1' + (scancode - 30),
        39                                                  => '0',
        45                                                  => '-',
        46                                                  => '=',
        47 or 48 or 49                                      => "[]\\"[scancode - 47],
        51                                                  => ';',
        52                                                  => '\'',
        53                                                  => '`',
        54                                                  => ',',
        55                                                  => '.',
        56 or 84                                            => '/',
        85                                                  => '*',
        _                                                   => 0,
    };

    /// <summary>
    /// Digit scancodes 30 to 39 index ")!@#$%^&amp;*(" by (scancode − 29) % 10. So 30 gives index
    /// 1, '!'; 38 gives 9, '('; and 39, the 0 key, gives 10 % 10 = 0, ')'. Letters and keypad keys
    /// are not listed, so they give 0 here.
    /// </summary>
    public static int UsShift(int scancode) => scancode switch
    {
        >= 30 and <= 38 or 39                               => ")!@#$%^&*("[(scancode - 29) % 10],
        45                                                  => '_',
        46                                                  => '+',
        47 or 48 or 49                                      => "{}|"[scancode - 47],
        51                                                  => ':',
        52                                                  => '"',
        53                                                  => '~',
        54                                                  => '<',
        55                                                  => '>',
        56                                                  => '?',
        _                                                   => 0,
    };

    /// <summary>Reads the keyMap or padMap pairs of the file; bad pairs are reported in <paramref name="problems"/>.</summary>
    public static List<(string From, string To)> ParsePairs(IEnumerable<string> pairs, bool pad, string key, List<string> problems)
    {
        var result = new List<(string From, string To)>();
        foreach (var raw in pairs)
        {
            // A null entry becomes "", which has no '=' and is reported. The split limit of 2
            // leaves any further '=' on the right, so "A=B=C" has target "B=C", which Find
            // rejects; the = key itself is written "Equals".
            var parts = (raw ?? "").Split('=', 2);
            // For pads the source must be a listed button; for keys it may be any non-modifier
            // Find result, including "KeyN". The stored text is the entry's Name, so " w " is
            // stored as "W".
            var from  = parts.Length == 2 ? pad ? FindPad(parts[0])?.Name : Find(parts[0]) is { } k && !IsModifier(k.Scancode) ? k.Name : null : null;
            // The target must be a named key with Original true; "F11" or any "Key26" form is
            // rejected because FromNumber entries are never original.
            var to    = parts.Length == 2 ? Find(parts[1]) is { Original: true } target ? target.Name : null : null;
            if (from is null || to is null)
            {
                problems.Add($"\"{key}\": \"{raw}\" is not a pair \"{(pad ? "button" : "key")}=key of the original\"; ignored");
                continue;
            }

            // Sources are matched by their stored Name, so "A=B" followed by "A=C" leaves only
            // A=C, moved to the end of the list.
            result.RemoveAll(p => p.From == from);
            result.Add((from, to));
        }

        return result;
    }

    /// <summary>
    /// Produces the same "from=to" shape that ParsePairs splits, using the stored names.
    /// </summary>
    public static string Format((string From, string To) pair) => pair.From + "=" + pair.To;
}

/// <summary>A key that the settings can name, with its scancode.</summary>
internal sealed class KeyName(string name, int scancode, string label, bool original = true)
{
    public string Name { get; } = name;
    public int    Scancode { get; } = scancode;
    public string Label { get; } = label;
    /// <summary>
    /// Only keys with Original true can be the target of a mapping; the rest, and every "KeyN"
    /// entry, can only be a source.
    /// </summary>
    public bool   Original { get; } = original;
}

/// <summary>
/// Name is the text written in padMap; Id is what KeyRemap stores, lists in PadButtonIds and passes
/// to the isDown callback in PadPresses.
/// </summary>
internal sealed class PadButton(string name, string label, int id)
{
    public string Name { get; } = name;

    public string Label { get; } = label;

    public int Id { get; } = id;
}
