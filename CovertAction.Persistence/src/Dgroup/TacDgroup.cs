/*
 * Describes the byte layout of a raid state record named TAC.DGR as StateLayout objects. Small
 * layouts cover rooms, doors, room and object types, people, points, areas and neighbours. The
 * public Layout places RaidState's scalar fields at fixed offsets and embeds the small layouts as
 * arrays or nested fields, passing each one's Serialise and Deserialise methods so that each
 * record is read and written by its own layout. The small layouts are declared above Layout
 * because static initialisers run in textual order; if one came later, it would still be null when
 * Layout is built.
 */
using CovertAction.Core;
using CovertAction.Core.Raid;
using CovertAction.Persistence.Layout;
using System;
using System.Collections.Generic;

namespace CovertAction.Persistence.Dgroup;

public static partial class TacDgroup
{
    /// <summary>
    /// Byte widths of one record of each kind; these match the sizes passed to the per-entity
    /// layout constructors, and several serve as array strides in Layout.
    /// </summary>
    private const int RoomTypeSize = 22;
    private const int ObjectTypeSize = 20;
    private const int RoomSize = 14;
    private const int DoorSize = 5;
    private const int BadGuySize = 28;
    private const int GrenadeSize = 10;
    private const int PointSize = 4;
    private const int AreaSize = 8;
    private const int NeighbourSize = 8;

    /// <summary>
    /// Declares a ten-byte record with no fields mapped, so the grenade entries in Layout occupy
    /// space without exposing any named values.
    /// </summary>
    private static StateLayout<Grenade> GrenadeLayout { get; } = new(1, 1, "grenade", 10);

    /// <summary>
    /// Each Field call gives a name, an accessor, a byte offset and a width, and each offset
    /// advances by the previous width, so fields 0, 2 and 4 here are consecutive two-byte values;
    /// Area is cast to int before it is stored.
    /// </summary>
    private static StateLayout<EquipNeighbour> NeighbourLayout { get; } =
        new StateLayout<EquipNeighbour>(1, 1, "neighbour", 8)
            .Field("Direction", x => x.Direction, 0, 2)
            .Field("Area", x => (int)x.Area, 2, 2)
            .Field("Unknown4", x => x.Unknown4, 4, 2);

    /// <summary>
    /// Two two-byte coordinates, X at offset 0 and Y at offset 2, fill the four bytes exactly.
    /// </summary>
    private static StateLayout<ScreenPoint> PointLayout { get; } =
        new StateLayout<ScreenPoint>(1, 1, "point", 4)
            .Field("X", x => x.X, 0, 2)
            .Field("Y", x => x.Y, 2, 2);

    /// <summary>
    /// Four two-byte values at offsets 0, 2, 4 and 6 fill eight bytes; each member is cast to int
    /// before it is stored.
    /// </summary>
    private static StateLayout<ScreenArea> AreaLayout { get; } =
        new StateLayout<ScreenArea>(1, 1, "area", 8)
            .Field("X", x => (int)x.X, 0, 2)
            .Field("Y", x => (int)x.Y, 2, 2)
            .Field("Width", x => (int)x.Width, 4, 2)
            .Field("Height", x => (int)x.Height, 6, 2);

    /// <summary>
    /// Public list of three integer pairs, each with a zero second element.
    /// </summary>
    public static IReadOnlyList<(int, int)> Scratch { get; } = [(0x87, 0x0), (0xCC, 0x0), (0x96, 0x0)];

    /// <summary>
    /// Thirteen two-byte fields fill 28 bytes; offsets 6 and 7 are skipped, so RemainingPoint at 4
    /// is followed directly by RoomType at 8.
    /// </summary>
    private static StateLayout<BadGuy> BadGuyLayout { get; } =
        new StateLayout<BadGuy>(2, 2, "bad_guy", 28)
            .Field("PlayerControlId", x => x.PlayerControlId, 0, 2)
            .Field("RemainingHealth", x => x.RemainingHealth, 2, 2)
            .Field("RemainingPoint", x => x.RemainingPoint, 4, 2)
            .Field("RoomType", x => x.RoomType, 8, 2)
            .Field("OriginalPoint", x => x.OriginalPoint, 10, 2)
            .Field("Instruction", x => x.Instruction, 12, 2)
            .Field("Target", x => x.Target, 14, 2)
            .Field("Association", x => x.Association, 16, 2)
            .Field("Follower", x => x.Follower, 18, 2)
            .Field("Health", x => x.Health, 20, 2)
            .Field("Equipment", x => x.Equipment, 22, 2)
            .Field("Appearance", x => x.Appearance, 24, 2)
            .Field("Loyalty", x => x.Loyalty, 26, 2);

