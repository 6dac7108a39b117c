/*
 * Reads the Roland driver's load image, checks the name bytes at offset 16, and keeps only the
 * data segment whose paragraph number is the little-endian word at offset 42. Byte, Word and
 * SetByte then address that segment by offset, each raising InvalidDataException for an offset
 * outside it. Read probes one fixed byte so that a segment too short for the data used is rejected
 * at load time.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace CovertAction.Content;

/// <summary>RSOUND.CA, the sound driver for the Roland MT-32.</summary>
public sealed class RolandDriverFile
{
    private const int NameOffset = 16;
    private const int DataSegmentWord = 42;

    /// <summary>The last byte of the data segment that is read, checked
    /// when the driver is loaded.</summary>
    private const int LastFixedByte = 0x2d9e;
    private static ReadOnlySpan<byte> Name => "RolandMT-32g15-10-90"u8;

    /// <summary>The driver's data segment.</summary>
    private readonly byte[] _data;

    private RolandDriverFile(byte[] data)
    {
        this._data = data;
    }

    public static RolandDriverFile Read(ReadOnlySpan<byte> file)
    {
        byte[] image = Executable.Read(file).Image;
        if (image.Length < DataSegmentWord + 2
            || !image.AsSpan(NameOffset, Name.Length).SequenceEqual(Name))
        {
            throw new InvalidDataException("not the Roland MT-32 sound driver (RSOUND.CA)");
        }
        // The word counts 16-byte paragraphs, so a word of 0x0123 puts the segment at image byte
        // 0x1230.
        int start = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(DataSegmentWord)) * 16;
        RolandDriverFile driver = new(image[start..]);
        // The result is discarded; the call is there for its bounds check only.
        driver.Byte(LastFixedByte);
        return driver;
    }

    public byte Byte(int offset)
    {
        if (offset < 0 || offset >= this._data.Length)
        {
            throw new InvalidDataException($"RSOUND.CA ends before DS:{offset:x4}");
        }
        return this._data[offset];
    }

    public ushort Word(int offset)
    {
        // A word needs two bytes, so with a 0x100-byte segment offset 0xff is refused.
        if (offset < 0 || offset + 2 > this._data.Length)
        {
            throw new InvalidDataException($"RSOUND.CA ends before DS:{offset:x4}");
        }
        return BinaryPrimitives.ReadUInt16LittleEndian(this._data.AsSpan(offset));
    }

    public void SetByte(int offset, byte value)
    {
        // Reusing Byte for the bounds check makes a bad write raise the same InvalidDataException
        // as a bad read.
        this.Byte(offset);
        this._data[offset] = value;
    }
}
