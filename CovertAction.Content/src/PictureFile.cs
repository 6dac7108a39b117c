using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace CovertAction.Content;

// The file form: a format word, the width and the height, a colour table for the
// format that has one, then a code width and the LZW codes of run-length-encoded
// rows.

/// <summary>
/// A <c>PICx</c> file made into its pixels.
/// </summary>
public sealed class PictureFile
{
    /// <summary>A picture without a colour table.</summary>
    private const int PlainFormat = 7;

    /// <summary>A picture with a colour table.</summary>
    private const int FormatWithColourTable = 15;

    /// <summary>
    /// The colour table's length.
    /// </summary>
    private const int ColourTableSize = 16;

    /// <summary>
    /// The largest width or height a picture may have.
    /// </summary>
    private const int LargestSide = 2048;

    /// <summary>
    /// The run-length escape.
    /// </summary>
    private const byte RepeatMark = 144;

    private PictureFile(int width, int height, byte[] pixels, byte[]? fourColourTable, int length)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
        FourColourTable = fourColourTable;
        Length = length;
    }

    /// <summary>
    /// A width.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// A height.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// One colour index per pixel.
    /// </summary>
    public byte[] Pixels { get; }

    /// <summary>
    /// The sixteen palette numbers a two-to-a-byte picture is coloured with, or
    /// <c>null</c> for a <c>PIC7</c>.
    /// </summary>
    public byte[]? FourColourTable { get; }

    /// <summary>
    /// The bytes the file takes.
    /// </summary>
    public int Length { get; }

    /// <summary>
    /// A picture made out of pixels that are already there — the pictures a
    /// replacement file decodes into.
    /// </summary>
    /// <param name="width">The width.</param>
    /// <param name="height">The height.</param>
    /// <param name="pixels">One picture-table index per pixel.</param>
    public static PictureFile FromPixels(int width, int height, byte[] pixels)
    {
        if (width <= 0 || height <= 0 || pixels.Length != width * height)
            throw new ArgumentException(
                $"{pixels.Length} pixels are not a picture of {width} x {height}", nameof(pixels));
        return new PictureFile(width, height, pixels, null, 0);
    }

    /// <summary>
    /// Reads a picture.
    /// </summary>
    /// <param name="data">A file from its start.</param>
    /// <returns>The picture.</returns>
    public static PictureFile Read(ReadOnlySpan<byte> data)
    {
        // Three words and the code-width byte; a PIC with a colour table needs sixteen more bytes.
        if (data.Length < 7)
            throw new InvalidDataException(
                "a picture starts with three words and a code width");
        int format = BinaryPrimitives.ReadUInt16LittleEndian(data);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        if (format is not PlainFormat and not FormatWithColourTable)
            throw new InvalidDataException($"unknown picture format {format}");
        // A side of 0 is rejected, along with anything above 2048.
        if (width is > LargestSide or 0 || height is > LargestSide or 0)
            throw new InvalidDataException($"a picture of {width} by {height} pixels");

        int at = 6;
        byte[]? fourColourTable = null;
        if (format == FormatWithColourTable)
        {
            // One byte is added for the code width that follows the table.
            if (data.Length < at + ColourTableSize + 1)
                throw new InvalidDataException("the picture ends inside its colour table");
            fourColourTable = data.Slice(at, ColourTableSize).ToArray();
            at += ColourTableSize;
        }
        // The byte after the header, and after the table when there is one, is the largest code
        // width. The codes start after it.
        var codes = new LzwCodes(data.Slice(at + 1).ToArray(), data[at]);
        // Both formats are decoded two pixels to a byte, with the low half first.
        byte[] pixels = DecodeRows(codes, width, height, twoToAByte: true);
        // The length counts the header, table, width byte and every code byte touched, not rounded
        // to even.
        return new PictureFile(width, height, pixels, fourColourTable, at + 1 + codes.BytesRead);
    }

    /// <summary>
    /// Decodes a picture's stream into its pixels.
    /// </summary>
    /// <param name="stream">The code width, then the codes.</param>
    /// <param name="width">The picture's width.</param>
    /// <param name="height">Its height.</param>
    /// <param name="twoToAByte">Whether a pixel takes half a byte.</param>
    /// <returns>The pixels, one colour index per byte.</returns>
    internal static byte[] DecodeStream(
        ReadOnlySpan<byte> stream, int width, int height, bool twoToAByte)
    {
        if (stream.Length < 2)
            throw new InvalidDataException(
                "a picture's stream starts with a code width and its codes");
        return DecodeRows(new LzwCodes(stream[1..].ToArray(), stream[0]), width, height, twoToAByte);
    }

    /// <summary>
    /// <see cref="DecodeStream(ReadOnlySpan{byte}, int, int, bool)"/>, and how far
    /// in the stream's codes were read, for a caller that has more after them.
    /// </summary>
    internal static byte[] DecodeStream(
        ReadOnlySpan<byte> stream, int width, int height, bool twoToAByte, out int used)
    {
        if (stream.Length < 2)
            throw new InvalidDataException(
                "a picture's stream starts with a code width and its codes");
        var codes = new LzwCodes(stream[1..].ToArray(), stream[0]);
        byte[] pixels = DecodeRows(codes, width, height, twoToAByte);
        // Counts the width byte and is rounded up to even: 1 + 10 code bytes gives 12.
        used = (1 + codes.BytesRead + 1) & ~1;
        return pixels;
    }

    /// <summary>
    /// The rows of a decoded stream: one byte to a pixel, or two to a byte with the
    /// first in the low bits.
    /// </summary>
    private static byte[] DecodeRows(LzwCodes codes, int width, int height, bool twoToAByte)
    {
        // Odd widths still take whole bytes: width 5 takes 3 bytes, and the high half of the last
        // byte is dropped.
        int bytesPerRow = twoToAByte ? (width + 1) / 2 : width;
        var pixels = new byte[width * height];
        var decoded = new RunLengthBytes(codes);
        for (var at = 0; at < bytesPerRow * height; at++)
        {
            byte value = decoded.Next();
            // Repeats still owed must fit in the bytes left: with 4 bytes left after this one, a
            // run owing 5 more fails.
            if (decoded.Pending > bytesPerRow * height - at - 1)
                throw new InvalidDataException(
                    "the picture's data runs past its last row");
            int row = at / bytesPerRow;
            int column = (at % bytesPerRow) * (twoToAByte ? 2 : 1);
            if (!twoToAByte)
                pixels[row * width + column] = value;
            else
            {
                pixels[row * width + column] = (byte)(value & 15);
                if (column + 1 < width) pixels[row * width + column + 1] = (byte)(value >> 4);
            }
        }
        return pixels;
    }

    /// <summary>
    /// A packed block: two words — whether a byte is two pixels, and how many
    /// pixels or bytes the data holds — and a code width, then the codes.
    /// </summary>
    /// <param name="data">A block from its start.</param>
    /// <returns>The pixels, in the same pairing as <see cref="PictureFile.Pixels"/>.</returns>
    public static byte[] ReadBlock(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5)
            throw new InvalidDataException(
                "a packed block starts with two words and a code width");
        // Only bit 0 of the first word counts.
        bool twoToAByte = (BinaryPrimitives.ReadUInt16LittleEndian(data) & 1) != 0;
        int size = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
        var decoded = new RunLengthBytes(new LzwCodes(data[5..].ToArray(), data[4]));
        // A count of zero stands for 65 536 bytes.
        int bytes = twoToAByte ? (size + 1) / 2 : size;
        if (bytes == 0) bytes = 65536;
        var pixels = new byte[twoToAByte ? bytes * 2 : bytes];
        for (var at = 0; at < bytes; at++)
        {
            // Unlike DecodeRows, repeats still owed after the last byte are left unread.
            byte value = decoded.Next();
            if (twoToAByte)
            {
                pixels[at * 2] = (byte)(value & 15);
                pixels[at * 2 + 1] = (byte)(value >> 4);
            }
            else pixels[at] = value;
        }
        return pixels;
    }

    /// <summary>
    /// The file's RLE layer: the escape and a count repeat the byte before them,
    /// the count less one times, a count of one 256 times; the escape and a zero
    /// stand for the escape itself.
    /// </summary>
    private sealed class RunLengthBytes
    {
        private readonly LzwCodes _codes;
        private byte _previous;

        public RunLengthBytes(LzwCodes codes) => _codes = codes;

        /// <summary>Bytes still to be repeated.</summary>
        public int Pending { get; private set; }

        /// <summary>
        /// The next byte.
        /// </summary>
        public byte Next()
        {
            if (Pending > 0)
            {
                Pending--;
                return _previous;
            }
            byte value = _codes.NextByte();
            if (value == RepeatMark)
            {
                byte count = _codes.NextByte();
                // The escape and a 0 fall through, so a literal 144 becomes the byte later runs
                // repeat.
                if (count != 0)
                {
                    // The first repetition is then the copy itself.
                    Pending = (count == 1 ? 256 : count - 1) - 1;
                    // _previous is left as it is, so a run may follow a run; at the start of a
                    // stream it is 0.
                    return _previous;
                }
            }
            _previous = value;
            return value;
        }
    }

    /// <summary>
    /// The LZW whose codes a picture's file carries: 9-bit codes to start, one
    /// bit wider each time the table fills a width, read least-significant bit
    /// first, with a code the table does not have yet standing for the last entry
    /// and its own first byte; past the largest width the table starts again.
    /// </summary>
    private sealed class LzwCodes
    {
        /// <summary>The first entry past the single bytes.</summary>
        private const int FirstEntry = 256;
        private const int FirstWidth = 9;

        /// <summary>The widest codes that are read.</summary>
        private const int WidestCodes = 11;
        /// <summary>The table's entries.</summary>
        private const int TableSize = 2048;

        private readonly byte[] _data;
        private readonly int _largestWidth;
        private int _bit;
        private int _entries = FirstEntry, _width = FirstWidth;

        // Each entry as the code it extends and the byte it adds; the bytes a code
        // stands for are held as a stack.
        private readonly int[] _earlier = new int[TableSize];
        private readonly byte[] _added = new byte[TableSize];
        private readonly Stack<byte> _pending = new();
        private int _previousCode;
        private byte _firstByte;

        public LzwCodes(byte[] data, int largestWidth)
        {
            // Widths under 9 are rejected. Wider ones act as 11, the width the 2048-entry table
            // can address.
            if (largestWidth < FirstWidth)
                throw new InvalidDataException($"a largest code width of {largestWidth} bits");
            _data = data;
            _largestWidth = Math.Min(largestWidth, WidestCodes);
        }

        /// <summary>How many bytes the codes have read.</summary>
        public int BytesRead => (_bit + 7) / 8;

        /// <summary>The next byte.</summary>
        public byte NextByte()
        {
            if (_pending.Count == 0) Expand(NextCode());
            return _pending.Pop();
        }

        /// <summary>
        /// The next code, moving on past it.
        /// </summary>
        private int NextCode()
        {
            // A code needs all of its bits; a partial code at the end is an error.
            if (_bit + _width > _data.Length * 8)
                throw new InvalidDataException("the picture's data ends too early");
            var code = 0;
            for (var at = 0; at < _width; at++)
            {
                // Bits are taken least-significant first and run across byte boundaries.
                code |= ((_data[_bit / 8] >> (_bit % 8)) & 1) << at;
                _bit++;
            }
            return code;
        }

        /// <summary>
        /// Puts a code's bytes on the stack and adds a table entry.
        /// </summary>
        private void Expand(int code)
        {
            // A code equal to the next entry is allowed and handled below; a greater one is not.
            if (code > _entries) throw new InvalidDataException("a code the table does not have yet");
            var current = code;
            if (current == _entries)
            {
                // A code the table does not have yet is the run that the last
                // entry gives, then its first byte again.
                current = _previousCode;
                _pending.Push(_firstByte);
            }
            // The chain is walked backwards, so pushing leaves the bytes in order for popping.
            while (current >= FirstEntry)
            {
                _pending.Push(_added[current]);
                current = _earlier[current];
            }
            _firstByte = (byte)current;
            _pending.Push(_firstByte);
            // The new entry is the previous code extended by this code's first byte.
            _earlier[_entries] = _previousCode;
            _added[_entries] = _firstByte;
            _previousCode = code;
            _entries++;
            // The width grows when the entries reach 512, 1024 and 2048.
            if (_entries == 1 << _width) _width++;
            // With a largest width of 11 the table restarts after entry 2047; with 9, after entry
            // 511.
            if (_width > _largestWidth)
            {
                // Past the largest width the table starts again.
                _entries = FirstEntry;
                _width = FirstWidth;
                _previousCode = 0;
                _firstByte = 0;
            }
        }
    }
}