    /// <summary>
    /// Area takes the first eight bytes as one field, then seven two-byte fields follow at offsets
    /// 8 to 20, giving 8 + 7 × 2 = 22 bytes.
    /// </summary>
    private static StateLayout<RoomType> RoomTypeLayout { get; } =
        new StateLayout<RoomType>(2, 2, "room_type", 22)
            .Field("Area", x => x.Area, 0, 8)
            .Field("Size", x => x.Size, 8, 2)
            .Field("Point", x => x.Point, 10, 2)
            .Field("CameraPoint", x => x.CameraPoint, 12, 2)
            .Field("Spawn", x => x.Spawn, 14, 2)
            .Field("Initial", x => x.Initial, 16, 2)
            .Field("Tacitcal", x => x.Tacitcal, 18, 2)
            .Field("Reinforcement", x => x.Reinforcement, 20, 2);

    /// <summary>
    /// Two eight-byte fields (Area at 0, Contents at 10) alternate with two two-byte fields
    /// (RoomIndex at 8, Container at 18), giving 20 bytes.
    /// </summary>
    private static StateLayout<ObjectType> ObjectTypeLayout { get; } =
        new StateLayout<ObjectType>(2, 2, "object_type", 20)
            .Field("Area", x => x.Area, 0, 8)
            .Field("RoomIndex", x => x.RoomIndex, 8, 2)
            .Field("Contents", x => x.Contents, 10, 8)
            .Field("Container", x => x.Container, 18, 2);

    /// <summary>
    /// Seven two-byte fields give 14 bytes; Type goes through Convert.ToInt32 so that a non-int
    /// value is stored as a number.
    /// </summary>
    private static StateLayout<Room> RoomLayout { get; } =
        new StateLayout<Room>(2, 2, "room", 14)
            .Field("Type", x => Convert.ToInt32(x.Type), 0, 2)
            .Field("Applicable", x => x.Applicable, 2, 2)
            .Field("LightSwitch", x => x.LightSwitch, 4, 2)
            .Field("DarkGrenade", x => x.DarkGrenade, 6, 2)
            .Field("FlashGrenade", x => x.FlashGrenade, 8, 2)
            .Field("GasGrenade", x => x.GasGrenade, 10, 2)
            .Field("Caltrop", x => x.Caltrop, 12, 2);

    /// <summary>
    /// Two two-byte fields plus one byte give the five-byte record; DoorSwitch is converted to an
    /// int and stored in that single byte at offset 4.
    /// </summary>
    private static StateLayout<Door> DoorLayout { get; } =
        new StateLayout<Door>(2, 2, "door", 5)
            .Field("Unknown1", x => x.Unknown1, 0, 2)
            .Field("Unknown2", x => x.Unknown2, 2, 2)
            .Field("DoorSwitch", x => Convert.ToInt32(x.DoorSwitch), 4, 1);

