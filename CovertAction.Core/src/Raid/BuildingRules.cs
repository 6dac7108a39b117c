/*
 * Generates a raid building on the 40-column, 32-row cell map held in RaidState. InitBuildingGrid
 * draws the outer wall, AddWallSegments grows interior walls from it, LabelRooms numbers the
 * rectangles those walls enclose, ConnectRooms cuts doors between them, PruneRooms removes rooms
 * and picks the Guard and MacGuff rooms, and FurnishRoom fills each remaining room. These steps
 * share WallFlags (four side bits per cell), RoomAtCell, CellMap, the Rm and Dr tables and
 * state.Random, so they run in the order their data needs. LabelRooms and ConnectRooms return
 * false when the layout should be regenerated. FindDoorCell reads the finished door table, and
 * ApproxDistance is plain arithmetic.
 */
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Core.Raid;

/// <summary>
/// Building map generation: walls, rooms and doors, furnishing, and the helpers
/// <c>SetUpThePlotObjectsGuards</c>, <c>ApproxDistance</c> and <c>FindDoorCell</c>.
/// </summary>
public static class BuildingRules
{
    /// <summary>
    /// North 0 to West 3 run clockwise. A side's wall bit is 1 &lt;&lt; side, giving North 1, East
    /// 2, South 4 and West 8, and side + 2 &amp; 3 is the opposite side.
    /// </summary>
    private const int North = 0, East = 1, South = 2, West = 3;
    /// <summary>
    /// These mask the North and South bits (1 + 4) and the East and West bits (2 + 8). A wall
    /// running along the x axis sets North/South bits, so these masks test for walls parallel to a
    /// segment or crossing a door's wall.
    /// </summary>
    private const int NorthSouthWalls = 5;
    private const int EastWestWalls = 10;
    private const int OneRoomWidth = 12, OneRoomHeight = 13;
    private const int WallSegments = 20;
    private const int Tries = 999;
    private const int MaxRoomSide = 10;
    /// <summary>
    /// Besides being the middle size threshold, this value is also the building width and the walk
    /// bound in AddWallSegments. A room over 40 cells is medium, and one over 72 is big.
    /// </summary>
    private const int MiddleRoomCells = 40;
    private const int BigRoomCells = 6 * 12;
    /// <summary>
    /// FurnishRoom makes one attempt per six cells of area, rounded down, and gives each attempt up
    /// to 99 random positions.
    /// </summary>
    private const int CellsPerPiece = 6;
    private const int PieceTries = 99;
    /// <summary>
    /// In PruneRooms' guard-room score, each outer-wall side adds 50 and each door subtracts 50.
    /// </summary>
    private const int OuterWallWeight = 50;
    private const int FurnitureKinds = 16;
    private const int BedRoomType = 6;
    private const int KitchenType = 8;
    private const int TileDrawersLeft = 57;
    private const int TileDrawersRight = 59;

    private static int WallBit(int side) => 1 << side;

    /// <summary>
    /// This is the room's bit in the Doors masks that ConnectRooms keeps. With the behaviour flag
    /// set it is a plain int shift; otherwise it goes through C16.Shl on a short.
    /// </summary>
    public static int RoomBit(int room, OriginalBehaviour? behaviour = null) =>
        behaviour?.FixBigBuildingDoorBits == true ? 1 << room : C16.Shl((short)1, room);

    /// <summary>
    /// Pascal <c>set_wall</c>: wall-bits at <c>[x,y]</c> plus its mirror on the
    /// neighbouring cell's opposite side, then refresh both wall tiles.
    /// </summary>
    public static void SetWallEdge(RaidState state, int x, int y, int side)
    {
        var walls = state.WallFlags;
        // The bit is set on this cell and the opposite bit on the neighbour, unless the neighbour
        // lies off the map, so both cells agree a wall lies between them.
        walls[RaidState.Cell(x, y)] |= (byte)WallBit(side);
        if (side == North && y > 0)
            walls[RaidState.Cell(x, y - 1)] |= (byte)WallBit(South);
        if (side == East && x < 39)
            walls[RaidState.Cell(x + 1, y)] |= (byte)WallBit(West);
        if (side == South && y < 31)
            walls[RaidState.Cell(x, y + 1)] |= (byte)WallBit(North);
        if (side == West && x > 0)
            walls[RaidState.Cell(x - 1, y)] |= (byte)WallBit(East);

        // Both tiles are refreshed because both cells' bits may have changed; the second cell is
        // reached through the Mve4 step for side.
        PutWallTile(state, RaidState.Cell(x, y));
        PutWallTile(state, RaidState.Cell(state.Mve4X[side] + x, state.Mve4Y[side] + y));
    }

