/*
 * Finds the Tandy driver's data segment in the same way as the other drivers, with a name check at
 * offset 16 and a paragraph word at offset 42. It then copies the segment into a fresh 64 KiB
 * array, so offsets past the file's end read as zeros instead of failing.
 * SpeakerDriverFile.FromSegment takes this array.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace CovertAction.Content;

/// <summary>TSOUND.CA, the sound driver for the Tandy sound chip.</summary>
public static class TandyDriverFile
{
    private const int NameOffset = 16;
    private const int DataSegmentWord = 42;
    private const int SegmentSize = 0x10000;

    private static ReadOnlySpan<byte> Name => "Tandy Covert10-09-90"u8;

    /// <summary>The 64k data segment, padded with zeros past the end of
    /// the file.</summary>
    public static byte[] Segment(ReadOnlySpan<byte> file)
    {
        byte[] image = Executable.Read(file).Image;
        if (image.Length < DataSegmentWord + 2
            || !image.AsSpan(NameOffset, Name.Length).SequenceEqual(Name))
        {
            throw new InvalidDataException("not the Tandy sound driver (TSOUND.CA)");
        }
        int start = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(DataSegmentWord)) * 16;
        // Without this check, a start past the image would leave no valid span to copy.
        if (start >= image.Length)
        {
            throw new InvalidDataException("TSOUND.CA has no data segment");
        }
        byte[] segment = new byte[SegmentSize];
        // With a 0x3000-byte image and start 0x1000, 0x2000 bytes are copied and the rest stays
        // zero. A longer tail is cut at 64 KiB.
        image.AsSpan(start, Math.Min(SegmentSize, image.Length - start)).CopyTo(segment);
        return segment;
    }
}
