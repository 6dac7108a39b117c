namespace CovertAction.Platform;

/// <summary>
/// The IBM PC keyboard's scan codes (set 1) that HostKeys builds its tokens from.
/// </summary>
public enum KeyboardScanCode : byte
{
    Zero = 11,
    Hyphen = 12,
    Equal = 13,
    // A typed '+' is the shifted '=' of the main block.
    Plus = 13,
    Q = 16, W = 17, E = 18, R = 19, T = 20, Y = 21, U = 22, I = 23, O = 24, P = 25,
    A = 30, S = 31, D = 32, F = 33, G = 34, H = 35, J = 36, K = 37, L = 38,
    Apostrophe = 40,
    Z = 44, X = 45, C = 46, V = 47, B = 48, N = 49, M = 50,
    Comma = 51,
    Period = 52,
    Home = 0x47,
    Up = 0x48,
    PageUp = 0x49,
    Left = 0x4B,
    Center = 0x4C,
    Right = 0x4D,
    End = 0x4F,
    Down = 0x50,
    PageDown = 0x51,
    Insert = 0x52,
    Delete = 0x53,
}
