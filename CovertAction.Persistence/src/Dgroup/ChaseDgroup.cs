/*
 * Maps each persisted field of the chase state onto its byte offset in the chase program's data
 * segment, building one StateLayout<ChaseState> the first time the class is used. Small record
 * layouts for cars, line ends, rectangles, colour pairs and tile spans are declared first. Build
 * then places them repeatedly at computed offsets, alongside the shared campaign layouts for
 * events, activities, cities, organisations and the plot. Scalar, text, byte and array fields are
 * added through chained builder calls on one result object. Raster-port pointers go through Port,
 * which ties each pointer to the five port records that Build registers. Scratch lists byte spans
 * by start and end; for example, 0x19F4 to 0x19F6 lies between the last disk-name pointer at
 * 0x19F2 and Rp1X at 0x19F6.
 */
using System;
using System.Collections.Generic;
using CovertAction.Core.Chase;
using CovertAction.Core.Graphics;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// The chase program's DGROUP layout: the offset of each field of the chase state in
/// its data segment.
/// </summary>
public static class ChaseDgroup {
  /// <summary>
  /// Bytes in one car record, since CarLayout's last field is a two-byte value at 18. It is the
  /// stride of cars[] (0x4290, 0x42A4, 0x42B8, ending at weave_toggle 0x42cc).
  /// </summary>
  private const int CarSize = 20;

  /// <summary>Scratch byte ranges in DGROUP.</summary>
  public static IReadOnlyList<(int Start, int End)> Scratch { get; } = [
    (0x19F4, 0x19F6),
    (0x1F53, 0x1F55),
    (0x1F5E, 0x1F60),
    (0x23B2, 0x23B8),
    (0x23D0, 0x23E0),
    (0x50CE, 0x50DC),
    (0x5C54, 0x5C62),
    (0x626C, 0x6276),
  ];

  /// <summary>
  /// Car fields are two bytes apart, so the Flag at 6 has at most two bytes before mark_x at 8.
  /// Build places this layout three times, at 0x4290 + CarSize * n.
  /// </summary>
  private static StateLayout<Car> CarLayout { get; } = new StateLayout<Car>("car")
    .Int16(0, "x", static c => c.X, static (c, v) => c.X = v)
    .Int16(2, "y", static c => c.Y, static (c, v) => c.Y = v)
    .Int16(4, "dir", static c => c.Dir, static (c, v) => c.Dir = v)
    .Flag(6, "flag", static c => c.Flag, static (c, v) => c.Flag = v)
    .Int16(8, "mark_x", static c => c.MarkX, static (c, v) => c.MarkX = v)
    .Int16(10, "mark_y", static c => c.MarkY, static (c, v) => c.MarkY = v)
    .Int16(12, "turn", static c => c.Turn, static (c, v) => c.Turn = v)
    .Int16(14, "alert", static c => c.Alert, static (c, v) => c.Alert = v)
    .Int16(16, "gear", static c => c.Gear, static (c, v) => c.Gear = v)
    .Int16(18, "attr", static c => c.Attr, static (c, v) => c.Attr = v);

  /// <summary>
  /// Two 16-bit values, four bytes in all, which matches the stride of 4 that Build uses for
  /// road_x_ends and road_y_ends.
  /// </summary>
  private static StateLayout<LineEnds> LineEndsLayout { get; } = new StateLayout<LineEnds>("line_ends")
    .Int16(0, "from", static e => e.From, static (e, v) => e.From = v)
    .Int16(2, "to", static e => e.To, static (e, v) => e.To = v);

  /// <summary>
  /// Four 16-bit values make eight bytes, which is why Build places the gauge_rects entries 8
  /// apart.
  /// </summary>
  private static StateLayout<SheetRect> SheetRectLayout { get; } = new StateLayout<SheetRect>("rect4")
    .Int16(0, "x1", static r => r.X1, static (r, v) => r.X1 = v)
    .Int16(2, "y1", static r => r.Y1, static (r, v) => r.Y1 = v)
    .Int16(4, "x2", static r => r.X2, static (r, v) => r.X2 = v)
    .Int16(6, "y2", static r => r.Y2, static (r, v) => r.Y2 = v);

  /// <summary>
  /// A four-byte pair that Build places at 0x1862 + 4 * n for the four car_level_colors entries,
  /// with the light value first.
  /// </summary>
  private static StateLayout<ColorPair> ColorPairLayout { get; } = new StateLayout<ColorPair>("color_pair")
    .Int16(0, "for_light", static c => c.ForLight, static (c, v) => c.ForLight = v)
    .Int16(2, "for_dark", static c => c.ForDark, static (c, v) => c.ForDark = v);

  /// <summary>
  /// Offset and size as two 16-bit values; its four-byte size fixes the stride of tile_edge_x and
  /// tile_edge_y.
  /// </summary>
  private static StateLayout<TileSpan> TileSpanLayout { get; } = new StateLayout<TileSpan>("span")
    .Int16(0, "off", static s => s.Off, static (s, v) => s.Off = v)
    .Int16(2, "size", static s => s.Size, static (s, v) => s.Size = v);

  /// <summary>The chase's DGROUP fields, by offset.</summary>
  public static StateLayout<ChaseState> Layout { get; } = Build();

