using System;
using CovertAction.Core.Shared;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

/// <summary>
/// the loader's disk I/O leaf that reads and writes chunk tables. a read or
/// write either moves the shared cursor by the length of the transferred span
/// when the shared cursor is set, or performs the file access on the handle.
/// </summary>
public sealed class LibraryChunks(IHandOffCursor state, Boundaries world)
{
    /// <summary>
    /// the chunk table write path. when the shared cursor is active the
    /// cursor advances by the length of the written span instead of writing.
    /// </summary>
    /// <param name="handle">the open chunk handle.</param>
    /// <param name="table">the span to write.</param>
    public void WriteChunk(int handle, ReadOnlySpan<byte> table)
    {
        // zero means inactive, so only a nonzero cursor counts bytes instead of touching the file.
        if (state.SharedCursor != 0)
        {
            // the sum is cast to short and wraps past 32767, e.g. 32000 + 1000 becomes -32536; a
            // sum of exactly zero turns counting off for the next call.
            state.SharedCursor = (short)(state.SharedCursor + table.Length);
        }
        else
        {
            world.Files.Write(handle, table);
        }
    }

    /// <summary>
    /// the chunk table read path. when the shared cursor is active the
    /// cursor advances by the length of the read span instead of reading.
    /// </summary>
    /// <param name="handle">the open chunk handle.</param>
    /// <param name="table">the span to read.</param>
    public void ReadChunk(int handle, Span<byte> table)
    {
        if (state.SharedCursor != 0)
        {
            // the span is left untouched here, so the caller's buffer keeps whatever it held
            // before.
            state.SharedCursor = (short)(state.SharedCursor + table.Length);
        }
        else
        {
            world.Files.Read(handle, table);
        }
    }
}
