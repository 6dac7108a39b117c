using CovertAction.Platform;
using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>
/// SDL's keys as the BIOS keys the game reads: the PC's scan code in the high byte and the
/// character in the low byte (HostKeys), with the keypad and the grey arrows flagged for the
/// game to resolve against Num Lock and the arrow-keys-walk choice.
/// </summary>
internal static class SdlKeyMap
{
    /// <summary>
    /// The PC keyboard's scan code for each SDL scancode (USB usage) up to 100, 0 where the PC
    /// has no such key.
    /// </summary>
    private static readonly byte[] PcScan =
    [
        0, 0, 0, 0,
        // 4..29: A to Z.
        0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
        0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C,
        // 30..39: 1 to 9, 0.
        0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B,
        // 40..56: Enter, Esc, Backspace, Tab, Space, - = [ ] \ # ; ' ` , . /
        0x1C, 0x01, 0x0E, 0x0F, 0x39, 0x0C, 0x0D, 0x1A, 0x1B, 0x2B, 0x2B, 0x27, 0x28, 0x29, 0x33, 0x34, 0x35,
        // 57: Caps Lock, seen only as a state. 58..69: F1 to F12.
        0, 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x85, 0x86,
        // 70..72: Print Screen, Scroll Lock, Pause. 73..82: Insert, Home, Page Up, Delete, End,
        // Page Down, Right, Left, Down, Up.
        0, 0, 0, 0x52, 0x47, 0x49, 0x53, 0x4F, 0x51, 0x4D, 0x4B, 0x50, 0x48,
        // 83..99: Num Lock, the keypad's / * - + Enter 1..9 0 .
        0, 0x35, 0x37, 0x4A, 0x4E, 0x1C, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49, 0x52, 0x53,
        // 100: the key beside the left Shift on a European keyboard.
        0x56,
    ];

    /// <summary>
    /// The game's key for an SDL key press, or 0 for a key the game does not see (a modifier
    /// alone, Caps Lock, a key the PC keyboard lacks or one typing a character outside ASCII).
    /// The remap decides first which key of the original the press stands for.
    /// </summary>
    public static int ToGameKey(KeyRemap remap, int scancode, int keycode, int mod)
    {
        if (KeyBindings.IsModifier(scancode)) return 0;
        bool shift = (mod & (SdlNative.KeyModLeftShift | SdlNative.KeyModRightShift)) != 0;
        bool ctrl = (mod & SdlNative.KeyModCtrl) != 0;
        // AltGr types the layout's third characters; it is not the PC's Alt.
        bool alt = (mod & SdlNative.KeyModAlt) != 0 && (mod & SdlNative.KeyModAltGr) == 0;
        bool caps = (mod & SdlNative.KeyModCaps) != 0;
        // The layout's character, as SDL gives it; where SDL gives a key's US symbol unshifted
        // with Shift held, the US shifted one.
        int typed = keycode is >= 0x20 and < 0x7F ? keycode : 0;
        int typedShifted = shift && typed != 0 && typed == KeyBindings.UsSymbol(scancode) && KeyBindings.UsShift(scancode) != 0
            ? KeyBindings.UsShift(scancode) : typed;
        var (key, symbol, shifted) = remap.Apply(scancode, typed, typedShifted);
        int scan = key is >= 0 and < 101 ? PcScan[key] : 0;
        if (scan == 0) return 0;
        switch (key)
        {
            // F1..F10 move to their Shift, Ctrl and Alt codes; F11 and F12 likewise, two apart.
            case >= 58 and <= 67:
                return (scan + (alt ? 0x2D : ctrl ? 0x23 : shift ? 0x19 : 0)) << 8;
            case SdlNative.ScancodeF11 or SdlNative.ScancodeF12:
                return (scan + (alt ? 6 : ctrl ? 4 : shift ? 2 : 0)) << 8;
            // The grey arrows: the game turns them into the keypad's when arrows walk, unless
            // Shift is held.
            case >= 79 and <= 82:
                return scan << 8 | HostKeys.GreyArrow | (shift ? HostKeys.ShiftHeld : 0);
            // Insert, Home, Page Up, Delete, End, Page Down of the grey block.
            case >= 73 and <= 78:
                return scan << 8;
            // The keypad's digits: the game reads them as digits when its Num Lock is on. 5 has
            // its character even then.
            case >= 89 and <= 99:
                return (key == 93 ? HostKeys.Center : scan << 8) | HostKeys.Keypad;
            // The keypad's / * - + and Enter type their characters.
            case >= 84 and <= 88:
                return scan << 8 | (key == 88 ? '\r' : "/*-+"[key - 84]);
        }
        // Keys with a control character of their own.
        int control = key switch { 40 => '\r', 41 => 0x1B, 42 => '\b', 43 => shift ? 0 : '\t', 44 => ' ', _ => -1 };
        if (alt) return scan << 8;
        if (control >= 0) return scan << 8 | control;
        int character = shift && shifted != 0 ? shifted : symbol;
        if (character == 0) return 0;
        if (character is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
        {
            // Shift and Caps Lock undo one another for letters; Ctrl makes the control code.
            character = shift != caps ? char.ToUpperInvariant((char)character) : char.ToLowerInvariant((char)character);
            if (ctrl) character &= 0x1F;
        }
        return scan << 8 | character;
    }

    /// <summary>
    /// The game's key for a pad button's remapped key (an SDL scancode), typed as that key
    /// alone on a US keyboard.
    /// </summary>
    public static int PadGameKey(int scancode) => ToGameKey(KeyRemap.None, scancode, KeyBindings.UsSymbol(scancode), 0);
}
