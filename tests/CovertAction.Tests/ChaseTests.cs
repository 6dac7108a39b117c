/*
 * Checks the car chase at three levels: maps built from a seed, single driving and watching steps
 * on such a map, and whole chases run through CarChase.Main. The whole-chase runs build Boundaries
 * from small drivers kept in this class: blank fonts, a file source that always yields the same
 * tiny picture, a timer that counts refreshes, and a keyboard that asks a bot function once per
 * frame. Run expects Main to end by throwing ProgramExitException with code 0, then returns the
 * SharedState so each test can read what the chase handed back.
 */
using CovertAction.Content;
using CovertAction.Core;
using CovertAction.Core.Chase;
using CovertAction.Core.Shared;
using CovertAction.Drivers;
using CovertAction.Msc;
using CovertAction.Platform;
using CovertAction.Presentation;
using CovertAction.Presentation.Chase;

namespace CovertAction.Tests;

public class ChaseTests
{
    // A state with the facing table CHASE.EXE carries: up, right, down, left.
    static ChaseState Facing()
    {
        var state = new ChaseState();
        // Direction index to unit step: 0 up (y-1), 1 right (x+1), 2 down (y+1), 3 left (x-1);
        // ArrowKeys below uses the same order.
        short[] dx = [0, 1, 0, -1], dy = [-1, 0, 1, 0];
        dx.CopyTo(state.DirDx, 0);
        dy.CopyTo(state.DirDy, 0);
        return state;
    }

