/*
 * Registers, for three sets of DS addresses, where each piece of campaign state lies in the bytes
 * copied to SAVE*.GAM, declaring each piece as a field on a caller's StateLayout. AddFinal, AddTac
 * and AddBug all hand their address set to one private Add. Add walks the scalars, the record
 * tables, the two Active arrays, the hand-off values and the strings in that order, and names each
 * field after its DS address. Each registration first passes an overlap test against the fields
 * the layout already holds, so an address that is already claimed is skipped rather than declared
 * twice. The Scratch lists give each set's four-byte far-pointer range at ChunkPointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;

namespace CovertAction.Persistence.Layout;

/// <summary>
/// The bytes of DS that are written to SAVE*.GAM, as a declared tree.
///
/// <para>
/// Every field carries the <c>DS:xxxx</c> address of what it is.
/// </para>
/// </summary>
public static class CampaignCopyLayout
{
    /// <summary>
    /// Adds the fields at the Final addresses and returns the same layout instance it was given, so
    /// the call can be chained.
    /// </summary>
    public static StateLayout<TState> AddFinal<TState>(StateLayout<TState> layout) where TState : class, ICampaignCopy =>
        Add(layout, Final);

    /// <summary>
    /// Same as AddFinal, but with the Tac address set.
    /// </summary>
    public static StateLayout<TState> AddTac<TState>(StateLayout<TState> layout) where TState : class, ICampaignCopy =>
        Add(layout, Tac);

    /// <summary>
    /// Same as AddFinal, but with the Bug address set.
    /// </summary>
    public static StateLayout<TState> AddBug<TState>(StateLayout<TState> layout) where TState : class, ICampaignCopy =>
        Add(layout, Bug);

    /// <summary>
    /// Each set holds DS offsets only. Sizes and counts come from the constants below and from
    /// CampaignLayouts, so the three sets share one field tree and differ only in where each field
    /// starts.
    /// </summary>
    private static readonly Addresses Final = new(
        InCity: 0xAE36, AtLoc: 0xB374, Status: 0x8090, TheCrime: 0x9E90, TheOrg1: 0x9E94,
        TheOrg2: 0x9E98, TheCity1: 0x96DA, TheCity2: 0x96DC, Gtime: 0x7DF0, Nperson: 0x84B6,
        Nloc: 0x96D0, ChronTime: 0x96D2, MacGuffin: 0xB07E, Diff: 0x7DE6, TheSeed: 0x9E8A,
        NACTIVITY: 0x9FA2, NEVENT: 0x9E88, Sprung: 0x1548, GMode: 0xAE2C, CGA: 0x8092,
        NextSyn: 0x96CA, Doubles: 0x9FA0, InterPol: 0xAE78, Skills: 0xA7B2, Alerted: 0x9F8C,
        Pl: 0x7DF2, Ac: 0x9FA6, Ac2: 0xAD6C, Ev: 0x8BCA, Ct: 0x8294, Org: 0xA7BE, Ps: 0x188,
        Lc: 0x588, Cl: 0x1188, Sn: 0x84B8, Mc: 0xAC20, Active: 0xAE38, SharedCursor: 0x5E0C,
        StateHandle: 0x5E0E, ChunkPointer: 0x5DF8, StrEnvSve: 0x4A30, StrEnvSveRead: 0x4A38,
        StrFileError: 0x4A40, StrFileErrorEnd: 0x4A4D);

    /// <summary>
    /// The same fields at Tac's offsets. As in Final, the strings are packed back to back: 0x36FC +
    /// 8 = 0x3704, 0x3704 + 8 = 0x370C, and 0x370C + 13 = 0x3719.
    /// </summary>
    private static readonly Addresses Tac = new(
        InCity: 0xCBBA, AtLoc: 0xD48A, Status: 0x9B68, TheCrime: 0xBB7E, TheOrg1: 0xBB84,
        TheOrg2: 0xBB88, TheCity1: 0xB918, TheCity2: 0xB94A, Gtime: 0x91E8, Nperson: 0xA1E2,
        Nloc: 0xB400, ChronTime: 0xB404, MacGuffin: 0xCE00, Diff: 0x91E0, TheSeed: 0xBB74,
        NACTIVITY: 0xBDF2, NEVENT: 0xBB68, Sprung: 0x1ABE, GMode: 0xCBAE, CGA: 0x9B6C,
        NextSyn: 0xB3F0, Doubles: 0xBDF0, InterPol: 0xCBFC, Skills: 0xC600, Alerted: 0xBDE0,
        Pl: 0x98D8, Ac: 0xBDF6, Ac2: 0xCAEA, Ev: 0xA8F0, Ct: 0x9E18, Org: 0xC604, Ps: 0x6FE,
        Lc: 0xAFE, Cl: 0x16FE, Sn: 0xA1E6, Mc: 0xC99E, Active: 0xCBBC, SharedCursor: 0x7378,
        StateHandle: 0x737A, ChunkPointer: 0x7364, StrEnvSve: 0x36FC, StrEnvSveRead: 0x3704,
        StrFileError: 0x370C, StrFileErrorEnd: 0x3719);

    /// <summary>
    /// The same fields at Bug's offsets. The string spacing matches the other sets, for example
    /// 0x2E64 + 13 = 0x2E71.
    /// </summary>
    private static readonly Addresses Bug = new(
        InCity: 0x8C0E, AtLoc: 0x8FD8, Status: 0x5C26, TheCrime: 0x7640, TheOrg1: 0x7644,
        TheOrg2: 0x764A, TheCity1: 0x7270, TheCity2: 0x7272, Gtime: 0x594A, Nperson: 0x6054,
        Nloc: 0x7268, ChronTime: 0x726A, MacGuffin: 0x8E54, Diff: 0x1652, TheSeed: 0x763A,
        NACTIVITY: 0x77B0, NEVENT: 0x7638, Sprung: 0x1532, GMode: 0x8438, CGA: 0x5C2C,
        NextSyn: 0x7260, Doubles: 0x77AC, InterPol: 0x8C50, Skills: 0x7FBE, Alerted: 0x779C,
        Pl: 0x5992, Ac: 0x77B4, Ac2: 0x8378, Ev: 0x6760, Ct: 0x5E32, Org: 0x7FC0, Ps: 0x172,
        Lc: 0x572, Cl: 0x1172, Sn: 0x6058, Mc: 0x822C, Active: 0x8C10, SharedCursor: 0x3AE2,
        StateHandle: 0x3AE4, ChunkPointer: 0x3ACE, StrEnvSve: 0x2E54, StrEnvSveRead: 0x2E5C,
        StrFileError: 0x2E64, StrFileErrorEnd: 0x2E71);

    /// <summary>
    /// Static initializers run in textual order, so these must stay below the address sets. Moved
    /// above them, Scratch would receive a null record and throw on reading ChunkPointer.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> FinalScratch { get; } = Scratch(Final);

    public static IReadOnlyList<(int Start, int End)> TacScratch { get; } = Scratch(Tac);

    public static IReadOnlyList<(int Start, int End)> BugScratch { get; } = Scratch(Bug);

    private sealed record Addresses(
        int InCity, int AtLoc, int Status, int TheCrime, int TheOrg1, int TheOrg2,
        int TheCity1, int TheCity2, int Gtime, int Nperson, int Nloc, int ChronTime,
        int MacGuffin, int Diff, int TheSeed, int NACTIVITY, int NEVENT, int Sprung,
        int GMode, int CGA, int NextSyn, int Doubles, int InterPol, int Skills, int Alerted,
        int Pl, int Ac, int Ac2, int Ev, int Ct, int Org, int Ps, int Lc, int Cl, int Sn,
        int Mc, int Active, int SharedCursor, int StateHandle, int ChunkPointer,
        int StrEnvSve, int StrEnvSveRead, int StrFileError, int StrFileErrorEnd);

    /// <summary>
    /// CastCapacity is the slot count of ac and ac2. Add also uses it as a byte distance: 16 Int16
    /// values of Active take 32 bytes.
    /// </summary>
    private const int CastCapacity = 32, EventCapacity = 64;
    /// <summary>
    /// Byte lengths of the fixed-size strings and of the far pointer. The gaps between the string
    /// addresses equal these lengths, for example Final 0x4A40 + 13 = 0x4A4D.
    /// </summary>
    private const int EnvSveBytes = 8, FileErrorBytes = 13, LineBreakBytes = 2, FarPointerBytes = 4;

    /// <summary>
    /// Gives one range starting at ChunkPointer and spanning four bytes, for Final (0x5DF8,
    /// 0x5DFC). Add never declares ChunkPointer as a field.
    /// </summary>
    private static IReadOnlyList<(int Start, int End)> Scratch(Addresses at) =>
        [(at.ChunkPointer, at.ChunkPointer + FarPointerBytes)];

    private static StateLayout<TState> Add<TState>(StateLayout<TState> layout, Addresses at) where TState : class, ICampaignCopy
    {
        // The small, scalar half.
        Int16(at.InCity, "InCity", state => state.InCity, (state, value) => state.InCity = value);
        Int16(at.AtLoc, "AtLoc", state => state.AtLoc, (state, value) => state.AtLoc = value);
        // Status is written as its Int16 value and read back as Options.
        Int16(at.Status, "Status", state => (short)state.Status, (state, value) => state.Status = (Options)value);
        Int16(at.TheCrime, "TheCrime", state => state.TheCrime, (state, value) => state.TheCrime = value);
        Int16(at.TheOrg1, "TheOrg1", state => state.TheOrg1, (state, value) => state.TheOrg1 = value);
        Int16(at.TheOrg2, "TheOrg2", state => state.TheOrg2, (state, value) => state.TheOrg2 = value);
        Int16(at.TheCity1, "TheCity1", state => state.TheCity1, (state, value) => state.TheCity1 = value);
        Int16(at.TheCity2, "TheCity2", state => state.TheCity2, (state, value) => state.TheCity2 = value);
        Int16(at.Gtime, "Gtime", state => state.Gtime, (state, value) => state.Gtime = value);
        Int16(at.Nperson, "Nperson", state => state.Nperson, (state, value) => state.Nperson = value);
        Int16(at.Nloc, "Nloc", state => state.Nloc, (state, value) => state.Nloc = value);
        Int16(at.ChronTime, "ChronTime", state => state.ChronTime, (state, value) => state.ChronTime = value);
        Int16(at.MacGuffin, "MacGuffin", state => state.MacGuffin, (state, value) => state.MacGuffin = value);
        Int16(at.Diff, "diff", state => state.Diff, (state, value) => state.Diff = value);
        Int16(at.TheSeed, "TheSeed", state => state.TheSeed, (state, value) => state.TheSeed = value);
        Int16(at.NACTIVITY, "NACTIVITY", state => state.NACTIVITY, (state, value) => state.NACTIVITY = value);
        Int16(at.NEVENT, "NEVENT", state => state.NEVENT, (state, value) => state.NEVENT = value);
        Int16(at.Sprung, "Sprung", state => state.Sprung, (state, value) => state.Sprung = value);
        // GMode and CGA are single bytes, so each needs only its own byte to be free.
        if (Fits(at.GMode, 1)) { layout.Char(at.GMode, Address<TState>(at.GMode, "GMode"), state => state.GMode, (state, value) => state.GMode = value); }
        if (Fits(at.CGA, 1)) { layout.Flag(at.CGA, Address<TState>(at.CGA, "CGA"), state => state.CGA, (state, value) => state.CGA = value); }
        Int16(at.NextSyn, "NextSyn", state => state.NextSyn, (state, value) => state.NextSyn = value);
        Int16(at.Doubles, "Doubles", state => state.Doubles, (state, value) => state.Doubles = value);
        Int16(at.InterPol, "InterPol", state => state.InterPol, (state, value) => state.InterPol = value);
        Int16(at.Skills, "skills", state => state.Skills, (state, value) => state.Skills = value);
        Int16(at.Alerted, "Alerted", state => state.Alerted, (state, value) => state.Alerted = value);

        // The tables. 32 activities of 48 bytes, 32 of 6, 64 events of 44.
        if (Fits(at.Pl, CampaignLayouts.PlotSize)) { layout.Part(at.Pl, Address<TState>(at.Pl, "pl"), CampaignLayouts.Plot, state => state.Pl); }
        Table(at.Ac, "ac", CastCapacity, CampaignLayouts.ActivitySize, CampaignLayouts.Activity, state => state.Ac);
        Table(at.Ac2, "ac2", CastCapacity, CampaignLayouts.Activity2Size, CampaignLayouts.Activity2, state => state.Ac2);
        Table(at.Ev, "ev", EventCapacity, CampaignLayouts.EventSize, CampaignLayouts.Event, state => state.Ev);
        Table(at.Ct, "ct", 16, CampaignLayouts.CitySize, CampaignLayouts.City, state => state.Ct);
        Table(at.Org, "org", 16, CampaignLayouts.OrgSize, CampaignLayouts.Org, state => state.Org);
        Table(at.Ps, "ps", EventCapacity, CampaignLayouts.PersonSize, CampaignLayouts.Person, state => state.Ps);
        Table(at.Lc, "lc", 256, CampaignLayouts.LocationSize, CampaignLayouts.Location, state => state.Lc);
        Table(at.Cl, "cl", 80, CampaignLayouts.ClueSize, CampaignLayouts.Clue, state => state.Cl);
        Table(at.Sn, "sn", 128, CampaignLayouts.SynopsisSize, CampaignLayouts.Synopsis, state => state.Sn);
        Table(at.Mc, "mc", 4, CampaignLayouts.MacGuffinsSize, CampaignLayouts.MacGuffins, state => state.Mc);
        // The organisations' 16 counters start 32 bytes after Active,
        // right after its first 16 Int16 values. In Final, 0xAE38 + 32 = 0xAE58.
        int orgCountersAddress = at.Active + CastCapacity;
        // The two halves are guarded separately, so either one can be added without the other. In
        // Tac, Active is 0xCBBC and the counters start at 0xCBDC.
        if (Fits(at.Active))
        {
            layout.Int16Array(at.Active, 16, Address<TState>(at.Active, "active"), state => state.Active);
        }
        // Like Active, this test checks only the first byte of the 32-byte array.
        if (Fits(orgCountersAddress))
        {
            layout.Int16Array(orgCountersAddress, 16, Address<TState>(orgCountersAddress, "active, the organisations' half"), state => state.OrgCounters);
        }
        Int16(at.SharedCursor, "shared_cursor", s => s.HandOff.SharedCursor, (s, v) => s.HandOff.SharedCursor = v);
        Int16(at.StateHandle, "state_handle", s => s.HandOff.StateHandle, (s, v) => s.HandOff.StateHandle = v);

        // The strings.
        Text(at.StrEnvSve, EnvSveBytes, "\"env.sve\" (written)", state => state.HandOff.StrEnvSve, (state, value) => state.HandOff.StrEnvSve = value);
        // The read copy of "env.sve" follows the written copy directly: Final 0x4A30 + 8 = 0x4A38.
        Text(at.StrEnvSveRead, EnvSveBytes, "\"env.sve\" (read)", state => state.HandOff.StrEnvSveRead, (state, value) => state.HandOff.StrEnvSveRead = value);
        Text(at.StrFileError, FileErrorBytes, "\"File Error: \"", state => state.HandOff.StrFileError, (state, value) => state.HandOff.StrFileError = value);
        // The two-byte line break starts exactly where the 13-byte "File Error: " text ends.
        Text(at.StrFileErrorEnd, LineBreakBytes, "the error box's line break", state => state.HandOff.StrFileErrorEnd, (state, value) => state.HandOff.StrFileErrorEnd = value);
        // Returning the same instance lets AddFinal and the others hand it straight back to their
        // callers.
        return layout;

        // Two ranges overlap when each starts before the other ends. Take an existing field at
        // 0x100 of length 2: a candidate at 0x101 overlaps because 0x101 < 0x102 and 0x100 <
        // 0x102. A candidate at 0x102 fits because 0x102 < 0x102 is false. With the default length
        // of 1, only the byte at the address is tested.
        bool Fits(int address, int length = 1) =>
            !layout.Fields.Any(field => address < field.Offset + field.Length && field.Offset < address + length);

        // Wraps layout.Int16 so that each scalar is skipped without notice when its first byte
        // already belongs to another field.
        void Int16(int address, string name, Func<TState, short> get, Action<TState, short> set)
        {
            if (Fits(address)) { layout.Int16(address, Address<TState>(address, name), get, set); }
        }

        // The test covers only the first byte of the string, not its full length.
        void Text(int address, int length, string name, Func<TState, string> get, Action<TState, string> set)
        {
            if (Fits(address)) { layout.Text(address, length, Address<TState>(address, name), get, set); }
        }

        void Table<TRecord>(
            int address, string name, int count, int size, StateLayout<TRecord> record, Func<TState, TRecord[]> table)
            where TRecord : class
        {
            // The whole span of count × size bytes must be free. If any byte of it overlaps, none
            // of the table's slots are added.
            if (!Fits(address, size * count)) { return; }
            for (int index = 0; index < count; index++)
            {
                // A for loop shares one index variable across all iterations. Copying it gives
                // each getter lambda its own slot; without the copy, every lambda would read the
                // final value, count.
                int slot = index;
                // Slot n starts at address + size × n, but its name keeps the table's base
                // address. For example, Final's third ps entry is named "DS:0188 ps[2]" at
                // whatever offset 0x188 + 2 × size gives.
                layout.Part(address + (size * slot), Address<TState>(address, $"{name}[{slot}]"), record, state => table(state)[slot]);
            }
        }
    }

    /// <summary>Field names are unique: a name is the address, written in the formats.</summary>
    internal static string Address<TState>(int address, string name) where TState : class, ICampaignCopy =>
        $"DS:{address:x4} {name}";
}
