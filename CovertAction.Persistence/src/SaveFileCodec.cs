using System;
using System.Buffers.Binary;
using CovertAction.Core.Shared;

namespace CovertAction.Persistence;

/// <summary>The head of a saved game: the SHARED block (<see cref="SharedBlockCodec.Layout"/>) from
/// 0x10 up to its campaign tables at 0x400, 1008 bytes. The campaign tables
/// (<see cref="CampaignTablesCodec"/>) follow it in the file. The first 16 bytes, which steer the
/// running parts (next module, drivers, …), are not saved.</summary>
public static class SaveFileCodec
{
    /// <summary>Where the head starts in the SHARED block.</summary>
    public const int HeaderOffset = 0x10;

    /// <summary>1008 bytes.</summary>
    public const int HeaderSize = SharedState.TablesOffset - HeaderOffset;

    /// <summary>The head of a save file for <paramref name="state"/>.</summary>
    public static byte[] Header(SharedState state)
    {
        byte[] block = new byte[SharedState.TablesOffset];
        SharedBlockCodec.Layout.Store(state, block);
        return block[HeaderOffset..];
    }

    /// <summary>Loads the head of a save file into <paramref name="state"/>. The 16 bytes before
    /// the head keep their values.</summary>
    public static void LoadHeader(byte[] header, SharedState state)
    {
        byte[] block = new byte[SharedState.TablesOffset];
        SharedBlockCodec.Layout.Store(state, block);
        header.AsSpan(0, HeaderSize).CopyTo(block.AsSpan(HeaderOffset));
        SharedBlockCodec.Layout.Load(block, state);
    }

    /// <summary>Whether a file of <paramref name="fileLength"/> bytes that starts with
    /// <paramref name="header"/> holds the whole campaign: the tables for the head's cast and event
    /// counts (SHARED 0x3e and 0x40) after the head.</summary>
    public static bool IsWhole(byte[] header, long fileLength)
    {
        short castCount = BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(0x3E - HeaderOffset));
        short eventCount = BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(0x40 - HeaderOffset));
        return castCount >= 0 && eventCount >= 0 &&
            fileLength >= HeaderSize + CampaignTablesCodec.Size(castCount, eventCount);
    }
}
