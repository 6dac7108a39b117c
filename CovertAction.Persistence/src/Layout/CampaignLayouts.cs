/*
 * Describes the fixed binary shape of each campaign record as a StateLayout, one per record type.
 * Each layout is built once into a static get-only property and shared by every caller. A layout
 * is assembled by chaining field entries. Each entry gives a byte offset, a width where needed, a
 * label carrying the hex offset, and delegates that move the value between the record object and
 * that slot. The entries of each layout run back to back from offset zero, so the last one ends
 * exactly at the matching size constant.
 */
using CovertAction.Core.Records;

namespace CovertAction.Persistence.Layout;

/// <summary>
/// Reference per-record <see cref="StateLayout{T}"/> instances covering every
/// CampaignState record at its <c>oldstate.h</c> offsets ("+0xNN"
/// annotations).
/// </summary>
public static class CampaignLayouts
{
    /// <summary>
    /// Record sizes in bytes, each equal to the end of the last field in its layout below; for
    /// example, City ends with the one-byte geoY at 33, giving 34. Of these constants, the layouts
    /// use only MacGuffinsSize.
    /// </summary>
    public const int CitySize = 34;
    public const int OrgSize = 36;
    public const int PersonSize = 16;
    public const int ActivitySize = 48;
    public const int Activity2Size = 6;
    public const int EventSize = 44;
    public const int LocationSize = 12;
    public const int ClueSize = 12;
    public const int SynopsisSize = 14;
    public const int MacGuffinsSize = 18;
    public const int PlotSize = 654;

    /// <summary>
    /// Two 12-byte text fields fill bytes 0 to 23, four 16-bit values fill 24 to 31, and two single
    /// bytes end the record at 33. GeoX and GeoY are bytes on the record but pass through signed
    /// Char entries, so their bit pattern is reinterpreted each way: a stored 200 is read as -56
    /// and written back as 200.
    /// </summary>
    public static StateLayout<City> City { get; } = new StateLayout<City>("City")
        .Text(0, 12, "+0x00 name", r => r.Name, (r, v) => r.Name = v)
        .Text(12, 12, "+0x0c name2", r => r.Name2, (r, v) => r.Name2 = v)
        .Int16(24, "+0x18 climate", r => r.Climate, (r, v) => r.Climate = v)
        .Int16(26, "+0x1a police", r => r.Police, (r, v) => r.Police = v)
        .Int16(28, "+0x1c OrgClues", r => r.OrgClues, (r, v) => r.OrgClues = v)
        .Int16(30, "+0x1e clued", r => r.Clued, (r, v) => r.Clued = v)
        .Char(32, "+0x20 geoX", r => (sbyte)r.GeoX, (r, v) => r.GeoX = (byte)v)
        .Char(33, "+0x21 geoY", r => (sbyte)r.GeoY, (r, v) => r.GeoY = (byte)v);

    /// <summary>
    /// The 6-byte short name and the 20-byte name end at 26, and four 16-bit values follow. Race
    /// and race_hi take the last two bytes as separate one-byte entries, not as one Int16.
    /// </summary>
    public static StateLayout<Org> Org { get; } = new StateLayout<Org>("Org")
        .Text(0, 6, "+0x00 sname", r => r.Sname, (r, v) => r.Sname = v)
        .Text(6, 20, "+0x06 name", r => r.Name, (r, v) => r.Name = v)
        .Int16(26, "+0x1a climate", r => r.Climate, (r, v) => r.Climate = v)
        .Int16(28, "+0x1c size", r => r.Size, (r, v) => r.Size = v)
        .Int16(30, "+0x1e covert", r => r.Covert, (r, v) => r.Covert = v)
        .Int16(32, "+0x20 clues", r => r.Clues, (r, v) => r.Clues = v)
        .Char(34, "+0x22 race", r => r.Race, (r, v) => r.Race = v)
        .Char(35, "+0x23 race_hi", r => r.RaceHi, (r, v) => r.RaceHi = v);

    /// <summary>
    /// Eight consecutive 16-bit values, two bytes apart, make up the 16-byte record.
    /// </summary>
    public static StateLayout<Person> Person { get; } = new StateLayout<Person>("Person")
        .Int16(0, "+0x00 org", r => r.Org, (r, v) => r.Org = v)
        .Int16(2, "+0x02 face", r => r.Face, (r, v) => r.Face = v)
        .Int16(4, "+0x04 loc", r => r.Loc, (r, v) => r.Loc = v)
        .Int16(6, "+0x06 clues", r => r.Clues, (r, v) => r.Clues = v)
        .Int16(8, "+0x08 role", r => r.Role, (r, v) => r.Role = v)
        .Int16(10, "+0x0a rknown", r => r.Rknown, (r, v) => r.Rknown = v)
        .Int16(12, "+0x0c intel", r => r.Intel, (r, v) => r.Intel = v)
        .Int16(14, "+0x0e alert", r => r.Alert, (r, v) => r.Alert = v);

