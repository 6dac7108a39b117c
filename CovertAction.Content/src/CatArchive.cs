/*
 * Parses an archive held whole in memory: a little-endian count of files, then a directory of
 * fixed records, each with a name, a size and an offset into the same byte array. The constructor
 * checks every record before keeping any, so each entry lies inside the file. Contents slices the
 * kept array by an entry.
 */
namespace CovertAction.Content;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>An archive of files: a count, then twenty-four bytes to a file with its name, length and position.</summary>
public sealed class CatArchive
{
    const int RecordSize = 24;
    const int NameSize   = 12;
    const int SizeAt     = 16;
    const int OffsetAt   = 20;

    public IReadOnlyList<Entry> Entries { get; }

    public CatArchive(byte[] file)
    {
        if (file.Length < 2)
        {
            throw new InvalidDataException("an archive starts with the number of its files");
        }

        var count     = BinaryPrimitives.ReadUInt16LittleEndian(file);
        // Three files, for example, give a directory ending at byte 2 + 3 × 24 = 74, the earliest
        // place a file's data may begin.
        var directory = 2 + (count * RecordSize);

        if (count == 0 || directory > file.Length)
        {
            throw new InvalidDataException("the archive is shorter than its list of files");
        }

        var entries = new List<Entry>(count);

        for (var i = 0; i < count; i++)
        {
            var record = file.AsSpan((2 + (i * RecordSize)), RecordSize);
            var name   = record[..NameSize];
            // A name with no zero byte uses all twelve bytes.
            var nul    = name.IndexOf((byte)0);
            var size   = BinaryPrimitives.ReadUInt32LittleEndian(record[SizeAt..]);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(record[OffsetAt..]);

            // The offset is checked against the length first, so the room left after it cannot go
            // below zero, and the size is measured against that room instead of being added to the
            // offset, so no sum can wrap. Both values then fit in an int.
            if (offset < directory || offset > file.Length || size > file.Length - offset)
            {
                throw new InvalidDataException($"file {i} of the archive lies outside it");
            }

            entries.Add(new Entry(
                Encoding.Latin1.GetString(nul < 0 ? name : name[..nul]),
                (int)offset,
                (int)size));
        }

        Entries = entries;
        _file   = file;
    }

    /// <summary>The contents of a file in the archive.</summary>
    public ReadOnlySpan<byte> Contents(Entry entry) => _file.AsSpan(entry.Offset, entry.Size);

    public Entry? Find(string name) => Entries.FirstOrDefault(entry =>
        string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));

    readonly byte[] _file;

    public sealed record Entry(string Name, int Offset, int Size);
}