  /// <summary>
  /// Static properties are initialized in textual order, so the record layouts above must stay
  /// declared before Layout; if Layout moved above them, Build would read them while they are still
  /// null.
  /// </summary>
  private static StateLayout<ChaseState> Build() {
    // This first chain's final return value becomes result, and every later statement and loop
    // keeps using that one object. The string fields from here through StrCarOffRoad are back to
    // back: each offset is the previous offset plus its length, e.g. 0x74 + 10 = 0x7E and 0x7E +
    // 11 = 0x89, ending at 0x202 + 40 = 0x22A.
    var result = new StateLayout<ChaseState>("CHASE DGROUP")
      .Text(0x74, 10, "DS:0074 StrChasePic",
        static s => s.StrChasePic, static (s, v) => s.StrChasePic = v)
      .Text(0x7E, 11, "DS:007e StrStreetPic",
        static s => s.StrStreetPic, static (s, v) => s.StrStreetPic = v)
      .Text(0x89, 76, "DS:0089 StrLostTrack",
        static s => s.StrLostTrack, static (s, v) => s.StrLostTrack = v)
      .Text(0xD5, 3, "DS:00d5 StrHeTurns", static s => s.StrHeTurns, static (s, v) => s.StrHeTurns = v)
      .Text(0xD8, 4, "DS:00d8 StrSheTurns", static s => s.StrSheTurns, static (s, v) => s.StrSheTurns = v)
      .Text(0xDC, 57, "DS:00dc StrTurnsCorner", static s => s.StrTurnsCorner, static (s, v) => s.StrTurnsCorner = v);

    // As with the turn strings, a 3-byte and a 4-byte text come before the longer one:
    // StrHePullsOver at 0x182, StrShePullsOver at 0x185, then StrPullsOver at 0x185 + 4 = 0x189.
    result
      .Text(0x115, 49, "DS:0115 StrLessObvious",
        static s => s.StrLessObvious, static (s, v) => s.StrLessObvious = v)
      .Text(0x146, 60, "DS:0146 StrDashIntoBuilding",
        static s => s.StrDashIntoBuilding, static (s, v) => s.StrDashIntoBuilding = v)
      .Text(0x182, 3, "DS:0182 StrHePullsOver", static s => s.StrHePullsOver, static (s, v) => s.StrHePullsOver = v)
      .Text(0x185, 4, "DS:0185 StrShePullsOver", static s => s.StrShePullsOver, static (s, v) => s.StrShePullsOver = v)
      .Text(0x189, 67, "DS:0189 StrPullsOver", static s => s.StrPullsOver, static (s, v) => s.StrPullsOver = v)
      .Text(0x1CC, 37, "DS:01cc StrRunOffRoad", static s => s.StrRunOffRoad, static (s, v) => s.StrRunOffRoad = v);

    // StrHis and StrHer are both four bytes long, so they sit at 0x1FA and 0x1FE. RpBackX is the
    // first of the five raster-port records that Port accepts as pointer targets.
    result
      .Text(0x1F1, 9, "DS:01f1 StrYouRun", static s => s.StrYouRun, static (s, v) => s.StrYouRun = v)
      .Text(0x1FA, 4, "DS:01fa StrHis", static s => s.StrHis, static (s, v) => s.StrHis = v)
      .Text(0x1FE, 4, "DS:01fe StrHer", static s => s.StrHer, static (s, v) => s.StrHer = v)
      .Text(0x202, 40, "DS:0202 StrCarOffRoad", static s => s.StrCarOffRoad, static (s, v) => s.StrCarOffRoad = v)
      .Part(0x1600, "DS:1600 RpBackX", RasterPortLayout.Layout, static s => s.RpBackX);
    // The RpBack pointer lies 0x12 bytes after RpBackX, the same spacing that RpSprite, RpGrid,
    // gauge_sheet and Rp1 have from their own records.
    Port(result, 0x1612, "DS:1612 RpBack", static s => s.RpBack, static (s, v) => s.RpBack = v);

    // ChaseMode is stored as a raw 16-bit value. Casting a short back to an enum never fails in
    // C#, so a value with no named member is kept as it is. default_disk lives in the Disk
    // sub-object, next to the disk names registered further on.
    result
      .Bytes(0x1634, 16, "DS:1634 cga_pattern_menu_a", static s => s.ColorMapA)
      .Bytes(0x1644, 160, "DS:1644 cga_pattern_menu_b", static s => s.ColorMapB)
      .Bytes(0x16E4, 16, "DS:16e4 cga_pattern_cars", static s => s.CgaPatternCars)
      .Int16(0x16F4, "DS:16f4 chase_mode",
        static s => (short)s.ChaseMode, static (s, v) => s.ChaseMode = (ChaseMode)v)
      .Int16(0x16F6, "DS:16f6 game_speed",
        static s => s.GameSpeed, static (s, v) => s.GameSpeed = v)
      .Int16(0x16F8, "DS:16f8 default_disk",
        static s => s.Disk.DefaultDisk, static (s, v) => s.Disk.DefaultDisk = v);
    // The loops below call result.Part and drop the returned value, so each registration must add
    // to result itself. palette_chase ends at 0x170B, just before
    // gauge_rects at 0x170C.
    result.Bytes(0x16FA, 17, "DS:16fa palette_chase", static s => s.PaletteChase)
      .Int16(0x178C, "DS:178c chase_pic_buffer",
        static s => s.ChasePicBuffer, static (s, v) => s.ChasePicBuffer = v)
      .Bytes(0x178E, 17, "DS:178e palette_plain", static s => s.PalettePlain)
      .Int16Array(0x17A0, 4, "DS:17a0 dir_dx", static s => s.DirDx)
      .Int16Array(0x17A8, 4, "DS:17a8 dir_dy", static s => s.DirDy)
      .Int16Array(0x17B0, 5, "DS:17b0 speed_pattern", static s => s.SpeedPattern);
    // Sixteen eight-byte rectangles fill 0x170C to 0x178B: the last one starts at 0x170C + 8 * 15
    // = 0x1784 and ends where chase_pic_buffer begins, at 0x178C.
    for (int i = 0; i < 16; i++) {
      // A for loop's variable is one shared variable for the whole loop, so each lambda must
      // capture its own copy n. Capturing i instead would leave every getter reading its final
      // value, 16, when the layout is used later.
      int n = i;
      // Both slot and the hex in the name come from 0x170C + 8 * n. For example, n = 1 gives
      // 0x1714 and the name "DS:1714 gauge_rects[1]".
      int slot = 0x170C + (8 * n);
      result.Part(slot, $"DS:{0x170C + (8 * n):x4} gauge_rects[{n}]", SheetRectLayout, s => s.GaugeRects[n]);
    }
    // Each pass registers three four-byte records from separate tables. car_level_colors fills
    // 0x1862 to 0x1871 and ends where str_quit_confirm2 starts. road_x_ends (0x17BA–0x17C9) and
    // road_y_ends (0x17CA–0x17D9) run back to back up to cur_car at 0x17DA.
    for (int i = 0; i < 4; i++) {
      int n = i;
      result.Part(0x1862 + (4 * n), $"DS:{0x1862 + (4 * n):x4} car_level_colors[{n}]",
        ColorPairLayout, s => s.CarLevelColors[n]);
      // road_x_ends starts right after speed_pattern: 0x17B0 plus five 16-bit values is 0x17BA.
      result.Part(0x17BA + (4 * n), $"DS:{0x17BA + (4 * n):x4} road_x_ends[{n}]", LineEndsLayout, s => s.RoadXEnds[n]);
      result.Part(0x17CA + (4 * n), $"DS:{0x17CA + (4 * n):x4} road_y_ends[{n}]", LineEndsLayout, s => s.RoadYEnds[n]);
    }

    // cur_car at 0x17DA is followed by RpSpriteX at 0x17DC, the second port record that Port can
    // target.
    result
      .Int16(0x17DA, "DS:17da cur_car",
        static s => s.CurCar, static (s, v) => s.CurCar = v)
      .Part(0x17DC, "DS:17dc RpSpriteX", RasterPortLayout.Layout, static s => s.RpSpriteX);
    // Pointers in this block are two bytes wide: RpSprite at 0x17EE is followed directly by
    // RpGridX at 0x17F0.
    Port(result, 0x17EE, "DS:17ee RpSprite", static s => s.RpSprite, static (s, v) => s.RpSprite = v);
    result.Part(0x17F0, "DS:17f0 RpGridX", RasterPortLayout.Layout, static s => s.RpGridX);
    Port(result, 0x1802, "DS:1802 RpGrid", static s => s.RpGrid, static (s, v) => s.RpGrid = v);
    result.Part(0x1804, "DS:1804 gauge_sheetX", RasterPortLayout.Layout, static s => s.GaugeSheetX);
    // gauge_sheet at 0x1816 ends at 0x1818, where cars_pic_name starts.
    Port(result, 0x1816, "DS:1816 gauge_sheet", static s => s.GaugeSheet, static (s, v) => s.GaugeSheet = v);

    // This follows the road loop's pattern: tile_edge_x takes 0x189C–0x18AB and tile_edge_y takes
    // 0x18AC–0x18BB, just before speed_prefix at 0x18BC.
    for (int i = 0; i < 4; i++) {
      int n = i;
      result.Part(0x189C + (4 * n), $"DS:{0x189C + (4 * n):x4} tile_edge_x[{n}]",
        TileSpanLayout, s => s.TileEdgeX[n]);
      result.Part(0x18AC + (4 * n), $"DS:{0x18AC + (4 * n):x4} tile_edge_y[{n}]", TileSpanLayout, s => s.TileEdgeY[n]);
    }

    // Calls here are not in offset order (0x1872 is registered between 0x18CA and 0x18CE), so the
    // order of the chain says nothing about memory order. The four conspicuousness strings differ
    // in length (4, 9, 5 and 8 bytes), so each goes into StrConspicuousness[0..3] by its own call
    // rather than as a fixed-stride array. animation_file (0x1954, 14 bytes) and
    // joystick_dir_table (nine 16-bit values) end exactly at 0x1974.
    result
      .Text(0x1818, 9, "DS:1818 cars_pic_name",
        static s => s.CarsPicName, static (s, v) => s.CarsPicName = v)
      .Text(0x1821, 11, "DS:1821 str_tracking", static s => s.StrTracking, static (s, v) => s.StrTracking = v)
      .Text(0x182C, 1, "DS:182c str_empty", static s => s.StrEmpty, static (s, v) => s.StrEmpty = v)
      .Text(0x182D, 5, "DS:182d str_mph", static s => s.StrMph, static (s, v) => s.StrMph = v)
      .Text(0x1832, 10, "DS:1832 str_excellent", static s => s.StrExcellent, static (s, v) => s.StrExcellent = v)
      .Text(0x183C, 5, "DS:183c str_fair", static s => s.StrFair, static (s, v) => s.StrFair = v)
      .Text(0x1841, 4, "DS:1841 str_low",
        static s => s.StrConspicuousness[0], static (s, v) => s.StrConspicuousness[0] = v)
      .Text(0x1845, 9, "DS:1845 str_moderate",
        static s => s.StrConspicuousness[1], static (s, v) => s.StrConspicuousness[1] = v)
      .Text(0x184e, 5, "DS:184e str_high",
        static s => s.StrConspicuousness[2], static (s, v) => s.StrConspicuousness[2] = v)
      .Text(0x1853, 8, "DS:1853 str_extreme",
        static s => s.StrConspicuousness[3], static (s, v) => s.StrConspicuousness[3] = v)
      .Text(0x185b, 6, "DS:185b str_car_no", static s => s.StrCarNo, static (s, v) => s.StrCarNo = v)
      .Text(0x18bc, 2, "DS:18bc speed_prefix", static s => s.SpeedPrefix, static (s, v) => s.SpeedPrefix = v)
      .Int16(0x18be, "DS:18be shown_view_frame",
        static s => s.ShownViewFrame, static (s, v) => s.ShownViewFrame = v)
      .Int16(0x18c0, "DS:18c0 shown_needle_y",
        static s => s.ShownNeedleY, static (s, v) => s.ShownNeedleY = v)
      .Chars(0x18c2, 7, "DS:18c2 clock_text", static s => s.ClockText)
      .Text(0x18ca, 4, "DS:18ca \"Loc\"", static s => s.StrLoc, static (s, v) => s.StrLoc = v)
      .Text(0x1872, 41, "DS:1872 str_quit_confirm2",
        static s => s.StrQuitConfirm2, static (s, v) => s.StrQuitConfirm2 = v)
      .Text(0x18ce, 21, "DS:18ce str_one_moment",
        static s => s.Menu.StrOneMoment, static (s, v) => s.Menu.StrOneMoment = v)
      .Text(0x18e3, 41, "DS:18e3 str_quit_confirm",
        static s => s.Menu.StrQuitConfirm, static (s, v) => s.Menu.StrQuitConfirm = v)
      .Int16(0x1912, "DS:1912 animation_restart_mark",
        static s => s.Animation.CachedCity, static (s, v) => s.Animation.CachedCity = v)
      .Int16(0x1914, "DS:1914 drive_number",
        static s => s.Animation.CurrentDrive, static (s, v) => s.Animation.CurrentDrive = v)
      .Int16(0x1916, "DS:1916 save_width",
        static s => s.Animation.SaveWidth, static (s, v) => s.Animation.SaveWidth = v)
      .Bytes(0x191a, 17, "DS:191a palette_menu", static s => s.Animation.EgaPaletteAnim)
      .Bytes(0x192c, 17, "DS:192c palette_menu_alt", static s => s.Animation.EgaPaletteAnimAlt)
      .Text(0x193d, 3, "DS:193d str_ok", static s => s.Menu.StrOk, static (s, v) => s.Menu.StrOk = v)
      .Text(0x1940, 13, "DS:1940 briefing_pan_name",
        static s => s.Animation.BriefingPanName, static (s, v) => s.Animation.BriefingPanName = v)
      .Text(0x194d, 4, "DS:194d bld_prefix", static s => s.Animation.BldPrefix, static (s, v) => s.Animation.BldPrefix = v)
      .Flag(0x1952, "DS:1952 save_extra_area",
        static s => s.Animation.BldAnimationFlag, static (s, v) => s.Animation.BldAnimationFlag = v)
      .Bytes(0x1954, 14, "DS:1954 animation_file", static s => s.Animation.AnimationFile.Bytes)
      .Int16Array(0x1962, 9, "DS:1962 joystick_dir_table", static s => s.Input.JoystickDirTable);

    // The four disk names are contiguous, at 10, 9, 8 and 7 bytes from 0x1974, and the text before
    // the pointers ends at 0x19C3 + 41 = 0x19EC. Each FixedPointer entry holds the offset of one
    // name. The pointers are labelled 1 to 4, while DiskFileNames is indexed 0 to 3.
    result
      .Text(0x1974, 10, "DS:1974 disk 1 file name",
        static s => s.Disk.DiskFileNames[0], static (s, v) => s.Disk.DiskFileNames[0] = v)
      .Text(0x197e, 9, "DS:197e disk 2 file name",
        static s => s.Disk.DiskFileNames[1], static (s, v) => s.Disk.DiskFileNames[1] = v)
      .Text(0x1987, 8, "DS:1987 disk 3 file name",
        static s => s.Disk.DiskFileNames[2], static (s, v) => s.Disk.DiskFileNames[2] = v)
      .Text(0x198f, 7, "DS:198f disk 4 file name",
        static s => s.Disk.DiskFileNames[3], static (s, v) => s.Disk.DiskFileNames[3] = v)
      .Text(0x1996, 20, "DS:1996 \"Please insert Disk \"",
        static s => s.Disk.StrPleaseInsertDisk, static (s, v) => s.Disk.StrPleaseInsertDisk = v)
      .Text(0x19aa, 23, "DS:19aa 3.5 inch line",
        static s => s.Disk.StrIf35InsertDisk, static (s, v) => s.Disk.StrIf35InsertDisk = v)
      .Text(0x19c1, 2, "DS:19c1 \")\"",
        static s => s.Disk.StrCloseParen, static (s, v) => s.Disk.StrCloseParen = v)
      .Text(0x19c3, 41, "DS:19c3 \"Press Return\" text",
        static s => s.Disk.StrPressReturn, static (s, v) => s.Disk.StrPressReturn = v)
      .FixedPointer(0x19ec, "DS:19ec disk_file_names[1]", 0x1974)
      .FixedPointer(0x19ee, "DS:19ee disk_file_names[2]", 0x197e)
      .FixedPointer(0x19f0, "DS:19f0 disk_file_names[3]", 0x1987)
      .FixedPointer(0x19f2, "DS:19f2 disk_file_names[4]", 0x198f)
      .Part(0x19f6, "DS:19f6 Rp1X", RasterPortLayout.Layout, static s => s.Rp1X);
    // Rp1 is the last Port call, and Rp1X at 0x19F6 is also the fifth target in Port's list.
    Port(result, 0x1a08, "DS:1a08 Rp1", static s => s.Rp1, static (s, v) => s.Rp1 = v);

    // holdrand is the only 32-bit field in this layout. animation_name is a flag stored as a
    // pointer field whose target offset is 0x1954, the animation_file bytes registered above.
    // menu_line_start holds 32 16-bit values, so it ends at 0x23FE + 64 = 0x243E, where
    // menu_text_color starts.
    result
      .UInt32(0x2132, "DS:2132 holdrand", static s => s.Random.State, static (s, v) => s.Random.State = v)
      .Int16(0x23ba, "DS:23ba cam_x", static s => s.CamX, static (s, v) => s.CamX = v)
      .Int16(0x23bc, "DS:23bc cam_y", static s => s.CamY, static (s, v) => s.CamY = v)
      .Int16(0x23be, "DS:23be cam_tile_x", static s => s.CamTileX, static (s, v) => s.CamTileX = v)
      .Int16(0x23c0, "DS:23c0 cam_tile_y", static s => s.CamTileY, static (s, v) => s.CamTileY = v)
      .Int16(0x23c2, "DS:23c2 gauge_depth", static s => s.GaugeDepth, static (s, v) => s.GaugeDepth = v)
      .Int16(0x23c4, "DS:23c4 gauge_dist", static s => s.GaugeDist, static (s, v) => s.GaugeDist = v)
      .Int16(0x23c6, "DS:23c6 needle_x", static s => s.NeedleX, static (s, v) => s.NeedleX = v)
      .Int16(0x23c8, "DS:23c8 needle_y", static s => s.NeedleY, static (s, v) => s.NeedleY = v)
      .Int16(0x23ca, "DS:23ca quarry_dx", static s => s.QuarryDx, static (s, v) => s.QuarryDx = v)
      .Int16(0x23cc, "DS:23cc quarry_dy", static s => s.QuarryDy, static (s, v) => s.QuarryDy = v)
      .Int16(0x23ce, "DS:23ce dash_scratch", static s => s.DashScratch, static (s, v) => s.DashScratch = v)
      .PointerFlag(0x23e0, "DS:23e0 animation_name", 0x1954,
        static s => s.Animation.AnimationRecordNamed, static (s, v) => s.Animation.AnimationRecordNamed = v)
      .Int16(0x23e6, "DS:23e6 animation_aux_1", static s => s.Animation.AnimationSpeed,
        static (s, v) => s.Animation.AnimationSpeed = v)
      .Int16(0x23e8, "DS:23e8 animation_x", static s => s.Animation.AnimationX,
        static (s, v) => s.Animation.AnimationX = v)
      .Int16(0x23ea, "DS:23ea animation_y", static s => s.Animation.AnimationY,
        static (s, v) => s.Animation.AnimationY = v)
      .Int16(0x23ec, "DS:23ec animation_aux_2", static s => s.Animation.AnimationFrameLength,
        static (s, v) => s.Animation.AnimationFrameLength = v)
      .Int16Array(0x23fe, 32, "DS:23fe menu_line_start", static s => s.Menu.MenuLineStart);
    // Offsets are out of order again: joystick_raw at 0x3E82 is registered before alert_level at
    // 0x3E80. message_buf spans 0x3E86 + 0x400 = 0x4286, where Night begins. Gtime at 0x428E ends
    // where cars[0] starts, at 0x4290.
    result
      .Int16(0x243e, "DS:243e menu_text_color",
        static s => s.Menu.MenuTextColor, static (s, v) => s.Menu.MenuTextColor = v)
      .Int16(0x2440, "DS:2440 menu_item_color",
        static s => s.Menu.MenuItemColor, static (s, v) => s.Menu.MenuItemColor = v)
      .Int16(0x2442, "DS:2442 menu_line_count",
        static s => s.Menu.MenuLineCount, static (s, v) => s.Menu.MenuLineCount = v)
      .Int16(0x2444, "DS:2444 menu_selected_color",
        static s => s.Menu.MenuSelectedColor, static (s, v) => s.Menu.MenuSelectedColor = v)
      .Int16(0x3e82, "DS:3e82 joystick_raw",
        static s => s.Input.JoystickRaw, static (s, v) => s.Input.JoystickRaw = v)
      .Int16(0x3e80, "DS:3e80 alert_level",
        static s => s.AlertLevel, static (s, v) => s.AlertLevel = v)
      .Flag(0x3e84, "DS:3e84 sight_flag",
        static s => s.SightFlag, static (s, v) => s.SightFlag = v)
      .Bytes(0x3e86, 1024, "DS:3e86 message_buf", static s => s.MessageText.Bytes)
      .Flag(0x4286, "DS:4286 Night", static s => s.Night, static (s, v) => s.Night = v)
      .Int16(0x4288, "DS:4288 diff", static s => s.Diff, static (s, v) => s.Diff = v)
      .Int16(0x428c, "DS:428c dest_loc", static s => s.DestLoc, static (s, v) => s.DestLoc = v)
      .Int16(0x428e, "DS:428e Gtime", static s => s.Gtime, static (s, v) => s.Gtime = v);

    // The getters index s.Cars by n from 0 to 2, so the state needs at least three car records
    // when the layout reads or writes them.
    for (int i = 0; i < 3; i++) {
      int n = i;
      result.Part(0x4290 + (CarSize * n), $"DS:{0x4290 + (CarSize * n):x4} cars[{n}]",
        CarLayout, s => s.Cars[n]);
    }
    // Sixty-four 44-byte event records take 64 * 44 = 0xB00 bytes, so they run from 0x50E0 to
    // 0x5BDF and end at NextSyn (0x5BE0). frame at 0x50DE sits just before the first record.
    for (int i = 0; i < 64; i++) {
      int n = i;
      int slot = 0x50e0 + (44 * n);
      result.Part(slot, $"DS:{slot:x4} ev[{n}]", CampaignLayouts.Event, s => s.Ev[n]);
    }
    // One loop fills two tables of 32. ac, at a 48-byte stride, covers 0x5C6A to 0x6269 (32 * 48 =
    // 0x600) and ends at mark_follow_all, 0x626A. ac2, at a 6-byte stride, covers 0x673E to 0x67FD
    // (32 * 6 = 0xC0) and ends at gfx_letter, 0x67FE.
    for (int i = 0; i < 32; i++) {
      int n = i;
      int slot = 0x5c6a + (48 * n);
      result.Part(slot, $"DS:{slot:x4} ac[{n}]",
        CampaignLayouts.Activity, s => s.Ac[n]);
      int slot2 = 0x673e + (6 * n);
      result.Part(slot2, $"DS:{slot2:x4} ac2[{n}]",
        CampaignLayouts.Activity2, s => s.Ac2[n]);
    }

    // These campaign scalars sit in the gaps between table blocks. NextSyn at 0x5BE0 is the first
    // byte after ev[], and NACTIVITY at 0x5C66 is four bytes before ac[] starts at 0x5C6A.
    // InterPol follows alert_limit at 0x6846.
    result
      .Int16(0x5be0, "DS:5be0 NextSyn", static s => s.NextSyn, static (s, v) => s.NextSyn = v)
      .Int16(0x5be4, "DS:5be4 TheSeed", static s => s.TheSeed, static (s, v) => s.TheSeed = v)
      .Int16(0x5be6, "DS:5be6 Nloc", static s => s.Nloc, static (s, v) => s.Nloc = v)
      .Int16(0x5be8, "DS:5be8 ChronTime", static s => s.ChronTime, static (s, v) => s.ChronTime = v)
      .Int16(0x5bea, "DS:5bea GMode", static s => s.GMode, static (s, v) => s.GMode = v)
      .Int16(0x5bee, "DS:5bee TheCity1", static s => s.TheCity1, static (s, v) => s.TheCity1 = v)
      .Int16(0x5bf0, "DS:5bf0 TheCity2", static s => s.TheCity2, static (s, v) => s.TheCity2 = v)
      .Int16(0x5bfe, "DS:5bfe NEVENT", static s => s.NEVENT, static (s, v) => s.NEVENT = v)
      .Int16(0x5c06, "DS:5c06 TheCrime", static s => s.TheCrime, static (s, v) => s.TheCrime = v)
      .Int16(0x5c0a, "DS:5c0a TheOrg1", static s => s.TheOrg1, static (s, v) => s.TheOrg1 = v)
      .Int16(0x5c0e, "DS:5c0e TheOrg2", static s => s.TheOrg2, static (s, v) => s.TheOrg2 = v)
      .Int16(0x5c64, "DS:5c64 Doubles", static s => s.Doubles, static (s, v) => s.Doubles = v)
      .Int16(0x5c66, "DS:5c66 NACTIVITY", static s => s.NACTIVITY, static (s, v) => s.NACTIVITY = v)
      .Int16(0x6848, "DS:6848 InterPol", static s => s.InterPol, static (s, v) => s.InterPol = v)
      .Int16(0x684a, "DS:684a Sprung", static s => s.Sprung, static (s, v) => s.Sprung = v)
      .Int16(0x684c, "DS:684c MacGuffin", static s => s.MacGuffin, static (s, v) => s.MacGuffin = v);

    // weave_toggle at 0x42CC is the first byte after cars[2]. The plot record starts at 0x42CE,
    // and the next registered field is random_seed at 0x455C. Status is an Options value kept as a
    // raw 16-bit value; like ChaseMode, the cast back never rejects an unnamed value.
    result
      .Int16(0x42cc, "DS:42cc weave_toggle", static s => s.WeaveToggle, static (s, v) => s.WeaveToggle = v)
      .Part(0x42ce, "DS:42ce pl", CampaignLayouts.Plot, static s => s.Pl)
      .Int16(0x455c, "DS:455c random_seed", static s => s.RandomSeed, static (s, v) => s.RandomSeed = v)
      .Int16(0x455e, "DS:455e Status", static s => (short)s.Status, static (s, v) => s.Status = (Options)v)
      .Flag(0x4560, "DS:4560 CGA", static s => s.CGA, static (s, v) => s.CGA = v);

    // Sixteen 34-byte city records start at 0x4562. Since 16 * 34 = 0x220, they end at 0x4782, the
    // offset of menu_close_box, and CGA at 0x4560 is two bytes before the first.
    for (int i = 0; i < 16; i++) {
      int n = i;
      int slot = 0x4562 + (34 * n);
      result.Part(slot, $"DS:{slot:x4} ct[{n}]", CampaignLayouts.City, s => s.Ct[n]);
    }

    // Offsets jump around in this chain (0x4786 before 0x4784, and 0x5BE2 among the campaign
    // scalars), so free bytes can only be found by checking the whole layout. outcome is a
    // ChaseOutcome stored as a raw short. map_cells covers 576 bytes, 0x4788 to 0x49C7.
    result
      .Flag(0x4782, "DS:4782 menu_close_box",
        static s => s.Menu.MenuOkButton, static (s, v) => s.Menu.MenuOkButton = v)
      .Int16(0x4786, "DS:4786 Nperson", static s => s.Nperson, static (s, v) => s.Nperson = v)
      .Int16(0x4784, "DS:4784 watch_count", static s => s.WatchCount, static (s, v) => s.WatchCount = v)
      .Bytes(0x4788, 576, "DS:4788 map_cells", static s => s.MapCells)
      .Int16(0x50c8, "DS:50c8 view_frame", static s => s.ViewFrame, static (s, v) => s.ViewFrame = v)
      .Int16(0x50ca, "DS:50ca pan_resume_id",
        static s => s.Animation.BackdropCode, static (s, v) => s.Animation.BackdropCode = v)
      .Flag(0x50cc, "DS:50cc ram_ready", static s => s.RamReady, static (s, v) => s.RamReady = v)
      .Int16(0x50dc, "DS:50dc outcome",
        static s => (short)s.Outcome, static (s, v) => s.Outcome = (ChaseOutcome)v)
      .Int16(0x50de, "DS:50de frame", static s => s.Frame, static (s, v) => s.Frame = v)
      .Int16(0x5be2, "DS:5be2 menu_first_item", static s => s.Menu.MenuFirstItem, static (s, v) => s.Menu.MenuFirstItem = v)
      .Flag(0x5bf2, "DS:5bf2 animation_active",
        static s => s.Animation.AnimationActive, static (s, v) => s.Animation.AnimationActive = v)
      .Flag(0x5bf4, "DS:5bf4 NoHi",
        static s => s.Menu.NoHi, static (s, v) => s.Menu.NoHi = v)
      .Int16(0x5bf8, "DS:5bf8 menu_item_count", static s => s.Menu.MenuItemCount, static (s, v) => s.Menu.MenuItemCount = v)
      .Int16(0x5bfa, "DS:5bfa sound_param",
        static s => s.SoundParam, static (s, v) => s.SoundParam = v)
      .Flag(0x5bfc, "DS:5bfc campaign_mode", static s => s.CampaignMode, static (s, v) => s.CampaignMode = v)
      .Int16(0x5c00, "DS:5c00 map_seed", static s => s.MapSeed, static (s, v) => s.MapSeed = v)
      .Int16(0x5c02, "DS:5c02 start_loc", static s => s.StartLoc, static (s, v) => s.StartLoc = v)
      .Flag(0x5c04, "DS:5c04 menu_first_draw",
        static s => s.Menu.MenuFirstDraw, static (s, v) => s.Menu.MenuFirstDraw = v)
      .Int16(0x5c08, "DS:5c08 menu_hilite_color", static s => s.Menu.MenuHiliteColor, static (s, v) => s.Menu.MenuHiliteColor = v)
      .Int16(0x5c0c, "DS:5c0c menu_text_width", static s => s.Menu.MenuTextWidth, static (s, v) => s.Menu.MenuTextWidth = v)
      .ImageArray(0x5c12, 16, "DS:5c12 gauge_images",
        static s => s.GaugeImages, static s => s.Images)
      .Int16(0x5c62, "DS:5c62 arrival_timer", static s => s.ArrivalTimer, static (s, v) => s.ArrivalTimer = v)
      .Int16(0x5c68, "DS:5c68 menu_marked_items", static s => s.Menu.MenuMarkedMask, static (s, v) => s.Menu.MenuMarkedMask = v)
      .Flag(0x626a, "DS:626a mark_follow_all", static s => s.MarkFollowAll, static (s, v) => s.MarkFollowAll = v)
      .Int16(0x647a, "DS:647a pan_resume_a",
        static s => s.Animation.BackdropArgB, static (s, v) => s.Animation.BackdropArgB = v)
      .Flag(0x647c, "DS:647c menu_pause_mode",
        static s => s.Menu.MenuPauseMode, static (s, v) => s.Menu.MenuPauseMode = v)
      .Int16(0x6488, "DS:6488 pan_resume_b",
        static s => s.Animation.BackdropArgC, static (s, v) => s.Animation.BackdropArgC = v);

    // The four mouse fields are consecutive 16-bit values from 0x6480 to 0x6487. skills at 0x647E
    // sits just before them, and pan_resume_b at 0x6488 just after.
    result
      .Int16(0x6480, "DS:6480 mouse_buttons",
        static s => s.Input.MouseButtons, static (s, v) => s.Input.MouseButtons = v)
      .Int16(0x6482, "DS:6482 mouse_x",
        static s => s.Input.MouseX, static (s, v) => s.Input.MouseX = v)
      .Int16(0x6484, "DS:6484 mouse_y",
        static s => s.Input.MouseY, static (s, v) => s.Input.MouseY = v)
      .Int16(0x6486, "DS:6486 mouse_count",
        static s => s.Input.MousePressCount, static (s, v) => s.Input.MousePressCount = v)
      .Int16(0x647e, "DS:647e skills", static s => s.Skills, static (s, v) => s.Skills = v);

    // Sixteen 36-byte organisation records start right after pan_resume_b. The last starts at
    // 0x648A + 36 * 15 = 0x66A6 and ends at 0x66CA.
    for (int i = 0; i < 16; i++) {
      int n = i;
      int slot = 0x648a + (36 * n);
      result.Part(slot, $"DS:{slot:x4} org[{n}]", CampaignLayouts.Org, s => s.Org[n]);
    }

    // menu_hotkeys is 32 chars and ends at menu_start_item, 0x66F0. loc_x and loc_y hold 16 values
    // each: 0x6802 + 32 = 0x6822 and 0x6822 + 32 = 0x6842, where alert_ratio starts.
    result
      .Int16(0x66ce, "DS:66ce done_flag", static s => s.DoneFlag, static (s, v) => s.DoneFlag = v)
      .Chars(0x66d0, 32, "DS:66d0 menu_hotkeys", static s => s.Menu.MenuHotkeys)
      .Int16(0x66f0, "DS:66f0 menu_start_item", static s => s.Menu.MenuStartItem, static (s, v) => s.Menu.MenuStartItem = v)
      .Int16(0x673c, "DS:673c menu_right", static s => s.Menu.MenuRight, static (s, v) => s.Menu.MenuRight = v)
      .Char(0x67fe, "DS:67fe gfx_letter", static s => s.GfxLetter, static (s, v) => s.GfxLetter = v)
      .Int16(0x6800, "DS:6800 menu_bottom", static s => s.Menu.MenuBottom, static (s, v) => s.Menu.MenuBottom = v)
      .Int16Array(0x6802, 16, "DS:6802 loc_x", static s => s.LocX)
      .Int16Array(0x6822, 16, "DS:6822 loc_y", static s => s.LocY)
      .Int16(0x6842, "DS:6842 alert_ratio", static s => s.AlertRatio, static (s, v) => s.AlertRatio = v)
      .Int16(0x6844, "DS:6844 InCity", static s => s.InCity, static (s, v) => s.InCity = v)
      .Int16(0x6846, "DS:6846 alert_limit", static s => s.AlertLimit, static (s, v) => s.AlertLimit = v)
      .Int16(0x69ce, "DS:69ce dest_x", static s => s.DestX, static (s, v) => s.DestX = v)
      .Int16(0x69d0, "DS:69d0 dest_y", static s => s.DestY, static (s, v) => s.DestY = v)
      .Int16(0x69d2, "DS:69d2 AtLoc", static s => s.AtLoc, static (s, v) => s.AtLoc = v);

    // The object returned here is stored in Layout once; each statement above added its fields to
    // this same instance.
    return result;
  }

  /// <summary>Register a raster port pointer, relative to the ports it may point at.</summary>
  private static void Port(StateLayout<ChaseState> layout, int offset, string name,
      Func<ChaseState, RasterPort> get, Action<ChaseState, RasterPort> set) {
    // The five targets are the port records that Build registers at 0x1600, 0x17DC, 0x17F0, 0x1804
    // and 0x19F6, so a pointer can refer to any of them, not only the record beside it. Each pair
    // here must match its Part call in Build; moving a record without changing its offset here
    // leaves the two out of step.
    layout.Pointer(offset, name, get, set,
      (0x1600, static s => s.RpBackX),
      (0x17DC, static s => s.RpSpriteX),
      (0x17F0, static s => s.RpGridX),
      (0x1804, static s => s.GaugeSheetX),
      (0x19f6, static s => s.Rp1X));
  }
}