    /// <summary>
    /// Only the four low side bits are ever set in WallFlags, so its values 0 to 15 index
    /// WallTileTable directly.
    /// </summary>
    private static void PutWallTile(RaidState state, int cell) =>
        state.CellMap[cell] = state.WallTileTable[state.WallFlags[cell]];

    public static void InitBuildingGrid(RaidState state)
    {
        // Mode 3 builds a single 12 by 13 room; every other mode uses 40 columns and MapH rows.
        var buildingWidth = state.GameMode != 3 ? MiddleRoomCells : OneRoomWidth;
        var buildingHeight = state.GameMode != 3 ? RaidState.MapH : OneRoomHeight;

        Array.Clear(state.WallFlags);
        Array.Clear(state.RoomAtCell);
        Array.Fill(state.CellMap, RaidState.CellEmpty);

        // The outer wall sits one cell in from the map edge: for width 40 the north wall is on row
        // 1 and the east wall on column 38.
        for (int x = 1; x < buildingWidth - 1; x++)
        {
            SetWallEdge(state, x, 1, North);
            SetWallEdge(state, x, buildingHeight - 2, South);
            // SetWallEdge mirrored the north wall's South bit onto row 0 (and the south wall's bit
            // onto the row below it), and these bits are cleared on rows 0 and 31.
            state.WallFlags[RaidState.Cell(x, 0)] = 0;
            state.WallFlags[RaidState.Cell(x, 31)] = 0;
        }

        for (int y = 1; y < buildingHeight - 1; y++)
        {
            SetWallEdge(state, 1, y, West);
            SetWallEdge(state, buildingWidth - 2, y, East);
            // The same clearing applies to columns 0 and 39 for the west and east walls.
            state.WallFlags[RaidState.Cell(0, y)] = 0;
            state.WallFlags[RaidState.Cell(39, y)] = 0;
        }
    }

    public static void AddWallSegments(RaidState state)
    {
        // Up to 20 interior walls are tried. If any one of them finds no start within 999 draws,
        // the method returns and the rest are not tried.
        for (int i = 0; i < WallSegments; i++)
        {
            int x, y, seg;
            var tries = 0;
            do
            {
                // Start cells come from columns 1 to 38 and rows 1 to 30.
                x = GameLibrary.RandomBelow(state.Random, 38) + 1;
                y = GameLibrary.RandomBelow(state.Random, 30) + 1;
                var cornerBits = state.WallFlags[RaidState.Cell(x, y)];
                // A start cell must hold exactly one wall bit, and the segment grows away from
                // that wall. A cell with only its North bit (1) gives seg 2, so the wall is drawn
                // downward along each cell's West side (seg + 1 & 3 = 3).
                seg = cornerBits switch
                {
                    1 => 2,
                    2 => 3,
                    4 => 0,
                    8 => 1,
                    _ => -1,
                };
                var ok = true;
                // Travel east or west (odd seg) lays North/South bits, so those are the bits
                // checked. The nine checked cells lie across the travel direction, up to four
                // cells either side of the start, and any parallel wall among them rejects the
                // start. With seg -1 the scan still runs, but the break test rejects the start
                // anyway.
                var segBits = (seg & 1) != 0 ? NorthSouthWalls : EastWestWalls;
                for (int i2 = -4; i2 <= 4; i2++)
                {
                    var walls = WallBitsEvenOffTheMap(state,
                        x + state.Mve4X[seg + 1] * i2,
                        y + state.Mve4Y[seg + 1] * i2);
                    if ((walls & segBits) != 0) ok = false;
                }
                if (seg != -1 && ok) break;
            } while (++tries < Tries);

            if (tries >= Tries) return;

            // done starts at -1 because the start cell's own wall lifts it to 0. The next cell
            // with any wall bits lifts it to 1, but its edge is still drawn first, so each segment
            // joins the wall it runs into. The walk also stops when x or y leaves 0 to 39.
            var done = -1;
            do
            {
                if (state.WallFlags[RaidState.Cell(x, y)] != 0) done++;
                SetWallEdge(state, x, y, seg + 1 & 3);
                x += state.Mve4X[seg];
                y += state.Mve4Y[seg];
            } while (done == 0 && x >= 0 && y >= 0 &&
                     x < MiddleRoomCells && y < MiddleRoomCells);
        }
    }

