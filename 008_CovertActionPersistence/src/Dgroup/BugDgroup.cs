using System.Runtime.CompilerServices;

using CovertAction.Core.Electronics;
using CovertAction.Core.Graphics;
using CovertAction.Core.Records;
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
        StateLayout<ElectronicsState> s = new StateLayout<ElectronicsState>("BUG DGROUP")
            .Int16Array(146, 8, "DS:0092 BUGMoveX", bg => bg.BUGMoveX)
            .Int16Array(162, 8, "DS:00a2 BUGMoveY", bg => bg.BUGMoveY);
        // Row tables use two-byte cells. The 12 × 8 cells from 178 take 192 bytes and end at 370,
        // where the person records start.
        Rows(s, 178, "DS:00b2 truth_tables", 12, 8, bg => bg.truth_tables);
        // Each raster-port pointer sits 18 bytes after its own part: 5448 → 5466, 5694 → 5712,
        // 12022 → 12040. The array lists the parts a pointer may refer to. RpBack and Rp1 can each
        // point at either RpBackX or Rp1X, and RpSprite only at RpSpriteX.
        s = s
            .Part(5448, "DS:1548 RpBackX", RasterPortLayout.Layout,
                bg => bg.RpBackX)
            .Pointer(5466, "DS:155a RpBack",
                bg => bg.RpBack, (bg, v) => bg.RpBack = v, new (int, Func<ElectronicsState, RasterPort>)[] {
                    (5448, bg => bg.RpBackX), (12022, bg => bg.Rp1X) })
            .Bytes(5500, 16, "DS:157c colour_map_a", bg => bg.colour_map_a)
            .Bytes(5516, 16, "DS:158c colour_map_b", bg => bg.colour_map_b)
            .Int16(5714, "DS:1652 diff",
                bg => bg.diff, (bg, v) => bg.diff = v)
            .Part(5694, "DS:163e RpSpriteX", RasterPortLayout.Layout,
                bg => bg.RpSpriteX)
            .Pointer(5712, "DS:1650 RpSprite",
                bg => bg.RpSprite, (bg, v) => bg.RpSprite = v, new (int, Func<ElectronicsState, RasterPort>)[] {
                    (5694, bg => bg.RpSpriteX) })
            .ImageArray(30284, 116, "DS:764c sprite", bg => bg.sprite, bg => bg.SpriteImg)
            .ImageArray(30524, 44, "DS:773c puzzle_images", bg => bg.puzzle_images, bg => bg.PuzzleImg)
            .Text(5984, 9, "DS:1760 clock_str",
                bg => bg.clock_str, (bg, v) => bg.clock_str = v)
            .Part(12022, "DS:2ef6 Rp1X", RasterPortLayout.Layout,
                bg => bg.Rp1X)
            .Pointer(12040, "DS:2f08 Rp1",
                bg => bg.Rp1, (bg, v) => bg.Rp1 = v, new (int, Func<ElectronicsState, RasterPort>)[] {
                    (12022, bg => bg.Rp1X), (5448, bg => bg.RpBackX) })
            .Int16(23590, "DS:5c26 Status",
                bg => bg.Status, (bg, v) => bg.Status = v);
        // Five 17-byte palettes are packed back to back. Palette 4 starts at 5716 + 68 = 5784, and
        // the block ends at 5801, where the bugs sheet name begins.
        for (int index = 0; index < 5; index++)
        {
            // A C# for loop shares one variable across all iterations, so the lambda must capture
            // this copy. Capturing index instead would make every accessor read palette[5] once
            // the loop has ended.
            int idx = index;
            s.Bytes(5716 + 17 * idx, 17, $"DS:1654 palette {idx}",
                bg => bg.palette[idx]);
        }
        s = s
            .UInt32(14204, "DS:377c holdrand",
                bg => bg.holdrand, (bg, v) => bg.holdrand = v);
        // The 7 × 5 two-byte cells span 70 bytes, 22860..22929, just below the plot record at
        // 22930.
        Rows(s, 22860, "DS:594c BUGchip", 7, 5, bg => bg.BUGchip);
        s.Int16(23584, "DS:5c20 random_seed",
                bg => bg.random_seed, (bg, v) => bg.random_seed = v)
            .Int16(23586, "DS:5c22 best_phones",
                bg => bg.best_phones, (bg, v) => bg.best_phones = v)
            .Int16(23588, "DS:5c24 cursor_col",
                bg => bg.cursor_col, (bg, v) => bg.cursor_col = v)
            .Flag(23596, "DS:5c2c CGA",
                bg => bg.CGA, (bg, v) => bg.CGA = v)
            .Int16(23598, "DS:5c2e cursor_row",
                bg => bg.cursor_row, (bg, v) => bg.cursor_row = v)
            .Int16(23600, "DS:5c30 carried_chip",
                bg => bg.carried_chip, (bg, v) => bg.carried_chip = v)
            .Int16(24662, "DS:6056 mode",
                bg => bg.mode, (bg, v) => bg.mode = v)
            .Int16(26458, "DS:675a result_phones",
                bg => bg.result_phones, (bg, v) => bg.result_phones = v)
            .Int16(26460, "DS:675c tick_count",
                bg => bg.tick_count, (bg, v) => bg.tick_count = v)
            .Int16(29818, "DS:747a alarm_count",
                bg => bg.alarm_count, (bg, v) => bg.alarm_count = v);
        // connect (7 × 10 cells, 140 bytes) and pin (14 × 10 cells, 280 bytes) are adjacent.
        // Together they end at 30242, where the terminal flags begin.
        Rows(s, 29822, "DS:747e connect", 7, 10, bg => bg.connect);
        Rows(s, 29962, "DS:750a pin", 14, 10, bg => bg.pin);
        s.FlagArray(30242, 10, "DS:7622 terminal_flags",
                bg => bg.terminal_flags)
            .Int16(32180, "DS:7db4 time_left",
                bg => bg.time_left, (bg, v) => bg.time_left = v)
            .Int16(33396, "DS:8274 chip_type_limit",
                bg => bg.chip_type_limit, (bg, v) => bg.chip_type_limit = v);
        // The 40 × 25 two-byte cells take 2000 bytes and end at 35852, where phones_ok sits.
        Rows(s, 33852, "DS:843c board", 40, 25, bg => bg.board);
        // The strings from 5801 up to clock_str at 5984 form one packed run. Each width is the
        // next string's offset minus this one's, e.g. 5801 + 9 = 5810, so changing a width shifts
        // every later string.
        s.Int16(35852, "DS:8c0c phones_ok",
                bg => bg.phones_ok, (bg, v) => bg.phones_ok = v)
            .Int16(36758, "DS:8f96 base_level",
                bg => bg.base_level, (bg, v) => bg.base_level = v)
            .Int16(30262, "DS:7636 start mark",
                bg => bg.unusedH[45], (bg, v) => bg.unusedH[45] = v)
            .Text(116, 11, "DS:0074 popup sheet name",
                bg => bg.popup_sheet_name, (bg, v) => bg.popup_sheet_name = v)
            .Text(127, 10, "DS:007f board sheet name",
                bg => bg.board_sheet_name, (bg, v) => bg.board_sheet_name = v)
            .Text(9226, 11, "DS:240a women's faces sheet name",
                bg => bg.women_faces_sheet_name, (bg, v) => bg.women_faces_sheet_name = v)
            .Text(9237, 10, "DS:2415 men's faces sheet name",
                bg => bg.men_faces_sheet_name, (bg, v) => bg.men_faces_sheet_name = v)
            .Text(5801, 9, "DS:16a9 bugs sheet name",
                bg => bg.bugs_sheet_name, (bg, v) => bg.bugs_sheet_name = v)
            .Text(5810, 12, "DS:16b2 str_car_tracer",
                bg => bg.str_car_tracer, (bg, v) => bg.str_car_tracer = v)
            .Text(5822, 12, "DS:16be str_percent_complete",
                bg => bg.str_percent_complete, (bg, v) => bg.str_percent_complete = v)
            .Text(5834, 10, "DS:16ca str_alarm",
                bg => bg.str_alarm, (bg, v) => bg.str_alarm = v)
            .Text(5844, 23, "DS:16d4 str_taps_completed",
                bg => bg.str_taps_completed, (bg, v) => bg.str_taps_completed = v)
            .Text(5867, 23, "DS:16eb str_tracer_installed",
                bg => bg.str_tracer_installed, (bg, v) => bg.str_tracer_installed = v)
            .Text(5890, 15, "DS:1702 str_time_expired",
                bg => bg.str_time_expired, (bg, v) => bg.str_time_expired = v)
            .Text(5905, 17, "DS:1711 str_phones_tapped",
                bg => bg.str_phones_tapped, (bg, v) => bg.str_phones_tapped = v)
            .Text(5922, 3, "DS:1722 str_no",
                bg => bg.str_no, (bg, v) => bg.str_no = v)
            .Text(5925, 9, "DS:1725 str_alarms",
                bg => bg.str_alarms, (bg, v) => bg.str_alarms = v)
            .Text(5934, 41, "DS:172e str_quit_confirm",
                bg => bg.str_quit_confirm, (bg, v) => bg.str_quit_confirm = v)
            .Text(5975, 9, "DS:1757 str_paused",
                bg => bg.str_paused, (bg, v) => bg.str_paused = v);
        // Text widths include the terminating zero byte, so "OK" takes 3 bytes and ")" takes 2.
        // The four disk_files slots hold the fixed offsets of the disk file name strings, at
        // two-byte steps over 12012..12019. animation_file refers to the 14-byte name buffer at
        // 11828.
        s.Int16(5692, "DS:163c expected_disk",
                bg => bg.expected_disk, (bg, v) => bg.expected_disk = v)
            .Text(11694, 21, "DS:2dae str_one_moment",
                bg => bg.str_one_moment, (bg, v) => bg.str_one_moment = v)
            .Text(11715, 41, "DS:2dc3 str_quit_confirm2",
                bg => bg.str_quit_confirm2, (bg, v) => bg.str_quit_confirm2 = v)
            .Int16(11762, "DS:2df2 (CODE D_116c)",
                bg => bg.D_116c, (bg, v) => bg.D_116c = v)
            .Int16(11764, "DS:2df4 current_drive",
                bg => bg.current_drive, (bg, v) => bg.current_drive = v)
            .Int16(11766, "DS:2df6 save_width",
                bg => bg.save_width, (bg, v) => bg.save_width = v)
            .Bytes(11770, 17, "DS:2dfa palette of the animation",
                bg => bg.palette_of_the_animation)
            .Bytes(11788, 17, "DS:2e0c palette of the animation, second",
                bg => bg.palette_of_the_animation_second)
            .Text(11805, 3, "DS:2e1d \"OK\"",
                bg => bg.str_2e1d, (bg, v) => bg.str_2e1d = v)
            .Text(11808, 13, "DS:2e20 briefing_pan_name",
                bg => bg.briefing_pan_name, (bg, v) => bg.briefing_pan_name = v)
            .Text(11821, 4, "DS:2e2d bld_prefix",
                bg => bg.bld_prefix, (bg, v) => bg.bld_prefix = v)
            .Flag(11826, "DS:2e32 bld animation flag",
                bg => bg.bld_anim_flag, (bg, v) => bg.bld_anim_flag = v)
            .Bytes(11828, 14, "DS:2e34 animation file name",
                bg => bg.animation_file_name)
            .Int16Array(11842, 9, "DS:2e42 joystick direction table",
                bg => bg.joystick_direction_table)
            .Text(11892, 10, "DS:2e74 disk 1 file name",
                bg => bg.disk_1_file_name, (bg, v) => bg.disk_1_file_name = v)
            .Text(11902, 9, "DS:2e7e disk 2 file name",
                bg => bg.disk_2_file_name, (bg, v) => bg.disk_2_file_name = v)
            .Text(11911, 8, "DS:2e87 disk 3 file name",
                bg => bg.disk_3_file_name, (bg, v) => bg.disk_3_file_name = v)
            .Text(11919, 7, "DS:2e8f disk 4 file name",
                bg => bg.disk_4_file_name, (bg, v) => bg.disk_4_file_name = v)
            .Text(11926, 20, "DS:2e96 \"Please insert Disk \"",
                bg => bg.str_2e96, (bg, v) => bg.str_2e96 = v)
            .Text(11946, 23, "DS:2eaa 3.5 inch line",
                bg => bg.three_and_half_inch, (bg, v) => bg.three_and_half_inch = v)
            .Text(11969, 2, "DS:2ec1 \")\"",
                bg => bg.str_2ec1, (bg, v) => bg.str_2ec1 = v)
            .Text(11971, 41, "DS:2ec3 \"Press Return\" text",
                bg => bg.press_return_message, (bg, v) => bg.press_return_message = v)
            .FixedPointer(12012, "DS:2eec disk_files[1]", 11892)
            .FixedPointer(12014, "DS:2eee disk_files[2]", 11902)
            .FixedPointer(12016, "DS:2ef0 disk_files[3]", 11911)
            .FixedPointer(12018, "DS:2ef2 disk_files[4]", 11919)
            .PointerFlag(14952, "DS:3a68 animation_file", 11828,
                bg => bg.animation_file_ptr, (bg, v) => bg.animation_file_ptr = v)
            .Int16(14958, "DS:3a6e (CODE D_1afe)",
                bg => bg.D_1afe, (bg, v) => bg.D_1afe = v)
            .Int16(14960, "DS:3a70 animation_x",
                bg => bg.animation_x, (bg, v) => bg.animation_x = v)
            .Int16(14962, "DS:3a72 animation_y",
                bg => bg.animation_y, (bg, v) => bg.animation_y = v)
            .Int16(14964, "DS:3a74 (CODE D_1b04)",
                bg => bg.D_1b04, (bg, v) => bg.D_1b04 = v)
            .Int16Array(14982, 32, "DS:3a86 menu_line_start",
                bg => bg.menu_line_start)
            .Int16(15046, "DS:3ac6 menu_text_color",
                bg => bg.menu_text_color, (bg, v) => bg.menu_text_color = v)
            .Int16(15048, "DS:3ac8 menu_item_color",
                bg => bg.menu_item_color, (bg, v) => bg.menu_item_color = v)
            .Int16(15050, "DS:3aca menu_line_count",
                bg => bg.menu_line_count, (bg, v) => bg.menu_line_count = v)
            .Int16(15052, "DS:3acc menu_selected_color",
                bg => bg.menu_selected_color, (bg, v) => bg.menu_selected_color = v)
            .Int16(21824, "DS:5540 joystick_raw",
                bg => bg.joystick_raw, (bg, v) => bg.joystick_raw = v)
            .Bytes(21826, 512, "DS:5542 Txt",
                bg => bg.Txt)
            .Flag(24658, "DS:6052 menu_ok_button",
                bg => bg.menu_ok_button, (bg, v) => bg.menu_ok_button = v)
            .Int16(26456, "DS:6758 popup_face (backdrop_code)",
                bg => bg.backdrop_code, (bg, v) => bg.backdrop_code = v)
            .Int16(29282, "DS:7262 menu_first_item",
                bg => bg.menu_first_item, (bg, v) => bg.menu_first_item = v)
            .Flag(29812, "DS:7474 animation_active",
                bg => bg.animation_active, (bg, v) => bg.animation_active = v)
            .Flag(29814, "DS:7476 NoHi",
                bg => bg.NoHi, (bg, v) => bg.NoHi = v)
            .Int16(29820, "DS:747c menu_item_count",
                bg => bg.menu_item_count, (bg, v) => bg.menu_item_count = v)
            .Flag(30270, "DS:763e menu_first_draw",
                bg => bg.menu_first_draw, (bg, v) => bg.menu_first_draw = v)
            .Int16(30274, "DS:7642 menu_hilite_color",
                bg => bg.menu_hilite_color, (bg, v) => bg.menu_hilite_color = v)
            .Int16(30278, "DS:7646 menu_text_width",
                bg => bg.menu_text_width, (bg, v) => bg.menu_text_width = v)
            .Int16(30642, "DS:77b2 menu_marked_mask",
                bg => bg.menu_marked_mask, (bg, v) => bg.menu_marked_mask = v)
            .Chars(33288, 32, "DS:8208 menu_hotkeys",
                bg => bg.menu_hotkeys)
            .Int16(32698, "DS:7fba backdrop_arg_b",
                bg => bg.D_2c6a, (bg, v) => bg.D_2c6a = v)
            .Flag(32700, "DS:7fbc paused (menu_pause_mode)",
                bg => bg.menu_pause_mode, (bg, v) => bg.menu_pause_mode = v)
            .Int16(33280, "DS:8200 backdrop_arg_c",
                bg => bg.D_2c72, (bg, v) => bg.D_2c72 = v)
            .Int16(33286, "DS:8206 done_flag",
                bg => bg.done_flag, (bg, v) => bg.done_flag = v)
            .Int16(33320, "DS:8228 menu_start_item",
                bg => bg.menu_start_item, (bg, v) => bg.menu_start_item = v)
            .Int16(33398, "DS:8276 menu_right",
                bg => bg.menu_right, (bg, v) => bg.menu_right = v)
            .Int16(33850, "DS:843a menu_bottom",
                bg => bg.menu_bottom, (bg, v) => bg.menu_bottom = v);
        // Each record block spans the product of its two sizes. 16 × 64 = 1024 bytes from 370 ends
        // at 1394, where the location records begin.
        Records(s, 370, "DS:0172 ps", 16, 64, CampaignLayouts.Person, bg => bg.ps);
        // 12 × 256 = 3072 bytes, ending at 4466, where the clue records start.
        Records(s, 1394, "DS:0572 lc", 12, 256, CampaignLayouts.Location, bg => bg.lc);
        Records(s, 24114, "DS:5e32 ct", 34, 16, CampaignLayouts.City, bg => bg.ct);
        Records(s, 32704, "DS:7fc0 org", 36, 16, CampaignLayouts.Org, bg => bg.org);
        Records(s, 30644, "DS:77b4 ac", 48, 32, CampaignLayouts.Activity, bg => bg.ac);
        Records(s, 4466, "DS:1172 cl", 12, 80, CampaignLayouts.Clue, bg => bg.cl);
        Records(s, 24664, "DS:6058 sn", 14, 128, CampaignLayouts.Synopsis, bg => bg.sn);
        Records(s, 26464, "DS:6760 ev", 44, 64, CampaignLayouts.Event, bg => bg.ev);
        s = s
            .Part(22930, "DS:5992 pl", CampaignLayouts.Plot, bg => bg.pl)
            .Text(11082, 9, "DS:2b4a clock_text",
                bg => bg.clock_text, (bg, v) => bg.clock_text = v)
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
                bg => bg.active)
            .Int16Array(35888, 16, "DS:8c30 org_counters",
                bg => bg.org_counters);
        // 6 × 32 = 192 bytes, ending at 33848, the GMode byte.
        Records(s, 33656, "DS:8378 ac2", 6, 32, CampaignLayouts.Activity2, bg => bg.ac2);
        s.Bytes(6816, 32, "DS:1aa0 bit_count",
                bg => bg.bit_count)
            .Int16(22852, "DS:5944 popup_anchor_x",
                bg => bg.popup_anchor_x, (bg, v) => bg.popup_anchor_x = v)
            .Int16(22856, "DS:5948 popup_anchor_y",
                bg => bg.popup_anchor_y, (bg, v) => bg.popup_anchor_y = v)
            .Int16(26462, "DS:675e coded_flag",
                bg => bg.coded_flag, (bg, v) => bg.coded_flag = v)
            .ImageArray(23592, 2, "DS:5c28 popup_frame_image, building_image", bg => bg.popup_image, bg => bg.ImgPopup)
            .Bytes(5532, 16, "DS:159c board colour map",
                bg => bg.board_colour_map)
            .Text(6586, 23, "DS:19ba coded message heading",
                bg => bg.str_coded_message, (bg, v) => bg.str_coded_message = v)
            .Text(6609, 23, "DS:19d1 meeting notes heading",
                bg => bg.str_notes_heading, (bg, v) => bg.str_notes_heading = v)
            .Text(6632, 24, "DS:19e8 new information",
                bg => bg.str_new_information, (bg, v) => bg.str_new_information = v)
            .Text(6656, 28, "DS:1a00 additional information",
                bg => bg.str_additional_information, (bg, v) => bg.str_additional_information = v)
            .Text(6684, 2, "DS:1a1c after the name",
                bg => bg.str_after, (bg, v) => bg.str_after = v)
            .Text(6686, 6, "DS:1a1e before what was learned",
                bg => bg.str_before_what, (bg, v) => bg.str_before_what = v)
            .Text(6692, 4, "DS:1a24 on",
                bg => bg.str_on, (bg, v) => bg.str_on = v)
            .Text(6696, 2, "DS:1a28 before the day",
                bg => bg.str_before_day, (bg, v) => bg.str_before_day = v)
            .Text(6698, 8, "DS:1a2a of the",
                bg => bg.str_of_the, (bg, v) => bg.str_of_the = v)
            .Text(6706, 4, "DS:1a32 in",
                bg => bg.str_in, (bg, v) => bg.str_in = v)
            .Text(6710, 2, "DS:1a36 line end",
                bg => bg.str_line_end, (bg, v) => bg.str_line_end = v)
            .Text(6712, 1, "DS:1a38 empty",
                bg => bg.str_empty, (bg, v) => bg.str_empty = v)
            .Text(6713, 2, "DS:1a39 face only",
                bg => bg.str_face_only, (bg, v) => bg.str_face_only = v)
            .Text(6715, 5, "DS:1a3b building in",
                bg => bg.str_building_in, (bg, v) => bg.str_building_in = v);
        // The month names start right after the 32-byte bit_count table at 6816.
        TextTable(s, 6848, "DS:1ac0 month_names", MonthTexts, bg => bg.str_month);
        // Eight key-phrase tables of 8 entries each, at a 16-byte stride, which gives two bytes
        // per entry. Kind 7 starts at 8004 + 112 = 8116 and takes texts 56..63.
        for (int kind = 0; kind < 8; kind++)
        {
            // This is copied for the same reason as in the palette loop: the lambda needs this
            // iteration's kind, not the shared loop variable.
            int k = kind;
            TextTable(s, 8004 + 16 * k, $"DS:1f44 key_phrases[{k}]",
                KeyPhraseTexts[(8 * k)..(8 * (k + 1))],
                bg => bg.key_phrases[k]);
        }
        s.Text(8422, 3, "DS:20e6 str_amount_00",
                bg => bg.str_amount_00, (bg, v) => bg.str_amount_00 = v)
            .Text(8425, 4, "DS:20e9 str_amount_000",
                bg => bg.str_amount_000, (bg, v) => bg.str_amount_000 = v)
            .Text(9250, 6, "DS:2422 \" ... \"",
                bg => bg.str_marker, (bg, v) => bg.str_marker = v);
        (int Offset, int Width)[] buildingKinds = { (9256, 9), (9265, 7), (9272, 11), (9283, 12), (9295, 8) };
        // The building-kind names are packed strings: 9256 + 9 = 9265, and so on. The last one
        // ends at 9303, where the agent placeholder begins.
        for (int level = 0; level < buildingKinds.Length; level++)
        {
            int lv = level;
            (int offset, int width) = buildingKinds[lv];
            // The x4 format gives the four-digit lower-case hex used by the other labels, so 9256
            // becomes DS:2428.
            s.Text(offset, width, $"DS:{offset:x4} building kind {lv + 1}",
                bg => bg.str_building[lv],
                (bg, v) => bg.str_building[lv] = v);
        }
        s.Bytes(33400, 256, "DS:8278 token_tail_buf",
                bg => bg.token_tail_buf)
            .Text(9028, 48, "DS:2344 clearance notice",
                bg => bg.unusedStr9028, (bg, v) => bg.unusedStr9028 = v)
            .Int16(30272, "DS:7640 TheCrime",
                bg => bg.TheCrime, (bg, v) => bg.TheCrime = v)
            .Text(9208, 9, "DS:23f8 message file name",
                bg => bg.message_file_name, (bg, v) => bg.message_file_name = v)
            .Text(9217, 9, "DS:2401 message tag template",
                bg => bg.message_tag_template, (bg, v) => bg.message_tag_template = v)
            .Bytes(14894, 9, "DS:3a2e msg_tag_buf", bg => bg.msg_tag_buf)
            .Text(9019, 2, "DS:233b line separator",
                bg => bg.str_line_sep, (bg, v) => bg.str_line_sep = v)
            .Char(33848, "DS:8438 GMode",
                bg => bg.GMode, (bg, v) => bg.GMode = v)
            .Bytes(5628, 16, "DS:15fc photo colour map",
                bg => bg.photo_colour_map)
            .Text(9303, 8, "DS:2457 agent placeholder",
                bg => bg.str_agent_placeholder, (bg, v) => bg.str_agent_placeholder = v)
            .Text(10599, 2, "DS:2967 name space",
                bg => bg.str_name_space, (bg, v) => bg.str_name_space = v);
        TextTable(s, 8974, "DS:230e message variable names", VariableNameTexts, bg => bg.str_variable_names);
        TextTable(s, 8988, "DS:231c message variable values", VariableValueTexts, bg => bg.str_variable_values);
        // Two first-name tables of 64 entries each, at a 128-byte stride. Table 1 starts at 10730,
        // and the surnames follow at 10858.
        for (int sex = 0; sex < 2; sex++)
        {
            // This copy keeps each table's accessor bound to its own sex index.
            int sx = sex;
            // Each slice hands 64 of the first-name texts to one table, so sx = 1 takes texts
            // 64..127.
            TextTable(s, 10602 + 128 * sx, $"DS:296a first names[{sx}]",
                FirstNameTexts[(64 * sx)..(64 * (sx + 1))],
                bg => bg.str_first_name[sx]);
        }
        TextTable(s, 10858, "DS:2a6a surnames", SurnameTexts, bg => bg.str_surname);
        AddDossierTexts(s);

        return CampaignCopyLayout.AddBug(s);
    }
}