    /// <summary>
    /// The 32-byte name sits between two 16-bit fields at 0 and 2 and six more that run from 36 to
    /// 47.
    /// </summary>
    public static StateLayout<Activity> Activity { get; } = new StateLayout<Activity>("Activity")
        .Int16(0, "+0x00 who", r => r.Who, (r, v) => r.Who = v)
        .Int16(2, "+0x02 cover", r => r.Cover, (r, v) => r.Cover = v)
        .Text(4, 32, "+0x04 name", r => r.Name, (r, v) => r.Name = v)
        .Int16(36, "+0x24 key", r => r.Key, (r, v) => r.Key = v)
        .Int16(38, "+0x26 status", r => r.Status, (r, v) => r.Status = v)
        .Int16(40, "+0x28 clued", r => r.Clued, (r, v) => r.Clued = v)
        .Int16(42, "+0x2a ctype", r => r.Ctype, (r, v) => r.Ctype = v)
        .Int16(44, "+0x2c rank", r => r.Rank, (r, v) => r.Rank = v)
        .Int16(46, "+0x2e dummy", r => r.Dummy, (r, v) => r.Dummy = v);

    /// <summary>
    /// Three 16-bit values fill the 6-byte record.
    /// </summary>
    public static StateLayout<Activity2> Activity2 { get; } = new StateLayout<Activity2>("Activity2")
        .Int16(0, "+0x00 chron", r => r.Chron, (r, v) => r.Chron = v)
        .Int16(2, "+0x02 intel", r => r.Intel, (r, v) => r.Intel = v)
        .Int16(4, "+0x04 firstwho", r => r.Firstwho, (r, v) => r.Firstwho = v);

    /// <summary>
    /// Like Org, this layout maps a two-byte slot as the separate one-byte entries act and act_hi,
    /// here at the start of the record. The 32-byte name spans bytes 6 to 37.
    /// </summary>
    public static StateLayout<Event> Event { get; } = new StateLayout<Event>("Event")
        .Char(0, "+0x00 act", r => r.Act, (r, v) => r.Act = v)
        .Char(1, "+0x01 act_hi", r => r.ActHi, (r, v) => r.ActHi = v)
        .Int16(2, "+0x02 chron", r => r.Chron, (r, v) => r.Chron = v)
        .Int16(4, "+0x04 synch", r => r.Synch, (r, v) => r.Synch = v)
        .Text(6, 32, "+0x06 name", r => r.Name, (r, v) => r.Name = v)
        .Int16(38, "+0x26 status", r => r.Status, (r, v) => r.Status = v)
        .Int16(40, "+0x28 macguff", r => r.Macguff, (r, v) => r.Macguff = v)
        .Int16(42, "+0x2a VP", r => r.VP, (r, v) => r.VP = v);

    /// <summary>
    /// Four 16-bit values fill bytes 0 to 7, and the unsigned 32-bit seen value takes 8 to 11.
    /// </summary>
    public static StateLayout<Location> Location { get; } = new StateLayout<Location>("Location")
        .Int16(0, "+0x00 org", r => r.Org, (r, v) => r.Org = v)
        .Int16(2, "+0x02 loc", r => r.Loc, (r, v) => r.Loc = v)
        .Int16(4, "+0x04 clues", r => r.Clues, (r, v) => r.Clues = v)
        .Int16(6, "+0x06 tapped", r => r.Tapped, (r, v) => r.Tapped = v)
        .UInt32(8, "+0x08 seen", r => r.Seen, (r, v) => r.Seen = v);

    /// <summary>
    /// Two one-byte entries come before five 16-bit values: 2 + 5 × 2 = 12 bytes.
    /// </summary>
    public static StateLayout<Clue> Clue { get; } = new StateLayout<Clue>("Clue")
        .Char(0, "+0x00 sorg", r => r.Sorg, (r, v) => r.Sorg = v)
        .Char(1, "+0x01 sloc", r => r.Sloc, (r, v) => r.Sloc = v)
        .Int16(2, "+0x02 act", r => r.Act, (r, v) => r.Act = v)
        .Int16(4, "+0x04 info1", r => r.Info1, (r, v) => r.Info1 = v)
        .Int16(6, "+0x06 key1", r => r.Key1, (r, v) => r.Key1 = v)
        .Int16(8, "+0x08 info2", r => r.Info2, (r, v) => r.Info2 = v)
        .Int16(10, "+0x0a key2", r => r.Key2, (r, v) => r.Key2 = v);

