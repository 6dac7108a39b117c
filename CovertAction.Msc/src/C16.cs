namespace CovertAction.Msc;

/// Exact Microsoft C 4.0 sixteen-bit operations.
public static class C16
{
    public static short Int(int value) => unchecked((short)value);
    public static ushort Unsigned(int value) => unchecked((ushort)value);
    public static sbyte Char(int value) => unchecked((sbyte)value);

    /// Converts a signed byte to a 16-bit int, in the careless way:
    /// the byte is extended with its own sign.
    public static short CharToInt(byte raw) => (sbyte)raw;
    public static byte UChar(int value) => unchecked((byte)value);

    /// C comparison and logical operators produce integer one or zero.
    public static short Bool(bool condition) => condition ? (short)1 : (short)0;

    public static short Div(short a, short b)
    {
        CheckDivisor(a, b);
        return (short)(a / b);
    }

    public static short Rem(short a, short b)
    {
        CheckDivisor(a, b);
        return (short)(a % b);
    }

    public static ushort UDiv(ushort a, ushort b) =>
        b != 0 ? (ushort)(a / b) : throw new DivideErrorException($"{a} / 0 (unsigned)");

    public static ushort URem(ushort a, ushort b) =>
        b != 0 ? (ushort)(a % b) : throw new DivideErrorException($"{a} % 0 (unsigned)");

    private static void CheckDivisor(short a, short b)
    {
        if (b == 0) throw new DivideErrorException($"{a} / 0");
        // The quotient 32768 does not fit in 16 bits, so this is a divide error. C# would promote
        // the operands to int and quietly wrap the result to -32768.
        if (a == short.MinValue && b == -1)
            throw new DivideErrorException("-32768 / -1");
    }

    /// Shifts equal to or larger than the operand width empty it,
    /// like compiled 8086 shifts, instead of failing.
    public static short Shl(short value, int count)
    {
        // Only the low byte of the count is used, so a count of 257 shifts by 1.
        int shift = count & 0xFF;
        // C# masks int shift counts to five bits, so counts of 16 and above must be handled here
        // rather than by the operator.
        return shift < 16 ? unchecked(
            (short)((ushort)value << shift)) : (short)0;
    }
    public static short Sar(short value, int count)
    {
        int shift = count & 0xFF;
        // Clamping to 15 leaves only sign bits: -1 for a negative value, 0 otherwise.
        return (short)(value >> (shift >= 16 ? 15 : shift));
    }
    public static ushort Shr(ushort value, int count)
    {
        int shift = count & 0xFF;
        return shift < 16 ? (ushort)(value >> shift) : (ushort)0;
    }

    /// <summary>
    /// -32768 has no positive counterpart and stays -32768, and Abs returns it unchanged too.
    /// </summary>
    public static short Neg(short value) => unchecked((short)-(int)value);
    public static short Abs(short value) => value < 0 ? Neg(value) : value;

    public static byte LoByte(short word) => (byte)word;
    public static byte HiByte(short word) => (byte)(word >> 8);
    public static short MakeWord(byte lo, byte hi) => (short)(lo | hi << 8);

    /// Microsoft C 4.0 long on the 8086 is two 16-bit halves;
    /// this engine holds longs in a signed 32-bit value.
    public static int Long(ushort ax, short dx) => dx << 16 | ax;
    public static short LoWord(int value) => (short)value;
    /// <summary>
    /// The shift is arithmetic and the result is then truncated, so HiWord(-65536) is -1.
    /// </summary>
    public static short HiWord(int value) => (short)(value >> 16);

    /// 32-bit integer helper calls, including the division helpers' sign rules.
    public static int LMul(int a, int b) => a * b;

    public static int LDiv(int a, int b)
    {
        if (b == 0) throw new DivideErrorException($"{a}L / 0");
        // Dividing magnitudes truncates toward zero: LDiv(-7, 2) is -3.
        uint magnitude = Magnitude(a) / Magnitude(b);
        return a < 0 == b < 0 ? (int)magnitude : -(int)magnitude;
    }

    public static int LRem(int a, int b)
    {
        if (b == 0) throw new DivideErrorException($"{a}L % 0");
        uint magnitude = Magnitude(a) % Magnitude(b);
        // The remainder takes the dividend's sign: LRem(-7, 2) is -1 and LRem(7, -2) is 1.
        return a >= 0 ? (int)magnitude : -(int)magnitude;
    }

    /// <summary>
    /// int.MinValue negates to itself, and read as unsigned it is 2147483648.
    /// </summary>
    private static uint Magnitude(int value) => value >= 0 ? (uint)value : unchecked((uint)-value);

    public static int LShl(int value, int count)
    {
        int shift = count & 0xFF;
        // This is the same rule as the 16-bit shifts, with 32 as the width.
        return shift < 32 ? value << shift : 0;
    }
    public static int LShr(int value, int count)
    {
        int shift = count & 0xFF;
        return value >> (shift >= 32 ? 31 : shift);
    }
}