    /// <summary>
    /// <c>WallBits[]</c> read without a range check: cells just past the map yield
    /// the bytes of <c>AtLoc</c>, the cell two before it yields the low byte of
    /// <c>GuardsLeft</c>, other near cells yield 0, and cells farther off throw.
    /// </summary>
    private static int WallBitsEvenOffTheMap(RaidState state, int x, int y)
    {
        var cell = RaidState.Cell(x, y);
        return cell switch
        {
            >= 0 and < 1280 => state.WallFlags[cell],
            1280 => C16.LoByte(state.AtLoc),
            1281 => C16.HiByte(state.AtLoc),
            > 1281 and <= 1343 => 0,
            > -64 and < -2 => 0,
            -2 => C16.LoByte(state.GuardsLeft),
            _ => throw new IndexOutOfRangeException(
                $"add_wall_segments reads the wall bits of cell ({x}, {y}), far off the map"),
        };
    }

    /// <returns>True when the building generated cleanly; false means regenerate.</returns>
    /// <summary>
    /// Pascal <c>label_rooms</c>: scan the free interior for maximal rectangles and
    /// record each room's size. Returns false when any room is over <c>MaxRoomSide</c>
    /// (the building must be regenerated).
    /// </summary>
    public static bool LabelRooms(RaidState state)
    {
        // Room numbers start at 1; 0 in RoomAtCell means no room.
        state.Nroom = 0;
        // Scanning assumes every walled area is a rectangle. A cell open to the west joins its
        // left neighbour's room, and the running width becomes Dx. A cell walled west but open
        // north joins the room above and adds a row to Dy. A cell walled on both sides starts a
        // new room here. For a 3 by 2 room at (1,1), (2,1) and (3,1) set Dx to 2 then 3, and (1,2)
        // raises Dy to 2.
        for (int y = 1; y < 31; y++)
        {
            int dx = 1;
            for (int x = 1; x < 39; x++)
            {
                var cell = RaidState.Cell(x, y);
                var walls = state.WallFlags[cell];
                if ((walls & WallBit(West)) == 0)
                {
                    state.RoomAtCell[cell] = state.RoomAtCell[RaidState.Cell(x - 1, y)];
                    dx = dx + 1;
                    state.Rm[state.RoomAtCell[cell]].Dx = (sbyte)dx;
                }
                else if ((walls & WallBit(North)) == 0)
                {
                    dx = 1;
                    state.RoomAtCell[cell] = state.RoomAtCell[RaidState.Cell(x, y - 1)];
                    state.Rm[state.RoomAtCell[cell]].Dy++;
                }
                else
                {
                    dx = 1;
                    state.Nroom++;
                    state.RoomAtCell[cell] = (byte)state.Nroom;
                    var room = state.Rm[state.Nroom];
                    room.X = (sbyte)x;
                    room.Y = (sbyte)y;
                    room.Dy = 1;
                }
            }
        }

        var success = true;
        for (int i = 1; i <= state.Nroom; i++)
            if (state.Rm[i].Dx > MaxRoomSide || state.Rm[i].Dy > MaxRoomSide)
                success = false;
        return success;
    }

