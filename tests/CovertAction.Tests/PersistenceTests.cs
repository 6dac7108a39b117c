using CovertAction.Core.Campaign;
using CovertAction.Core.Chase;
using CovertAction.Core.Crypto;
using CovertAction.Core.Electronics;
using CovertAction.Core.Final;
using CovertAction.Core.Intro;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Persistence;
using CovertAction.Persistence.Dgroup;
using CovertAction.Persistence.Layout;

namespace CovertAction.Tests;

public class PersistenceTests
{
    [Fact]
    public void EachPartsLayoutBuildsAndLoadsBackWhatItStores()
    {
        // Building a layout throws on overlapping fields; loading and storing throw on arrays of
        // the wrong size or pointers without a target.
        RoundTrip(IntroDgroup.Layout, () => new IntroState());
        RoundTrip(FinalDgroup.Layout, () => new FinalState());
        RoundTrip(GameDgroup.Layout, () => new CampaignState());
        RoundTrip(ChaseDgroup.Layout, () => new ChaseState());
        RoundTrip(CodeDgroup.Layout, () => new CryptoState());
        RoundTrip(BugDgroup.Layout, () => new ElectronicsState());
        RoundTrip(SharedBlockCodec.Layout, () => new SharedState());
    }

    [Fact]
    public void CampaignSavedThroughTheCodecsLoadsBackEqual()
    {
        SharedState shared = new() { NextModule = 5, Level = 2, NCast = 2, NEvents = 3 };
        shared.Text.Text = "briefing";
        CampaignTables tables = shared.Campaign;
        tables.Plot.Handle = "Max";
        tables.Plot.History[511] = 9;
        tables.Plot.Bigs = 0xDEADBEEF;
        tables.Cast.AddRange([new Activity { Name = "Courier", Rank = 4 }, new Activity { Who = 7 }]);
        tables.CastProgress.AddRange([new Activity2(), new Activity2 { Firstwho = 3 }]);
        tables.Events.AddRange([new Event(), new Event(), new Event { Name = "Meeting", VP = -2 }]);
        tables.Cities[15].GeoX = 200;
        tables.MacGuffins[3].Name = "Plans";
        tables.Active[31] = -7;
        byte[] body = new byte[CampaignTablesCodec.Size(2, 3)];
        CampaignTablesCodec.Store(tables, body);
        Assert.Equal(body.Length, CampaignTablesCodec.TableSizes(tables).Sum());
        byte[] file = [.. SaveFileCodec.Header(shared), .. body];

        // A saved game, read the way the library lists and loads it.
        Assert.Equal(2, file[42]);
        Plot plot = new();
        CampaignLayouts.Plot.Load(file.AsSpan(SaveFileCodec.HeaderSize), plot);
        Assert.Equal("Max", plot.Handle);
        SharedState loaded = new() { NextModule = 9 };
        loaded.Campaign.Cast.AddRange([new(), new(), new(), new(), new()]);
        SaveFileCodec.LoadHeader(file[..SaveFileCodec.HeaderSize], loaded);
        Assert.Equal((9, 2, "briefing"), (loaded.NextModule, loaded.Level, loaded.Text.Text));
        CampaignTablesCodec.Load(file.AsSpan(SaveFileCodec.HeaderSize), loaded.NCast, loaded.NEvents, loaded.Campaign);
        Assert.Equal(["Courier", ""], loaded.Campaign.Cast.Select(a => a.Name));
        Assert.Equal(body, Stored(loaded.Campaign));

        // The hand-off between parts: the whole SHARED block with the tables from 0x400.
        byte[] block = new byte[SharedState.Size];
        SharedBlockCodec.Layout.Store(shared, block);
        SharedBlockCodec.StoreCampaign(shared, block);
        SharedState next = new();
        SharedBlockCodec.Layout.Load(block, next);
        SharedBlockCodec.LoadCampaign(block, next);
        Assert.Equal(5, next.NextModule);
        Assert.Equal(body, Stored(next.Campaign));
    }

    [Fact]
    public void IsWholeTellsAWholeSaveFromACutOne()
    {
        SharedState shared = new() { NCast = 4, NEvents = 10 };
        byte[] header = SaveFileCodec.Header(shared);
        long whole = SaveFileCodec.HeaderSize + CampaignTablesCodec.Size(4, 10);
        Assert.True(SaveFileCodec.IsWhole(header, whole));
        Assert.False(SaveFileCodec.IsWhole(header, whole - 1));
        Assert.False(SaveFileCodec.IsWhole(header, SaveFileCodec.HeaderSize));
        shared.NEvents = -1;
        Assert.False(SaveFileCodec.IsWhole(SaveFileCodec.Header(shared), whole));
    }

    static byte[] Stored(CampaignTables tables)
    {
        byte[] bytes = new byte[CampaignTablesCodec.Size(tables.Cast.Count, tables.Events.Count)];
        CampaignTablesCodec.Store(tables, bytes);
        return bytes;
    }

    // Loads an image of random words into a state and stores it back: every field must give back
    // its own bytes, except the pointers that led nowhere in the model. A second state loaded from
    // the stored image must store the same image.
    static void RoundTrip<T>(StateLayout<T> layout, Func<T> make)
    {
        byte[] image = new byte[layout.End];
        new Random(7).NextBytes(image);
        // The last byte of each field is zero, so every text has its end mark.
        foreach (LayoutField field in layout.Fields)
        {
            image[field.Offset + field.Length - 1] = 0;
        }
        HashSet<string> nowhere = layout.OutsideModel(image).Select(m => m.Split(" points at ")[0]).ToHashSet();
        T state = make();
        layout.Load(image, state);
        byte[] stored = (byte[])image.Clone();
        layout.Store(state, stored);
        foreach (LayoutField field in layout.Fields.Where(f => !nowhere.Contains(f.Name)))
        {
            Assert.True(
                image.AsSpan(field.Offset, field.Length).SequenceEqual(stored.AsSpan(field.Offset, field.Length)),
                $"{layout.Name}: {field.Name}");
        }
        T again = make();
        layout.Load(stored, again);
        byte[] restored = (byte[])image.Clone();
        layout.Store(again, restored);
        Assert.Equal(stored, restored);
    }
}
