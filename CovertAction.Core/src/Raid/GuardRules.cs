namespace CovertAction.Core.Raid;

using Msc;
using Records;
using Shared;

/// <summary>The rules that decide how raid guards pick rooms, react to alarms, find their way, enter
/// play and see the player.</summary>
public static class GuardRules
{
    // Guards pick both directions and rooms at random; this caps the retries so the search cannot loop
    // forever.
    private const int Tries = 999;

    // How long a guard is stunned when the player sneaks up behind one awake, and when one is hit while
    // lying down.
    private const int AwakeStun = 24;

    private const int OutStun = 999;

    private const int MaxAlarm = 9999;
    private const short OutsideDistance = 999;

    public const int SightBlocked = 0;
    public const int SightCovered = 1;
    public const int SightClear = 2;

    // The map is 640x512 pixels made of 16x16 cells.
    private const int MapRightPixel = 639;
    private const int MapBottomPixel = 511;

    // LineBlockedCount keeps halving x and y while either exceeds this.
    private const int SlopeLimit = 100;
    private const int Far = 999;

    public const int Patrol = 0;
    public const int Respond = 1;
    public const int Hunt = 2;
    public const int Withdraw = -1;

    /// <summary>The cost of a room by behaviour: a patroller walks by how long ago it was in a room, a
    /// responder heads towards the alarm when there is one, and a hunter or withdrawing guard heads for
    /// the exit unless an alarm is up. The order of the random draws keeps the random state in step.</summary>
    public static int RoomCost(RaidState state, int room, int mode)
    {
        switch (mode)
        {
            case Patrol:
                return state.RoomLastVisit[room];
            case Respond:
                return state.ToRoom > 0 ? TowardsAlarm(state, room) : state.RoomLastVisit[room];
            case Withdraw:
            case Hunt:
                return state.Eseen == 0
                    ? C16.Int((state.ExitDist[room] << 2) + GameLibrary.RandomBelow(state.Random, 7))
                    : TowardsAlarm(state, room);
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode,
                    "room_cost of an unknown behaviour returns no value");
        }
    }

    private static int TowardsAlarm(RaidState state, int room) =>
        C16.Int((state.Rm[room].ToDist << 2) + GameLibrary.RandomBelow(state.Random, 7));

    /// <summary>Among the rooms with a door to the given room, keep the one with the lowest cost for the
    /// guard's behaviour; strict "less than" keeps the first door of the lowest cost, and room 0 is never
    /// chosen. The chosen room is stamped as visited.</summary>
    public static int ChooseNextRoom(RaidState state, int room, int guard)
    {
        // A room whose cost is 9999 or more is never chosen.
        var lowest = MaxAlarm;
        var behaviour = GuardBehaviour(state, guard);
        int? next = null;
        for (var door = 0; door < state.Ndoor; door++)
        {
            var d = state.Dr[door];
            // The cost is taken before the room-0 test, so a door to room 0 still uses up a random
            // draw.
            if (d.Room1 == room && RoomCost(state, d.Room2, behaviour) < lowest && d.Room2 != 0)
            {
                next = d.Room2;
                // This second RoomCost call is a fresh draw for the random behaviours, so the kept
                // cost can differ from the one just compared, and the random state advances again.
                // Keep both calls to stay in step.
                lowest = RoomCost(state, d.Room2, behaviour);
            }

            if (d.Room2 == room && RoomCost(state, d.Room1, behaviour) < lowest && d.Room1 != 0)
            {
                next = d.Room1;
                lowest = RoomCost(state, d.Room1, behaviour);
            }
        }

        // No door led to a room other than 0 with a cost below 9999.
        if (next is not { } found)
        {
            throw new Msc.UninitialisedReadException("choose_next_room's room, no door leading on");
        }

        // Patrol cost is this stamp, so patrollers prefer the room visited longest ago.
        state.RoomLastVisit[found] = C16.Int(state.Rtime + 1);
        return found;
    }

    /// <summary>Raise an alarm from a room: the alert level rises to at least the amount scaled by the
    /// difficulty, and unless the room is the cached one, every room then stores its number of door hops
    /// from the room that raised it.</summary>
    public static void RaiseAlert(RaidState state, int room, int amount)
    {
        if (amount != 0)
        {
            state.Disguised = false;
        }

        // The amount is divided before scaling, so 100 at Diff 2 gives 25*6=150, and amounts below
        // 4 give 0.
        var minimum = C16.Int(C16.Div(C16.Int(amount), 4) * (state.Diff + 4));
        state.ToRoom = C16.Int(room);
        // In game mode 2 distances are always flooded from MacGuff, and room -1 points ToRoom
        // there too.
        if (state.GameMode == 2)
        {
            if (room == -1)
            {
                state.ToRoom = state.MacGuff;
            }

            room = state.MacGuff;
        }

        // The alert is raised to at least the minimum and held at or below 9999. An alert already
        // at or above the minimum is never lowered here.
        state.Eseen = (short)GameLibrary.Clamp(state.Eseen, minimum, MaxAlarm);
        // For the cached room, the ToDist values already stored are left as they are.
        if (room == state.AlertCachedRoom)
        {
            return;
        }

        // Rooms 0 to Nroom inclusive are reset; -1 means not yet reached.
        for (var i = 0; i <= state.Nroom; i++)
        {
            state.Rm[i].ToDist = -1;
        }

        state.Rm[room].ToDist = 0;

        // Passes go over the doors until one changes nothing.
        bool unchanged;
        // Each pass relaxes every door both ways. Rooms that no door chain reaches keep -1.
        do
        {
            unchanged = true;
            for (var d = 0; d < state.Ndoor; d++)
            {
                var door = state.Dr[d];
                if (door.Room1 == 0 && door.Room2 == 0)
                {
                    continue;
                }

                var left = state.Rm[door.Room1];
                var right = state.Rm[door.Room2];
                if (right.ToDist != -1 && (left.ToDist == -1 || right.ToDist + 1 < left.ToDist))
                {
                    left.ToDist = C16.Int(right.ToDist + 1);
                    unchanged = false;
                }

                if (left.ToDist != -1 && (right.ToDist == -1 || left.ToDist + 1 < right.ToDist))
                {
                    right.ToDist = C16.Int(left.ToDist + 1);
                    unchanged = false;
                }
            }
        } while (!unchanged);

        // Room 0 is set far after the flood, so it plays no part in the distances.
        state.Rm[0].ToDist = Far;
    }

    // BuildPathMap floods the guard's room from the target cell towards the guard's, recording each
    // reachable cell's step distance.
    public static bool BuildPathMap(RaidState state, int guard, int room, int guardX, int guardY, int targetX, int targetY)
    {
        var map = state.PathDist[guard];
        Array.Clear(map);
        var queue = new Queue<(int X, int Y)>();
        queue.Enqueue((targetX, targetY));
        // Zero marks a cell as unvisited, so stored values are steps plus one, and a solid target
        // starts at 0.
        map[RaidState.Cell(targetX, targetY)] = (byte)(IsSolid(state, targetX, targetY) ? 0 : 1);

        // The sweep keeps going until the guard's own cell has been reached or nothing is left to visit.
        var reachedGuard = false;
        var relevant = new bool[10];
        // This is breadth-first, so a cell's first value is its shortest distance. The search
        // stops as soon as the guard's cell is labelled.
        while (!reachedGuard && queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            // A zero here only happens at a solid target, and from there only odd, straight
            // directions are taken.
            var here = (sbyte)map[RaidState.Cell(x, y)];
            for (var i = 1; i <= 8; i++)
            {
                var nextX = state.Move8X[i] + x;
                var nextY = state.Move8Y[i] + y;
                relevant[i] = state.RoomAtCell[RaidState.Cell(nextX, nextY)] == room &&
                              !IsSolid(state, nextX, nextY) && (here != 0 || (i & 1) != 0);
            }

            // The wrap entries 0 and 9 let the perpendicular-neighbour test read cells 1, 2, 7 and 8.
            relevant[0] = relevant[8];
            relevant[9] = relevant[1];

            for (var i = 1; i <= 8; i++)
            {
                if (!relevant[i])
                {
                    continue;
                }

                // A diagonal step must not shortcut past a solid cell at either perpendicular corner.
                var diagonal = (i & 1) == 0;
                // For diagonal i, both i-1 and i+1 are straight neighbours. i=8 reads 7 and 9,
                // where 9 wraps to 1.
                if (diagonal && !(relevant[i - 1] && relevant[i + 1]))
                {
                    continue;
                }

                var nextX = state.Move8X[i] + x;
                var nextY = state.Move8Y[i] + y;
                var nextIndex = RaidState.Cell(nextX, nextY);
                if (map[nextIndex] != 0)
                {
                    continue;
                }

                map[nextIndex] = (byte)(here + 1);
                queue.Enqueue((nextX, nextY));
                if (nextX == guardX && nextY == guardY)
                {
                    reachedGuard = true;
                }
            }
        }

        // When the guard's own cell was not reached, it takes the value of the last of its four
        // neighbouring cells that was.
        var guardIndex = RaidState.Cell(guardX, guardY);
        if (map[guardIndex] == 0)
        {
            // The last nonzero neighbour wins, not the smallest one.
            for (var direction = 0; direction < 4; direction++)
            {
                var adjacent = map[RaidState.Cell(state.Mve4X[direction] + guardX, state.Mve4Y[direction] + guardY)];
                if (adjacent != 0)
                {
                    map[guardIndex] = adjacent;
                }
            }
        }

        // The result reports only the sweep, even when the guard's cell took a neighbour's value.
        return reachedGuard;
    }

    // A cell blocks the walk when its tile is flagged solid; tile 63 is no tile.
    private static bool IsSolid(RaidState state, int x, int y)
    {
        // The low six bits are the tile index.
        var background = state.CellMap[RaidState.Cell(x, y)] & 63;
        return background != 63 && (state.Ob[background].Bits & TileFlags.Solid) != 0;
    }

    /// <summary>Bring a new patrol guard into play while guards are left and the slot is within the
    /// limit: in game mode 2 it enters through an outer door; otherwise it is placed at random, retrying
    /// while the spot is unsuitable or closer to the player than a distance that shrinks with each try.
    /// With Mac present in game mode 0 it only appears on an empty cell of Mac's room.</summary>
    public static void SpawnGuard(RaidState state, int guard)
    {
        if (GuardLimit(state) < guard || state.GuardsLeft == 0)
        {
            return;
        }

        var newGuard = state.Bg[guard];
        var tries = 0;
        if (state.GameMode == 2)
        {
            tries = EnterThroughAnOuterDoor(state, newGuard);
        }
        else if (!state.MacHere || state.GameMode != 0)
        {
            // This is a Manhattan distance in pixels, for example 225 at Diff 1.
            var closeness = (4 - state.Diff) * 75;
            while (true)
            {
                PlaceAtRandom(state, newGuard);
                bool tooClose;
                var range = C16.Int(C16.Abs(C16.Int(newGuard.Px - state.Px)) + C16.Abs(C16.Int(newGuard.Py - state.Py)));
                if (newGuard.Room != 0 && (state.InRoom != newGuard.Room || state.GameMode == 3) &&
                    state.CellMap[RaidState.Cell(newGuard.Px / 16, newGuard.Py / 16)] == RaidState.CellEmpty &&
                    (newGuard.Room == state.MacGuff || newGuard.Room == state.Guard || state.Rtime == 0 || state.MacGuff <= 0))
                {
                    // Only placements that pass the checks shrink the distance, one pixel each.
                    tooClose = range < closeness--;
                }
                else
                {
                    tooClose = true;
                }

                // The retry cap counts every draw, whether or not it passed the checks.
                if (!tooClose || ++tries >= Tries)
                {
                    break;
                }
            }
        }
        else
        {
            // With Mac present, no guard appears once the time is past 16 while the player is in Mac's
            // room; otherwise the guard is placed on an empty cell of Mac's room.
            if (state.Rtime > 16 && state.InRoom == state.MacGuff)
            {
                return;
            }

            while (true)
            {
                PlaceAtRandom(state, newGuard);
                if (newGuard.Room == state.MacGuff && state.CellMap[RaidState.Cell(newGuard.Px / 16, newGuard.Py / 16)] == RaidState.CellEmpty)
                {
                    break;
                }

                if (++tries >= Tries)
                {
                    break;
                }
            }
        }

        // At the cap no guard enters and GuardsLeft is unchanged.
        if (tries >= Tries)
        {
            return;
        }

        state.GuardsLeft--;
        newGuard.Status = ActorFlags.Active;
        newGuard.Destx = -1;
        newGuard.Pose = 0;
        newGuard.Dir = 1;
        newGuard.Fire = 0;
        newGuard.Pause = 0;
        newGuard.Mode = Patrol;
        newGuard.Sighting = 0;
        newGuard.Sighted = 0;
        newGuard.Stun = 0;
    }

    /// <summary>
    /// With Diff 2 and no Mac this is 7, so guards 0 to 7 may spawn.
    /// </summary>
    private static int GuardLimit(RaidState state) => (state.MacHere ? 5 : 3) + (state.Diff << 1);

    private static void PlaceAtRandom(RaidState state, BadGuy guard)
    {
        // Cell 0 to 39 by 0 to 31, centred: a draw of 5 gives 88.
        guard.Px = (short)((GameLibrary.RandomBelow(state.Random, RaidState.MapW) << 4) + 8);
        guard.Py = (short)((GameLibrary.RandomBelow(state.Random, RaidState.MapH) << 4) + 8);
        guard.Room = state.RoomAtCell[RaidState.Cell(guard.Px / 16, guard.Py / 16)];
    }

    /// <summary>Place a guard at an outer door leading into a room other than Mac's, drawing doors until
    /// one qualifies or the retry cap is reached. Returns the failed draws, so the caller can tell when no
    /// outer door would do.</summary>
    private static int EnterThroughAnOuterDoor(RaidState state, BadGuy guard)
    {
        var tries = 0;
        // -1 marks that no door has qualified yet.
        guard.Px = -1;
        do
        {
            var door = state.Dr[GameLibrary.RandomBelow(state.Random, state.Ndoor)];
            if (door.Room1 == 0 && door.Room2 != 0 && state.MacGuff != door.Room2)
            {
                guard.Room = door.Room2;
                guard.Px = (short)(door.X + state.Mve4X[door.Dir]);
                guard.Py = (short)(door.Y + state.Mve4Y[door.Dir]);
                // A four-way door direction d becomes the odd eight-way direction 2d+1, so 0
                // becomes 1.
                guard.Dir = (short)((door.Dir * 2) + 1);
            }

            if (door.Room2 == 0 && door.Room1 != 0 && state.MacGuff != door.Room1)
            {
                guard.Room = door.Room1;
                guard.Px = door.X;
                guard.Py = door.Y;
                // The guard faces away from the door's direction.
                guard.Dir = (short)((((door.Dir + 2) & 3) * 2) + 1);
            }
        } while (guard.Px == -1 && ++tries < Tries);

        // The door's cell becomes the pixel centre of that cell.
        guard.Px = C16.Int((guard.Px << 4) + 8);
        guard.Py = C16.Int((guard.Py << 4) + 8);
        return tries;
    }

    /// <summary>Whether a guard in the player's room sees the player, storing the line of sight's
    /// quality in state.GuardSees. Requires state.InRoom to be current.</summary>
    public static int GuardSeesPlayer(RaidState state, int guard)
    {
        var bg = state.Bg[guard];
        // This is reset first so a guard in another room leaves no old value behind.
        state.GuardSees = 0;
        if (bg.Room != state.InRoom)
        {
            return SightBlocked;
        }

        state.GuardSees = (short)LineOfSightToPlayer(state, guard);

        // Unless an alarm points at the guard's room, a guard sees nothing turned 3 to 5 directions
        // away from its facing.
        var towards = C16.Int(bg.Dir - DirectionFromVector(C16.Int(state.Px - bg.Px), C16.Int(state.Py - bg.Py)));
        var outsideCone = C16.Abs(towards) > 2 && C16.Abs(towards) < 6;
        // GuardSees keeps the line's quality even when the cone hides the player.
        if ((state.Eseen == 0 || bg.Room != state.ToRoom) && outsideCone)
        {
            return SightBlocked;
        }

        return state.GuardSees;
    }

    /// <summary>How clearly a guard can see the player: nothing past a tall tile, a clear line counts as
    /// seen, and past a solid tile the guard's sneaking and the player's running decide, using the cover
    /// bits LineBlockedCount left behind.</summary>
    public static int LineOfSightToPlayer(RaidState state, int guard)
    {
        var bg = state.Bg[guard];
        var line = LineBlockedCount(state, bg.Px, bg.Py, state.Px, state.Py);
        if (line == SightBlocked)
        {
            return SightBlocked;
        }

        if (line == SightClear)
        {
            return SightCovered;
        }

        var sneaking = (bg.Status & ActorFlags.Sneak) != 0;
        var sprinting = state.Running && state.FireTimer == 0;

        if (!sneaking && !sprinting)
        {
            return SightCovered;
        }

        if (sneaking && sprinting)
        {
            return SightBlocked;
        }

        // Not sprinting yields 0 or 1 from bit 0; sprinting yields 0 or 2 from bit 1.
        return !sprinting ? state.CoverBits & 1 : state.CoverBits & 2;
    }

    /// <summary>The ray walk between two pixel points, cell edge by cell edge: 0 where it crosses a tall
    /// tile, 1 where it crosses a solid tile, 2 where the line is clear. A solid tile near the first
    /// point clears cover bit 0, one near the second point clears cover bit 1.</summary>
    public static int LineBlockedCount(RaidState state, int x1, int y1, int x2, int y2)
    {
        short ax = C16.Int(x1);
        short ay = C16.Int(y1);
        short bx = C16.Int(x2);
        short by = C16.Int(y2);
        short dx = C16.Int(bx - ax);
        short dy = C16.Int(by - ay);
        bool reversedX = false;
        bool reversedY = false;
        var flag = SightClear;
        // Both cover bits start set, and only solid tiles clear them.
        state.CoverBits = 3;
        // The line is mirrored so the walk always runs towards rising x and y, and the tile lookup
        // mirrors the cell back.
        if (dx < 0)
        {
            dx = C16.Neg(dx);
            ax = C16.Int(MapRightPixel - ax);
            bx = C16.Int(MapRightPixel - bx);
            reversedX = true;
        }

        if (dy < 0)
        {
            dy = C16.Neg(dy);
            ay = C16.Int(MapBottomPixel - ay);
            by = C16.Int(MapBottomPixel - by);
            reversedY = true;
        }

        var startX = ax;
        var startY = ay;
        short wholeDistance = C16.Int(bx - ax + by - ay);
        // Halving both keeps roughly the same slope: 300 and 120 become 150 and 60, then 75 and
        // 30.
        while (dx > SlopeLimit || dy > SlopeLimit)
        {
            dx = C16.Div(dx, 2);
            dy = C16.Div(dy, 2);
        }

        var maxCover = C16.Div(wholeDistance, 2);
        short ddx;
        short ddy;
        while (true)
        {
            // The ray's next crossing of a vertical cell edge...
            if (dx != 0)
            {
                // This is the next multiple of 16 strictly above ax: 37 gives 48 and 48 gives 64.
                ddx = C16.Int((ax & -16) + 16);
                ddy = C16.Int(C16.Div(C16.Int((ddx - startX) * dy), dx) + startY);
            }
            else
            {
                // Using 999 makes a direction that never moves lose the comparison below.
                ddx = 999;
                ddy = 999;
            }

            // ...and of a horizontal one.
            short crossY;
            short crossX;
            if (dy != 0)
            {
                crossY = C16.Int((ay & -16) + 16);
                crossX = C16.Int(C16.Div(C16.Int((crossY - startY) * dx), dy) + startX);
            }
            else
            {
                crossX = 999;
                crossY = 999;
            }

            // Take whichever edge the ray reaches first.
            if (C16.Int(ddx + ddy) < C16.Int(crossY + crossX))
            {
                ax = ddx;
                ay = ddy;
            }
            else
            {
                ax = crossX;
                ay = crossY;
            }

            if (ax > bx || ay > by)
            {
                return flag;
            }

            var tx = C16.Sar(ax, 4);
            var ty = C16.Sar(ay, 4);
            if (reversedX)
            {
                tx = C16.Int(39 - tx);
            }

            if (reversedY)
            {
                ty = C16.Int(31 - ty);
            }

            var tile = state.CellMap[RaidState.Cell(tx, ty)] & 63;
            if (tile == 63)
            {
                continue;
            }

            // A tall tile blocks the line outright; a solid one only gives cover.
            var bits = state.Ob[tile].Bits;
            if ((bits & TileFlags.Tall) != 0)
            {
                return SightBlocked;
            }

            if ((bits & TileFlags.Solid) == 0)
            {
                continue;
            }

            // Which half of the line the cover lies in decides which cover bit is cleared.
            flag = SightCovered;
            // Steps is the distance walked from the first point, and maxCover is half the whole
            // length. With length 200, a solid tile at steps below 104 clears bit 0, one above 96
            // clears bit 1, and one at 97 to 103 clears both.
            var steps = C16.Int(ax - startX + ay - startY);
            if (steps < maxCover + 4)
            {
                state.CoverBits &= -2;
            }

            if (steps > maxCover - 4)
            {
                state.CoverBits &= -3;
            }
        }
    }

    /// <summary>A guard's behaviour: in game mode 2 every guard responds; a guard past the limit that is
    /// not stunned goes back to the pool and withdraws; with an alarm up, guards from 3 on respond and the
    /// rest patrol; otherwise the shared alert decides, and the remaining guards hunt at night unless Mac
    /// is present.</summary>
    public static int GuardBehaviour(RaidState state, int guard)
    {
        if (state.GameMode == 2)
        {
            return Respond;
        }

        // Every call for such a guard adds one to GuardsLeft, so calling this more than once per
        // decision returns the guard to the pool more than once.
        if (GuardLimit(state) < guard && state.Bg[guard].Stun == 0)
        {
            state.GuardsLeft++;
            return Withdraw;
        }

        if (state.Eseen != 0 && state.ToRoom > 0)
        {
            // Guards 0 to 2 keep patrolling through an alarm.
            return guard >= 3 ? Respond : Patrol;
        }

        // SharedAlert 60 gives 2, so guards 0 to 4 patrol, 5 and 6 respond, and the rest hunt at
        // night.
        var alarms = C16.Div(state.SharedAlert, 25);
        if (alarms + 3 > guard)
        {
            return Patrol;
        }

        if (alarms + 5 > guard)
        {
            return Respond;
        }

        return !state.Night || state.MacHere ? Patrol : Hunt;
    }

    /// <summary>The clock direction of the vector to a target -- 1 twelve o'clock ... 8 eleven o'clock
    /// -- by comparing the two offsets' magnitudes.</summary>
    public static int DirectionFromVectorCoarse(int dx, int dy)
    {
        bool xBeatsY = C16.Abs(C16.Int(dx)) > C16.Abs(C16.Int(dy));
        // A zero dx or dy falls into the non-positive branch.
        if (dx > 0)
        {
            return dy > 0 ? (xBeatsY ? 3 : 4) : (xBeatsY ? 2 : 1);
        }

        return dy > 0 ? (xBeatsY ? 6 : 5) : (xBeatsY ? 7 : 8);
    }

    /// <summary>The finer clock direction of the vector to a target -- 1 twelve o'clock ... 8 eleven
    /// o'clock -- comparing each offset's magnitude against twice the other's.</summary>
    public static int DirectionFromVector(int dx, int dy)
    {
        short absX = C16.Abs(C16.Int(dx));
        short absY = C16.Abs(C16.Int(dy));
        // These mean one offset is more than twice the other. For dx 10 the results are: dy 8
        // gives 4, dy 2 gives 3, dy -8 gives 2.
        bool xDominates = C16.Int(absY << 1) < absX;
        bool yDominates = C16.Int(absX << 1) < absY;

        if (dx > 0)
        {
            return dy switch
            {
                > 0 when !xDominates && !yDominates => 4,
                > 0 when !xDominates => 5,
                > 0 => 3,
                _ when !xDominates && !yDominates => 2,
                _ when !xDominates => 1,
                _ => 3,
            };
        }

        return dy switch
        {
            > 0 when !xDominates && !yDominates => 6,
            > 0 when !xDominates => 5,
            > 0 => 7,
            _ when !xDominates && !yDominates => 8,
            _ when !xDominates => 1,
            _ => 7,
        };
    }

    /// <summary>The cell three steps ahead of the player when it holds a tile above 7 inside the
    /// player's room; otherwise the cell at Cx, Cy.</summary>
    public static void FindFrontCell(RaidState state)
    {
        var targetX = C16.Div(C16.Int((3 * state.MoveX[state.PlayerFacing]) + state.Px), 16);
        var targetY = C16.Div(C16.Int((3 * state.MoveY[state.PlayerFacing]) + state.Py), 16);
        var cell = state.CellMap[RaidState.Cell(targetX, targetY)];
        var room = state.Rm[state.InRoom];
        // A cell of 255 or a tile of 7 or below is not taken, and neither is a cell outside the
        // room's rectangle.
        if (cell != RaidState.CellEmpty && (cell & 63) > 7 &&
            targetX >= room.X && room.Dx + room.X > targetX &&
            targetY >= room.Y && room.Dy + room.Y > targetY)
        {
            state.FrontCellX = targetX;
            state.FrontCellY = targetY;
        }
        else
        {
            state.FrontCellX = state.Cx;
            state.FrontCellY = state.Cy;
        }
    }

    /// <summary>The awake-guard count, kept in AwakeGuards when the fix is on and in Active[0]
    /// otherwise.</summary>
    public static short AwakeGuardCount(RaidState state, OriginalBehaviour behaviour) =>
        behaviour.FixRaidGuardCountInCityCounter ? state.AwakeGuards : state.Active[0];

    /// <summary>
    /// This writes the same store the getter reads for the same flag value, so both must see the
    /// same behaviour.
    /// </summary>
    public static void SetAwakeGuardCount(RaidState state, OriginalBehaviour behaviour, short count)
    {
        if (behaviour.FixRaidGuardCountInCityCounter)
        {
            state.AwakeGuards = count;
        }
        else
        {
            state.Active[0] = count;
        }
    }
}
