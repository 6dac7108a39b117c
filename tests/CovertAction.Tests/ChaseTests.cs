using CovertAction.Core;
using CovertAction.Core.Chase;
using CovertAction.Core.Shared;

namespace CovertAction.Tests;

public class ChaseTests
{
    // The facing table CHASE.EXE carries: up, right, down, left.
    static ChaseState Built(short seed)
    {
        var state = new ChaseState();
        short[] dx = [0, 1, 0, -1], dy = [-1, 0, 1, 0];
        dx.CopyTo(state.DirDx, 0);
        dy.CopyTo(state.DirDy, 0);
        ChaseMap.Build(state, seed, allGrounds: false);
        return state;
    }

    [Fact]
    public void TheMapBuiltFromASeedIsTheSameForTheSameSeed()
    {
        var a = Built(1234);
        var b = Built(1234);
        Assert.Equal(a.MapCells, b.MapCells);
        Assert.Equal(a.LocX, b.LocX);
        Assert.Equal(a.LocY, b.LocY);
        Assert.NotEqual(a.MapCells, Built(4321).MapCells);
        Assert.All(Enumerable.Range(0, 24), y => Assert.True(ChaseMap.Ground(a, 5, y) < ChaseMap.Grounds));
    }

    [Fact]
    public void RoadsOnABuiltMapStayInsideAndReachEveryLocation()
    {
        var state = Built(77);
        for (int i = 0; i < ChaseState.MapTiles; i++)
        {
            // No road leads onto the edge tiles, so none leads off the map.
            Assert.False(ChaseRules.CanMove(state, 1, i, Directions.Left));
            Assert.False(ChaseRules.CanMove(state, i, 22, Directions.Down));
            Assert.True(state.HighGround[ChaseState.CellIndex(0, i)]);
        }
        var car = new Car { X = state.LocX[1], Y = state.LocY[1] };
        for (int location = 2; location < ChaseState.Locations; location++)
            Assert.NotEqual(Directions.None, ChaseDriving.RouteTowards(state, car, state.LocX[location], state.LocY[location]));
    }

    [Fact]
    public void AQuarryDrivesToItsDestinationAndIsWatchedOnTheWay()
    {
        var state = Built(5);
        state.StartLoc = 1;
        state.DestLoc = 2;
        state.Diff = 1;
        ChaseRules.InitCars(state);
        var quarry = state.Cars[0];
        int frames = 0;
        while ((quarry.X != state.DestX || quarry.Y != state.DestY) && frames++ < 2000)
        {
            if (ChaseDriving.AtNode(quarry))
                quarry.Turn = (short)ChaseDriving.RouteTowards(state, quarry, state.DestX, state.DestY);
            Assert.NotEqual(DriveResult.Blocked, ChaseDriving.Drive(state, quarry));
        }
        Assert.True(frames < 2000);

        // A pursuer a quarter tile behind on the same street sees the quarry and draws its notice;
        // one far off loses it.
        var pursuer = state.Cars[1];
        (pursuer.X, pursuer.Y) = (quarry.X, quarry.Y);
        Assert.True(ChaseDriving.Watch(state));
        Assert.True(pursuer.Alert > 0 && state.WatchCount == 0);
        (pursuer.X, pursuer.Y, state.Cars[2].X, state.Cars[2].Y) = (0, 0, 0, 0);
        Assert.False(ChaseDriving.Watch(state));
        Assert.Equal(1, state.WatchCount);
    }

    [Fact]
    public void EntryCountsOnlyAtAKnownLocationInACampaign()
    {
        var state = Built(9);
        var shared = new SharedState();
        state.CampaignMode = true;
        state.Ct[state.InCity].OrgClues = (1 << 1) | (1 << 5);
        Assert.True(ChaseRules.CheckLocationEntry(state, shared, state.LocX[5] + 3, state.LocY[5] + 3));
        Assert.Equal(5, shared.OrgOut);
        // Seven units off is one too far; with the fix an unknown location 1 is skipped, not read.
        var fixedRules = new OriginalBehaviour { FixChaseEntryAtUnknownLocation = true };
        Assert.False(ChaseRules.CheckLocationEntry(state, shared, state.LocX[5] + 7, state.LocY[5]));
        state.Ct[state.InCity].OrgClues = 1 << 5;
        Assert.False(ChaseRules.CheckLocationEntry(state, shared, state.LocX[5] + 7, state.LocY[5], fixedRules));
        Assert.Throws<CovertAction.Msc.UninitialisedReadException>(() => ChaseRules.CheckLocationEntry(state, shared, 0, 0));
    }
}