    /// <summary>
    /// Offsets are absolute positions within the 170166-byte record. Title starts at 0x0003, and
    /// Unknown101 and TotalPlayers are placed by adding the previous widths, so TotalPlayers lands
    /// at 0x0003 + 4 + 0x71 = 0x78. Each Array call passes an offset, an element count, a stride
    /// and the element layout's serialise and deserialise pair; Rooms, for example, holds 64
    /// entries of 14 bytes. Point is a single nested record, so it uses the Field overload with a
    /// serialiser pair instead of an array.
    /// </summary>
    public static StateLayout<RaidState> Layout { get; } =
        new StateLayout<RaidState>(0x20, 1, "TAC.DGR", 170166)
            .Field("Title", x => x.Title, 0x0003, 4)
            .Field("Unknown101", x => x.Unknown101, 0x0003 + 4, 0x71)
            .Field("TotalPlayers", x => x.TotalPlayers, 0x0003 + 4 + 0x71, 2)
            .Array("Rooms", x => x.Rooms, 0x00A2, 64, RoomLayout.Size, RoomLayout.Serialise, RoomLayout.Deserialise)
            .Array("Doors", x => x.Doors, 0x04E2, 113, DoorLayout.Size, DoorLayout.Serialise, DoorLayout.Deserialise)
            .Array("Stairs", x => x.Stairs, 0x0629, 126, DoorLayout.Size, DoorLayout.Serialise, DoorLayout.Deserialise)
            .Field("Unknown913", x => x.Unknown913, 0x06C7, 2)
            .Field("Unknown915", x => x.Unknown915, 0x06C9, 4)
            .Field("LightSwitch", x => x.LightSwitch, 0x06CD, 1)
            .Field("FlashGrenade", x => x.FlashGrenade, 0x06CE, 1)
            .Field("GasGrenade", x => x.GasGrenade, 0x06CF, 1)
            .Field("TotalRoomTypes", x => x.TotalRoomTypes, 0x06D0, 2)
            .Array("RoomTypes", x => x.RoomTypes, 0x06D2, 0xCE, RoomTypeSize, RoomTypeLayout.Serialise, RoomTypeLayout.Deserialise)
            .Field("TotalObjTypes", x => x.TotalObjTypes, 0x07A0, 2)
            .Array("ObjectTypes", x => x.ObjectTypes, 0x07A2, 0x1AC, ObjectTypeSize, ObjectTypeLayout.Serialise, ObjectTypeLayout.Deserialise)
            .Field("MapObjects", x => x.MapObjects, 0x094E, 512)
            .Field("HostageOffset", x => x.HostageOffset, 0x0B4E, 2)
            .Field("Unknown1110", x => x.Unknown1110, 0x0B50, 2)
            .Field("Unknown1112", x => x.Unknown1112, 0x0B52, 4)
            .Field("Unknown1116", x => x.Unknown1116, 0x0B56, 2)
            .Field("ObjectivesStolen", x => x.ObjectivesStolen, 0x0B58, 6)
            .Field("ObjectivesDestroyed", x => x.ObjectivesDestroyed, 0x0B5E, 6)
            .Field("Difficulty", x => x.Difficulty, 0x0B64, 1)
            .Field("LargestSide", x => x.LargestSide, 0x0B65, 2)
            .Array("Grenades", x => x.Grenades, 0x0B67, 8, GrenadeSize, GrenadeLayout.Serialise, GrenadeLayout.Deserialise)
            .Field("Point", x => x.Point, 0x0B9B, 4, PointLayout.Serialise, PointLayout.Deserialise)
            .Array("People", x => x.People, 0x0B9F, 35, BadGuySize, BadGuyLayout.Serialise, BadGuyLayout.Deserialise)
            .Array("Containers", x => x.Containers, 0x0EE7, 28, Containers.Size, Containers.Serialise, Containers.Deserialise)
            .Array("Neighbours", x => x.Neighbours, 0x0F4F, 4, NeighbourSize, NeighbourLayout.Serialise, NeighbourLayout.Deserialise)
            .Field("Unknown1F4F", x => x.Unknown1F4F, 0x0F97, 3)
            .Field("Scratch1", x => x.Scratch1, 0x0F9A, 2)
            .Field("Scratch2", x => x.Scratch2, 0x0F9C, 2)
            .Field("Scratch3", x => x.Scratch3, 0x0F9E, 2)
            .Field("Flags", x => x.Flags, 0x0FA0, 46)
            .Field("Unknown1332", x => x.Unknown1332, 0x0FCE, 2)
            .Field("Unknown1334", x => x.Unknown1334, 0x0FD0, 2)
            .Field("Unknown1336", x => x.Unknown1336, 0x0FD2, 84)
            .Field("Evidences", x => x.Evidences, 0x102A, 1)
            .Field("Unknown1431", x => x.Unknown1431, 0x102F, 87)
            .Array("PersonAreas", x => x.PersonAreas, 0x1086, 35, AreaSize, AreaLayout.Serialise, AreaLayout.Deserialise)
            .Array("RoomAreas", x => x.RoomAreas, 0x128B, 64, AreaSize, AreaLayout.Serialise, AreaLayout.Deserialise)
            .Array("ObjectAreas", x => x.ObjectAreas, 0x148B, 42, AreaSize, AreaLayout.Serialise, AreaLayout.Deserialise)
            .Field("Unknown1625", x => x.Unknown1625, 0x16E5, 2)
            .Array("ObjectAreas2", x => x.ObjectAreas2, 0x16E7, 0x10, AreaSize, AreaLayout.Serialise, AreaLayout.Deserialise)
            .Array("DoorAreas", x => x.DoorAreas, 0x1897, 113, AreaSize, AreaLayout.Serialise, AreaLayout.Deserialise)
            .Array("StairArea", x => x.StairArea, 0x1A0E, 126, AreaSize, AreaLayout.Serialise, AreaLayout.Deserialise)
            .Field("Unknown1E68", x => x.Unknown1E68, 0x1B86, 2);
}