    /// <summary>
    /// Pascal <c>connect_rooms</c>: wander rooms via random doors until every room
    /// has been visited (or the door/try budget is exhausted).
    /// </summary>
    public static bool ConnectRooms(RaidState state, OriginalBehaviour? behaviour = null)
    {
        var allRooms = false;
        for (short i = 0; i <= 23; i++)
        {
            state.RoomDoorCount[i] = 0;
            state.Rm[i].Doors = 0;
        }

        var tries = 0;
        state.Ndoor = 0;
        // The walk starts in a random room from 1 to Nroom. visited counts rooms that have gained
        // their first door, starting at 1 for this room.
        var room = GameLibrary.RandomBelow(state.Random, state.Nroom) + 1;
        var visited = 1;
        while (true)
        {
            var here = state.Rm[room];
            int ax, ay, ad;
            // Each step proposes a door at the middle cell of a random side. For a room at X 4
            // with Dx 5, a north door sits at column 4 + 2 = 6 on row Y.
            switch (GameLibrary.RandomBelow(state.Random, 4))
            {
                case 0: ax = here.X + (here.Dx >> 1); ay = here.Y; ad = North; break;
                case 1: ax = here.X + (here.Dx >> 1); ay = here.Y + here.Dy - 1; ad = South; break;
                case 2: ax = here.X; ay = here.Y + (here.Dy >> 1); ad = West; break;
                default: ax = here.X + here.Dx - 1; ay = here.Y + (here.Dy >> 1); ad = East; break;
            }

            var success = true;
            // behind is the room across that wall. A value of 0 means no room, and such a side is
            // refused below.
            var behind = state.RoomAtCell[RaidState.Cell(state.Mve4X[ad] + ax, state.Mve4Y[ad] + ay)];
            // Only a new connection is checked. The door cell, the cell across the wall, and the
            // cells one step either way along the wall must carry no wall crossing the door's
            // wall, so doors avoid wall junctions.
            if ((here.Doors & RoomBit(behind, behaviour)) == 0)
            {
                var segWalls = (ad & 1) != 0 ? NorthSouthWalls : EastWestWalls;
                for (int o = -1; o <= 1; o++)
                {
                    var px = state.Mve4X[ad + 1] * o;
                    var py = state.Mve4Y[ad + 1] * o;
                    if ((state.WallFlags[RaidState.Cell(px + ax, py + ay)] & segWalls) != 0)
                        success = false;
                    if ((state.WallFlags[RaidState.Cell(
                            px + state.Mve4X[ad] + ax, py + state.Mve4Y[ad] + ay)] & segWalls) != 0)
                        success = false;
                }
            }

            if (behind == 0) success = false;
            tries++;
            // A refused side costs a try and the walk stays in the same room. A side that reaches
            // an already connected room succeeds without a new door, so the walk just moves
            // through the existing one.
            if (tries < Tries && !success)
                continue;

            // A new door resets the try budget. visited rises only when behind had no doors before
            // its mask is set below.
            if ((here.Doors & RoomBit(behind, behaviour)) == 0 && tries < Tries)
            {
                PutDoor(state, room, behind, ax, ay, ad);
                tries = 0;
                if (state.Rm[behind].Doors == 0) visited++;
                state.Rm[room].Doors |= RoomBit(behind, behaviour);
                state.Rm[behind].Doors |= RoomBit(room, behaviour);
                if (allRooms && (state.Rm[behind].Status & RoomStatus.Visited) != 0)
                    allRooms = false;
            }

            // The walk moves into behind whether or not a door was added. It ends once every room
            // has a door, after 999 steps without a new door, or when the door table is full. It
            // returns true only if tries and doors are still under their limits.
            room = behind;
            if (!((visited < state.Nroom) | allRooms) || tries >= Tries || state.Ndoor >= RaidState.MaxDoors)
                break;
        }

        return !allRooms && tries < Tries && state.Ndoor < RaidState.MaxDoors;
    }

    private static void PutDoor(RaidState state, int room, int behind, int x, int y, int side)
    {
        // The wall is opened from both sides: the side bit is cleared here and the reverse bit on
        // the neighbour (15 minus a bit keeps the other three). Both cells get door tiles TileDoor
        // + side, and IsDoorTile compares tiles with their low two bits cleared against TileDoor.
        var reverse = side + 2 & 3;
        var cell = RaidState.Cell(x, y);
        var neighbour = RaidState.Cell(state.Mve4X[side] + x, state.Mve4Y[side] + y);
        state.WallFlags[cell] &= (byte)(15 - WallBit(side));
        state.WallFlags[neighbour] &= (byte)(15 - WallBit(reverse));
        state.RoomDoorCount[room]++;
        state.RoomDoorCount[behind]++;
        state.CellMap[cell] = (byte)(side + RaidState.TileDoor);
        state.CellMap[neighbour] = (byte)(reverse + RaidState.TileDoor);

        // The record keeps the cell on room's side, with Dir pointing toward behind. FindDoorCell
        // relies on this layout.
        var door = state.Dr[state.Ndoor];
        door.Room1 = (sbyte)room;
        door.Room2 = (sbyte)behind;
        door.X = (sbyte)x;
        door.Y = (sbyte)y;
        door.Dir = (sbyte)side;
        state.Ndoor++;
    }

