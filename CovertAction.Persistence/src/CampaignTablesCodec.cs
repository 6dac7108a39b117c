using System;
using System.Buffers.Binary;
using CovertAction.Core.Records;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence;

/// <summary>The campaign tables as the saved games and the hand-offs between parts carry them:
/// one table after another, each record with its <see cref="CampaignLayouts"/> layout, in the order
/// plot, cast, cast progress, events, cities, orgs, persons, locations, clues, synopses,
/// MacGuffins and the active words. Only the cast, its progress and the events vary in length.</summary>
public static class CampaignTablesCodec
{
    /// <summary>The bytes of all tables with <paramref name="castCount"/> cast members and
    /// <paramref name="eventCount"/> events.</summary>
    public static int Size(int castCount, int eventCount) => Sizes(castCount, eventCount).Sum();

    /// <summary>The byte length of each table of <paramref name="tables"/>, in stored order.</summary>
    public static IEnumerable<int> TableSizes(CampaignTables tables) => Sizes(tables.Cast.Count, tables.Events.Count);

    /// <summary>Writes the tables one after another into <paramref name="bytes"/>, which needs at
    /// least <see cref="Size"/> bytes.</summary>
    public static void Store(CampaignTables tables, Span<byte> bytes)
    {
        int offset = StoreRecords(CampaignLayouts.Plot, CampaignLayouts.PlotSize, [tables.Plot], bytes, 0);
        offset = StoreRecords(CampaignLayouts.Activity, CampaignLayouts.ActivitySize, tables.Cast, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Activity2, CampaignLayouts.Activity2Size, tables.CastProgress, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Event, CampaignLayouts.EventSize, tables.Events, bytes, offset);
        offset = StoreRecords(CampaignLayouts.City, CampaignLayouts.CitySize, tables.Cities, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Org, CampaignLayouts.OrgSize, tables.Orgs, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Person, CampaignLayouts.PersonSize, tables.Persons, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Location, CampaignLayouts.LocationSize, tables.Locations, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Clue, CampaignLayouts.ClueSize, tables.Clues, bytes, offset);
        offset = StoreRecords(CampaignLayouts.Synopsis, CampaignLayouts.SynopsisSize, tables.Synopses, bytes, offset);
        offset = StoreRecords(CampaignLayouts.MacGuffins, CampaignLayouts.MacGuffinsSize, tables.MacGuffins, bytes, offset);
        foreach (short word in tables.Active)
        {
            BinaryPrimitives.WriteInt16LittleEndian(bytes.Slice(offset, 2), word);
            offset += 2;
        }
    }

    /// <summary>Reads the tables back from <paramref name="bytes"/>. The cast, its progress and the
    /// events are first cut or filled up to the given counts.</summary>
    public static void Load(ReadOnlySpan<byte> bytes, int castCount, int eventCount, CampaignTables tables)
    {
        Resize(tables.Cast, castCount);
        Resize(tables.CastProgress, castCount);
        Resize(tables.Events, eventCount);
        int offset = LoadRecords(CampaignLayouts.Plot, CampaignLayouts.PlotSize, [tables.Plot], bytes, 0);
        offset = LoadRecords(CampaignLayouts.Activity, CampaignLayouts.ActivitySize, tables.Cast, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Activity2, CampaignLayouts.Activity2Size, tables.CastProgress, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Event, CampaignLayouts.EventSize, tables.Events, bytes, offset);
        offset = LoadRecords(CampaignLayouts.City, CampaignLayouts.CitySize, tables.Cities, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Org, CampaignLayouts.OrgSize, tables.Orgs, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Person, CampaignLayouts.PersonSize, tables.Persons, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Location, CampaignLayouts.LocationSize, tables.Locations, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Clue, CampaignLayouts.ClueSize, tables.Clues, bytes, offset);
        offset = LoadRecords(CampaignLayouts.Synopsis, CampaignLayouts.SynopsisSize, tables.Synopses, bytes, offset);
        offset = LoadRecords(CampaignLayouts.MacGuffins, CampaignLayouts.MacGuffinsSize, tables.MacGuffins, bytes, offset);
        for (int i = 0; i < tables.Active.Length; i++)
        {
            tables.Active[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(offset, 2));
            offset += 2;
        }
    }

    private static int[] Sizes(int castCount, int eventCount) =>
    [
        CampaignLayouts.PlotSize,
        CampaignLayouts.ActivitySize * castCount,
        CampaignLayouts.Activity2Size * castCount,
        CampaignLayouts.EventSize * eventCount,
        CampaignLayouts.CitySize * CampaignTables.WorldSize,
        CampaignLayouts.OrgSize * CampaignTables.WorldSize,
        CampaignLayouts.PersonSize * CampaignTables.PersonCount,
        CampaignLayouts.LocationSize * CampaignTables.LocationCount,
        CampaignLayouts.ClueSize * CampaignTables.ClueCount,
        CampaignLayouts.SynopsisSize * CampaignTables.SynopsisCount,
        CampaignLayouts.MacGuffinsSize * CampaignTables.MacGuffinCount,
        2 * CampaignTables.ActiveWords,
    ];

    private static int StoreRecords<T>(StateLayout<T> layout, int size, IReadOnlyList<T> records, Span<byte> bytes, int offset)
    {
        foreach (T record in records)
        {
            layout.Store(record, bytes.Slice(offset, size));
            offset += size;
        }
        return offset;
    }

    private static int LoadRecords<T>(StateLayout<T> layout, int size, IReadOnlyList<T> records, ReadOnlySpan<byte> bytes, int offset)
    {
        foreach (T record in records)
        {
            layout.Load(bytes.Slice(offset, size), record);
            offset += size;
        }
        return offset;
    }

    private static void Resize<T>(List<T> records, int count) where T : new()
    {
        if (records.Count > count)
        {
            records.RemoveRange(count, records.Count - count);
        }
        while (records.Count < count)
        {
            records.Add(new T());
        }
    }
}
