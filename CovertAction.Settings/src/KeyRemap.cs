using System;
using System.Collections.Generic;
using System.Linq;

namespace CovertAction.Settings;

/// <summary>
/// Turns the key and pad mappings of the settings into key presses of the original.
/// </summary>
internal sealed class KeyRemap
{
    /// <summary>
    /// Source scancode to target scancode.
    /// </summary>
    readonly Dictionary<int, int>           _keys = new();
    /// <summary>
    /// Each button appears once, because ParsePairs drops earlier duplicates. The order of the file
    /// is kept.
    /// </summary>
    readonly List<(int Button, int Key)>    _pad = new();
    /// <summary>
    /// Buttons that were held at the previous PadPresses call.
    /// </summary>
    readonly HashSet<int>                   _down = new();

    /// <summary>Builds the mapping from the keyMap and padMap of the file.</summary>
    public KeyRemap(IEnumerable<string> keyMap, IEnumerable<string> padMap)
    {
        var unknown = new List<string>();
        foreach (var pair in KeyBindings.ParsePairs(keyMap ?? Array.Empty<string>(), false, "input.keyMap", unknown))
        {
            // Find cannot be null here, because ParsePairs only returns names it resolved. "Key4"
            // and "A" are different names with the same scancode, so here the later one
            // overwrites.
            var from = KeyBindings.Find(pair.From).Scancode;
            var to   = KeyBindings.Find(pair.To).Scancode;
            _keys[from]  = to;
        }

        foreach (var pair in KeyBindings.ParsePairs(padMap ?? Array.Empty<string>(), true, "input.padMap", unknown))
        {
            // FindPad is non-null for the same reason.
            var button = KeyBindings.FindPad(pair.From).Id;
            _pad.Add((button, KeyBindings.Find(pair.To).Scancode));
        }
    }

    /// <summary>
    /// A shared empty mapping; IsEmpty is true for it.
    /// </summary>
    public static KeyRemap None { get; } = new(Array.Empty<string>(), Array.Empty<string>());

    public bool IsEmpty => _keys.Count == 0 && _pad.Count == 0;

    /// <summary>Ids of the pad buttons that have a mapping.</summary>
    public IReadOnlyList<int> PadButtonIds => [.. _pad.Select(p => p.Button)];

    /// <summary>Maps a key press (scancode, US symbol, shifted symbol) to the key it stands for.</summary>
    public (int Scancode, int Symbol, int Shifted) Apply(int scancode, int symbol, int shifted) =>
        _keys.TryGetValue(scancode, out var to)
        ? (to, KeyBindings.UsSymbol(to), KeyBindings.UsShift(to))
        : (scancode, symbol, shifted);

    /// <summary>The scancode bound to the pad button, or null.</summary>
    public int? PadKey(int button)
    {
        // Buttons are unique, so the first match is the only one.
        var i = _pad.FindIndex(p => p.Button == button);
        return i < 0 ? null : _pad[i].Key;
    }

    /// <summary>Keys to press for mapped buttons that went down since the last call. <c>isDown</c> tells if a button is held.</summary>
    public List<int> PadPresses(Func<int, bool> isDown)
    {
        // Only the moment a button goes down produces a key. Holding it gives nothing more until
        // it is released. A button already held at the first call counts as a press.
        var presses = new List<int>();
        foreach (var (button, key) in _pad)
        {
            if (!isDown(button))
            {
                _down.Remove(button);
            }
            else if (_down.Add(button))
            {
                presses.Add(key);
            }
        }

        return presses;
    }
}