    /// <summary>
    /// Pascal <c>prune_rooms</c>: drop doorless rooms, then rank the outer-wall
    /// rooms for the macguffin/guard placement. Returns rooms removed.
    /// </summary>
    public static int PruneRooms(RaidState state)
    {
        var search = false;
        var removed = 0;
        var largestArea = 0;
        var bestScore = -999;
        for (short i = 1; i <= state.Nroom; i++)
        {
            // Rooms the walk never reached have no doors and are removed.
            if (state.RoomDoorCount[i] == 0)
            {
                RemoveRoom(state, i);
                removed++;
                continue;
            }
            var room = state.Rm[i];
            // outer counts how many of the room's sides touch the outer wall.
            var outer = 0;
            if (room.X == 1) outer++;
            if (room.Y == 1) outer++;
            if (room.X + room.Dx == 39) outer++;
            if (room.Y + room.Dy == 31) outer++;
            var size = room.Dx * room.Dy;
            if (outer != 0)
            {
                // An outer room with fewer than two doors is removed, and search notes that this
                // happened.
                if (state.RoomDoorCount[i] < 2)
                {
                    RemoveRoom(state, i);
                    removed++;
                    search = true;
                }
                else
                {
                    // For example, an outer room on two walls with three doors and size 4 by 5
                    // scores (2 - 3) * 50 + 20 = -30. The highest score becomes Guard, and the
                    // first room wins ties.
                    var score = C16.Int((outer - state.RoomDoorCount[i]) * OuterWallWeight + size);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        state.Guard = i;
                    }
                }
            }
            else if (size > largestArea)
            {
                // largestArea holds the largest area seen among rooms off the outer wall, and that
                // room becomes MacGuff; ties keep the earlier room.
                largestArea = size;
                state.MacGuff = i;
            }
        }