    /// <summary>
    /// Five 16-bit values fill bytes 0 to 9, and four single bytes fill 10 to 13.
    /// </summary>
    public static StateLayout<Synopsis> Synopsis { get; } = new StateLayout<Synopsis>("Synopsis")
        .Int16(0, "+0x00 type", r => r.Type, (r, v) => r.Type = v)
        .Int16(2, "+0x02 time", r => r.Time, (r, v) => r.Time = v)
        .Int16(4, "+0x04 data", r => r.Data, (r, v) => r.Data = v)
        .Int16(6, "+0x06 clues", r => r.Clues, (r, v) => r.Clues = v)
        .Int16(8, "+0x08 alert", r => r.Alert, (r, v) => r.Alert = v)
        .Char(10, "+0x0a who", r => r.Who, (r, v) => r.Who = v)
        .Char(11, "+0x0b loc", r => r.Loc, (r, v) => r.Loc = v)
        .Char(12, "+0x0c who2", r => r.Who2, (r, v) => r.Who2 = v)
        .Char(13, "+0x0d loc2", r => r.Loc2, (r, v) => r.Loc2 = v);

    /// <summary>
    /// The name width is derived from the size, 18 - 2 = 16 bytes, which leaves offsets 16 and 17
    /// for the two one-byte fields. Those two offsets are fixed literals. Changing MacGuffinsSize
    /// therefore resizes the name without moving type and who, so the fields would no longer meet
    /// end to end.
    /// </summary>
    public static StateLayout<MacGuffins> MacGuffins { get; } = new StateLayout<MacGuffins>("MacGuffins")
        .Text(0, MacGuffinsSize - 2, "+0x00 name", r => r.Name, (r, v) => r.Name = v)
        .Char(16, "+0x10 type", r => r.Type, (r, v) => r.Type = v)
        .Char(17, "+0x11 who", r => r.Who, (r, v) => r.Who = v);

    /// <summary>
    /// This is the largest layout. City, object, object2 and the 512-byte history are Bytes entries
    /// that take only a getter, reading the record's byte storage. Every other entry also has a
    /// setter. History covers 138 to 649 (0x8a plus 512 is 0x28a), so bigs, a 32-bit value at 650,
    /// ends the record at 654.
    /// </summary>
    public static StateLayout<Plot> Plot { get; } = new StateLayout<Plot>("Plot")
        .Int16(0, "+0x00 type", r => r.Type, (r, v) => r.Type = v)
        .Int16(2, "+0x02 done", r => r.Done, (r, v) => r.Done = v)
        .Int16(4, "+0x04 clues", r => r.Clues, (r, v) => r.Clues = v)
        .Int16(6, "+0x06 BigOrg", r => r.BigOrg, (r, v) => r.BigOrg = v)
        .Int16(8, "+0x08 BigLoc", r => r.BigLoc, (r, v) => r.BigLoc = v)
        .Int16(10, "+0x0a BigFace", r => r.BigFace, (r, v) => r.BigFace = v)
        .Int16(12, "+0x0c BigIndex", r => r.BigIndex, (r, v) => r.BigIndex = v)
        .Int16(14, "+0x0e index", r => r.Index, (r, v) => r.Index = v)
        .Int16(16, "+0x10 crime", r => r.Crime, (r, v) => r.Crime = v)
        .Int16(18, "+0x12 World", r => r.World, (r, v) => r.World = v)
        .Int16(20, "+0x14 VPs", r => r.VPs, (r, v) => r.VPs = v)
        .Int16(22, "+0x16 ncase", r => r.Ncase, (r, v) => r.Ncase = v)
        .Int16(24, "+0x18 date", r => r.Date, (r, v) => r.Date = v)
        .Bytes(26, 12, "+0x1a city", r => r.City.Bytes)
        .Int16(38, "+0x26 rank", r => r.Rank, (r, v) => r.Rank = v)
        .Int16(40, "+0x28 dummy", r => r.Dummy, (r, v) => r.Dummy = v)
        .Bytes(42, 40, "+0x2a object", r => r.Object.Bytes)
        .Bytes(82, 40, "+0x52 object2", r => r.Object2.Bytes)
        .Text(122, 16, "+0x7a handle", r => r.Handle, (r, v) => r.Handle = v)
        .Bytes(138, 512, "+0x8a history", r => r.History)
        .UInt32(650, "+0x28a bigs", r => r.Bigs, (r, v) => r.Bigs = v);
}
