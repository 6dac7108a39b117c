using CovertAction.Core.Raid;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>The map image: the room containers, how large each one is and what it
/// holds, the doors, objects and enemies, and grenades.</summary>
public static partial class TacDgroup
{
    /// <summary>
    /// Record sizes in bytes. The Records calls in Build step by these constants, so each must
    /// match the fields of its record layout below, for example 22 for room_type.
    /// </summary>
    private const int RoomTypeSize = 22;
    private const int ObjectTypeSize = 20;
    private const int RoomSize = 14;
    /// <summary>
    /// Five 1-byte fields give 5.
    /// </summary>
    private const int DoorSize = 5;
    private const int BadGuySize = 28;
    private const int GrenadeSize = 10;
    private const int PointSize = 4;
    private const int AreaSize = 8;
    private const int NeighbourSize = 8;

    /// <summary>
    /// The record layouts are set before Layout below: static initializers in this file run in
    /// textual order, and Build copies their entries.
    /// </summary>
    private static StateLayout<Grenade> GrenadeLayout { get; } = new StateLayout<Grenade>("grenade")
        .Int16(0, "px", g => g.Px, (g, v) => g.Px = v)
        .Int16(2, "py", g => g.Py, (g, v) => g.Py = v)
        .Int16(4, "dir", g => g.Dir, (g, v) => g.Dir = v)
        .Int16(6, "time", g => g.Time, (g, v) => g.Time = v)
        .Int16(8, "type", g => g.Type, (g, v) => g.Type = v);

    private static StateLayout<EquipNeighbour> NeighbourLayout { get; } = new StateLayout<EquipNeighbour>("neighbour")
        .Int16(0, "up", n => n.Up, (n, v) => n.Up = v)
        .Int16(2, "down", n => n.Down, (n, v) => n.Down = v)
        .Int16(4, "left", n => n.Left, (n, v) => n.Left = v)
        .Int16(6, "right", n => n.Right, (n, v) => n.Right = v);

    private static StateLayout<ScreenPoint> PointLayout { get; } = new StateLayout<ScreenPoint>("point")
        .Int16(0, "x", p => p.X, (p, v) => p.X = v)
        .Int16(2, "y", p => p.Y, (p, v) => p.Y = v);

    private static StateLayout<ScreenArea> AreaLayout { get; } = new StateLayout<ScreenArea>("area")
        .Int16(0, "x1", a => a.X1, (a, v) => a.X1 = v)
        .Int16(2, "y1", a => a.Y1, (a, v) => a.Y1 = v)
        .Int16(4, "x2", a => a.X2, (a, v) => a.X2 = v)
        .Int16(6, "y2", a => a.Y2, (a, v) => a.Y2 = v);

    /// <summary>
    /// Fourteen 2-byte fields, the actor code first.
    /// </summary>
    private static StateLayout<BadGuy> BadGuyLayout { get; } = new StateLayout<BadGuy>("bad_guy")
        .Int16(0, "status", b => (short)b.Status, (b, v) => b.Status = (ActorFlags)v)
        .Int16(2, "px", b => b.Px, (b, v) => b.Px = v)
        .Int16(4, "py", b => b.Py, (b, v) => b.Py = v)
        .Int16(6, "destx", b => b.Destx, (b, v) => b.Destx = v)
        .Int16(8, "desty", b => b.Desty, (b, v) => b.Desty = v)
        .Int16(10, "pose", b => b.Pose, (b, v) => b.Pose = v)
        .Int16(12, "dir", b => b.Dir, (b, v) => b.Dir = v)
        .Int16(14, "mode", b => b.Mode, (b, v) => b.Mode = v)
        .Int16(16, "fire", b => b.Fire, (b, v) => b.Fire = v)
        .Int16(18, "room", b => b.Room, (b, v) => b.Room = v)
        .Int16(20, "pause", b => b.Pause, (b, v) => b.Pause = v)
        .Int16(22, "sighting", b => b.Sighting, (b, v) => b.Sighting = v)
        .Int16(24, "sighted", b => b.Sighted, (b, v) => b.Sighted = v)
        .Int16(26, "stun", b => b.Stun, (b, v) => b.Stun = v);

