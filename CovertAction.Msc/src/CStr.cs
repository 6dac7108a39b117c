namespace CovertAction.Msc;

/// Microsoft C 4.0 string library on byte buffers.
/// C strings end with a byte of zero; the routines look for it and raise
/// a fault when it is missing.
public static class CStr
{
    /// Length of a zero-terminated string.
    public static short Strlen(ReadOnlySpan<byte> text)
    {
        // A span with no zero in it is a fault rather than a read past its end.
        int length = text.IndexOf((byte)0);
        return length >= 0 ? (short)length
            : throw new MemoryOverrunException(
                $"strlen: no end mark within {text.Length} bytes");
    }

    /// Copies a zero-terminated string.
    public static void Strcpy(Span<byte> target, ReadOnlySpan<byte> source,
        bool targetAddressOdd = false)
        => MoveForward(target, source, Strlen(source) + 1, targetAddressOdd, "strcpy");

    /// Copies on at the end of what the target holds already.
    public static void Strcat(Span<byte> target, ReadOnlySpan<byte> source,
        bool sourceAddressOdd = false)
    {
        short end = Strlen(target);
        // The copy starts at the target's zero, which the first copied byte overwrites. The length
        // check covers only the room after it.
        MoveForward(target[end..], source, Strlen(source) + 1, sourceAddressOdd, "strcat");
    }

    /// String copies run as word moves; an odd start copies one byte first,
    /// then whole pairs follow, and an odd end copies one byte last.
    private static void MoveForward(Span<byte> target, ReadOnlySpan<byte> source,
        int count, bool oddStart, string routine)
    {
        // The count includes the terminating zero. It is checked before any byte is written, so a
        // fault leaves the target as it was.
        if (count > target.Length)
            throw new MemoryOverrunException(
                $"{routine}: {count} bytes into a buffer of {target.Length}");
        int index = 0;
        // Count 6 with an odd start copies byte 0, then pairs 1-2 and 3-4, then byte 5. Count 5
        // with an even start copies pairs 0-1 and 2-3, then byte 4.
        if (oddStart && count > 0)
        {
            target[0] = source[0];
            index = 1;
        }
        while (index + 1 < count)
        {
            (target[index], target[index + 1]) = (source[index], source[index + 1]);
            index += 2;
        }
        if (index < count)
            target[index] = source[index];
    }

    /// Result's sign, not its value.
    public static short Strcmp(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // The loop also covers b's terminator, so a shorter first text differs at its own zero.
        int length = Strlen(b) + 1;
        for (int index = 0; index < length; index++)
        {
            if (index >= a.Length)
                throw new MemoryOverrunException(
                    $"strcmp: first text has no end mark within {a.Length} bytes");
            // Bytes compare unsigned, so values above 127 sort after ASCII.
            if (a[index] != b[index])
                return a[index] < b[index] ? (short)-1 : (short)1;
        }
        return 0;
    }
    /// Character by character up to count or the end of both texts,
    /// whichever comes first.
    public static short Strncmp(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ushort count)
    {
        // A zero count means equal, and neither text is read.
        if (count == 0) return 0;
        int end = a[..Math.Min(count, a.Length)].IndexOf((byte)0);
        // A full count of bytes without a zero is allowed; only a buffer shorter than count
        // faults.
        if (end < 0 && a.Length < count)
            throw new MemoryOverrunException(
                $"strncmp: first text has no end mark within {a.Length} bytes");
        int length = end >= 0 ? end + 1 : count;
        for (int index = 0; index < length; index++)
        {
            if (index >= b.Length)
                throw new MemoryOverrunException($"strncmp: second text ends after {b.Length} bytes");
            if (a[index] != b[index])
                return a[index] < b[index] ? (short)-1 : (short)1;
        }
        return 0;
    }
    /// Copies up to count; the rest of the target up to count becomes zero.
    public static void Strncpy(Span<byte> target, ReadOnlySpan<byte> source, ushort count)
    {
        if (count > target.Length)
            throw new MemoryOverrunException(
                $"strncpy: {count} bytes into a buffer of {target.Length}");
        int copied = 0;
        for (; copied < count; copied++)
        {
            if (copied >= source.Length)
                throw new MemoryOverrunException($"strncpy: source has no end mark within {source.Length} bytes");
            // The source's zero is not copied here; the clearing below writes it. Source "AB" with
            // count 5 gives A, B, 0, 0, 0, and with count 2 no zero is written.
            if (source[copied] == 0) break;
            target[copied] = source[copied];
        }
        target[copied..count].Clear();
    }
    /// Upper-cases the lower-case letters; other bytes are left alone.
    public static void Strupr(Span<byte> text)
    {
        short length = Strlen(text);
        for (int index = 0; index < length; index++)
        {
            byte letter = text[index];
            // Bytes above 127 are never changed.
            if (letter is >= (byte)'a' and <= (byte)'z')
                text[index] -= 32;
        }
    }

    /// A text constant the compiler would place among the others, with its
    /// terminating zero. Fails on anything but ASCII.
    public static byte[] Literal(string text)
    {
        // The extra byte, left zero by the new array, is the terminator.
        byte[] bytes = new byte[text.Length + 1];
        for (int index = 0; index < text.Length; index++)
            bytes[index] = text[index] <= 127 ? (byte)text[index] :
                throw new ArgumentException(
                    "only ASCII; other bytes are written as numbers", nameof(text));
        return bytes;
    }
    /// Writes value's digits in radix, zero-terminated. Only radix 10 writes a
    /// sign; in any other radix the word counts as unsigned.
    public static void Itoa(short value, Span<byte> buffer, int radix)
    {
        bool negative = radix == 10 && value < 0;
        uint rest = negative ? (uint)-value : (ushort)value;
        Span<byte> digits = stackalloc byte[17];
        int count = 0;
        do
        {
            uint digit = rest % (uint)radix;
            digits[count++] = (byte)(digit < 10 ? '0' + digit : 'a' + digit - 10);
            rest /= (uint)radix;
        } while (rest != 0);
        int length = count + (negative ? 1 : 0) + 1;
        if (length > buffer.Length)
            throw new MemoryOverrunException($"itoa: {length} bytes into a buffer of {buffer.Length}");
        int index = 0;
        if (negative) buffer[index++] = (byte)'-';
        while (count > 0) buffer[index++] = digits[--count];
        buffer[index] = 0;
    }
}
