namespace CovertAction.Platform
{
    /// <summary>
    /// Stable host-neutral keyboard tokens used by player input glue.
    /// Frontends translate OS-specific physical keys to these values.
    /// </summary>
    public static class HostKeys
    {
        /// <summary>
        /// Tokens below 0x10000 hold the scan code in bits 8 to 15 and the character in bits 0 to
        /// 7. For example Escape, 283, is 0x011B: scan code 1, character 0x1B.
        /// </summary>
        public const int None = 0;
        public const int Escape = 283;
        public const int Backspace = 3592;
        public const int Tab = 3849;
        public const int Enter = 7181;
        public const int Space = 14624;
        public const int Up = 18432;
        public const int Down = 20480;
        public const int Left = 19200;
        public const int Right = 19712;
        public const int Home = 18176;
        public const int End = 20224;
        public const int PageUp = 18688;
        public const int PageDown = 20736;
        public const int Center = 19509;
        public const int Insert = 20992;
        public const int Delete = 21248;
        /// <summary>
        /// These flags sit above the low 16 bits, and both resolvers strip them with the 0xFFFF
        /// mask.
        /// </summary>
        public const int Keypad = 0x1_00_00;
        public const int GreyArrow = 0x2_00_00;
        public const int ShiftHeld = 0x4_00_00;
        public const int F1 = 15104;
        public const int F2 = 15360;
        public const int F3 = 15616;
        public const int F4 = 15872;
        public const int F5 = 16128;
        public const int F6 = 16384;
        public const int F7 = 16640;
        public const int F8 = 16896;
        public const int F9 = 17152;
        public const int F10 = 17408;
        public const int F11 = 34048;
        public const int F12 = 34304;
        public const int CtrlF1 = 24064;
        public const int CtrlF5 = 25088;
        public const int AltO = 6144;
        public const int AltQ = 4096;
        public const int AltS = 7936;
        public const int AltL = 9728;
        public const int AltP = 6400;
        public const int AltD = 8192;
        public const int AltF = 8448;
        public const int AltC = 11776;
        public const int AltM = 12800;

        /// <summary>
        /// Leaves keys without the grey-arrow flag untouched. A grey arrow is
        /// stripped to its plain code while arrows don't walk or shift is held,
        /// and otherwise marked as a keypad key.
        /// </summary>
        public static int ResolveArrow(int key, bool arrowsWalk)
        {
            if ((key & GreyArrow) == 0)
            {
                return key;
            }

            // Drops every flag, ShiftHeld included. For example GreyArrow | Up (0x24800) becomes
            // 0x4800.
            int code = key & 0xFF_FF;
            // With Shift held, a grey arrow stays an arrow even when arrows walk.
            if (!arrowsWalk || ((key & ShiftHeld) != 0))
            {
                return code;
            }

            // Setting Keypad lets ResolveKeypad turn the arrow into a digit when Num Lock is on.
            return code | Keypad;
        }

        /// <summary>
        /// Turns a digit-pad key into its digit once the game knows whether Num Lock
        /// is set. With Num Lock off, or for a key that has no digit, the key is
        /// returned without its keypad flag.
        /// </summary>
        public static int ResolveKeypad(int key, bool numLock)
        {
            if ((key & Keypad) == 0)
            {
                return key;
            }

            // Only the scan-code byte decides the digit; the low byte of the key is not consulted.
            int pressed = (key >> 8) & 0xFF;
            char digit =
                pressed == (int)KeyboardScanCode.Home ? '7' :
                pressed == (int)KeyboardScanCode.Up ? '8' :
                pressed == (int)KeyboardScanCode.PageUp ? '9' :
                pressed == (int)KeyboardScanCode.Left ? '4' :
                pressed == (int)KeyboardScanCode.Center ? '5' :
                pressed == (int)KeyboardScanCode.Right ? '6' :
                pressed == (int)KeyboardScanCode.End ? '1' :
                pressed == (int)KeyboardScanCode.Down ? '2' :
                pressed == (int)KeyboardScanCode.PageDown ? '3' :
                pressed == (int)KeyboardScanCode.Insert ? '0' :
                pressed == (int)KeyboardScanCode.Delete ? '.' :
                '\0';

            // Arrows, Home and the other extended keys come back with scan code and character
            // intact and the flags gone.
            if (!numLock || digit == '\0')
            {
                return key & 0xFF_FF;
            }

            // Keeps the scan code and puts the digit in the low byte, so a keypad Home becomes its
            // scan code over '7'.
            return (pressed << 8) | digit;
        }