    static ChaseState Built(short seed)
    {
        var state = Facing();
        // The facing table is filled before the map is built, so every built state here carries
        // it.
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
        // A different seed must change the cells, so the build really depends on the seed.
        Assert.NotEqual(a.MapCells, Built(4321).MapCells);
        // Every ground value in column 5 must be a valid index below ChaseMap.Grounds.
        Assert.All(Enumerable.Range(0, ChaseState.MapTiles), y => Assert.True(ChaseMap.Ground(a, 5, y) < ChaseMap.Grounds));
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
        // Starting at location 1, a route must exist to every other location from 2 up.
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
        // At most 2000 frames, so a quarry that never arrives fails the assert below instead of
        // looping forever.
        while ((quarry.X != state.DestX || quarry.Y != state.DestY) && frames++ < 2000)
        {
            // Turns are chosen only at nodes; between them Drive keeps the car on its street.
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
        // Bits 1 and 5 mark locations 1 and 5 as known in the current city.
        state.Ct[state.InCity].OrgClues = (1 << 1) | (1 << 5);
        // Three units off in both x and y still counts as entering location 5, which goes to
        // OrgOut.
        Assert.True(ChaseRules.CheckLocationEntry(state, shared, state.LocX[5] + 3, state.LocY[5] + 3));
        Assert.Equal(5, shared.OrgOut);
        // Seven units off is one too far; with the fix an unknown location 1 is skipped, not read.
        var fixedRules = new OriginalBehaviour { FixChaseEntryAtUnknownLocation = true };
        Assert.False(ChaseRules.CheckLocationEntry(state, shared, state.LocX[5] + 7, state.LocY[5]));
        // Only location 5 is known now, so location 1 is unknown for the next two checks.
        state.Ct[state.InCity].OrgClues = 1 << 5;
        Assert.False(ChaseRules.CheckLocationEntry(state, shared, state.LocX[5] + 7, state.LocY[5], fixedRules));
        // Without the fixed rules, a check at (0, 0) with location 1 unknown raises the
        // uninitialised-read exception.
        Assert.Throws<CovertAction.Msc.UninitialisedReadException>(() => ChaseRules.CheckLocationEntry(state, shared, 0, 0));
    }

    /// <summary>
    /// Key codes with the scan code in the high byte, indexed by direction: up, right, down, left.
    /// </summary>
    static readonly int[] ArrowKeys = [0x4800, 0x4D00, 0x5000, 0x4B00];

    // A chase as Game starts it, on the 002 graphics driver, with keys from a driver that asks
    // the bot once a frame; it gives up (Esc) after 3000 frames.
    static SharedState Run(SharedState shared, Func<ChaseState, int?> bot, Clock? clock = null)
    {
        var state = Facing();
        // Three fonts share one block of blank 6-wide characters 32..127: their widths, the
        // header, then the rows.
        var fonts = new byte[112 + (96 * 2 * 8)];
        // Font count 3, then three offsets that all point at byte 112, so the three fonts share
        // one set of rows.
        fonts[0] = 3; fonts[2] = fonts[4] = fonts[6] = 112;
        // Bytes 8 to 103 hold the widths of characters 32 to 127, all set to 6.
        Array.Fill(fonts, (byte)6, 8, 96);
        new byte[] { 32, 127, 2, 0, 8, 1, 1 }.CopyTo(fonts, 104);
        // Past frame 3000 the keys send 27 (Esc) whatever the bot returns, so every run ends.
        var world = new Boundaries(new McgaGraphicsDriver(new FontSet(fonts), new byte[384]), new SilentSoundDriver(),
            new BotKeys(state, s => s.Frame > 3000 ? 27 : bot(s)), new NoMouseDriver(), clock ?? new Clock(), new Pictures(),
            null, false, null);
        var exit = Assert.Throws<ProgramExitException>(() => new CarChase(state, shared, world, OriginalBehaviour.Player).Main());
        Assert.Equal(0, exit.Code);
        return shared;
    }

    [Fact]
    public void AChaseLeftAtOnceHandsBackALostTrack()
    {
        // Esc at once: the campaign's chase (code 3) hands back no result, module 0 and no time
        // spent.
        var campaign = Run(new SharedState { NextModule = 3, Value = 1, Org = 2 }, _ => 27);
        Assert.Equal((0, 0, 0), (campaign.Value, campaign.NextModule, campaign.Elapsed));
        // Left at once, a chase started with code 14 hands back module 17.
        Assert.Equal(17, Run(new SharedState { NextModule = 14 }, _ => 27).NextModule);
    }

    [Fact]
    public void TheQuarryFollowedToItsBuildingHandsBackSuccess()
    {
        // The campaign's map comes from its seed and city; the quarry leaves location 1 for the
        // nearest other one.
        var map = new ChaseState();
        ChaseMap.Build(map, 0, false);
        // Manhattan distance from location 1; for example, offsets of (3, 4) give 7.
        int Near(int l) => Math.Abs(map.LocX[l] - map.LocX[1]) + Math.Abs(map.LocY[l] - map.LocY[1]);
        // Among locations 2 to 15, the one closest to location 1 becomes the quarry's destination.
        short dest = (short)Enumerable.Range(2, 14).MinBy(Near);
        var shared = Run(new SharedState { NextModule = 3, Value = 1, Org = dest, Result = 1 }, s =>
        {
            // A block or two behind the quarry, turning at the crossing ahead towards where it was
            // last seen.
            var mine = s.Cars[s.CurCar];
            int far = ChaseDriving.Distance(mine, s.Cars[0]);
            if (mine.MarkX >= 0)
            {
                // A copy of the car is walked forward to the next node, so the route is planned
                // from the crossing ahead, not from the middle of a street.
                var ahead = new Car { X = mine.X, Y = mine.Y, Dir = mine.Dir };
                while (!ChaseDriving.AtNode(ahead)) { ahead.X += s.DirDx[ahead.Dir]; ahead.Y += s.DirDy[ahead.Dir]; }
                int dir = ChaseDriving.RouteTowards(s, ahead, mine.MarkX, mine.MarkY);
                // A key is sent only for a direction that differs from both the current heading
                // and the turn already queued.
                if (dir >= 0 && dir != mine.Dir && dir != mine.Turn) return ArrowKeys[dir];
            }
            // Closer than 40 units while in a gear above 1, the bot presses the key opposite its
            // heading.
            if (far < 40 && mine.Gear > 1) return ArrowKeys[ChaseDriving.Opposite(mine.Dir)];
            // Farther than 56 units in a gear below 2, or stopped in gear 0, it presses its
            // heading's key; otherwise it sends nothing.
            return far > 56 && mine.Gear < 2 || mine.Gear == 0 ? ArrowKeys[mine.Dir] : null;
        });
        Assert.Equal((1, 0), (shared.Value, shared.NextModule));
        Assert.True(shared.Elapsed >= 1);
    }

    [Theory]
    [InlineData(0, 12)]
    [InlineData(2, 4)]
    public void AChaseStepWaitsAsLongAsARaidFrameAtTheGamesSpeed(int speed, int raidFrame)
    {
        // The raid waits 6 or 2 refreshes twice a frame at speeds 0 and 2; the speed is in
        // Skills' bits 8 and 9.
        var clock = new Clock();
        var refreshesAt = new Dictionary<int, int>();
        Run(new SharedState { NextModule = 14, SkillBits = (short)(speed << 8) }, s =>
        {
            // TryAdd keeps the refresh count from the first time each frame is seen.
            refreshesAt.TryAdd(s.Frame, clock.Refreshes);
            return s.Frame == 3 ? 27 : null;
        }, clock);
        // Frames 1 to 3 are two frames apart: at speed 0 that is 2 × 12 = 24 refreshes.
        Assert.Equal(2 * raidFrame, refreshesAt[3] - refreshesAt[1]);
    }

    sealed class BotKeys(ChaseState state, Func<ChaseState, int?> bot) : IInputDriver
    {
        int? _key;
        int _asked = -1;

        public bool NoKeyWaiting()
        {
            // The bot is asked at most once per frame, and only when no key is being held, so one
            // answer is kept until it is read.
            if (_key is null && _asked != state.Frame)
            {
                _asked = state.Frame;
                _key = bot(state);
            }
            return _key is null;
        }

        // A read with no key waiting is Return, which answers any box.
        public int ReadKeyRaw()
        {
            // ReadKeyRaw clears the held key, so the bot may be asked again, but only on a later
            // frame.
            int key = _key ?? 13;
            _key = null;
            return key;
        }

        public bool Kbhit() => !NoKeyWaiting();
        /// <summary>
        /// Only the low byte is kept, so the arrow keys above read as 0 here.
        /// </summary>
        public int Getch() => ReadKeyRaw() & 0xFF;
        public bool NumLock() => false;
        public void SetNumLock(bool on) { }
        public void CalibrateJoystick() { }
        public int ReadJoystickAxes() => 0;
        /// <summary>
        /// 0xFF reports no joystick button pressed.
        /// </summary>
        public int ReadJoystickButtons() => 0xFF;
    }

    sealed class Clock : IGameTimer
    {
        public int Refreshes;
        public int Time() => 0;
        /// <summary>
        /// Each frame wait only adds one to Refreshes, which the speed test compares between
        /// frames; Time always reads 0.
        /// </summary>
        public void WaitForFrame() => Refreshes++;
        public bool ClockTicks(out int ticks) { ticks = 0; return false; }
    }

    // Every file is there, and every picture is a blank 2 by 1.
    sealed class Pictures : IFiles
    {
        static readonly byte[] Picture = [7, 0, 2, 0, 1, 0, 9, 0, 0, 0, 0];
        int _at;

        public bool FindFileOnDisk(string name, int drive) => true;
        /// <summary>
        /// Each open starts the picture again from its first byte.
        /// </summary>
        public int DosOpen(string name, int mode, out int handle) { handle = 5; _at = 0; return 0; }
        public int DosRead(int handle, Span<byte> buffer, out int count)
        {
            // A read is clamped to the bytes left, so once the picture has been read, later reads
            // return a count of 0.
            count = Math.Min(buffer.Length, Picture.Length - _at);
            Picture.AsSpan(_at, count).CopyTo(buffer);
            _at += count;
            return 0;
        }
        public int DosClose(int handle) => 0;
        public int DosSeek(int handle, int offset) => 0;
        public int CurrentDrive() => 0;
        public int VerifyDisk(int drive) => 0;
        public void ResetDisks() { }
        public int Open(string name, OpenMode mode, int? permission = null) => throw new NotSupportedException();
        public int Read(int handle, Span<byte> buffer) => throw new NotSupportedException();
        public bool ReadBeganWithLineFeed(int handle) => false;
        /// <summary>
        /// The bytes a write tried to send become the exception's message, as Latin-1 text.
        /// </summary>
        public int Write(int handle, ReadOnlySpan<byte> data) => throw new NotSupportedException(System.Text.Encoding.Latin1.GetString(data));
        public int Close(int handle) => 0;
        public int Seek(int handle, int offset, int origin) => 0;
        public int Access(string name, int mode) => 0;
    }
}
