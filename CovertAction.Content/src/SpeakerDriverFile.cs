/*
 * Reads the speaker driver's load image the same way as the other drivers, with a name check at
 * offset 16 and the data segment at the paragraph given by the word at offset 42, or wraps a
 * segment already cut out of the Tandy driver. NoiseSound and SweepSound both go through Sound,
 * which walks a note list from an offset and caches the result per offset and note type, so
 * repeated calls return the same SpeakerSound object. A note is five words, or three when its
 * third word is zero, and a zero first word ends the list.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace CovertAction.Content;

/// <summary>ISOUND.CA, the sound driver for the IBM PC speaker. Its sounds
/// are note lists ended by a zero word; a zero third word marks a
/// rest.</summary>
public sealed class SpeakerDriverFile
{
    private const int NameOffset = 16;
    private const int DataSegmentWord = 42;

    private static ReadOnlySpan<byte> Name => "CovertActIBM10-12-90"u8;

    /// <summary>The driver's data segment.</summary>
    private readonly byte[] _data;

    /// <summary>Each sound is read once per offset and note kind.</summary>
    private readonly Dictionary<(int Offset, Type Kind), object> _sounds = [];

    private SpeakerDriverFile(byte[] data)
    {
        this._data = data;
    }

    public static SpeakerDriverFile Read(ReadOnlySpan<byte> file)
    {
        byte[] image = Executable.Read(file).Image;
        if (image.Length < DataSegmentWord + 2
            || !image.AsSpan(NameOffset, Name.Length).SequenceEqual(Name))
        {
            throw new InvalidDataException("not the IBM sound driver (ISOUND.CA)");
        }
        int start = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(DataSegmentWord)) * 16;
        return new SpeakerDriverFile(image[start..]);
    }

    /// <summary>A data segment already cut out of its driver, laid out as ISOUND.CA's: the Tandy driver's
    /// (<see cref="TandyDriverFile.Segment"/>).</summary>
    public static SpeakerDriverFile FromSegment(byte[] segment) => new(segment);

    public ushort Word(int offset)
    {
        if (offset < 0 || offset + 2 > this._data.Length)
        {
            throw new InvalidDataException($"ISOUND.CA ends before DS:{offset:x4}");
        }
        return BinaryPrimitives.ReadUInt16LittleEndian(this._data.AsSpan(offset));
    }

    /// <summary>
    /// Rests are only six bytes long, so Divisor and Glide are set to zero rather than read from
    /// the next record.
    /// </summary>
    public SpeakerSound<NoiseNote> NoiseSound(int offset)
        => this.Sound(offset, (at, rest) => new NoiseNote
        {
            Priority = this.Word(at),
            Duration = this.Word(at + 2),
            NoiseMask = this.Word(at + 4),
            Divisor = rest ? (ushort)0 : this.Word(at + 6),
            Glide = rest ? (ushort)0 : this.Word(at + 8),
        });

    /// <summary>
    /// As with noise notes, a rest gets zero OtherEnd and Glide instead of bytes from the following
    /// record.
    /// </summary>
    public SpeakerSound<SweepNote> SweepSound(int offset)
        => this.Sound(offset, (at, rest) => new SweepNote
        {
            Priority = this.Word(at),
            Duration = this.Word(at + 2),
            Start = this.Word(at + 4),
            OtherEnd = rest ? (ushort)0 : this.Word(at + 6),
            Glide = rest ? (ushort)0 : this.Word(at + 8),
        });

    private SpeakerSound<TNote> Sound<TNote>(int offset, Func<int, bool, TNote> note)
    {
        // The note type is part of the key because one offset can be read both as noise and as
        // sweep. The cast holds because entries are stored only below, under a key carrying the
        // same type.
        if (this._sounds.TryGetValue((offset, typeof(TNote)), out object? existing))
        {
            return (SpeakerSound<TNote>)existing;
        }

        List<TNote> notes = [];
        List<int> offsets = [];
        int at = offset;
        // With no zero terminator the walk reaches the segment end, and Word then throws
        // InvalidDataException.
        while (this.Word(at) != 0)
        {
            bool rest = this.Word(at + 4) == 0;
            notes.Add(note(at, rest));
            offsets.Add(at);
            // A list at 0x100 with a full note followed by a rest has notes at 0x100 and 0x10a,
            // and its terminator word at 0x110.
            at += rest ? 6 : 10;
        }
        // A sound whose first word is zero gets empty note and offset lists.
        SpeakerSound<TNote> sound = new(offset, notes, offsets);
        this._sounds[(offset, typeof(TNote))] = sound;
        return sound;
    }
}
