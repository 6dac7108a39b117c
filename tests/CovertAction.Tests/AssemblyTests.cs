using System.Buffers.Binary;
using CovertAction.Content;

namespace CovertAction.Tests;

public class AssemblyTests
{
    /// <summary>A picture stream as the Amiga stores it: code width 9, one literal 9-bit code a
    /// byte (fewer than 256, none 144), then each word's bytes swapped.</summary>
    internal static byte[] AmigaStream(params byte[] bytes)
    {
        var stream = new byte[(1 + (bytes.Length * 9 + 7) / 8 + 1) & ~1];
        stream[0] = 9;
        for (int i = 0, bit = 8; i < bytes.Length; i++)
            for (int b = 0; b < 9; b++, bit++)
                stream[bit / 8] |= (byte)(((bytes[i] >> b) & 1) << (bit % 8));
        for (int i = 0; i < stream.Length; i += 2) (stream[i], stream[i + 1]) = (stream[i + 1], stream[i]);
        return stream;
    }

    static byte[] Words(params int[] words)
    {
        var bytes = new byte[words.Length * 2];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 2), (ushort)words[i]);
        return bytes;
    }

    static byte[] Image(int place, int width, int height, params byte[] pixels)
        => [.. "SPRH"u8, .. Words(place, width, height), .. new byte[22], .. AmigaStream(pixels)];

    [Fact]
    public void AmigaAnimationReadsItsChunks()
    {
        byte[] head = [.. "ANIMAM"u8, .. Words(1, 2, 4, 2, 5), .. Words(Enumerable.Range(0, 32).ToArray())];
        // Background kind 2 with colour 7; an image in place 3; padding; the program.
        byte[] file = [.. head, .. Words(2, 7), .. Image(3, 2, 1, 1, 31), 0, 0, .. "AMPG"u8, 9, 8, 7, 6];
        var pan = AmigaPanFile.Read(file);
        Assert.Equal((1, 2, 4, 2, 5, 2, 7), (pan.X, pan.Y, pan.Width, pan.Height, pan.Delay, pan.BackgroundKind, pan.BackgroundColour));
        Assert.Equal(31, pan.Colours[31]);
        Assert.Equal(250, pan.Images.Length);
        Assert.Equal(new byte[] { 1, 31 }, pan.Images[3]!.Pixels);
        Assert.Single(pan.Images, image => image is not null);
        Assert.Equal(new byte[] { 9, 8, 7, 6 }, pan.Program);
        // A colour past the 32, a place past the 250, and a file cut short are refused.
        Assert.Throws<InvalidDataException>(() => AmigaPanFile.Read([.. head, .. Words(0), .. Image(3, 1, 1, 32), .. "AMPG"u8]));
        Assert.Throws<InvalidDataException>(() => AmigaPanFile.Read([.. head, .. Words(0), .. Image(250, 1, 1, 1), .. "AMPG"u8]));
        Assert.Throws<InvalidDataException>(() => AmigaPanFile.Read(file[..100]));
    }
}
