/*
 * Loads an MZ executable's image. The header's sizes select the body, and when the entry point
 * lands on the packer's header, Unpack rebuilds the image by running its commands backwards from
 * the end. DataSegment then checks the image at Entry for a fixed start-up sequence and reads the
 * word after it as the data segment's paragraph.
 */
namespace CovertAction.Content;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>An MZ executable, unpacked when EXEPACK has packed it.</summary>
public sealed class Executable
{
    Executable(byte[] image, int entry, bool packed)
    {
        Image  = image;
        Entry  = entry;
        Packed = packed;
    }

    /// <summary>The program's image, unpacked when it was packed.</summary>
    public byte[] Image { get; }

    /// <summary>The entry point, as an offset into <see cref="Image"/>.</summary>
    public int    Entry { get; }
    public bool   Packed { get; }

    /// <summary>The sixty-four kilobytes of the data segment that the program's start-up code names.</summary>
    public byte[] DataSegment()
    {
        var start = new byte[] { 0xb4, 0x30, 0xcd, 0x21, 0x3c, 0x02, 0x73, 0x02, 0xcd, 0x20, 0xbf };
        byte[] img = Image;

        if (Entry + start.Length + 2 > img.Length ||
            !img.AsSpan(Entry, start.Length).SequenceEqual(start))
        {
            throw new InvalidDataException("the program does not begin with the Microsoft C start-up code");
        }

        // The word is a paragraph number, so sixteen times it is a byte offset. An image ending
        // before 64 KB past it leaves the rest of the buffer zero.
        var segment = Word(img, Entry + start.Length) * 16;
        var data    = new byte[0x10000];

        img.AsSpan(segment, Math.Min(img.Length - segment, data.Length)).CopyTo(data);

        return data;
    }

    public static Executable Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < 28 || file[0] != (byte)'M' || file[1] != (byte)'Z')
        {
            throw new InvalidDataException("not an MZ executable");
        }

        // Word 4 counts 512-byte pages and word 2 the bytes used in the last page, zero meaning a
        // full page: 3 pages with 100 in the last give 2 × 512 + 100 = 1124 bytes.
        var length   = (((Word(file, 4) - 1) * 512) + (Word(file, 2) == 0 ? 512 : Word(file, 2)));
        var headSize = Word(file, 8) * 16;

        if (headSize < 28 || headSize > length || length > file.Length)
        {
            throw new InvalidDataException("invalid MZ sizes");
        }

        var body  = file.Slice(headSize, length - headSize);
        var entryOffset = Word(file, 20);
        var entrySegmentStart = Word(file, 22) * 16;

        // A packed program enters at offset 16 of its entry segment, with the two marker bytes at
        // 14 and 15 of that segment. Anything else is kept as loaded, with its entry at segment ×
        // 16 + offset.
        if (entryOffset != 16 || entrySegmentStart + 16 > body.Length || body[entrySegmentStart + 14] != (byte)'R' || body[entrySegmentStart + 15] != (byte)'B')
        {
            return new Executable(body.ToArray(), entrySegmentStart + entryOffset, false); // Not packed.
        }

        var packerHeader = body.Slice(entrySegmentStart);

        // The packer's header holds the original entry's offset at word 0 and its segment at word
        // 2, and the unpacked length in paragraphs at word 12. Only the bytes before the entry
        // segment are passed in.
        return new Executable(Unpack(body[..entrySegmentStart], Word(packerHeader, 12) * 16),
                              (Word(packerHeader, 2) * 16) + Word(packerHeader, 0),
                              true);
    }

    static byte[] Unpack(ReadOnlySpan<byte> packed, int size)
    {
        var image = new byte[size];
        var input = packed.Length - 1;
        var output = size;

        // Trailing 0xff bytes are padding after the last command, which is read first.
        while (input >= 0 && packed[input] == 0xff)
        {
            input--;
        }

        byte opCode;

        do
        {
            if (input < 2)
            {
                throw new InvalidDataException("EXEPACK lacks a final command");
            }

            opCode = packed[input];
            // Each command is read from its end: the opcode, then a length word in the two bytes
            // before it, and for a fill the byte just before those.
            var length = Word(packed, input - 2);
            input -= 3;
            output -= length;

            if (output < 0)
            {
                throw new InvalidDataException("EXEPACK output underflow");
            }

            switch (opCode & 0xfe) // The low bit marks the final command.
            {
                case 0xb0: // Fill `length` bytes of the input byte.
                    if (input < 0)
                    {
                        throw new InvalidDataException("EXEPACK truncated fill");
                    }

                    image.AsSpan(output, length).Fill(packed[input]);
                    input--;
                    break;

                case 0xb2: // Copy a literal run.
                    if (input + 1 < length)
                    {
                        throw new InvalidDataException("EXEPACK truncated literal");
                    }

                    packed.Slice(input + 1 - length, length).CopyTo(image.AsSpan(output));
                    input -= length;
                    break;

                default:
                    throw new InvalidDataException($"unknown EXEPACK command 0x{opCode:x2}");
            }
        }
        while ((opCode & 1) == 0);

        // The bytes left ahead of the commands stay as they are, followed by what was unpacked.
        var head            = input + 1;
        var paragraphs      = output - head;

        // The unpacked image is output − head bytes shorter than the size named, and that
        // shortfall must be under one sixteen-byte paragraph.
        if (paragraphs < 0 || paragraphs >= 16)
        {
            throw new InvalidDataException($"unexpected EXEPACK paragraph correction {paragraphs}");
        }

        var unpacked = new byte[head + size - output];

        packed[..head].CopyTo(unpacked);
        image.AsSpan(output).CopyTo(unpacked.AsSpan(head));

        return unpacked;
    }

    static int Word(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 2 > data.Length)
        {
            throw new InvalidDataException($"truncated word at 0x{offset:x}");
        }

        return BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
    }
}