        /// <summary>
        /// Builds the token a host would report for the printable character a DOS
        /// handler collected. Letters and digits pick up their scan codes as well as
        /// their characters.
        /// </summary>
        public static int ForCharacter(char c)
        {
            // Upper and lower case share one scan code; only the character byte keeps the case.
            if (c >= 'a' && c <= 'z')
            {
                return (LetterScanCodes[c - 'a'] << 8) | c;
            }

            if (c >= 'A' && c <= 'Z')
            {
                return (LetterScanCodes[c - 'A'] << 8) | c;
            }

            if (c >= '1' && c <= '9')
            {
                // Scan codes for 1 to 9 are taken as the run 2 to 10. For example '5' gives (4 +
                // 2) << 8 | '5' = 0x0635.
                return ((c - '1') + 2) << 8 | c;
            }

            // Space maps to the full Space token. Any unlisted character is returned as its own
            // code, so its scan byte is zero only for codes below 256.
            return c switch
            {
                '0' => (int)KeyboardScanCode.Zero << 8 | '0',
                ' ' => Space,
                '-' => (int)KeyboardScanCode.Hyphen << 8 | '-',
                '=' => (int)KeyboardScanCode.Equal << 8 | '=',
                '+' => (int)KeyboardScanCode.Plus << 8 | '+',
                '\'' => (int)KeyboardScanCode.Apostrophe << 8 | '\'',
                '.' => (int)KeyboardScanCode.Period << 8 | '.',
                ',' => (int)KeyboardScanCode.Comma << 8 | ',',
                _ => c,
            };
        }

        /// <summary>
        /// Returns the low-byte character carried by a host key, ignoring the
        /// extended-key flags encoded in higher bits.
        /// </summary>
        public static char CharacterOf(int key)
        {
            // Extended keys such as arrows and function keys carry 0 in the low byte, so they
            // yield '\0'.
            return (char)(key & 0xFF);
        }

        /// <summary>
        /// Returns whether a host key token represents the requested character,
        /// ignoring case.
        /// </summary>
        public static bool IsLetter(int key, char letter)
        {
            // Any character compares, not only letters. Keys with a zero low byte match only '\0'.
            return char.ToLowerInvariant(CharacterOf(key)) == char.ToLowerInvariant(letter);
        }

        /// <summary>
        /// Scan code of each letter's key in the main block, indexed by letter.
        /// </summary>
        private static readonly byte[] LetterScanCodes =
        {
            (byte)KeyboardScanCode.A, // 30
            (byte)KeyboardScanCode.B, // 48
            (byte)KeyboardScanCode.C, // 46
            (byte)KeyboardScanCode.D, // 32
            (byte)KeyboardScanCode.E, // 18
            (byte)KeyboardScanCode.F, // 33
            (byte)KeyboardScanCode.G, // 34
            (byte)KeyboardScanCode.H, // 35
            (byte)KeyboardScanCode.I, // 23
            (byte)KeyboardScanCode.J, // 36
            (byte)KeyboardScanCode.K, // 37
            (byte)KeyboardScanCode.L, // 38
            (byte)KeyboardScanCode.M, // 50
            (byte)KeyboardScanCode.N, // 49
            (byte)KeyboardScanCode.O, // 24
            (byte)KeyboardScanCode.P, // 25
            (byte)KeyboardScanCode.Q, // 16
            (byte)KeyboardScanCode.R, // 19
            (byte)KeyboardScanCode.S, // 31
            (byte)KeyboardScanCode.T, // 20
            (byte)KeyboardScanCode.U, // 22
            (byte)KeyboardScanCode.V, // 47
            (byte)KeyboardScanCode.W, // 17
            (byte)KeyboardScanCode.X, // 45
            (byte)KeyboardScanCode.Y, // 21
            (byte)KeyboardScanCode.Z, // 44
        };
    }
}
