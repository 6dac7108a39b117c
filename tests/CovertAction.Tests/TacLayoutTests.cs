/*
 * Checks that a raid state stored into a byte image through the tac data-segment layout loads back
 * with equal values and the same references, and that storing the loaded state rebuilds the image
 * byte for byte.
 */
using CovertAction.Core.Raid;
using CovertAction.Persistence.Dgroup;

namespace CovertAction.Tests;

public class TacLayoutTests
{
    [Fact]
    public void RaidStateStoresIntoTheTacDataSegmentAndLoadsBackEqual()
    {
        // Building the layout throws on any overlap; a zero image gives every text its end mark.
        var image = new byte[TacDgroup.Layout.End];
        var raid = new RaidState();
        TacDgroup.Layout.Load(image, raid);
        raid.MacGuff = 3;
        raid.MacGuffin = 11;
        raid.SharedAlert = 40;
        raid.Gr[15].Type = Grenade.BoobyTrap;
        raid.Grenades[2] = 5;
        // 1 << 31 sets only the sign bit, so the door mask's top bit must survive the round trip.
        raid.Rm[23].Doors = 1 << 31;
        raid.Rm[23].Status = RoomStatus.Visited | RoomStatus.Gas;
        // A negative direction checks that the signed byte keeps its sign through store and load.
        raid.Dr[95].Dir = -2;
        raid.Bg[8].Status = ActorFlags.Active | ActorFlags.Alert;
        raid.Rms[9].Name = "Laboratory";
        raid.Ob[61].Name[11] = 'Z';
        raid.IconHandles[119] = raid.Images.For(7);
        raid.RpBack = raid.Rp1X;
        raid.Random.State = 0xDEADBEEF;
        raid.ResultBits = RaidResults.Arrested;
        TacDgroup.Layout.Store(raid, image);

        var loaded = new RaidState();
        TacDgroup.Layout.Load(image, loaded);
        Assert.Equal((3, 11, 40), (loaded.MacGuff, loaded.MacGuffin, loaded.SharedAlert));
        Assert.Equal((Grenade.BoobyTrap, (short)5), (loaded.Gr[15].Type, loaded.Grenades[2]));
        Assert.Equal((1 << 31, RoomStatus.Visited | RoomStatus.Gas), (loaded.Rm[23].Doors, loaded.Rm[23].Status));
        Assert.Equal((sbyte)-2, loaded.Dr[95].Dir);
        Assert.Equal(ActorFlags.Active | ActorFlags.Alert, loaded.Bg[8].Status);
        Assert.Equal("Laboratory", loaded.Rms[9].Name);
        Assert.Equal('Z', loaded.Ob[61].Name[11]);
        // Same rather than Equal: the loaded icon handle and back pointer must be the very objects
        // the reloaded state owns.
        Assert.Same(loaded.Images.For(7), loaded.IconHandles[119]);
        Assert.Same(loaded.Rp1X, loaded.RpBack);
        Assert.Equal((0xDEADBEEF, RaidResults.Arrested), (loaded.Random.State, loaded.ResultBits));
        // Storing the loaded state into a copy and comparing whole arrays catches any byte, set
        // above or not, that a load-then-store pass would change.
        var again = (byte[])image.Clone();
        TacDgroup.Layout.Store(loaded, again);
        Assert.Equal(image, again);
    }
}
