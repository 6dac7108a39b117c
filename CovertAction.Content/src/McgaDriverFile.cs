namespace CovertAction.Content;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary><c>MGRAPHIC.EXE</c>, the MCGA graphics driver, read for the colour table in its data segment.</summary>
public sealed class McgaDriverFile
{
    public const int Colours = 128;

    const int NameOffset      = 16;
    const int DataSegmentWord = 42;
    const int ColourTableOffset = 128;
    const int TraitsOffset = 5718;
    const int TraitsSize   = 10;

    McgaDriverFile(byte[] defaultColours, byte[] traits)
    {
        DefaultColours = defaultColours;
        Traits         = traits;
    }

    /// <summary>Ten bytes at a fixed place in the driver's image, or zeros where the image is shorter.</summary>
    public byte[] Traits { get; }


    /// <summary>The driver's own colour table: <see cref="Colours"/> colours of three bytes each.</summary>
    public byte[] DefaultColours { get; }

    public static McgaDriverFile Read(ReadOnlySpan<byte> file)
    {
        var image = Executable.Read(file).Image;

        // 44 bytes cover the name at 16–27 and the data segment word at 42–43.
        if (image.Length < 44 || !image.AsSpan(NameOffset, 12).SequenceEqual("MGRAPHIC.EXE"u8))
        {
            throw new InvalidDataException("not the MCGA graphics driver (MGRAPHIC.EXE)");
        }

        // The segment word counts sixteen-byte paragraphs and the table lies 128 bytes into it;
        // segment 0x200 puts it at 0x2080.
        var data = (BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(DataSegmentWord)) * 16) + ColourTableOffset;

        // 128 colours of three bytes need 384 bytes.
        if (data + Colours * 3 > image.Length)
        {
            throw new InvalidDataException("MGRAPHIC.EXE is shorter than its colour table");
        }

        // An image too short for these bytes gets ten zeros rather than an error.
        var traits = image.Length >= TraitsOffset + TraitsSize ? image.AsSpan(TraitsOffset, TraitsSize).ToArray() : new byte[TraitsSize];

        return new McgaDriverFile(
            defaultColours:    image.AsSpan(data, Colours * 3).ToArray(),
            traits:            traits);
    }
}