    /// <summary>
    /// The 16-byte name, then three 2-byte fields: 22 bytes.
    /// </summary>
    private static StateLayout<RoomType> RoomTypeLayout { get; } = new StateLayout<RoomType>("room_type")
        .Text(0, 16, "name", r => r.Name, (r, v) => r.Name = v)
        .Int16(16, "intel", r => r.Intel, (r, v) => r.Intel = v)
        .Int16(18, "size", r => r.Size, (r, v) => r.Size = v)
        .Int16(20, "where", r => r.Where, (r, v) => r.Where = v);

    /// <summary>
    /// The twelve name characters come first, as RaidState.TileType reads them: 12 + 4 × 2 = 20
    /// bytes.
    /// </summary>
    private static StateLayout<ObjectType> ObjectTypeLayout { get; } = new StateLayout<ObjectType>("object_type")
        .Chars(0, ObjectType.NameLength, "name", o => o.Name)
        .Int16(12, "sprite_x", o => o.SpriteX, (o, v) => o.SpriteX = v)
        .Int16(14, "sprite_y", o => o.SpriteY, (o, v) => o.SpriteY = v)
        .Int16(16, "bits", o => (short)o.Bits, (o, v) => o.Bits = (TileFlags)v)
        .Int16(18, "where", o => o.Where, (o, v) => o.Where = v);

    /// <summary>
    /// Four 1-byte fields, the 4-byte door bit set and three 2-byte fields: 14 bytes.
    /// </summary>
    private static StateLayout<Room> RoomLayout { get; } = new StateLayout<Room>("room")
        .Char(0, "x", r => r.X, (r, v) => r.X = v)
        .Char(1, "y", r => r.Y, (r, v) => r.Y = v)
        .Char(2, "dx", r => r.Dx, (r, v) => r.Dx = v)
        .Char(3, "dy", r => r.Dy, (r, v) => r.Dy = v)
        .UInt32(4, "doors", r => (uint)r.Doors, (r, v) => r.Doors = (int)v)
        .Int16(8, "status", r => (short)r.Status, (r, v) => r.Status = (RoomStatus)v)
        .Int16(10, "type", r => r.Type, (r, v) => r.Type = v)
        .Int16(12, "to_dist", r => r.ToDist, (r, v) => r.ToDist = v);

    private static StateLayout<Door> DoorLayout { get; } = new StateLayout<Door>("door")
        .Char(0, "room1", d => d.Room1, (d, v) => d.Room1 = v)
        .Char(1, "room2", d => d.Room2, (d, v) => d.Room2 = v)
        .Char(2, "x", d => d.X, (d, v) => d.X = v)
        .Char(3, "y", d => d.Y, (d, v) => d.Y = v)
        .Char(4, "dir", d => d.Dir, (d, v) => d.Dir = v);

    /// <summary>
    /// Seven packed 8-long slots from 11502; value texts begin at 11558, exactly where these end.
    /// </summary>
    private static readonly (int Start, int Length)[] VariableNameTexts =
    {
        (11502, 8), (11510, 8), (11518, 8), (11526, 8),
        (11534, 8), (11542, 8), (11550, 8),
    };

    /// <summary>
    /// Seven packed slots, 52 for the first and last and 26 between, from 11558 to 11792.
    /// </summary>
    private static readonly (int Start, int Length)[] VariableValueTexts =
    {
        (11558, 52), (11610, 26), (11636, 26), (11662, 26),
        (11688, 26), (11714, 26), (11740, 52),
    };

    /// <summary>
    /// The whole raid-state layout. Static initializers in this file run in textual order, so the
    /// record layouts and tables above are already set when Build runs. Keep this property below
    /// them.
    /// </summary>
    public static StateLayout<RaidState> Layout { get; } = Build();
}
