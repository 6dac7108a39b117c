/*
 * Maps fields of an ElectronicsState object onto fixed byte offsets and widths in one flat
 * data-segment image. Each value is registered with a getter, and scalars with a setter too, so
 * the layout can read a value out of the object or write one back. Build chains these
 * registrations onto one StateLayout: scalars, flags, arrays, zero-terminated texts, raster-port
 * parts with their pointers, record blocks, and tables of fixed pointers to texts. The accessors
 * index arrays inside the state object, so each array must hold at least as many entries as its
 * registration's count. The finished layout is passed through CampaignCopyLayout.AddBug, and Build
 * returns that call's result.
 */
using System.Runtime.CompilerServices;

using CovertAction.Core.Electronics;
using CovertAction.Core.Graphics;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

public static partial class BugDgroup
{
    /// <summary>
    /// Registers every value of the minigame at its byte offset in the data segment. Offsets are
    /// decimal and each label carries the same offset in hex, so 146 is DS:0092. Registrations need
    /// not follow address order, but every offset and width must match the layout, or reads and
    /// writes land in neighbouring values.
    /// </summary>
    private static StateLayout<ElectronicsState> Build()
    {
        // Each Int16Array element takes two bytes. The 8 moves at 146 fill 146..161, so BUGMoveY
        // starts at 162 and the truth tables start at 178.
        StateLayout<ElectronicsState> layout = new StateLayout<ElectronicsState>("BUG DGROUP")
            .Int16Array(146, 8, "DS:0092 BUGMoveX", bg => bg.BUGMoveX)
            .Int16Array(162, 8, "DS:00a2 BUGMoveY", bg => bg.BUGMoveY);
        // Row tables use two-byte cells. The 12 × 8 cells from 178 take 192 bytes and end at 370,
        // where the person records start.
        Rows(layout, 178, "DS:00b2 truth_tables", 12, 8, bg => bg.TruthTables);
        // Each raster-port pointer sits 18 bytes after its own part: 5448 → 5466, 5694 → 5712,
        // 12022 → 12040. The array lists the parts a pointer may refer to. RpBack and Rp1 can each
        // point at either RpBackX or Rp1X, and RpSprite only at RpSpriteX.
        layout = layout
            .Part(5448, "DS:1548 RpBackX", RasterPortLayout.Layout,
                bg => bg.RpBackX)
            .Pointer(5466, "DS:155a RpBack",
                bg => bg.RpBack, (bg, v) => bg.RpBack = v, new (int, Func<ElectronicsState, RasterPort>)[] {
                    (5448, bg => bg.RpBackX), (12022, bg => bg.Rp1X) })
            .Bytes(5500, 16, "DS:157c colour_map_a", bg => bg.ColorMapA)
            .Bytes(5516, 16, "DS:158c colour_map_b", bg => bg.ColorMapB)
            .Int16(5714, "DS:1652 diff",
                bg => bg.Diff, (bg, v) => bg.Diff = v)
            .Part(5694, "DS:163e RpSpriteX", RasterPortLayout.Layout,
                bg => bg.RpSpriteX)
            .Pointer(5712, "DS:1650 RpSprite",
                bg => bg.RpSprite, (bg, v) => bg.RpSprite = v, new (int, Func<ElectronicsState, RasterPort>)[] {
                    (5694, bg => bg.RpSpriteX) })
            .ImageArray(30284, 116, "DS:764c sprite", bg => bg.Sprite, bg => bg.Images)
            .ImageArray(30524, 44, "DS:773c puzzle_images", bg => bg.PuzzleImages, bg => bg.Images)
            .Text(5984, 9, "DS:1760 clock_str",
                bg => bg.ClockStr, (bg, v) => bg.ClockStr = v)
            .Part(12022, "DS:2ef6 Rp1X", RasterPortLayout.Layout,
                bg => bg.Rp1X)
            .Pointer(12040, "DS:2f08 Rp1",
                bg => bg.Rp1, (bg, v) => bg.Rp1 = v, new (int, Func<ElectronicsState, RasterPort>)[] {
                    (12022, bg => bg.Rp1X), (5448, bg => bg.RpBackX) })
            .Int16(23590, "DS:5c26 Status",
                bg => (short)bg.Status, (bg, v) => bg.Status = (Options)v);
        // Five 17-byte palettes are packed back to back. Palette 4 starts at 5716 + 68 = 5784, and
        // the block ends at 5801, where the bugs sheet name begins.
        for (int index = 0; index < 5; index++)
        {
            // A C# for loop shares one variable across all iterations, so the lambda must capture
            // this copy. Capturing index instead would make every accessor read palette[5] once
            // the loop has ended.
            int idx = index;
            // The label keeps the block start DS:1654 for all five palettes and differs only by
            // the index, so it does not show each palette's own address. Palette 2, for example,
            // sits at 5716 + 34 = 5750, which is DS:1676. bg.Palettes needs at least five entries
            // whenever an accessor runs.
            layout.Bytes(5716 + 17 * idx, 17, $"DS:1654 palette {idx}",
                bg => bg.Palettes[idx]);
        }
        // holdrand is a four-byte value at 14204..14207. Its getter and setter go through
        // bg.Random.State, so the random generator's state is stored and restored along with the
        // rest of the segment.
        layout = layout
            .UInt32(14204, "DS:377c holdrand",
                bg => bg.Random.State, (bg, v) => bg.Random.State = v);
        // The 7 × 5 two-byte cells span 70 bytes, 22860..22929, just below the plot record at
        // 22930.
        Rows(layout, 22860, "DS:594c BUGchip", 7, 5, bg => bg.BUGchip);
        // This run fills the words from 23584 up: random_seed 23584, best_phones 23586, cursor_col
        // 23588, then CGA at 23596 and cursor_row 23598. Status at 23590 and the two popup images
        // at 23592 are registered elsewhere in Build. Mode's getter casts the enum to short, and
        // its setter casts any 16-bit value back, even a value with no named ElectronicsMode
        // member, because C# enum casts do not check range.
        layout.Int16(23584, "DS:5c20 random_seed",
                bg => bg.RandomSeed, (bg, v) => bg.RandomSeed = v)
            .Int16(23586, "DS:5c22 best_phones",
                bg => bg.BestPhones, (bg, v) => bg.BestPhones = v)
            .Int16(23588, "DS:5c24 cursor_col",
                bg => bg.CursorCol, (bg, v) => bg.CursorCol = v)
            .Flag(23596, "DS:5c2c CGA",
                bg => bg.CGA, (bg, v) => bg.CGA = v)
            .Int16(23598, "DS:5c2e cursor_row",
                bg => bg.CursorRow, (bg, v) => bg.CursorRow = v)
            .Int16(23600, "DS:5c30 carried_chip",
                bg => bg.CarriedChip, (bg, v) => bg.CarriedChip = v)
            .Int16(24662, "DS:6056 mode",
                bg => (short)bg.Mode, (bg, v) => bg.Mode = (ElectronicsMode)v)
            .Int16(26458, "DS:675a result_phones",
                bg => bg.ResultPhones, (bg, v) => bg.ResultPhones = v)
            .Int16(26460, "DS:675c tick_count",
                bg => bg.TickCount, (bg, v) => bg.TickCount = v)
            .Int16(29818, "DS:747a alarm_count",
                bg => bg.AlarmCount, (bg, v) => bg.AlarmCount = v);
        // connect (7 × 10 cells, 140 bytes) and pin (14 × 10 cells, 280 bytes) are adjacent.
        // Together they end at 30242, where the terminal flags begin.
        Rows(layout, 29822, "DS:747e connect", 7, 10, bg => bg.Connect);
        // pin starts at 29962, which is 29822 + 140, the first byte after connect. If connect's
        // sizes change, this offset must move with them.
        Rows(layout, 29962, "DS:750a pin", 14, 10, bg => bg.Pin);
        // The ten terminal flags start at 30242. start mark is registered 20 bytes later, at
        // 30262, so the flags must fit in 30242..30261. chip_type_limit at 33396 sits just below
        // menu_right at 33398 and token_tail_buf at 33400.
        layout.FlagArray(30242, 10, "DS:7622 terminal_flags",
                bg => bg.TerminalFlags)
            .Int16(32180, "DS:7db4 time_left",
                bg => bg.TimeLeft, (bg, v) => bg.TimeLeft = v)
            .Int16(33396, "DS:8274 chip_type_limit",
                bg => bg.ChipTypeLimit, (bg, v) => bg.ChipTypeLimit = v);
        // The 40 × 25 two-byte cells take 2000 bytes and end at 35852, where phones_ok sits.
        Rows(layout, 33852, "DS:843c board", 40, 25, bg => bg.Board);
        // The strings from 5801 up to clock_str at 5984 form one packed run. Each width is the
        // next string's offset minus this one's, e.g. 5801 + 9 = 5810, so changing a width shifts
        // every later string.
        layout.Int16(35852, "DS:8c0c phones_ok",
                bg => bg.PhonesOk, (bg, v) => bg.PhonesOk = v)
            .Int16(36758, "DS:8f96 base_level",
                bg => bg.BaseLevel, (bg, v) => bg.BaseLevel = v)
            .Int16(30262, "DS:7636 start mark",
                bg => bg.StartMark, (bg, v) => bg.StartMark = v)
            .Text(116, 11, "DS:0074 popup sheet name",
                bg => bg.PopupSheetName, (bg, v) => bg.PopupSheetName = v)
            .Text(127, 10, "DS:007f board sheet name",
                bg => bg.BoardSheetName, (bg, v) => bg.BoardSheetName = v)
            .Text(9226, 11, "DS:240a women's faces sheet name",
                bg => bg.FacesWomenName, (bg, v) => bg.FacesWomenName = v)
            .Text(9237, 10, "DS:2415 men's faces sheet name",
                bg => bg.FacesMenName, (bg, v) => bg.FacesMenName = v)
            .Text(5801, 9, "DS:16a9 bugs sheet name",
                bg => bg.BugsSheetName, (bg, v) => bg.BugsSheetName = v)
            .Text(5810, 12, "DS:16b2 str_car_tracer",
                bg => bg.StrCarTracer, (bg, v) => bg.StrCarTracer = v)
            .Text(5822, 12, "DS:16be str_percent_complete",
                bg => bg.StrPercentComplete, (bg, v) => bg.StrPercentComplete = v)
            .Text(5834, 10, "DS:16ca str_alarm",
                bg => bg.StrAlarm, (bg, v) => bg.StrAlarm = v)
            .Text(5844, 23, "DS:16d4 str_taps_completed",
                bg => bg.StrTapsCompleted, (bg, v) => bg.StrTapsCompleted = v)
            .Text(5867, 23, "DS:16eb str_tracer_installed",
                bg => bg.StrTracerInstalled, (bg, v) => bg.StrTracerInstalled = v)
            .Text(5890, 15, "DS:1702 str_time_expired",
                bg => bg.StrTimeExpired, (bg, v) => bg.StrTimeExpired = v)
            .Text(5905, 17, "DS:1711 str_phones_tapped",
                bg => bg.StrPhonesTapped, (bg, v) => bg.StrPhonesTapped = v)
            .Text(5922, 3, "DS:1722 str_no",
                bg => bg.StrNo, (bg, v) => bg.StrNo = v)
            .Text(5925, 9, "DS:1725 str_alarms",
                bg => bg.StrAlarms, (bg, v) => bg.StrAlarms = v)
            .Text(5934, 41, "DS:172e str_quit_confirm",
                bg => bg.StrQuitConfirm, (bg, v) => bg.StrQuitConfirm = v)
            .Text(5975, 9, "DS:1757 str_paused",
                bg => bg.StrPaused, (bg, v) => bg.StrPaused = v);
        // Text widths include the terminating zero byte, so "OK" takes 3 bytes and ")" takes 2.
        // The four disk_files slots hold the fixed offsets of the disk file name strings, at
        // two-byte steps over 12012..12019. animation_file refers to the 14-byte name buffer at
        // 11828.
        layout.Int16(5692, "DS:163c expected_disk",
                bg => bg.Disk.DefaultDisk, (bg, v) => bg.Disk.DefaultDisk = v)
            .Text(11694, 21, "DS:2dae str_one_moment",
                bg => bg.Menu.StrOneMoment, (bg, v) => bg.Menu.StrOneMoment = v)
            .Text(11715, 41, "DS:2dc3 str_quit_confirm2",
                bg => bg.Menu.StrQuitConfirm, (bg, v) => bg.Menu.StrQuitConfirm = v)
            .Int16(11762, "DS:2df2 (CODE D_116c)",
                bg => bg.Animation.CachedCity, (bg, v) => bg.Animation.CachedCity = v)
            .Int16(11764, "DS:2df4 current_drive",
                bg => bg.Animation.CurrentDrive, (bg, v) => bg.Animation.CurrentDrive = v)
            .Int16(11766, "DS:2df6 save_width",
                bg => bg.Animation.SaveWidth, (bg, v) => bg.Animation.SaveWidth = v)
            .Bytes(11770, 17, "DS:2dfa palette of the animation",
                bg => bg.Animation.EgaPaletteAnim)
            .Bytes(11788, 17, "DS:2e0c palette of the animation, second",
                bg => bg.Animation.EgaPaletteAnimAlt)
            .Text(11805, 3, "DS:2e1d \"OK\"",
                bg => bg.Menu.StrOk, (bg, v) => bg.Menu.StrOk = v)
            .Text(11808, 13, "DS:2e20 briefing_pan_name",
                bg => bg.Animation.BriefingPanName, (bg, v) => bg.Animation.BriefingPanName = v)
            .Text(11821, 4, "DS:2e2d bld_prefix",
                bg => bg.Animation.BldPrefix, (bg, v) => bg.Animation.BldPrefix = v)
            .Flag(11826, "DS:2e32 bld animation flag",
                bg => bg.Animation.BldAnimationFlag, (bg, v) => bg.Animation.BldAnimationFlag = v)
            .Bytes(11828, 14, "DS:2e34 animation file name",
                bg => bg.Animation.AnimationFile.Bytes)
            .Int16Array(11842, 9, "DS:2e42 joystick direction table",
                bg => bg.Input.JoystickDirTable)
            .Text(11892, 10, "DS:2e74 disk 1 file name",
                bg => bg.Disk.DiskFileNames[0], (bg, v) => bg.Disk.DiskFileNames[0] = v)
            .Text(11902, 9, "DS:2e7e disk 2 file name",
                bg => bg.Disk.DiskFileNames[1], (bg, v) => bg.Disk.DiskFileNames[1] = v)
            .Text(11911, 8, "DS:2e87 disk 3 file name",
                bg => bg.Disk.DiskFileNames[2], (bg, v) => bg.Disk.DiskFileNames[2] = v)
            .Text(11919, 7, "DS:2e8f disk 4 file name",
                bg => bg.Disk.DiskFileNames[3], (bg, v) => bg.Disk.DiskFileNames[3] = v)
            .Text(11926, 20, "DS:2e96 \"Please insert Disk \"",
                bg => bg.Disk.StrPleaseInsertDisk, (bg, v) => bg.Disk.StrPleaseInsertDisk = v)
            .Text(11946, 23, "DS:2eaa 3.5 inch line",
                bg => bg.Disk.StrIf35InsertDisk, (bg, v) => bg.Disk.StrIf35InsertDisk = v)
            .Text(11969, 2, "DS:2ec1 \")\"",
                bg => bg.Disk.StrCloseParen, (bg, v) => bg.Disk.StrCloseParen = v)
            .Text(11971, 41, "DS:2ec3 \"Press Return\" text",
                bg => bg.Disk.StrPressReturn, (bg, v) => bg.Disk.StrPressReturn = v)
            .FixedPointer(12012, "DS:2eec disk_files[1]", 11892)
            .FixedPointer(12014, "DS:2eee disk_files[2]", 11902)
            .FixedPointer(12016, "DS:2ef0 disk_files[3]", 11911)
            .FixedPointer(12018, "DS:2ef2 disk_files[4]", 11919)
            .PointerFlag(14952, "DS:3a68 animation_file", 11828,
                bg => bg.Animation.AnimationRecordNamed, (bg, v) => bg.Animation.AnimationRecordNamed = v)
            .Int16(14958, "DS:3a6e (CODE D_1afe)",
                bg => bg.Animation.AnimationSpeed, (bg, v) => bg.Animation.AnimationSpeed = v)
            .Int16(14960, "DS:3a70 animation_x",
                bg => bg.Animation.AnimationX, (bg, v) => bg.Animation.AnimationX = v)
            .Int16(14962, "DS:3a72 animation_y",
                bg => bg.Animation.AnimationY, (bg, v) => bg.Animation.AnimationY = v)
            .Int16(14964, "DS:3a74 (CODE D_1b04)",
                bg => bg.Animation.AnimationFrameLength, (bg, v) => bg.Animation.AnimationFrameLength = v)
            .Int16Array(14982, 32, "DS:3a86 menu_line_start",
                bg => bg.Menu.MenuLineStart)
            .Int16(15046, "DS:3ac6 menu_text_color",
                bg => bg.Menu.MenuTextColor, (bg, v) => bg.Menu.MenuTextColor = v)
            .Int16(15048, "DS:3ac8 menu_item_color",
                bg => bg.Menu.MenuItemColor, (bg, v) => bg.Menu.MenuItemColor = v)
            .Int16(15050, "DS:3aca menu_line_count",
                bg => bg.Menu.MenuLineCount, (bg, v) => bg.Menu.MenuLineCount = v)
            .Int16(15052, "DS:3acc menu_selected_color",
                bg => bg.Menu.MenuSelectedColor, (bg, v) => bg.Menu.MenuSelectedColor = v)
            .Int16(21824, "DS:5540 joystick_raw",
                bg => bg.Input.JoystickRaw, (bg, v) => bg.Input.JoystickRaw = v)
            .Bytes(21826, 512, "DS:5542 Txt",
                bg => bg.MessageText.Bytes)
            .Flag(24658, "DS:6052 menu_ok_button",
                bg => bg.Menu.MenuOkButton, (bg, v) => bg.Menu.MenuOkButton = v)
            .Int16(26456, "DS:6758 popup_face (backdrop_code)",
                bg => bg.Animation.BackdropCode, (bg, v) => bg.Animation.BackdropCode = v)
            .Int16(29282, "DS:7262 menu_first_item",
                bg => bg.Menu.MenuFirstItem, (bg, v) => bg.Menu.MenuFirstItem = v)
            .Flag(29812, "DS:7474 animation_active",
                bg => bg.Animation.AnimationActive, (bg, v) => bg.Animation.AnimationActive = v)
            .Flag(29814, "DS:7476 NoHi",
                bg => bg.Menu.NoHi, (bg, v) => bg.Menu.NoHi = v)
            .Int16(29820, "DS:747c menu_item_count",
                bg => bg.Menu.MenuItemCount, (bg, v) => bg.Menu.MenuItemCount = v)
            .Flag(30270, "DS:763e menu_first_draw",
                bg => bg.Menu.MenuFirstDraw, (bg, v) => bg.Menu.MenuFirstDraw = v)
            .Int16(30274, "DS:7642 menu_hilite_color",
                bg => bg.Menu.MenuHiliteColor, (bg, v) => bg.Menu.MenuHiliteColor = v)
            .Int16(30278, "DS:7646 menu_text_width",
                bg => bg.Menu.MenuTextWidth, (bg, v) => bg.Menu.MenuTextWidth = v)
            .Int16(30642, "DS:77b2 menu_marked_mask",
                bg => bg.Menu.MenuMarkedMask, (bg, v) => bg.Menu.MenuMarkedMask = v)
            .Chars(33288, 32, "DS:8208 menu_hotkeys",
                bg => bg.Menu.MenuHotkeys)
            .Int16(32698, "DS:7fba backdrop_arg_b",
                bg => bg.Animation.BackdropArgB, (bg, v) => bg.Animation.BackdropArgB = v)
            .Flag(32700, "DS:7fbc paused (menu_pause_mode)",
                bg => bg.Menu.MenuPauseMode, (bg, v) => bg.Menu.MenuPauseMode = v)
            .Int16(33280, "DS:8200 backdrop_arg_c",
                bg => bg.Animation.BackdropArgC, (bg, v) => bg.Animation.BackdropArgC = v)
            .Int16(33286, "DS:8206 done_flag",
                bg => bg.DoneFlag, (bg, v) => bg.DoneFlag = v)
            .Int16(33320, "DS:8228 menu_start_item",
                bg => bg.Menu.MenuStartItem, (bg, v) => bg.Menu.MenuStartItem = v)
            .Int16(33398, "DS:8276 menu_right",
                bg => bg.Menu.MenuRight, (bg, v) => bg.Menu.MenuRight = v)
            .Int16(33850, "DS:843a menu_bottom",
                bg => bg.Menu.MenuBottom, (bg, v) => bg.Menu.MenuBottom = v);
        // Each record block spans the product of its two sizes. 16 × 64 = 1024 bytes from 370 ends
        // at 1394, where the location records begin.
        Records(layout, 370, "DS:0172 ps", CampaignLayouts.PersonSize, 64, CampaignLayouts.Person, bg => bg.Ps);
        // 12 × 256 = 3072 bytes, ending at 4466, where the clue records start.
        Records(layout, 1394, "DS:0572 lc", CampaignLayouts.LocationSize, 256, CampaignLayouts.Location, bg => bg.Lc);
        // The 16 city records from 24114 must end by menu_ok_button at 24658. That is 544 bytes,
        // so CitySize × 16 may be at most 544.
        Records(layout, 24114, "DS:5e32 ct", CampaignLayouts.CitySize, 16, CampaignLayouts.City, bg => bg.Ct);
        // The 16 organisation records from 32704 must end by backdrop_arg_c at 33280. That leaves
        // 576 bytes, at most 36 per record. backdrop_arg_b and the pause flag sit just below, at
        // 32698 and 32700.
        Records(layout, 32704, "DS:7fc0 org", CampaignLayouts.OrgSize, 16, CampaignLayouts.Org, bg => bg.Org);
        // The 32 activity records begin at 30644, directly after NACTIVITY at 30640 and
        // menu_marked_mask at 30642. The next registered value is time_left at 32180, so the block
        // may take at most 1536 bytes, which is 48 per record.
        Records(layout, 30644, "DS:77b4 ac", CampaignLayouts.ActivitySize, 32, CampaignLayouts.Activity, bg => bg.Ac);
        // The 80 clue records from 4466 must end by RpBackX at 5448. That holds only if ClueSize ×
        // 80 is at most 982.
        Records(layout, 4466, "DS:1172 cl", CampaignLayouts.ClueSize, 80, CampaignLayouts.Clue, bg => bg.Cl);
        // The 128 synopsis records start at 24664, right after mode at 24662. They must end by
        // popup_face at 26456, a span of 1792 bytes, or 14 per record.
        Records(layout, 24664, "DS:6058 sn", CampaignLayouts.SynopsisSize, 128, CampaignLayouts.Synopsis, bg => bg.Sn);
        // The 64 event records start at 26464, right after coded_flag at 26462. They must end by
        // NextSyn at 29280, which gives 2816 bytes, at most 44 per record.
        Records(layout, 26464, "DS:6760 ev", CampaignLayouts.EventSize, 64, CampaignLayouts.Event, bg => bg.Ev);
        // The plot record at 22930 follows BUGchip. Gtime at 22858 is the word just below BUGchip
        // at 22860. InCity at 35854 follows phones_ok at 35852. active and org_counters each take
        // 16 words, 32 bytes: 35856 + 32 = 35888, and org_counters ends at 35920. bg.Active and
        // bg.OrgCounters need at least 16 entries each.
        layout = layout
            .Part(22930, "DS:5992 pl", CampaignLayouts.Plot, bg => bg.Pl)
            .Text(11082, 9, "DS:2b4a clock_text",
                bg => bg.ClockText, (bg, v) => bg.ClockText = v)
            .Int16(22858, "DS:594a Gtime",
                bg => bg.Gtime, (bg, v) => bg.Gtime = v)
            .Int16(24660, "DS:6054 Nperson",
                bg => bg.Nperson, (bg, v) => bg.Nperson = v)
            .Int16(29288, "DS:7268 Nloc",
                bg => bg.Nloc, (bg, v) => bg.Nloc = v)
            .Int16(29280, "DS:7260 NextSyn",
                bg => bg.NextSyn, (bg, v) => bg.NextSyn = v)
            .Int16(29290, "DS:726a ChronTime",
                bg => bg.ChronTime, (bg, v) => bg.ChronTime = v)
            .Int16(30640, "DS:77b0 NACTIVITY",
                bg => bg.NACTIVITY, (bg, v) => bg.NACTIVITY = v)
            .Int16(35854, "DS:8c0e InCity",
                bg => bg.InCity, (bg, v) => bg.InCity = v)
            .Int16(36824, "DS:8fd8 AtLoc",
                bg => bg.AtLoc, (bg, v) => bg.AtLoc = v)
            .Int16Array(35856, 16, "DS:8c10 active",
                bg => bg.Active)
            .Int16Array(35888, 16, "DS:8c30 org_counters",
                bg => bg.OrgCounters);
        // 6 × 32 = 192 bytes, ending at 33848, the GMode byte.
        Records(layout, 33656, "DS:8378 ac2", CampaignLayouts.Activity2Size, 32, CampaignLayouts.Activity2, bg => bg.Ac2);
        // The intel heading texts from 6586 are packed back to back: 6586 + 23 = 6609, 6609 + 23 =
        // 6632, and so on up to 6715 + 5 = 6720. Widths include the terminating zero, so "empty"
        // at 6712, with width 1, has room only for that zero. popup_anchor_x and popup_anchor_y
        // are four bytes apart, at 22852 and 22856. coded_flag at 26462 sits just below the event
        // records.
        layout.Bytes(6816, 32, "DS:1aa0 bit_count",
                bg => bg.BitCount)
            .Int16(22852, "DS:5944 popup_anchor_x",
                bg => bg.PopupAnchorX, (bg, v) => bg.PopupAnchorX = v)
            .Int16(22856, "DS:5948 popup_anchor_y",
                bg => bg.PopupAnchorY, (bg, v) => bg.PopupAnchorY = v)
            .Int16(26462, "DS:675e coded_flag",
                bg => bg.CodedFlag, (bg, v) => bg.CodedFlag = v)
            .ImageArray(23592, 2, "DS:5c28 popup_frame_image, building_image", bg => bg.PopupPictures, bg => bg.Images)
            .Bytes(5532, 16, "DS:159c board colour map",
                bg => bg.BoardColorMap)
            .Text(6586, 23, "DS:19ba coded message heading",
                bg => bg.IntelTexts.CodedMessage, (bg, v) => bg.IntelTexts.CodedMessage = v)
            .Text(6609, 23, "DS:19d1 meeting notes heading",
                bg => bg.IntelTexts.MeetingNotes, (bg, v) => bg.IntelTexts.MeetingNotes = v)
            .Text(6632, 24, "DS:19e8 new information",
                bg => bg.IntelTexts.NewInformation, (bg, v) => bg.IntelTexts.NewInformation = v)
            .Text(6656, 28, "DS:1a00 additional information",
                bg => bg.IntelTexts.AdditionalInformation, (bg, v) => bg.IntelTexts.AdditionalInformation = v)
            .Text(6684, 2, "DS:1a1c after the name",
                bg => bg.IntelTexts.AfterName, (bg, v) => bg.IntelTexts.AfterName = v)
            .Text(6686, 6, "DS:1a1e before what was learned",
                bg => bg.IntelTexts.Learned, (bg, v) => bg.IntelTexts.Learned = v)
            .Text(6692, 4, "DS:1a24 on",
                bg => bg.IntelTexts.On, (bg, v) => bg.IntelTexts.On = v)
            .Text(6696, 2, "DS:1a28 before the day",
                bg => bg.IntelTexts.BeforeDay, (bg, v) => bg.IntelTexts.BeforeDay = v)
            .Text(6698, 8, "DS:1a2a of the",
                bg => bg.IntelTexts.OfThe, (bg, v) => bg.IntelTexts.OfThe = v)
            .Text(6706, 4, "DS:1a32 in",
                bg => bg.IntelTexts.In, (bg, v) => bg.IntelTexts.In = v)
            .Text(6710, 2, "DS:1a36 line end",
                bg => bg.IntelTexts.LineEnd, (bg, v) => bg.IntelTexts.LineEnd = v)
            .Text(6712, 1, "DS:1a38 empty",
                bg => bg.IntelTexts.Empty, (bg, v) => bg.IntelTexts.Empty = v)
            .Text(6713, 2, "DS:1a39 face only",
                bg => bg.IntelTexts.FaceOnly, (bg, v) => bg.IntelTexts.FaceOnly = v)
            .Text(6715, 5, "DS:1a3b building in",
                bg => bg.IntelTexts.BuildingIn, (bg, v) => bg.IntelTexts.BuildingIn = v);
        // The month names start right after the 32-byte bit_count table at 6816.
        TextTable(layout, 6848, "DS:1ac0 month_names", MonthTexts, bg => bg.MonthNames);
        // Eight key-phrase tables of 8 entries each, at a 16-byte stride, which gives two bytes
        // per entry. Kind 7 starts at 8004 + 112 = 8116 and takes texts 56..63.
        for (int kind = 0; kind < 8; kind++)
        {
            // This is copied for the same reason as in the palette loop: the lambda needs this
            // iteration's kind, not the shared loop variable.
            int k = kind;
            // The slice KeyPhraseTexts[(8 * k)..(8 * (k + 1))] throws ArgumentOutOfRangeException
            // while Build runs if the array has fewer than 64 entries. Table k holds eight
            // two-byte pointer slots from 8004 + 16k. Kind 7 therefore ends at 8132, and every
            // label keeps the base address DS:1f44.
            TextTable(layout, 8004 + 16 * k, $"DS:1f44 key_phrases[{k}]",
                KeyPhraseTexts[(8 * k)..(8 * (k + 1))],
                bg => bg.KeyPhrases[k]);
        }
        // str_amount_000 starts where str_amount_00 ends (8422 + 3 = 8425) and runs to 8429. The "
        // ... " text at 9250 is six bytes wide and ends at 9256, where the first building-kind
        // name begins.
        layout.Text(8422, 3, "DS:20e6 str_amount_00",
                bg => bg.StrAmount00, (bg, v) => bg.StrAmount00 = v)
            .Text(8425, 4, "DS:20e9 str_amount_000",
                bg => bg.StrAmount000, (bg, v) => bg.StrAmount000 = v)
            .Text(9250, 6, "DS:2422 \" ... \"",
                bg => bg.StrOmitted, (bg, v) => bg.StrOmitted = v);
        (int Offset, int Width)[] buildingKinds = { (9256, 9), (9265, 7), (9272, 11), (9283, 12), (9295, 8) };
        // The building-kind names are packed strings: 9256 + 9 = 9265, and so on. The last one
        // ends at 9303, where the agent placeholder begins.
        for (int i = 0; i < buildingKinds.Length; i++)
        {
            // This copy serves the same purpose as in the earlier loops, binding each accessor to
            // its own slot. Unlike the palette labels, these labels are built from each string's
            // own offset. The table has five entries, so bg.BuildingKinds needs at least five.
            int kind = i;
            (int offset, int width) = buildingKinds[kind];
            // The x4 format gives the four-digit lower-case hex used by the other labels, so 9256
            // becomes DS:2428.
            layout.Text(offset, width, $"DS:{offset:x4} building kind {kind + 1}",
                bg => bg.BuildingKinds[kind],
                (bg, v) => bg.BuildingKinds[kind] = v);
        }
        // token_tail_buf covers 33400..33655 and ends at 33656, where the ac2 records begin. The
        // message file name and tag template are packed: 9208 + 9 = 9217, and 9217 + 9 = 9226, the
        // women's faces sheet name. The line separator takes 9019..9020. The agent placeholder
        // ends at 9303 + 8 = 9311. The name space text ends at 10599 + 2 = 10601, right before the
        // first-name pointer tables at 10602.
        layout.Bytes(33400, 256, "DS:8278 token_tail_buf",
                bg => bg.TokenTail.Bytes)
            .Text(9028, 48, "DS:2344 clearance notice",
                bg => bg.ClearanceNotice, (bg, v) => bg.ClearanceNotice = v)
            .Int16(30272, "DS:7640 TheCrime",
                bg => bg.TheCrime, (bg, v) => bg.TheCrime = v)
            .Text(9208, 9, "DS:23f8 message file name",
                bg => bg.MessageFileName, (bg, v) => bg.MessageFileName = v)
            .Text(9217, 9, "DS:2401 message tag template",
                bg => bg.MessageTemplate, (bg, v) => bg.MessageTemplate = v)
            .Bytes(14894, 9, "DS:3a2e msg_tag_buf", bg => bg.MessageTag.Bytes)
            .Text(9019, 2, "DS:233b line separator",
                bg => bg.LineSeparator, (bg, v) => bg.LineSeparator = v)
            .Char(33848, "DS:8438 GMode",
                bg => bg.GMode, (bg, v) => bg.GMode = v)
            .Bytes(5628, 16, "DS:15fc photo colour map",
                bg => bg.PhotoColorMap)
            .Text(9303, 8, "DS:2457 agent placeholder",
                bg => bg.Names.AgentPlaceholder, (bg, v) => bg.Names.AgentPlaceholder = v)
            .Text(10599, 2, "DS:2967 name space",
                bg => bg.Names.Space, (bg, v) => bg.Names.Space = v);
        // The variable-name pointer table at 8974 has 14 bytes before the value table at 8988.
        // That room fits at most 7 two-byte slots, so VariableNameTexts must not grow past 7
        // entries unless the value table moves.
        TextTable(layout, 8974, "DS:230e message variable names", VariableNameTexts, bg => bg.VariableNameTexts);
        // The value table's slots run from 8988 and must end by the line separator at 9019. That
        // allows at most 15 two-byte pointers.
        TextTable(layout, 8988, "DS:231c message variable values", VariableValueTexts, bg => bg.VariableValueTexts);
        // Two first-name tables of 64 entries each, at a 128-byte stride. Table 1 starts at 10730,
        // and the surnames follow at 10858.
        for (int sex = 0; sex < 2; sex++)
        {
            // This copy keeps each table's accessor bound to its own sex index.
            int sx = sex;
            // Each slice hands 64 of the first-name texts to one table, so sx = 1 takes texts
            // 64..127.
            TextTable(layout, 10602 + 128 * sx, $"DS:296a first names[{sx}]",
                FirstNameTexts[(64 * sx)..(64 * (sx + 1))],
                bg => bg.Names.FirstNames[sx]);
        }
        // The surname pointer table starts at 10858, right after the two first-name tables, which
        // take 2 × 128 bytes from 10602. Each surname slot is a two-byte pointer at 10858 + 2i,
        // and the text it refers to is registered at the address SurnameTexts gives for it.
        TextTable(layout, 10858, "DS:2a6a surnames", SurnameTexts, bg => bg.Names.Surnames);
        // AddDossierTexts receives the same layout object after every registration above has been
        // made on it.
        AddDossierTexts(layout);

        // Build returns whatever CampaignCopyLayout.AddBug returns for this layout, so callers of
        // Build get that result and not the local variable directly.
        return CampaignCopyLayout.AddBug(layout);
    }
}
