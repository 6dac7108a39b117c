using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CovertAction.Content;

/// <summary>One note of a sweep sound in the IBM speaker driver.</summary>
public sealed class SweepNote
{
    public required ushort Priority { get; init; }

    public required ushort Duration { get; init; }

    public required ushort Start { get; init; }

    public required ushort OtherEnd { get; init; }

    public required ushort Glide { get; init; }

    /// <summary>Start = 0 in every rest.</summary>
    public bool IsRest => this.Start == 0;
}

/// <summary>One sound as the driver reads it: its offset, its notes and
/// the offset of each note.</summary>
public sealed record SpeakerSound<TNote>(
    int Offset,
    IReadOnlyList<TNote> Notes,
    IReadOnlyList<int> NoteOffsets)
{
    /// <summary>The list position of the note at a driver offset.</summary>
    public int NoteAt(int offset)
    {
        // Offsets only increase along a sound, so each offset appears at most once. The offset of
        // the closing zero word, or any offset inside a note, throws.
        int index = this.NoteOffsets.ToList().IndexOf(offset);
        if (index < 0)
        {
            throw new InvalidDataException($"no note at DS:{offset:x4}");
        }
        return index;
    }
}