        if (!search)
        {
            // This runs only when no outer room was removed. It removes rooms in order from 1,
            // skipping Guard and MacGuff, and keeps going while the room just removed had no
            // doors. It stops after removing the first room with doors, which RemoveRoom also
            // stores in InRoom.
            var i = 0;
            do
            {
                if (++i == state.Guard || i == state.MacGuff) continue;
                RemoveRoom(state, i);
                removed++;
            } while (state.RoomDoorCount[i] == 0 || i == state.Guard || i == state.MacGuff);
        }
        return removed;
    }

    public static void RemoveRoom(RaidState state, int room)
    {
        // Walls, room index and tiles are cleared only inside the rectangle, and door tiles are
        // kept. Neighbouring cells keep their mirrored wall bits.
        var range = state.Rm[room];
        range.Status |= RoomStatus.Removed;
        for (sbyte x = range.X; x < range.X + range.Dx; x++)
            for (sbyte y = range.Y; y < range.Y + range.Dy; y++)
            {
                var cell = RaidState.Cell(x, y);
                state.WallFlags[cell] = 0;
                state.RoomAtCell[cell] = 0;
                if (!IsDoorTile(state.CellMap[cell]))
                    state.CellMap[cell] = RaidState.CellEmpty;
            }

        if (state.RoomDoorCount[room] != 0)
            state.InRoom = (short)room;

        // Door records stay, but any end that named this room becomes 0.
        for (int i = 0; i < state.Ndoor; i++)
        {
            var door = state.Dr[i];
            if (door.Room1 == room) door.Room1 = 0;
            if (door.Room2 == room) door.Room2 = 0;
        }
    }

    /// <summary>
    /// Pascal <c>set_up_the_plot_objects_guards</c>: practice games, plots without a
    /// faction and doubled cities get the macguffin; without a faction the difficulty
    /// rises; a present macguffin adds guards.
    /// </summary>
    public static void SetUpThePlotObjectsGuards(RaidState state)
    {
        // The three cases are tested independently; Doubles holds one bit per city, tested at bit
        // InCity.
        if (state.Status.HasFlag(Options.Practice) ||
            state.Who == 0 ||
            (state.Doubles & C16.Shl((short)1, state.InCity)) != 0)
            state.MacHere = true;

        // With no faction and Diff 2, Diff becomes 3 and MacHere is set, so GuardsLeft rises by 6.
        // Diff never rises past 4 here.
        if (state.Who == 0 && state.Diff < 4)
            state.Diff++;

        if (state.MacHere)
            state.GuardsLeft += (short)(state.Diff * 2);
    }

    private static bool IsDoorTile(byte cell) => (cell & 252) == RaidState.TileDoor;

    /// <summary>
    /// Pascal <c>furnish_room</c>: scatter furniture (honouring placement/size masks
    /// and the candidate-position rejection loop), choose a room type, and place the
    /// macguffin/safe in the designated room.
    /// </summary>
    public static void FurnishRoom(RaidState state, int room, OriginalBehaviour? behaviour = null)
    {
        var range = state.Rm[room];
        if ((range.Status & RoomStatus.Removed) != 0) return;

        var area = range.Dx * range.Dy;
        // Size classes are bits matched against each room type's Size mask. An 8 by 6 room (48
        // cells) is class 2, over 72 cells is class 4, and 40 or fewer is class 1.
        var sizeClass = area > BigRoomCells ? 4 : area > MiddleRoomCells ? 2 : 1;

        var homeRooms = behaviour?.CutContent.HomeRooms == true && state.GameMode != 3;
        // ChooseRoomType runs before mode 3 overrides the type with 0, so mode 3 consumes its
        // random draws too.
        var roomType = ChooseRoomType(state, sizeClass, homeRooms);
        if (state.GameMode == 3)
            roomType = 0;
        range.Type = (short)roomType;

        // A 10 by 6 room gets 10 attempts. Each attempt draws up to 99 cells and keeps the first
        // whose candidate piece has this room type's bit in its Where mask. With home rooms,
        // drawer tiles 57 and 59 are refused. An attempt that runs out is dropped.
        for (int piece = 0; piece < area / CellsPerPiece; piece++)
        {
            var tries = 0;
            int x, y, furniture;
            do
            {
                x = range.X + GameLibrary.RandomBelow(state.Random, range.Dx);
                y = range.Y + GameLibrary.RandomBelow(state.Random, range.Dy);
                furniture = ChooseFurniture(state, range, x, y);
                if (furniture != -1 && (state.Ob[furniture].Where & (1 << roomType)) != 0
                    && !(homeRooms && furniture is TileDrawersLeft or TileDrawersRight))
                    break;
            } while (++tries < PieceTries);

            if (tries >= PieceTries) continue;

            // A wide piece also fills a side cell: odd tiles extend left and write tile - 1, and
            // even tiles extend right with tile + 1. With the behaviour flag set, the piece is
            // skipped when that side cell is not empty.
            var wide = (state.Ob[furniture].Bits & TileFlags.Wide) != 0;
            var neighbour = (furniture & 1) != 0 ? x - 1 : x + 1;
            if (wide && behaviour?.FixWideFurnitureOverWall == true &&
                state.CellMap[RaidState.Cell(neighbour, y)] != RaidState.CellEmpty)
                continue;
            state.CellMap[RaidState.Cell(x, y)] = (byte)furniture;
            if (wide)
                state.CellMap[RaidState.Cell(neighbour, y)] =
                    (byte)((furniture & 1) != 0 ? furniture - 1 : furniture + 1);
        }

        // Only the MacGuff room goes on. It stops when Who is -1 or the mode is 1, unless the mode
        // is 2.
        if (room != state.MacGuff) return;
        if ((state.Who == -1 || state.GameMode == 1) && state.GameMode != 2) return;

        var cx = range.X + (range.Dx >> 1);
        var cy = range.Y + (range.Dy >> 1);
        // Each Mc entry of the current Who puts the macguffin tile at the room's centre and edits
        // the Ob entry for that tile. Its sprite X moves by Type * 16, and its name becomes the
        // first 11 characters followed by '\0'.
        foreach (var mac in state.Mc)
        {
            if (mac.Who != state.Who || state.Who == -1) continue;
            state.CellMap[RaidState.Cell(cx, cy)] = RaidState.TileMacGuffin;
            var o = state.Ob[RaidState.TileMacGuffin];
            o.SpriteX = C16.Int(o.SpriteX + (mac.Type << 4));
            var name = mac.Name.Length > 11 ? mac.Name[..11] : mac.Name;
            name.CopyTo(o.Name.AsSpan());
            o.Name[name.Length] = '\0';
            state.MacHere = true;
        }

        // The agent tile goes one cell above the centre whether or not an Mc entry matched. When
        // Ps[Who].Face is even, the agent's sprite X moves by 16.
        state.CellMap[RaidState.Cell(cx, cy - 1)] = RaidState.TileAgent;
        if ((state.Ps[state.Who].Face & 1) == 0)
        {
            var o = state.Ob[RaidState.TileAgent];
            o.SpriteX = C16.Int(o.SpriteX + FurnitureKinds);
        }
    }

    private static int ChooseRoomType(RaidState state, int sizeClass, bool homeRooms = false)
    {
        // Each pass walks the types in order and takes the first one that fits the size class and
        // building kind (or is a bedroom or kitchen with home rooms) and wins a coin flip. Passes
        // repeat until one is taken, so earlier types are favoured. With types 2 and 5 eligible, a
        // pass picks 2 with chance 1/2, picks 5 with chance 1/4, and picks nothing with chance
        // 1/4.
        int choice;
        do
        {
            choice = -1;
            for (int i = 0; i < RaidState.RoomTypes; i++)
            {
                var roomType = state.Rms[i];
                if ((roomType.Size & sizeClass) != 0
                    && ((roomType.Where & state.BuildingKindMask) != 0
                        || (homeRooms && (i == BedRoomType || i == KitchenType)))
                    && GameLibrary.RandomBelow(state.Random, 2) != 0)
                {
                    choice = i;
                    break;
                }
            }
        } while (choice == -1);
        return choice;
    }

    /// <summary>Furniture to try placing at this cell, preferring a room side; -1 when none fits.</summary>
    private static int ChooseFurniture(RaidState state, Room room, int x, int y)
    {
        var cell = state.CellMap[RaidState.Cell(x, y)];
        var piece = -1;
        if (cell == RaidState.CellEmpty)
        {
            // No neighbouring cell may hold a tile above 4.
            var clear = true;
            for (int i = 0; i < 4; i++)
                if ((sbyte)state.CellMap[RaidState.Cell(state.Mve4X[i] + x, state.Mve4Y[i] + y)] > 4)
                    clear = false;
            if (clear)
            {
                // An empty cell picks its side by its position in the room. For X 2 and Dx 8,
                // column 8 gives rx 6; with ry 1, rx > ry and 6 > 8 / 2 give East. Such a cell
                // accepts only pieces without AtWall.
                var rx = x - room.X;
                var ry = y - room.Y;
                int side;
                if (rx > ry)
                    side = room.Dx / 2 < rx ? East : West;
                else
                    side = room.Dy / 2 < ry ? South : North;
                piece = RandomFurniture(state, side);
                if ((state.Ob[piece].Bits & TileFlags.AtWall) != 0) piece = -1;
            }
        }
        else if ((sbyte)cell < 4)
        {
            piece = RandomFurniture(state, cell & 3);
            if ((state.Ob[piece].Bits & TileFlags.AtWall) == 0) piece = -1;
        }
        return piece;
    }

    private static int RandomFurniture(RaidState state, int side)
    {
        int piece;
        do
        {
            // Tiles are TileFurniture + kind * 4 + side, so each of the 16 kinds has four
            // consecutive tiles, one per side. Draws of 61 or more are repeated.
            piece = (GameLibrary.RandomBelow(state.Random, FurnitureKinds) << 2) + side + RaidState.TileFurniture;
        } while (piece >= 61);
        return piece;
    }

    public static bool FindDoorCell(RaidState state, int roomA, int roomB, ref int x, ref int y)
    {
        // Doors are searched in table order, and the first joining the two rooms wins. Either way
        // the returned cell lies on roomA's side: the stored cell when roomA is Room1, else the
        // cell across Dir. With no match, x and y stay as they were.
        for (int i = 0; i < state.Ndoor; i++)
        {
            var door = state.Dr[i];
            if (door.Room1 == roomA && door.Room2 == roomB)
            {
                x = door.X;
                y = door.Y;
                return true;
            }
            if (door.Room1 == roomB && door.Room2 == roomA)
            {
                x = door.X + state.Mve4X[door.Dir];
                y = door.Y + state.Mve4Y[door.Dir];
                return true;
            }
        }
        return false;
    }

    /// <summary>Pascal <c>approx_distance</c>: cheap octile-style distance estimate.</summary>
    public static int ApproxDistance(int a, int b)
    {
        // The result is the larger offset plus half the smaller. For a = 4 and b = -10 this gives
        // 10 + 2 = 12, against a true distance of about 10.8.
        var dx = C16.Abs(C16.Int(a));
        var dy = C16.Abs(C16.Int(b));
        return dx <= dy
            ? C16.Int(dy + C16.Div(dx, (short)2))
            : C16.Int(dx + C16.Div(dy, (short)2));
    }
}
