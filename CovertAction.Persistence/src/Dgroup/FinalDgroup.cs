/*
 * Maps the Final game's data segment onto a FinalState object: each builder call on StateLayout
 * ties a segment offset to a state field, so one layout describes where every word, text, record
 * and pointer lives. Build registers campaign record tables, scalar words, fixed strings and the
 * pointer tables that lead to those strings, mostly through the Records, TextTable and Rows
 * helpers. Its result is kept in Layout. Smaller layouts for fame entries and plot definitions are
 * built the same way and nested as parts. ReadWord, ReadRecords and RecordBytes move a single word
 * or a record table through a caller's read callback, or into a plain byte array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using CovertAction.Core;
using CovertAction.Core.Records;
using CovertAction.Core.Final;
using CovertAction.Core.Shared;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// The Final game's DGROUP layout.
/// </summary>
public static class FinalDgroup
{
    /// <summary>Size of one <c>fame_entry</c> (the decompiled data's pitch).</summary>
    public const int FameEntrySize = 44;

    /// <summary>
    /// Start of the plot catalog. Build places plot i at PlotsAt + PlotSize × i for 16 plots, so
    /// plot 1 sits at 0x1e9e + 0x4a = 0x1ee8.
    /// </summary>
    private const int PlotsAt = 0x1e9e;
    /// <summary>
    /// Matches the extent of BuildPlot's fields: 0x2a bytes of fixed fields plus 8 items × 4 bytes
    /// of text pointers ends at 0x4a. Changing either side alone would make plots overlap or leave
    /// gaps.
    /// </summary>
    private const int PlotSize = 0x4a;
    /// <summary>
    /// Twelve 4-byte month names run from here, and Build computes month i's text as MonthNameTexts
    /// + 4 × i. Month 2, for example, is at 0x354e.
    /// </summary>
    private const int MonthNameTexts = 0x3546;
    /// <summary>
    /// Seven 8-byte variable name slots start here, and slot i is at VariableNameTexts + 8 × i.
    /// Their pointer table at 0x3eca is registered in the same loop.
    /// </summary>
    private const int VariableNameTexts = 0x3da8;
    /// <summary>
    /// Used twice: as the start of the 8-entry rank pointer table passed to TextTable, and as the
    /// end of the last clue label text. Moving it therefore changes the length of clue label 63.
    /// </summary>
    private const int RankNames = 0x3ae0;   // 8 nul-terminated job names

    /// <summary>
    /// The fields add up to 2 + 32 + 5 × 2 = 44 bytes, matching FameEntrySize.
    /// </summary>
    public static StateLayout<FameEntry> FameEntry { get; } = new StateLayout<FameEntry>("fame_entry")
        .Int16(0, "+0x00 score", r => r.Score, (r, v) => r.Score = v)
        .Text(2, 32, "+0x02 name", r => r.Name, (r, v) => r.Name = v)
        .Int16(34, "+0x22 level", r => r.Level, (r, v) => r.Level = v)
        .Int16(36, "+0x24 plot", r => r.Plot, (r, v) => r.Plot = v)
        .Int16(38, "+0x26 variant", r => r.Variant, (r, v) => r.Variant = v)
        .Int16(40, "+0x28 ep", r => r.Ep, (r, v) => r.Ep = v)
        .Int16(42, "+0x2a month", r => r.Month, (r, v) => r.Month = v);

    /// <summary>
    /// Start offsets of 64 clue label texts, read as 8 kinds × 8 variants in order. No lengths are
    /// stored, so Build takes each length as the next start minus this one. For example, entry 8 is
    /// 14566 − 14552 = 14 bytes, and the last entry ends at RankNames (0x3ae0 = 15072), giving
    /// 15072 − 15051 = 21.
    /// </summary>
    private static readonly int[] ClueLabelTexts =
    [
        14453, 14467, 14480, 14496, 14506, 14518, 14532, 14541,
        14552, 14566, 14585, 14600, 14615, 14633, 14645, 14655,
        14668, 14681, 14694, 14704, 14716, 14730, 14743, 14757,
        14769, 14777, 14786, 14795, 14807, 14815, 14821, 14832,
        14839, 14849, 14855, 14863, 14871, 14882, 14892, 14902,
        14912, 14914, 14916, 14918, 14920, 14922, 14924, 14926,
        14928, 14930, 14932, 14934, 14936, 14938, 14940, 14942,
        14944, 14961, 14974, 14994, 15006, 15025, 15038, 15051,
    ];

    /// <summary>
    /// Value buffers for the seven variables, index-aligned with the name slots at
    /// VariableNameTexts. The buffers run back to back: 15840 + 52 = 15892.
    /// </summary>
    private static readonly (int at, int length)[] VariableValueBuffers =
    [
        (15840, 52), (15892, 26), (15918, 26), (15944, 26), (15970, 26), (15996, 26), (16022, 52),
    ];

    /// <summary>
    /// Four fame file name texts, each registered with a fixed length of 9 bytes.
    /// </summary>
    private static readonly int[] FameFileNameTexts = [12942, 12951, 12960, 12969];

    /// <summary>
    /// Rating name texts as (offset, length) pairs, packed back to back: 9352 + 8 = 9360.
    /// </summary>
    private static readonly (int at, int length)[] RatingNameTexts =
    [
        (9352, 8), (9360, 5), (9365, 10), (9375, 9),
    ];

    /// <summary>
    /// 27 start offsets yielding 26 mastermind names, each as long as the gap to the next start.
    /// The final value, 11409, only closes the last name; it is also where careerTexts begins.
    /// </summary>
    private static readonly int[] MastermindNameTexts =
    [
        11136, 11140, 11144, 11158, 11172, 11186, 11195, 11208, 11220,
        11230, 11247, 11253, 11265, 11269, 11283, 11295, 11308, 11320,
        11334, 11339, 11348, 11362, 11376, 11383, 11387, 11396, 11409,
    ];

    /// <summary>
    /// Briefing texts as (offset, length) pairs. The index of each pair is the index into
    /// BriefingTexts, and the BriefingText enum is used only to name it in the label.
    /// </summary>
    private static readonly (int at, int length)[] BriefingTextPlaces =
    [
        (12316, 26), (12342, 45), (12387, 8), (12395, 20), (12415, 17),
        (12432, 6), (12438, 26), (12464, 59), (12523, 56), (12579, 78),
        (12657, 50), (12707, 67), (12774, 21), (12795, 59), (12854, 43),
    ];

    /// <summary>
    /// The first names of both tables followed by the surnames.
    /// </summary>
    private static (int at, int length)[] NameTexts { get; } =
    [
        (16411, 9), (16420, 7), (16427, 6), (16433, 8), (16441, 6), (16447, 7), (16454, 8), (16462, 6),
        (16468, 8), (16476, 9), (16485, 5), (16490, 9), (16499, 9), (16508, 9), (16517, 5), (16522, 6),
        (16528, 6), (16534, 4), (16538, 6), (16544, 7), (16551, 6), (16557, 7), (16564, 6), (16570, 5),
        (16575, 8), (16583, 7), (16590, 5), (16595, 6), (16601, 4), (16605, 5), (16610, 8), (16618, 5),
        (16623, 6), (16629, 7), (16636, 7), (16643, 6), (16649, 7), (16656, 6), (16662, 7), (16669, 6),
        (16675, 7), (16682, 8), (16690, 6), (16696, 7), (16703, 8), (16711, 7), (16718, 9), (16727, 5),
        (16732, 9), (16741, 7), (16748, 8), (16756, 7), (16763, 6), (16769, 6), (16775, 8), (16783, 7),
        (16790, 7), (16797, 6), (16803, 6), (16809, 6), (16815, 7), (16822, 6), (16828, 8), (16836, 8),
        (16844, 7), (16851, 7), (16858, 5), (16863, 7), (16870, 7), (16877, 7), (16884, 7), (16891, 5),
        (16896, 6), (16902, 8), (16910, 8), (16918, 6), (16924, 7), (16931, 7), (16938, 9), (16947, 8),
        (16955, 5), (16960, 4), (16964, 5), (16969, 4), (16973, 4), (16977, 5), (16982, 5), (16987, 6),
        (16993, 8), (17001, 9), (17010, 5), (17015, 7), (17022, 6), (17028, 7), (17035, 7), (17042, 7),
        (17049, 5), (17054, 4), (17058, 6), (17064, 6), (17070, 5), (17075, 4), (17079, 6), (17085, 6),
        (17091, 7), (17098, 8), (17106, 6), (17112, 7), (17119, 8), (17127, 8), (17135, 9), (17144, 6),
        (17150, 7), (17157, 5), (17162, 7), (17169, 6), (17175, 5), (17180, 6), (17186, 5), (17191, 6),
        (17197, 8), (17205, 8), (17213, 7), (17220, 6), (17226, 7), (17233, 7), (17240, 7), (17247, 6),
        (17253, 7), (17260, 6), (17266, 8), (17274, 9), (17283, 8), (17291, 7), (17298, 7), (17305, 8),
        (17313, 8), (17321, 8), (17329, 6), (17335, 7), (17342, 7), (17349, 8), (17357, 10), (17367, 9),
        (17376, 7), (17383, 5), (17388, 7), (17395, 6), (17401, 6), (17407, 6), (17413, 7), (17420, 7),
        (17427, 5), (17432, 7), (17439, 7), (17446, 6), (17452, 8), (17460, 8), (17468, 6), (17474, 7),
        (17481, 6), (17487, 5), (17492, 6), (17498, 7), (17505, 6), (17511, 7), (17518, 7), (17525, 7),
        (17532, 5), (17537, 6), (17543, 6), (17549, 7), (17556, 8), (17564, 8), (17572, 5), (17577, 7),
        (17584, 6), (17590, 5), (17595, 6), (17601, 6), (17607, 8), (17615, 8), (17623, 7), (17630, 6),
        (17636, 7), (17643, 6), (17649, 8), (17657, 7), (17664, 9), (17673, 9), (17682, 8), (17690, 9),
    ];

    /// <summary>
    /// The eight texts reached through the rank pointer table at RankNames, where pointer i lives
    /// at RankNames + 2 × i.
    /// </summary>
    private static readonly (int at, int length)[] RankNameTexts =
    [
        (14342, 8), (14350, 10), (14360, 11), (14371, 6),
        (14377, 10), (14387, 14), (14401, 13), (14414, 11),
    ];

    /// <summary>
    /// Report texts packed back to back, each starting where the previous one ends: 0x2a1a + 18 =
    /// 0x2a2c.
    /// </summary>
    private static (int at, int length)[] ReportTextPlaces { get; } =
    [
        (0x2a1a, 18),
        (0x2a2c, 3),
        (0x2a2f, 2),
        (0x2a31, 9),
        (0x2a3a, 9),
        (0x2a43, 7),
        (0x2a4a, 4),
        (0x2a4e, 3),
        (0x2a51, 5),
        (0x2a56, 12),
        (0x2a62, 6),
        (0x2a68, 10),
        (0x2a72, 5),
        (0x2a77, 2),
        (0x2a79, 7),
        (0x2a80, 16),
        (0x2a90, 12),
        (0x2a9c, 1),
        (0x2a9d, 17),
        (0x2aae, 20),
        (0x2ac2, 16),
        (0x2ad2, 6),
        (0x2ad8, 18),
        (0x2aea, 5),
        (0x2aef, 5),
        (0x2af4, 4),
        (0x2af8, 3),
    ];

    /// <summary>
    /// One plot definition in the catalog at <c>DGROUP+0x1e9e</c>.
    /// </summary>
    private static StateLayout<PlotDefinition> PlotLayout { get; } = BuildPlot();

    /// <summary>
    /// Static initializers run in textual order, and Build reads FameEntry, PlotLayout and the
    /// offset tables declared above. Declaring Layout above any of them would hand Build a null
    /// member.
    /// </summary>
    public static StateLayout<FinalState> Layout { get; } = Build();

    /// <summary>
    /// Describes one 0x4a-byte plot record: a 24-byte title, the org_mask word, an 8-word
    /// crime_file array, then 8 items of two text pointers each.
    /// </summary>
    private static StateLayout<PlotDefinition> BuildPlot()
    {
        // The title occupies 0x00–0x17, so org_mask lands at 0x18 and the 8 crime_file words span
        // 0x1a–0x29. That is exactly where the item pointers begin.
        var layout = new StateLayout<PlotDefinition>("plot")
            .Text(0, 24, "+0x00 title", p => p.Title, (p, v) => p.Title = v)
            .Int16(0x18, "+0x18 org_mask", p => p.OrgMask, (p, v) => p.OrgMask = v)
            .Int16Array(0x1a, 8, "+0x1a crime_file", p => p.CrimeFile);
        // Item i's a pointer sits at 0x2a + 4i and its b pointer 2 bytes later. Item 7, for
        // example, uses 0x46 and 0x48, ending at 0x4a.
        for (var item = 0; item < 8; item++)
        {
            // A for-loop variable is shared by all iterations, so without this copy every setter
            // lambda would see index 8 and write out of range.
            var index = item;
            // TextPointer registers only a setter, so the item texts are resolved when loading and
            // are not written back from ItemA or ItemB.
            layout = layout
                .TextPointer(0x2a + 4 * index, $"+0x2a item[{index}].a",
                    (p, text) => p.ItemA[index] = text)
                .TextPointer(0x2a + 4 * index + 2, $"+0x2a item[{index}].b",
                    (p, text) => p.ItemB[index] = text);
        }
        return layout;
    }

    /// <summary>
    /// Builds the full segment layout in one pass. Records, TextTable, Rows and the bare
    /// layout.Text calls ignore the builder's return value, so they rely on each call adding its
    /// entry to the object it is called on.
    /// </summary>
    private static StateLayout<FinalState> Build()
    {
        // The name given here labels the whole layout; each entry's own label carries its DS
        // offset for lookup.
        var layout = new StateLayout<FinalState>("FINAL DGROUP");
        // Each Records call registers count fixed-size parts at offset + size × index. The
        // FinalState array behind each table must hold at least that many elements, because the
        // accessor indexes it directly.
        Records(layout, 0x0188, "DS:0188 ps", 64, CampaignLayouts.PersonSize, CampaignLayouts.Person, s => s.Ps);
        Records(layout, 0x0588, "DS:0588 lc", 256, CampaignLayouts.LocationSize, CampaignLayouts.Location, s => s.Lc);
        Records(layout, 0x1188, "DS:1188 cl", 80, CampaignLayouts.ClueSize, CampaignLayouts.Clue, s => s.Cl);
        Records(layout, 0x8294, "DS:8294 ct", 16, CampaignLayouts.CitySize, CampaignLayouts.City, s => s.Ct);
        Records(layout, 0xa7be, "DS:a7be org", 16, CampaignLayouts.OrgSize, CampaignLayouts.Org, s => s.Org);
        Records(layout, 0x9fa6, "DS:9fa6 ac", 32, CampaignLayouts.ActivitySize, CampaignLayouts.Activity, s => s.Ac);
        Records(layout, 0xad6c, "DS:ad6c ac2", 32, CampaignLayouts.Activity2Size, CampaignLayouts.Activity2, s => s.Ac2);
        // 64 × 44 = 0xb00, so the ev table ends at 0x96ca, the NextSyn word.
        Records(layout, 0x8bca, "DS:8bca ev", 64, CampaignLayouts.EventSize, CampaignLayouts.Event, s => s.Ev);
        // The 128 synopsis records start just after the Nperson word at 0x84b6, which is
        // registered separately below.
        Records(layout, 0x84b8, "DS:84b8 sn", 128, CampaignLayouts.SynopsisSize, CampaignLayouts.Synopsis, s => s.Sn);
        Records(layout, 0xac20, "DS:ac20 mc", 4, CampaignLayouts.MacGuffinsSize, CampaignLayouts.MacGuffins, s => s.Mc);
        // Single words, the plot part and the game clock fields. The clock text is a 5-byte day
        // part at 0x2a05 directly followed by a 16-character buffer at 0x2a0a.
        layout = layout
            .Part(0x7df2, "DS:7df2 pl", CampaignLayouts.Plot, s => s.Pl)
            .Int16(0x84b6, "DS:84b6 Nperson", s => s.Nperson, (s, v) => s.Nperson = v)
            .Int16(0x96d0, "DS:96d0 Nloc", s => s.Nloc, (s, v) => s.Nloc = v)
            .Int16(0x96ca, "DS:96ca NextSyn", s => s.NextSyn, (s, v) => s.NextSyn = v)
            .Int16(0x9fa2, "DS:9fa2 NACTIVITY", s => s.NACTIVITY, (s, v) => s.NACTIVITY = v)
            .Int16(0x9e88, "DS:9e88 NEVENT", s => s.NEVENT, (s, v) => s.NEVENT = v)
            .Int16(0x7de6, "DS:7de6 diff", s => s.Diff, (s, v) => s.Diff = v)
            .Int16(0x7dec, "DS:7dec career_write_pos", s => s.CareerWritePos, (s, v) => s.CareerWritePos = v)
            .Bytes(0x5cbc, 16, "DS:5cbc digits_wrapup", s => s.DigitsWrapup.Bytes)
            .Int16(0x9e94, "DS:9e94 TheOrg1", s => s.TheOrg1, (s, v) => s.TheOrg1 = v)
            .Int16(0x9e98, "DS:9e98 TheOrg2", s => s.TheOrg2, (s, v) => s.TheOrg2 = v)
            .Int16(0xabf6, "DS:abf6 TheOrgF", s => s.TheOrgF, (s, v) => s.TheOrgF = v)
            .Int16(0x96da, "DS:96da TheCity1", s => s.TheCity1, (s, v) => s.TheCity1 = v)
            .Int16(0x96dc, "DS:96dc TheCity2", s => s.TheCity2, (s, v) => s.TheCity2 = v)
            .Int16(0xac1e, "DS:ac1e TheCityF", s => s.TheCityF, (s, v) => s.TheCityF = v)
            .Text(0x3010, 12, "DS:3010 red_herring_role",
                s => s.RedHerringRole, (s, v) => s.RedHerringRole = v)
            .Bytes(0x79e2, 1024, "DS:79e2 Txt", s => s.Txt.Bytes)
            .Text(0x2a05, 5, "DS:2a05 clock_day_text",
                s => s.ClockDayText, (s, v) => s.ClockDayText = v)
            .Chars(0x2a0a, 16, "DS:2a0a clock_text", s => s.ClockText)
            .Int16(0x9bea, "DS:9bea game_minute", s => s.GameMinute, (s, v) => s.GameMinute = v)
            .Int16(0x9e82, "DS:9e82 game_hour", s => s.GameHour, (s, v) => s.GameHour = v)
            .Int16(0x7dea, "DS:7dea game_day", s => s.GameDay, (s, v) => s.GameDay = v);
        // Each raster-port pointer is given both raster-port records, its own first, as the
        // offsets it can refer to. The two parts and the two pointers are registered as matching
        // pairs.
        layout = layout
            .Part(0x4b46, "DS:4b46 Rp1X", RasterPortLayout.Layout, s => s.Rp1X)
            .Pointer(0x4b58, "DS:4b58 Rp1", s => s.Rp1, (s, v) => s.Rp1 = v,
                (0x4b46, s => s.Rp1X), (0x155e, s => s.RpBackX))
            .Part(0x155e, "DS:155e RpBackX", RasterPortLayout.Layout, s => s.RpBackX)
            .Pointer(0x1570, "DS:1570 RpBack", s => s.RpBack, (s, v) => s.RpBack = v,
                (0x155e, s => s.RpBackX), (0x4b46, s => s.Rp1X))
            .Flag(0x8092, "DS:8092 CGA", s => s.CGA, (s, v) => s.CGA = v)
            .Int16(0xb30c, "DS:b30c n_roster", s => s.NRoster, (s, v) => s.NRoster = v)
            .Text(0x2a03, 2, "DS:2a03 roster label separator",
                s => s.RosterLabelSeparator, (s, v) => s.RosterLabelSeparator = v)
            .Text(0x3fdc, 2, "DS:3fdc line break",
                s => s.StrNewline, (s, v) => s.StrNewline = v)
            .Text(0x326e, 8, "DS:326e str_ten_dta", s => s.StrTenDta, (s, v) => s.StrTenDta = v)
            .Chars(0x3276, 12, "DS:3276 crime_file_name", s => s.CrimeFileName)
            .Chars(0x3282, 12, "DS:3282 world_file_name", s => s.WorldFileName)
            .Int16(0x5cb6, "DS:5cb6 willy", s => s.Willy, (s, v) => s.Willy = v)
            .Int16(0x5cb8, "DS:5cb8 willyW", s => s.WillyW, (s, v) => s.WillyW = v)
            .Int16(0x5cba, "DS:5cba willyX", s => s.WillyX, (s, v) => s.WillyX = v)
            .UInt32(0x5a1e, "DS:5a1e holdrand", s => s.Random.State, (s, v) => s.Random.State = v);
        // Registers both the 12-entry month pointer table at 0x367c and the texts it points at.
        // For month 2, the pointer is at 0x3680 and holds 0x354e.
        for (var index = 0; index < 12; index++)
        {
            // Copied so that each lambda captures its own month index rather than the shared loop
            // variable.
            var i = index;
            var text = MonthNameTexts + 4 * i;
            layout = layout
                .FixedPointer(0x367c + 2 * i, $"DS:367c month_names[{i}]", text)
                .Text(text, 4, $"DS:{text:x4} month name {i}",
                    s => s.MonthNames[i], (s, v) => s.MonthNames[i] = v);
        }
        // For each clue label, registers a fixed pointer in the table at 0x3b00 and the text that
        // pointer names.
        for (var index = 0; index < ClueLabelTexts.Length; index++)
        {
            var item = index;
            // The flat index is split into kind and variant. Entry 9, for example, becomes kind 1,
            // variant 1, with its pointer at 0x3b12.
            var variant = item % 8;
            var kind = item / 8;
            // The last label has no following start, so its end falls back to RankNames.
            int start = ClueLabelTexts[item],
                end = item + 1 < ClueLabelTexts.Length ? ClueLabelTexts[item + 1] : RankNames;
            layout = layout
                .FixedPointer(0x3b00 + 2 * item,
                    $"DS:3b00 clue_labels[{kind}][{variant}]", start)
                .Text(start, end - start,
                    $"DS:{start:x4} clue label {kind}/{variant}",
                    s => s.ClueLabels[kind][variant], (s, v) => s.ClueLabels[kind][variant] = v);
        }
        // A 32-byte message digit buffer and two short suffix strings placed right after each
        // other: 0x3ca2 + 3 = 0x3ca5.
        layout = layout
            .Bytes(0x5d1c, 32, "DS:5d1c digits_msg", s => s.DigitsMsgBuffer.Bytes)
            .Text(0x3ca2, 3, "DS:3ca2 str_suffix_2", s => s.StrSuffix2, (s, v) => s.StrSuffix2 = v)
            .Text(0x3ca5, 4, "DS:3ca5 str_suffix_3", s => s.StrSuffix3, (s, v) => s.StrSuffix3 = v);
        // The dossier strings are split into a separate method only to keep Build shorter; they
        // add to the same layout.
        AddDossierTexts(layout);
        // 26 rows of 8 words, each row 16 bytes, so row 1 starts at 0x1d0e.
        Rows(layout, 0x1cfe, "DS:1cfe mastermind_looks", 26, 8,
            s => s.MastermindLooks);
        // Six 44-byte fame entries occupy 264 bytes, from 0xb1c0 to 0xb2c8.
        Records(layout, 0xb1c0, "DS:b1c0 fame_table", 6, FameEntrySize, FameEntry,
            s => s.FameTable);
        // ImageArray takes both the sprite table and the shared Images collection, so image
        // entries are tied to that common store. The remaining entries are single words, byte
        // buffers and strings, and the work-port record is paired with a fixed pointer to it.
        layout = layout
            .ImageArray(0x9e9c, 120, "DS:9e9c image_table",
                s => s.SpriteTable, s => s.Images)
            .Char(0xae2c, "DS:ae2c GMode", s => s.GMode, (s, v) => s.GMode = v)
            .Bytes(0x1612, 16, "DS:1612 cga_map_faces", s => s.PhotoColorMap)
            .Bytes(0xac6c, 256, "DS:ac6c macro_scratch", s => s.TokenTail.Bytes)
            .Text(0x3f00, 47, "DS:3f00 str_clearance", s => s.ClearanceNotice, (s, v) => s.ClearanceNotice = v)
            .Text(0x3ef7, 2, "DS:3ef7 line separator", s => s.LineSeparator, (s, v) => s.LineSeparator = v)
            .Int16(0x9e90, "DS:9e90 TheCrime", s => s.TheCrime, (s, v) => s.TheCrime = v)
            .Text(0x3fb4, 9, "DS:3fb4 text file name", s => s.TextFileName, (s, v) => s.TextFileName = v)
            .Text(0x3fbd, 9, "DS:3fbd message tag template",
                s => s.MessageTemplate, (s, v) => s.MessageTemplate = v)
            .Bytes(0x5d3c, 9, "DS:5d3c text_tag", s => s.MessageTag.Bytes)
            .Int16(0x7df0, "DS:7df0 Gtime", s => s.Gtime, (s, v) => s.Gtime = v)
            .Text(0x4710, 15, "DS:4710 str_log_overflow", s => s.StrLogOverflow, (s, v) => s.StrLogOverflow = v)
            .Part(0x28ac, "DS:28ac work_portX", RasterPortLayout.Layout, s => s.WorkPortX)
            .FixedPointer(0x28be, "DS:28be work_port", 0x28ac)
            .Int16Array(0x24a8, 4, "DS:24a8 skill_colors", s => s.SkillColors);
        // For each of the seven variables, registers a name pointer (table at 0x3eca), the 8-byte
        // name, a value pointer (table at 0x3ed8) and the value buffer. The two pointer tables are
        // adjacent: 0x3eca + 7 × 2 = 0x3ed8.
        for (var index = 0; index < VariableValueBuffers.Length; index++)
        {
            // Copied for the lambdas. For i = 1, the name is at 0x3db0 and the value buffer at
            // 15892 with 26 bytes.
            var i = index;
            (int at, int length) = VariableValueBuffers[i];
            layout = layout
                .FixedPointer(0x3eca + 2 * i, $"DS:3eca variable name pointer {i}",
                    VariableNameTexts + 8 * i)
                .Text(VariableNameTexts + 8 * i, 8, $"DS:{VariableNameTexts + 8 * i:x4} variable name {i}",
                    s => s.VariableNameTexts[i], (s, v) => s.VariableNameTexts[i] = v)
                .FixedPointer(0x3ed8 + 2 * i, $"DS:3ed8 macro_values[{i}]", at)
                .Text(at, length, $"DS:{at:x4} variable value {i}",
                    s => s.VariableValueTexts[i], (s, v) => s.VariableValueTexts[i] = v);
        }
        // The three skill menu pieces are stored as separate entries of StrSkillMenu, laid out
        // consecutively from 0x2464.
        layout = layout
            .Text(0x23c8, 95, "DS:23c8 which difficulty level",
                s => s.StrWhichLevel, (s, v) => s.StrWhichLevel = v)
            .Text(0x2457, 13, "DS:2457 \"training.pic\"",
                s => s.TrainingPicture, (s, v) => s.TrainingPicture = v)
            .Text(0x2464, 2, "DS:2464 skills menu start",
                s => s.StrSkillMenu[0], (s, v) => s.StrSkillMenu[0] = v)
            .Text(0x2466, 12, "DS:2466 \" practice\"",
                s => s.StrSkillMenu[1], (s, v) => s.StrSkillMenu[1] = v)
            .Text(0x2472, 12, "DS:2472 \" training\"",
                s => s.StrSkillMenu[2], (s, v) => s.StrSkillMenu[2] = v);
        // Pointer i sits at 0x247e + 2i and points at its text. Entry 0, for example, is the
        // pointer at 0x247e holding 0x2427, followed by a 7-byte text.
        TextTable(layout, 0x247e, "DS:247e skill_names",
            new (int, int)[]
            {
                (0x2427, 7),
                (0x242e, 8),
                (0x2436, 13),
                (0x2443, 12),
            },
            s => s.SkillNames);
        // Briefing and apartment file names, tags and strings. Both plot_tag variants are 8-byte
        // texts at 0x238e and 0x2396.
        layout = layout
            .Bytes(0x28c0, 8, "DS:28c0 plot_tag", s => s.PlotTag.Bytes)
            .Text(0x233e, 8, "DS:233e \"*PL0090\"",
                s => s.StrPlotBriefingTag, (s, v) => s.StrPlotBriefingTag = v)
            .Text(0x2346, 13, "DS:2346 \"briefing.pan\"",
                s => s.CaseBriefingPanFile, (s, v) => s.CaseBriefingPanFile = v)
            .Text(0x2353, 9, "DS:2353 plot_txt_name_b",
                s => s.PlotTextFile, (s, v) => s.PlotTextFile = v)
            .Flag(0xae32, "DS:ae32 briefing_shown", s => s.BriefingShown, (s, v) => s.BriefingShown = v)
            .Text(0x235c, 26, "DS:235c apartment_item_1",
                s => s.ApartmentItems[0], (s, v) => s.ApartmentItems[0] = v)
            .Text(0x2376, 24, "DS:2376 apartment_item_2",
                s => s.ApartmentItems[1], (s, v) => s.ApartmentItems[1] = v)
            .Text(0x238e, 8, "DS:238e plot_tag_first",
                s => s.PlotVariantTags[0], (s, v) => s.PlotVariantTags[0] = v)
            .Text(0x2396, 8, "DS:2396 plot_tag_later",
                s => s.PlotVariantTags[1], (s, v) => s.PlotVariantTags[1] = v)
            .Text(0x239e, 13, "DS:239e apartment_pan_name",
                s => s.ApartmentPanFile, (s, v) => s.ApartmentPanFile = v)
            .Text(0x23ab, 9, "DS:23ab plot_txt_name",
                s => s.ApartmentTextFile, (s, v) => s.ApartmentTextFile = v)
            .Int16(0xae7a, "DS:ae7a Sleepy",
                s => s.Sleepy, (s, v) => s.Sleepy = v);
        // The VP word is registered on its own; it has no neighbours in this group.
        layout = layout.Int16(0x96d6, "DS:96d6 VP", s => s.VP, (s, v) => s.VP = v);
        layout = layout
            .Text(0x1674, 8, "DS:1674 \"env.sve\" (practice)",
                s => s.PracticeHandOffFile, (s, v) => s.PracticeHandOffFile = v);
        // Five 17-byte records starting at 0x167d, each an 8-byte tag followed by a 9-byte file
        // name.
        for (var index = 0; index < 5; index++)
        {
            var i = index;
            // Record 2, for example, starts at 0x167d + 34 = 0x169f, and its file name is at
            // 0x16a7.
            var record = 0x167d + 17 * i;
            layout = layout
                .Bytes(record, 8, $"DS:{record:x4} practice tag {i}",
                    s => s.PracticeTags[i].Bytes)
                .Text(record + 8, 9, $"DS:{record + 8:x4} practice file {i}",
                    s => s.PracticeTagFiles[i], (s, v) => s.PracticeTagFiles[i] = v);
        }
        layout = layout
            .Text(0x23b4, 20, "DS:23b4 code name prompt",
                s => s.StrCodeNamePrompt, (s, v) => s.StrCodeNamePrompt = v)
            .Bytes(0x1622, 16, "DS:1622 cga_map_code_name", s => s.CodeNameColorMap);

        // 36 start offsets that yield 35 log texts. Each length is the gap to the next start, so
        // the last value only ends text 34.
        int[] logTexts =
        [
            10440, 10441, 10444, 10447, 10449, 10451, 10469, 10471, 10473,
            10474, 10490, 10506, 10507, 10510, 10513, 10515, 10517, 10519,
            10522, 10525, 10538, 10539, 10546, 10563, 10580, 10582, 10596,
            10613, 10632, 10651, 10661, 10679, 10700, 10720, 10743, 10755,
        ];
        // Stops one short of the array length because entry i needs entry i + 1 as its end. Text
        // 0, for example, is 10441 − 10440 = 1 byte.
        for (var index = 0; index < logTexts.Length - 1; index++)
        {
            var i = index;
            var at = logTexts[i];
            // The LogText cast only names the entry in the label; the state array is indexed by i
            // directly.
            layout.Text(at, logTexts[i + 1] - at, $"DS:{at:x4} log text {(LogText)i}",
                s => s.LogTexts[i], (s, v) => s.LogTexts[i] = v);
        }

        (int at, int length)[] debriefTexts =
        [
            (9476, 13), (9489, 44), (9533, 84), (9617, 10), (9627, 8),
            (9648, 9), (9657, 85), (9742, 50), (9792, 53), (9845, 46),
            (9891, 58), (9949, 12), (9961, 49), (10023, 51), (10074, 52),
            (10126, 52), (10178, 55), (10233, 26), (10259, 95), (10354, 44),
        ];
        // Registers each debrief text from its explicit (offset, length) pair.
        for (var index = 0; index < debriefTexts.Length; index++)
        {
            var i = index;
            (int at, int length) = debriefTexts[i];
            layout.Text(at, length, $"DS:{at:x4} debrief text {(DebriefText)i}",
                s => s.DebriefTexts[i], (s, v) => s.DebriefTexts[i] = v);
        }

        (int at, int length)[] careerTexts =
        [
            (11409, 7), (11416, 14), (11430, 6), (11436, 12), (11448, 7),
            (11455, 3), (11458, 2), (11460, 13), (11473, 6), (11479, 19),
            (11498, 15), (11513, 2), (11515, 14), (11529, 13), (11542, 7),
            (11549, 24), (11573, 11), (11584, 7), (11591, 21),
        ];
        // Career texts, registered from (offset, length) pairs in the same way as the debrief
        // texts.
        for (var index = 0; index < careerTexts.Length; index++)
        {
            var i = index;
            (int at, int length) = careerTexts[i];
            layout.Text(at, length, $"DS:{at:x4} career text {(CareerText)i}",
                s => s.CareerTexts[i], (s, v) => s.CareerTexts[i] = v);
        }
        // The career digit buffer and the masterminds_caught counter.
        layout
            .Bytes(0x5cdc, 16, "DS:5cdc digits_career", s => s.DigitsCareer.Bytes)
            .Int16(0xac68, "DS:ac68 masterminds_caught",
                s => s.MastermindsCaught, (s, v) => s.MastermindsCaught = v);
        // 13 crime name pointers from 0x2d5c, each paired with its text.
        TextTable(layout, 0x2d5c, "DS:2d5c crime_names",
            new (int, int)[]
            {
                (11004, 11), (11015, 6), (11021, 14), (11035, 13), (11048, 6),
                (11054, 6), (11060, 8), (11068, 10), (11078, 17), (11095, 8),
                (11103, 11), (11114, 10), (11124, 12),
            },
            s => s.CrimeNames);

        (int at, int length)[] fameTexts =
        [
            (12978, 13), (12991, 14), (13005, 13), (13018, 5), (13023, 3),
            (13026, 6), (13032, 21), (13053, 2), (13055, 2), (13057, 2),
            (13059, 5), (13064, 17), (13081, 5), (13086, 7),
        ];
        // Fame screen texts, indexed into FameTexts in the order of the array.
        for (var index = 0; index < fameTexts.Length; index++)
        {
            var i = index;
            (int at, int length) = fameTexts[i];
            layout.Text(at, length, $"DS:{at:x4} fame text {(FameText)i}",
                s => s.FameTexts[i], (s, v) => s.FameTexts[i] = v);
        }
        layout.Bytes(0x5d0c, 16, "DS:5d0c digits_fame", s => s.DigitsFame.Bytes);
        // 21 rows of 5 words, 10 bytes per row, from 0x2f3e.
        Rows(layout, 0x2f3e, "DS:2f3e vacation_table", 21, 5, s => s.VacationTable);
        // Four 4-byte place names reached through the pointer table at 0x2f36. That table's four
        // pointers end exactly at 0x2f3e, where vacation_table begins.
        TextTable(layout, 0x2f36, "DS:2f36 vacation_places",
            new (int, int)[]
            {
                (11734, 4), (11738, 4), (11742, 4), (11746, 4),
            },
            s => s.VacationPlaceNames);

        (int at, int length)[] vacationTexts =
        [
            (11750, 65), (11815, 69), (11884, 61), (11945, 64), (12009, 11),
            (12020, 11), (12031, 9), (12040, 5), (12045, 6), (12051, 6),
            (12057, 13), (12070, 5), (12075, 5), (12080, 5),
        ];
        // Vacation screen texts, registered from (offset, length) pairs.
        for (var index = 0; index < vacationTexts.Length; index++)
        {
            var i = index;
            (int at, int length) = vacationTexts[i];
            layout.Text(at, length, $"DS:{at:x4} vacation text {(VacationText)i}",
                s => s.VacationTexts[i], (s, v) => s.VacationTexts[i] = v);
        }
        // Seven image slots starting at 0x8082. Like the sprite table, they share the Images
        // collection.
        layout
            .Bytes(0x5cec, 16, "DS:5cec digits_vacation", s => s.DigitsVacation.Bytes)
            .ImageArray(0x8082, 7, "DS:8082 vacation_background, vacation_layers, vacation_extra",
                s => s.VacationImages, s => s.Images);
        // Retirement picture and name texts. The two ARRESTED stamps are separate 9-byte entries
        // at 0x2dc3 and 0x2dcc.
        layout
            .Text(0x2daa, 11, "DS:2daa \"gender.pic\"",
                s => s.RetirementPicture, (s, v) => s.RetirementPicture = v)
            .Text(0x2db5, 4, "DS:2db5 \"Max\"",
                s => s.RetirementName[0], (s, v) => s.RetirementName[0] = v)
            .Text(0x2db9, 10, "DS:2db9 \"Remington\"",
                s => s.RetirementName[1], (s, v) => s.RetirementName[1] = v)
            .Text(0x2dc3, 9, "DS:2dc3 \"ARRESTED\"",
                s => s.ArrestedStamp[0], (s, v) => s.ArrestedStamp[0] = v)
            .Text(0x2dcc, 9, "DS:2dcc \"ARRESTED\"",
                s => s.ArrestedStamp[1], (s, v) => s.ArrestedStamp[1] = v);
        // Report screen colour map, digits, object masks, experience words and the name
        // placeholders.
        layout
            .Bytes(0x1632, 16, "DS:1632 cga_map_report", s => s.ReportColorMap)
            .Bytes(0x5ccc, 16, "DS:5ccc digits_report", s => s.DigitsReport.Bytes)
            .Int16(0x7de2, "DS:7de2 objects_seen_mask",
                s => s.ObjectsSeenMask, (s, v) => s.ObjectsSeenMask = v)
            .Int16(0x7dee, "DS:7dee objects_taken_mask",
                s => s.ObjectsTakenMask, (s, v) => s.ObjectsTakenMask = v)
            .Int16(0xb308, "DS:b308 ep_earned", s => s.EpEarned, (s, v) => s.EpEarned = v)
            .Int16(0x9be8, "DS:9be8 ep_possible", s => s.EpPossible, (s, v) => s.EpPossible = v)
            .Int16(0xabfa, "DS:abfa case_flags", s => s.CaseFlags, (s, v) => s.CaseFlags = v)
            .Text(0x4013, 8, "DS:4013 \"Agent A\"",
                s => s.Names.AgentPlaceholder, (s, v) => s.Names.AgentPlaceholder = v)
            .Text(0x4523, 2, "DS:4523 name blank",
                s => s.Names.Space, (s, v) => s.Names.Space = v);
        // Pointers live at RankNames + 2i and point at the RankNameTexts entries.
        TextTable(layout, RankNames, "DS:3ae0 rank_names", RankNameTexts, s => s.RankNames);
        // NameTexts holds 192 entries split into three tables of 64. Each pointer table is 64 × 2
        // = 0x80 bytes, which is why they start at 0x4526, 0x45a6 and 0x4626.
        TextTable(layout, 0x4526, "DS:4526 first_names[0]", NameTexts[..64],
            s => s.Names.FirstNames[0]);
        TextTable(layout, 0x45a6, "DS:4526 first_names[1]", NameTexts[64..128],
            s => s.Names.FirstNames[1]);
        TextTable(layout, 0x4626, "DS:4626 surnames", NameTexts[128..],
            s => s.Names.Surnames);
        // Report texts, registered from the shared ReportTextPlaces table.
        for (var index = 0; index < ReportTextPlaces.Length; index++)
        {
            var i = index;
            (int at, int length) = ReportTextPlaces[i];
            layout.Text(at, length, $"DS:{at:x4} report text {(ReportText)i}",
                s => s.ReportTexts[i], (s, v) => s.ReportTexts[i] = v);
        }
        // Two 17-byte EGA palettes, a briefing colour map and the two halves of the faces
        // question.
        layout
            .Bytes(0x1652, 17, "DS:1652 ega_palette", s => s.EgaPalette)
            .Bytes(0x24b0, 17, "DS:24b0 ega_palette_faces", s => s.EgaPaletteFaces)
            .Bytes(0x15d2, 16, "DS:15d2 cga_map_briefing", s => s.BriefingColorMap)
            .Text(0x24c1, 45, "DS:24c1 faces question",
                s => s.StrFacesQuestion[0], (s, v) => s.StrFacesQuestion[0] = v)
            .Text(0x24ee, 21, "DS:24ee faces question end",
                s => s.StrFacesQuestion[1], (s, v) => s.StrFacesQuestion[1] = v)
            .Text(0x3261, 13, "DS:3261 briefing animation file",
                s => s.BriefingPanFile, (s, v) => s.BriefingPanFile = v);
        // For each of the 26 mastermind names, registers the pointer at 0x2d76 + 2i and the text.
        // Each length comes from the following start offset.
        for (var index = 0; index < MastermindNameTexts.Length - 1; index++)
        {
            var i = index;
            var start = MastermindNameTexts[i];
            layout
                .FixedPointer(0x2d76 + 2 * i, $"DS:2d76 mastermind_names[{i}]", start)
                .Text(start, MastermindNameTexts[i + 1] - start, $"DS:{start:x4} mastermind name {i}",
                    s => s.MastermindNames[i], (s, v) => s.MastermindNames[i] = v);
        }
        // Briefing texts, taken from BriefingTextPlaces.
        for (var index = 0; index < BriefingTextPlaces.Length; index++)
        {
            var i = index;
            (int at, int length) = BriefingTextPlaces[i];
            layout.Text(at, length, $"DS:{at:x4} briefing text {(BriefingText)i}",
                s => s.BriefingTexts[i], (s, v) => s.BriefingTexts[i] = v);
        }
        // Each fame file name is 9 bytes. Because the starts are 9 apart, the four names fill
        // 12942 to 12978, which is where fameTexts begins.
        for (var index = 0; index < FameFileNameTexts.Length; index++)
        {
            var i = index;
            layout.Text(FameFileNameTexts[i], 9, $"DS:{FameFileNameTexts[i]:x4} fame file name",
                s => s.FameFileNames[i], (s, v) => s.FameFileNames[i] = v);
        }
        // Rating names, registered from RatingNameTexts.
        for (var index = 0; index < RatingNameTexts.Length; index++)
        {
            var i = index;
            (int at, int length) = RatingNameTexts[i];
            layout.Text(at, length, $"DS:{at:x4} rating name {i}",
                s => s.RatingNames[i], (s, v) => s.RatingNames[i] = v);
        }
        // The library and pan engine entries are added by their own classes to this same layout.
        LibraryLayout.AddFinal(layout);
        PanEngineLayout.AddFinal(layout, s => s.Pan);
        // 16 plot parts 0x4a bytes apart. Each one reuses the single PlotLayout instance.
        for (var index = 0; index < 16; index++)
        {
            var i = index;
            layout.Part(PlotsAt + PlotSize * i, $"DS:1e9e plots[{i}]", PlotLayout, s => s.Plots[i]);
        }
        // AddMenus registers the title, save and menu entries.
        AddMenus(layout);
        // The value returned by CampaignCopyLayout.AddFinal is what Layout holds, so its entries
        // are part of the result.
        return CampaignCopyLayout.AddFinal(layout);
    }

    /// <summary>
    /// Registers the title screen texts, the env.sve hand-off names, the menu and picture state,
    /// and the save screen state kept under Saves.
    /// </summary>
    private static void AddMenus(StateLayout<FinalState> layout)
    {
        (int at, int length)[] titleTexts =
        [
            (0x007e, 54),
            (0x00b4, 55),
            (0x00eb, 9),
            (0x00fc, 11),
            (0x0107, 12),
            (0x0113, 101),
            (0x1c5b, 11),
            (0x1c66, 56),
            (0x1c9e, 95),
        ];
        // Title texts, indexed into TitleTexts in array order.
        for (var index = 0; index < titleTexts.Length; index++)
        {
            var item = index;
            (int at, int length) = titleTexts[index];
            layout.Text(at, length, $"DS:{at:x4} title text {(TitleText)item}",
                s => s.TitleTexts[item], (s, v) => s.TitleTexts[item] = v);
        }
        // Four 8-byte hand-off file name texts. The offsets are given directly, with no pointer
        // table.
        int[] titleHandOffFiles = [0x0076, 0x00f4, 0x0178, 0x0180];
        for (var index = 0; index < titleHandOffFiles.Length; index++)
        {
            var item = index;
            layout.Text(titleHandOffFiles[item], 8,
                $"DS:{titleHandOffFiles[item]:x4} \"env.sve\" {item}",
                s => s.TitleHandOffFiles[item], (s, v) => s.TitleHandOffFiles[item] = v);
        }
        // These offsets are written in decimal while the labels show hex: 5490 = 0x1572, 5506 =
        // 0x1582, 5602 = 0x15e2, 5734 = 0x1666.
        layout
            .Int16(0xa5a6, "DS:a5a6 entry_mode", s => s.EntryMode, (s, v) => s.EntryMode = v)
            .Int16(0x9bee, "DS:9bee", s => s.Pic, (s, v) => s.Pic = v)
            .Int16(0x9e86, "DS:9e86", s => s.MissionsPlayed, (s, v) => s.MissionsPlayed = v)
            .Bytes(5490, 16, "DS:1572 cga_map_title_a", s => s.TitleColorMapA)
            .Bytes(5506, 16, "DS:1582 cga_map_title_b", s => s.TitleColorMapB)
            .Bytes(5602, 16, "DS:15e2 cga_map_title_pan", s => s.TitlePanColorMap)
            .Bytes(5734, 14, "DS:1666 pan_picture_name", s => s.PanPictureName.Bytes)
            .Text(0x3fc6, 11, "DS:3fc6 \"facesf.pic\"",
                s => s.FacesFileNames[0], (s, v) => s.FacesFileNames[0] = v)
            .Text(0x3fd1, 10, "DS:3fd1 \"faces.pic\"",
                s => s.FacesFileNames[1], (s, v) => s.FacesFileNames[1] = v);
        // The save screen fields. Here too the decimal offsets match the hex labels, for example
        // 24048 = 0x5df0 and 39920 = 0x9bf0. The slot block's length comes from
        // SaveScreenState.SlotBlockLength.
        layout
            .Text(18484, 10, "DS:4834 save_path",
                    s => s.Saves.SavePath, (s, v) => s.Saves.SavePath = v)
                .Flag(24048, "DS:5df0 loading_flag",
                    s => s.Saves.Loading, (s, v) => s.Saves.Loading = v)
                .Int16(24050, "DS:5df2 save_error",
                    s => s.Saves.SaveError, (s, v) => s.Saves.SaveError = v)
                .Int16(40846, "DS:9f8e slot_exists_mask",
                    s => s.Saves.SlotExistsMask, (s, v) => s.Saves.SlotExistsMask = v)
                .Int16(45180, "DS:b07c save_slot_choice",
                    s => s.Saves.SlotChoice, (s, v) => s.Saves.SlotChoice = v)
                .Int16(24052, "DS:5df4 slot_file_handle",
                    s => s.Saves.SlotFileHandle, (s, v) => s.Saves.SlotFileHandle = v)
                .Int16(24054, "DS:5df6 slot_first_word",
                    s => s.Saves.SlotLevel, (s, v) => s.Saves.SlotLevel = v)
                .Bytes(39920, SaveScreenState.SlotBlockLength, "DS:9bf0 slot_block", s => s.Saves.SlotBlock)
                .Bytes(24032, 16, "DS:5de0 digits_slot", s => s.Saves.Digits.Bytes);
        (int at, int length)[] saveTexts =
        [
            (18462, 21),
            (18603, 21),
            (18494, 4),
            (18498, 7),
            (18505, 16),
            (18521, 12),
            (18533, 3),
            (18536, 2),
            (18538, 3),
            (18541, 9),
            (18550, 12),
            (18562, 12),
            (18574, 10),
            (18584, 5),
            (18589, 14),
            (18624, 22),
            (18646, 17),
            (18663, 22),
            (18685, 12),
            (18697, 24),
            (18721, 4),
            (18725, 13),
            (18738, 2),
            (18740, 25),
            (18765, 59),
            (18824, 57),
            (18881, 61),
            (18942, 29),
            (18971, 21),
        ];
        // Save texts are indexed in the order of the array, which does not follow their offsets:
        // the second entry is at 18603.
        for (var index = 0; index < saveTexts.Length; index++)
        {
            var item = index;
            (int at, int length) = saveTexts[index];
            layout.Text(at, length, $"DS:{at:x4} save text {(SaveText)item}",
                s => s.Saves.Texts[item], (s, v) => s.Saves.Texts[item] = v);
        }
    }

    /// <summary>
    /// Registers the dossier sentence pieces. Most sentences come as prefix, middle and suffix
    /// texts meant to surround an inserted value, followed by the field labels and connecting
    /// words.
    /// </summary>
    private static void AddDossierTexts(StateLayout<FinalState> layout)
    {
        // The pieces from 0x3696 through 0x3805 run back to back. For example, 0x3697 + 52 =
        // 0x36cb, and 0x36cc + 36 = 0x36f0.
        layout
            .Text(0x3696, 1, "DS:3696 PlotPrefix", s => s.Dossier.PlotPrefix,
                (s, v) => s.Dossier.PlotPrefix = v)
            .Text(0x3697, 52, "DS:3697 PlotSuffix",
                s => s.Dossier.PlotSuffix, (s, v) => s.Dossier.PlotSuffix = v)
            .Text(0x36cb, 1, "DS:36cb IdentifiedPrefix",
                s => s.Dossier.IdentifiedPrefix, (s, v) => s.Dossier.IdentifiedPrefix = v)
            .Text(0x36cc, 36, "DS:36cc IdentifiedMiddle",
                s => s.Dossier.IdentifiedMiddle, (s, v) => s.Dossier.IdentifiedMiddle = v)
            .Text(0x36f0, 2, "DS:36f0 IdentifiedSuffix",
                s => s.Dossier.IdentifiedSuffix, (s, v) => s.Dossier.IdentifiedSuffix = v)
            .Text(0x36f2, 34, "DS:36f2 PhotoPrefix",
                s => s.Dossier.PhotoPrefix, (s, v) => s.Dossier.PhotoPrefix = v)
            .Text(0x3714, 3, "DS:3714 PhotoSuffix",
                s => s.Dossier.PhotoSuffix, (s, v) => s.Dossier.PhotoSuffix = v)
            .Text(0x3717, 1, "DS:3717 SpottedPrefix",
                s => s.Dossier.SpottedPrefix, (s, v) => s.Dossier.SpottedPrefix = v)
            .Text(0x3718, 22, "DS:3718 SpottedMiddle",
                s => s.Dossier.SpottedMiddle, (s, v) => s.Dossier.SpottedMiddle = v)
            .Text(0x372e, 2, "DS:372e SpottedSuffix",
                s => s.Dossier.SpottedSuffix, (s, v) => s.Dossier.SpottedSuffix = v)
            .Text(0x3730, 1, "DS:3730 MemberPrefix",
                s => s.Dossier.MemberPrefix, (s, v) => s.Dossier.MemberPrefix = v)
            .Text(0x3731, 41, "DS:3731 MemberMiddle",
                s => s.Dossier.MemberMiddle, (s, v) => s.Dossier.MemberMiddle = v)
            .Text(0x375a, 2, "DS:375a MemberSuffix",
                s => s.Dossier.MemberSuffix, (s, v) => s.Dossier.MemberSuffix = v)
            .Text(0x375c, 52, "DS:375c InformationPrefix",
                s => s.Dossier.InformationPrefix, (s, v) => s.Dossier.InformationPrefix = v)
            .Text(0x3790, 2, "DS:3790 InformationSuffix",
                s => s.Dossier.InformationSuffix, (s, v) => s.Dossier.InformationSuffix = v)
            .Text(0x3792, 32, "DS:3792 RankPrefix",
                s => s.Dossier.RankPrefix, (s, v) => s.Dossier.RankPrefix = v)
            .Text(0x37b2, 2, "DS:37b2 RankSuffix",
                s => s.Dossier.RankSuffix, (s, v) => s.Dossier.RankSuffix = v)
            .Text(0x37b4, 39, "DS:37b4 RecruitingPrefix",
                s => s.Dossier.RecruitingPrefix, (s, v) => s.Dossier.RecruitingPrefix = v)
            .Text(0x37db, 2, "DS:37db RecruitingSuffix",
                s => s.Dossier.RecruitingSuffix, (s, v) => s.Dossier.RecruitingSuffix = v)
            .Text(0x37dd, 39, "DS:37dd RecruiterPrefix",
                s => s.Dossier.RecruiterPrefix, (s, v) => s.Dossier.RecruiterPrefix = v)
            .Text(0x3804, 2, "DS:3804 RecruiterSuffix",
                s => s.Dossier.RecruiterSuffix, (s, v) => s.Dossier.RecruiterSuffix = v)
            .Text(0x3cc7, 7, "DS:3cc7 Name",
                s => s.Dossier.Name, (s, v) => s.Dossier.Name = v)
            .Text(0x3cce, 7, "DS:3cce Rank",
                s => s.Dossier.Rank, (s, v) => s.Dossier.Rank = v)
            .Text(0x3cd5, 7, "DS:3cd5 Org",
                s => s.Dossier.Org, (s, v) => s.Dossier.Org = v)
            .Text(0x3cdc, 8, "DS:3cdc City",
                s => s.Dossier.City, (s, v) => s.Dossier.City = v)
            .Text(0x3ce4, 10, "DS:3ce4 Recruited",
                s => s.Dossier.Recruited, (s, v) => s.Dossier.Recruited = v)
            .Text(0x3cee, 5, "DS:3cee By",
                s => s.Dossier.By, (s, v) => s.Dossier.By = v)
            .Text(0x3cf3, 5, "DS:3cf3 In",
                s => s.Dossier.In, (s, v) => s.Dossier.In = v)
            .Text(0x3cf8, 2, "DS:3cf8 Period",
                s => s.Dossier.Period, (s, v) => s.Dossier.Period = v)
            .Text(0x3cfa, 8, "DS:3cfa Role",
                s => s.Dossier.Role, (s, v) => s.Dossier.Role = v)
            .Text(0x3d02, 20, "DS:3d02 RoleNotInvolved",
                s => s.Dossier.RoleNotInvolved, (s, v) => s.Dossier.RoleNotInvolved = v)
            .Text(0x3d16, 15, "DS:3d16 RoleUnknown",
                s => s.Dossier.RoleUnknown, (s, v) => s.Dossier.RoleUnknown = v)
            .Text(0x3d25, 15, "DS:3d25 UnderArrest",
                s => s.Dossier.UnderArrest, (s, v) => s.Dossier.UnderArrest = v)
            .Text(0x3d34, 12, "DS:3d34 Hiding",
                s => s.Dossier.Hiding, (s, v) => s.Dossier.Hiding = v)
            .Text(0x3d40, 9, "DS:3d40 TurnedNote",
                s => s.Dossier.TurnedNote, (s, v) => s.Dossier.TurnedNote = v)
            .Text(0x3d4a, 2, "DS:3d4a Quote",
                s => s.Dossier.Quote, (s, v) => s.Dossier.Quote = v)
            .Text(0x3d4e, 22, "DS:3d4e NotDecoded",
                s => s.Dossier.NotDecoded, (s, v) => s.Dossier.NotDecoded = v)
            .Text(0x3d64, 8, "DS:3d64 More",
                s => s.Dossier.More, (s, v) => s.Dossier.More = v)
            .Text(0x3d6d, 12, "DS:3d6d Words.Received",
                s => s.Dossier.Words.Received, (s, v) => s.Dossier.Words.Received = v)
            .Text(0x3d79, 12, "DS:3d79 Words.Sent",
                s => s.Dossier.Words.Sent, (s, v) => s.Dossier.Words.Sent = v)
            .Text(0x3d85, 2, "DS:3d85 Words.Space",
                s => s.Dossier.Words.Space, (s, v) => s.Dossier.Words.Space = v)
            .Text(0x3d87, 9, "DS:3d87 Words.Someone",
                s => s.Dossier.Words.Someone, (s, v) => s.Dossier.Words.Someone = v)
            .Text(0x3d90, 9, "DS:3d90 Words.OfThe",
                s => s.Dossier.Words.OfThe, (s, v) => s.Dossier.Words.OfThe = v)
            .Text(0x3d99, 5, "DS:3d99 Words.In",
                s => s.Dossier.Words.In, (s, v) => s.Dossier.Words.In = v)
            .Text(0x3d9e, 5, "DS:3d9e Words.On",
                s => s.Dossier.Words.On, (s, v) => s.Dossier.Words.On = v)
            .Text(0x3da5, 2, "DS:3da5 Words.End",
                s => s.Dossier.Words.End, (s, v) => s.Dossier.Words.End = v)
            .Text(0x3fde, 6, "DS:3fde Ellipsis",
                s => s.Dossier.Ellipsis, (s, v) => s.Dossier.Ellipsis = v);
    }

    /// <summary>
    /// Returns a word read through the callback, with variable as the starting contents of the
    /// buffer. Any bytes the callback leaves untouched therefore keep the old value.
    /// </summary>
    public static short ReadWord(Func<byte[], int> read, short variable)
    {
        var bytes = new byte[2];
        // Writes the current value in little-endian order, so a callback that does not fill the
        // buffer returns it unchanged.
        BinaryPrimitives.WriteInt16LittleEndian(bytes, variable);
        // The callback's int result is ignored; only the buffer's contents afterwards matter.
        read(bytes);
        return BinaryPrimitives.ReadInt16LittleEndian(bytes);
    }

    /// <summary>
    /// Refreshes the first count records of table in place: it serializes them, lets the callback
    /// overwrite the bytes, then loads every record back from the buffer.
    /// </summary>
    public static void ReadRecords<TRecord>(Func<byte[], int> read, StateLayout<TRecord> layout, int size,
        TRecord[] table, int count)
    {
        // count must lie in the range 0 to table.Length. A count of 0 gives an empty buffer and
        // changes nothing.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, table.Length);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Records are packed at size-byte steps. With 3 fame entries, for example, the buffer is
        // 132 bytes and record 2 starts at byte 88.
        var bytes = new byte[count * size];
        for (var i = 0; i < count; i++)
        {
            // Storing first means bytes the callback does not supply keep the record's current
            // values when reloaded.
            layout.Store(table[i], bytes.AsSpan(i * size, size));
        }
        // As in ReadWord, the callback's return value is not checked.
        read(bytes);
        for (var i = 0; i < count; i++)
        {
            // Loads each record back from its own slice, so a partial read only affects the
            // records whose bytes changed.
            layout.Load(bytes.AsSpan(i * size, size), table[i]);
        }
    }

    /// <summary>
    /// Serializes every record of the list into one contiguous array of table.Count × size bytes.
    /// An empty list gives an empty array.
    /// </summary>
    public static byte[] RecordBytes<TRecord>(StateLayout<TRecord> layout, int size, IReadOnlyList<TRecord> table)
    {
        var bytes = new byte[table.Count * size];
        for (var i = 0; i < table.Count; i++)
        {
            layout.Store(table[i], bytes.AsSpan(i * size, size));
        }
        return bytes;
    }

    /// <summary>
    /// Registers count nested parts named name[index], each at offset + size × index.
    /// </summary>
    private static void Records<TRecord>(StateLayout<FinalState> layout, int offset, string name, int count,
        int size, StateLayout<TRecord> record, Func<FinalState, TRecord[]> table) where TRecord : class
    {
        for (var item = 0; item < count; item++)
        {
            var index = item;
            // The accessor indexes the table that table(s) returns each time it runs, so it
            // follows that array in whatever state it is passed.
            layout.Part(offset + size * index, $"{name}[{index}]", record, s => table(s)[index]);
        }
    }

    /// <summary>
    /// For each (offset, length) pair, registers a fixed 2-byte pointer at offset + 2 × index
    /// holding the text's address, plus the text itself.
    /// </summary>
    private static void TextTable(StateLayout<FinalState> layout, int offset, string name,
        (int, int)[] texts, Func<FinalState, string[]> table)
    {
        for (var item = 0; item < texts.Length; item++)
        {
            var index = item;
            (int at, int length) = texts[index];
            // The pointer and the text are added as a pair, so table(s) must have at least
            // texts.Length entries.
            layout
                .FixedPointer(offset + 2 * index, $"{name}[{index}]", at)
                .Text(at, length, $"{name}[{index}] text",
                    s => table(s)[index], (s, v) => table(s)[index] = v);
        }
    }

    /// <summary>
    /// Registers outer arrays of inner 16-bit words, packed row after row.
    /// </summary>
    private static void Rows(StateLayout<FinalState> layout, int offset, string name, int outer, int inner,
        Func<FinalState, short[][]> table)
    {
        for (var item = 0; item < outer; item++)
        {
            var index = item;
            // Each row spans 2 × inner bytes. With inner = 5, row 3 starts 30 bytes past offset.
            layout.Int16Array(offset + 2 * inner * index, inner, $"{name}[{index}]",
                s => table(s)[index]);
        }
    }
}
