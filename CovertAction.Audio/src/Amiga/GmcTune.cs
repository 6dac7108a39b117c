/*
 * Parses a Game Music Creator module from its bytes into an immutable tune. Parse checks the
 * header and reads the order table. It then reads as many patterns as the highest non-END order
 * needs, starting at byte 444. The sample data follows the patterns in file order, while each
 * sample's header is read from the first 240 bytes. Whatever remains after the last sample is kept
 * as TrailingBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CovertAction.Audio.Amiga;

public sealed class GmcTune
{
    public const int SampleCount = 15;
    public const int VoiceCount = 4;
    public const int RowsPerPattern = 64;
    public const int EndPattern = 63;

    private const int SampleHeaderLength = 16;
    private const int MaxOrders = 100;
    private const int ZeroBytesAt = 240;
    private const int OrderCountAt = 243;
    private const int OrdersAt = 244;
    private const int HeaderLength = 444;
    private const int OrderUnit = 1024;         // patterns in the table are pattern * this
    private const int CellLength = 4;
    private const int PatternLength = RowsPerPattern * VoiceCount * CellLength;

    // A cell whose period word is this cuts the voice's note.
    private const int NoteCutWord = 0xFFFE;
    private const int NoLoopWords = 2;

    /// <summary>
    /// Each pattern is a flat array of 256 cells, 64 rows of 4 voices.
    /// </summary>
    private readonly GmcCell[][] _patterns;

    private GmcTune(GmcSample[] samples, int[] orders, GmcCell[][] patterns, int trailingBytes)
    {
        Samples = samples;
        Orders = orders;
        _patterns = patterns;
        TrailingBytes = trailingBytes;
    }

    public IReadOnlyList<GmcSample> Samples { get; }

    /// <summary>The pattern of each song position, END-marked positions included.</summary>
    public IReadOnlyList<int> Orders { get; }

    public int PatternCount => _patterns.Length;

    /// <summary>Bytes in the file past the last sample.</summary>
    public int TrailingBytes { get; }

    /// <summary>
    /// Cells are stored row by row with the voice varying fastest, so row 2, voice 1 is index 9.
    /// </summary>
    public GmcCell Cell(int pattern, int row, int voice) => _patterns[pattern][row * VoiceCount + voice];

    public static GmcTune Parse(byte[] bytes)
    {
        // Bytes 240 to 242 must be zero, and 444 bytes is 244 plus 100 two-byte orders.
        if (bytes.Length < HeaderLength || bytes[ZeroBytesAt] != 0 || bytes[241] != 0 || bytes[242] != 0)
            throw new InvalidDataException("not a Game Music Creator module (the header is wrong)");

        int[] orders = ReadOrders(bytes);
        // For example, orders {0, 2, 63} give max(1, 3) = 3 patterns, since END is skipped.
        // Pattern 1 is still read even though no order uses it. If every order is END, or there
        // are none, the count is 0.
        int patternCount = orders.Where(p => p != EndPattern).Select(p => p + 1).DefaultIfEmpty(0).Max();
        int position = HeaderLength;

        // Each pattern takes 64 × 4 × 4 = 1024 bytes.
        if (bytes.Length - position < patternCount * PatternLength)
            throw new InvalidDataException("the patterns are cut off");

        var patterns = new GmcCell[patternCount][];
        for (int pattern = 0; pattern < patternCount; pattern++)
        {
            patterns[pattern] = new GmcCell[RowsPerPattern * VoiceCount];
            for (int cell = 0; cell < patterns[pattern].Length; cell++, position += CellLength)
                patterns[pattern][cell] = ReadCell(bytes, position);
        }

        var samples = new GmcSample[SampleCount];
        for (int i = 0; i < SampleCount; i++)
            samples[i] = ReadSample(bytes, i, ref position);

        return new GmcTune(samples, orders, patterns, bytes.Length - position);
    }

    private static int[] ReadOrders(byte[] bytes)
    {
        int count = bytes[OrderCountAt];
        if (count > MaxOrders) throw new InvalidDataException($"a Game Music Creator module has at most {MaxOrders} orders, not {count}");

        var orders = new int[count];
        for (int position = 0; position < count; position++)
        {
            // Each order is a big-endian word, so 0x0800 (2048) is pattern 2.
            int word = (bytes[OrdersAt + 2 * position] << 8) | bytes[OrdersAt + 2 * position + 1];
            if (word % OrderUnit != 0) throw new InvalidDataException($"order {position} is {word}, not a pattern number times {OrderUnit}");
            orders[position] = word / OrderUnit;
        }
        return orders;
    }

    private static GmcSample ReadSample(byte[] bytes, int index, ref int position)
    {
        int header = index * SampleHeaderLength;
        // The length is stored in words, so 0x0100 becomes 512 bytes.
        int length = 2 * ((bytes[header + 4] << 8) | bytes[header + 5]);
        int volume = Math.Min((int)bytes[header + 7], RowsPerPattern);
        int loopWords = (bytes[header + 12] << 8) | bytes[header + 13];

        // The sample data is read sequentially from the shared position, which this method
        // advances.
        if (bytes.Length - position < length)
            throw new InvalidDataException($"sample {index + 1} is cut off");

        var data = new sbyte[length];
        Buffer.BlockCopy(bytes, position, data, 0, length);
        position += length;

        // A repeat of two words or fewer, or one longer than the sample, means "no loop".
        bool loops = loopWords > NoLoopWords && loopWords * 2 <= length;
        // The loop length is passed in bytes, for example 3 words becomes 6. It is 0 when there is
        // no loop.
        return new GmcSample(data, volume, loops ? loopWords * 2 : 0);
    }

    private static GmcCell ReadCell(byte[] bytes, int position)
    {
        // The period keeps only its low 12 bits. The note-cut test uses the unmasked word, because
        // 0xFFFE would mask to 0x0FFE. An effect byte of 0x3C splits into sample 3 and command 12.
        int period = (bytes[position] << 8) | bytes[position + 1];
        byte effect = bytes[position + 2];
        return new GmcCell(
            Period: period & 0x0FFF,
            Sample: effect >> 4,
            Command: effect & 0x0F,
            Parameter: bytes[position + 3],
            IsNoteCut: period == NoteCutWord);
    }
}
