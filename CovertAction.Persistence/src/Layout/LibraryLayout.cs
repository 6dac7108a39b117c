/*
 * Registers the library's data-segment variables, for each of three game builds, on a StateLayout
 * so that they map onto fields of an ILibraryState. Each build is described by one Addresses
 * record in which a null address means that build lacks the field. AddGame, AddTac and AddFinal
 * all pass their record to Add, which registers only the addresses present and returns the same
 * layout for chaining. The scratch properties list data-segment spans as start/end pairs, built by
 * static initializers that read the Addresses records. Those records must therefore stay declared
 * above the properties.
 */
using System;
using System.Collections.Generic;
using CovertAction.Core.Shared;

namespace CovertAction.Persistence.Layout;

/// <summary>
/// Registers the library fields of each original game build with a state layout, and names the
/// scratch ranges in those builds' data segments.
/// </summary>
public static class LibraryLayout
{
    /// <summary>
    /// The length of each register block that Scratch records.
    /// </summary>
    private const int RegisterBlockBytes = 14;
    /// <summary>
    /// Byte count used for both EGA palette animation buffers.
    /// </summary>
    private const int PaletteBytes = 17;
    /// <summary>
    /// Byte count used for both color map buffers, A and B.
    /// </summary>
    private const int ColorMapBytes = 16;
    /// <summary>
    /// Number of 16-bit entries in the joystick direction table; Add starts the table 8 bytes (four
    /// entries) before the centre address, so the centre is the fifth of nine.
    /// </summary>
    private const int JoystickDirections = 9;

    /// <summary>
    /// The library's data-segment addresses in one original game build.
    /// </summary>
    private sealed record Addresses(string Module,
        int? ColorMapA = null, int? ColorMapB = null, int? DefaultDisk = null,
        TextAt? StrOneMoment = null, TextAt? StrQuitConfirm = null,
        int? CachedCity = null, int? CurrentDrive = null, int? SaveWidth = null,
        int? EgaPaletteAnim = null, int? EgaPaletteAnimAlt = null,
        TextAt? StrOk = null, TextAt? BriefingPanName = null, TextAt? BldPrefix = null,
        int? BldAnimationFlag = null, int? AnimationFile = null, int? JoystickDirTableCentre = null,
        TextAt? StrPleaseInsertDisk = null, TextAt? StrIf35InsertDisk = null, TextAt? StrCloseParen = null, TextAt? StrPressReturn = null,
        int? DiskFileNames = null, TextAt[]? DiskFiles = null, int? DiskLetter = null, int? AnimationRecord = null,
        int? AnimationSpeed = null, int? AnimationX = null, int? AnimationY = null, int? AnimationFrameLength = null,
        int? MenuLineStart = null, int? MenuTextColor = null, int? MenuItemColor = null, int? MenuLineCount = null,
        int? MenuSelectedColor = null, int? JoystickRaw = null, int? Status = null, int? MenuOkButton = null,
        int? BackdropCode = null, int? MenuFirstItem = null, int? AnimationActive = null, int? NoHi = null,
        int? MenuItemCount = null, int? MenuFirstDraw = null, int? MenuHiliteColor = null, int? MenuTextWidth = null,
        int? BiosRegs = null, int? MenuMarkedMask = null, int? BackdropArgB = null, int? MenuPauseMode = null,
        int? MouseButtons = null, int? MouseX = null, int? MouseY = null, int? MousePressCount = null,
        int? BackdropArgC = null, int? Quit = null, int? MenuHotkeys = null, int? MenuStartItem = null,
        int? MenuRight = null, int? MenuBottom = null,
        int? MouseRegs = null);


    /// <summary>
    /// GAME has no mouse addresses and no MouseRegs, so Add registers no mouse input for it, and
    /// Scratch gives only the drive letter and BIOS register ranges.
    /// </summary>
    private static readonly Addresses Game = new(Module: "GAME", ColorMapA: 5278, ColorMapB: 5294, DefaultDisk: 5824,
        StrOneMoment: (17078, 21), StrQuitConfirm: (17099, 41), CachedCity: 17146, CurrentDrive: 17148, SaveWidth: 17150,
        EgaPaletteAnim: 17154, EgaPaletteAnimAlt: 17172, StrOk: (17189, 3), BriefingPanName: (17192, 13), BldPrefix: (17205, 4),
        BldAnimationFlag: 17210, AnimationFile: 17212, JoystickDirTableCentre: 17234,
        StrPleaseInsertDisk: (16866, 20), StrIf35InsertDisk: (16886, 23), StrCloseParen: (16909, 2), StrPressReturn: (16911, 41),
        DiskFileNames: 16950, DiskFiles: [(16832, 10), (16842, 9), (16851, 8), (16859, 7)], DiskLetter: 16960,
        AnimationRecord: 22346, AnimationSpeed: 22352, AnimationX: 22354, AnimationY: 22356, AnimationFrameLength: 22358,
        MenuLineStart: 22376, MenuTextColor: 22440, MenuItemColor: 22442, MenuLineCount: 22444, MenuSelectedColor: 22446,
        JoystickRaw: 29184, Status: 30874, MenuOkButton: 31934, BackdropCode: 33730, MenuFirstItem: 36552,
        AnimationActive: 37090, NoHi: 37868, MenuItemCount: 38526, MenuFirstDraw: 38542, MenuHiliteColor: 38546,
        MenuTextWidth: 38550, BiosRegs: 38800, MenuMarkedMask: 38820, BackdropArgB: 40876, MenuPauseMode: 40878,
        BackdropArgC: 40882, Quit: 41966, MenuHotkeys: 41968, MenuStartItem: 42000, MenuRight: 42076, MenuBottom: 42528);
   /// <summary>
   /// TAC has no BiosRegs, MouseRegs or mouse fields, so Scratch(Tac) yields only the drive letter
   /// range, for example (14236, 14238).
   /// </summary>
   private static readonly Addresses Tac = new(Module: "TAC", ColorMapA: 6920, ColorMapB: 6936, DefaultDisk: 7116,
        StrOneMoment: (13910, 21), StrQuitConfirm: (13931, 41), CachedCity: 13978, CurrentDrive: 13980, SaveWidth: 13982,
        EgaPaletteAnim: 13986, EgaPaletteAnimAlt: 14004, StrOk: (14021, 3), BriefingPanName: (14024, 13), BldPrefix: (14037, 4),
        BldAnimationFlag: 14042, AnimationFile: 14044, JoystickDirTableCentre: 14066,
        StrPleaseInsertDisk: (14142, 20), StrIf35InsertDisk: (14162, 23), StrCloseParen: (14185, 2), StrPressReturn: (14187, 41),
        DiskFileNames: 14226, DiskFiles: [(14108, 10), (14118, 9), (14127, 8), (14135, 7)], DiskLetter: 14236,
        AnimationRecord: 29438, AnimationSpeed: 29444, AnimationX: 29446, AnimationY: 29448, AnimationFrameLength: 29450,
        MenuLineStart: 29468, MenuTextColor: 29532, MenuItemColor: 29534, MenuLineCount: 29536, MenuSelectedColor: 29538,
        JoystickRaw: 36308, Status: 39784, MenuOkButton: 41440, BackdropCode: 43238, MenuFirstItem: 46066,
        AnimationActive: 47954, NoHi: 47962, MenuItemCount: 47966, MenuFirstDraw: 47992, MenuHiliteColor: 48000,
        MenuTextWidth: 48006, MenuMarkedMask: 48628, BackdropArgB: 50684, MenuPauseMode: 50686,
        BackdropArgC: 51268, Quit: 51308, MenuHotkeys: 51564, MenuStartItem: 51610, MenuRight: 51688, MenuBottom: 52144);

    /// <summary>
    /// FINAL is the only record with all mouse fields and MouseRegs set, so it is the only build
    /// whose layout gets mouse input and whose scratch list holds three computed ranges.
    /// </summary>
    private static readonly Addresses Final = new(Module: "FINAL", ColorMapA: 5522, ColorMapB: 5538, DefaultDisk: 5732,
        StrOneMoment: (18296, 21), StrQuitConfirm: (18317, 41), CachedCity: 18364, CurrentDrive: 18366, SaveWidth: 18368,
        EgaPaletteAnim: 18372, EgaPaletteAnimAlt: 18390, StrOk: (18407, 3), BriefingPanName: (18410, 13), BldPrefix: (18423, 4),
        BldAnimationFlag: 18428, AnimationFile: 18430, JoystickDirTableCentre: 18452,
        StrPleaseInsertDisk: (19058, 20), StrIf35InsertDisk: (19078, 23), StrCloseParen: (19101, 2), StrPressReturn: (19103, 41),
        DiskFileNames: 19142, DiskFiles: [(19024, 10), (19034, 9), (19043, 8), (19051, 7)], DiskLetter: 19152,
        AnimationRecord: 23926, AnimationSpeed: 23932, AnimationX: 23934, AnimationY: 23936, AnimationFrameLength: 23938,
        MenuLineStart: 23956, MenuTextColor: 24020, MenuItemColor: 24022, MenuLineCount: 24024, MenuSelectedColor: 24026,
        JoystickRaw: 31200, Status: 32912, MenuOkButton: 33972, BackdropCode: 35768, MenuFirstItem: 38604,
        AnimationActive: 39136, NoHi: 39916, MenuItemCount: 40574, MenuFirstDraw: 40590, MenuHiliteColor: 40594,
        MenuTextWidth: 40598, BiosRegs: 40848, MenuMarkedMask: 40868, BackdropArgB: 42926, MenuPauseMode: 42928,
        MouseButtons: 42932, MouseX: 42934, MouseY: 42936, MousePressCount: 42938, BackdropArgC: 42940,
        Quit: 44024, MenuHotkeys: 44028, MenuStartItem: 44060, MenuRight: 44138, MenuBottom: 44590, MouseRegs: 35770);

    /// <summary>
    /// Registers the GAME build's fields on the given layout and returns that same instance, so
    /// calls can be chained.
    /// </summary>
    public static StateLayout<TState> AddGame<TState>(StateLayout<TState> layout) where TState : class, ILibraryState
    {
        return Add(layout, Game);
    }

    public static StateLayout<TState> AddFinal<TState>(StateLayout<TState> layout) where TState : class, ILibraryState
    {
        return Add(layout, Final);
    }

    public static StateLayout<TState> AddTac<TState>(StateLayout<TState> layout) where TState : class, ILibraryState
    {
        return Add(layout, Tac);
    }

    /// <summary>
    /// The drive letter cell and the register blocks of one build, as start and end addresses.
    /// </summary>
    private static List<(int Start, int End)> Scratch(Addresses at)
    {
        // Each range's End is Start plus the byte count, and a null address adds nothing; the
        // result has zero to three entries in this order: letter, BIOS, mouse.
        var scratch = new List<(int Start, int End)>();
        // The drive letter is treated as a two-byte cell, so GAME's 16960 gives (16960, 16962).
        if (at.DiskLetter is { } letter) scratch.Add((letter, letter + 2));
        // FINAL's BIOS block at 40848 gives (40848, 40862).
        if (at.BiosRegs is { } bios) scratch.Add((bios, bios + RegisterBlockBytes));
        if (at.MouseRegs is { } mouse) scratch.Add((mouse, mouse + RegisterBlockBytes)); return scratch;
    }

    /// <summary>
    /// Static initializers run in textual order, so Game, Tac and Final are already set here;
    /// moving this property above them would pass null to Scratch and throw.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> GameScratch { get; } = Scratch(Game);

    /// <summary>
    /// FINAL's list is its computed scratch ranges followed by fixed spans that appear in no
    /// Addresses record.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> FinalScratch { get; } = [.. Scratch(Final), (22144, 22160), (22259, 22261), (22270, 22272), (22336, 22672), (31152, 31202), (47872, 49152)];

    /// <summary>
    /// Unlike the other lists, this one does not include Scratch(Game); it holds fixed spans only.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> GamePictureScratch { get; } = [(22448, 28624), (29073, 29134), (36568, 36570), (40360, 40876), (43120, 43440)];

    public static IReadOnlyList<(int Start, int End)> TacScratch { get; } = Scratch(Tac);

    /// <summary>
    /// Each field is registered only when its address is non-null; the local helpers below fold
    /// that check in, and the fields that need extra arithmetic are handled inline.
    /// </summary>
    private static StateLayout<TState> Add<TState>(StateLayout<TState> layout, Addresses at) where TState : class, ILibraryState
    {
        // Status is an Options enum in the state but a 16-bit cell in memory, so it is cast in
        // both directions; an enum cast does not check that the value is a defined member.
        AddInt16(at.Status, "Status", item => (short)item.Status, (item, value) => item.Status = (Options)value);
        AddInt16(at.Quit, "quit word", item => item.Quit, (item, value) => item.Quit = value);
        AddBytes(at.ColorMapA, ColorMapBytes, "color_map_a", item => item.ColorMapA);
        AddBytes(at.ColorMapB, ColorMapBytes, "color_map_b", item => item.ColorMapB);
        AddText(at.StrOneMoment, "str_one_moment", item => item.Menu.StrOneMoment, (item, value) => item.Menu.StrOneMoment = value);
        AddText(at.StrQuitConfirm, "str_quit_confirm", item => item.Menu.StrQuitConfirm, (item, value) => item.Menu.StrQuitConfirm = value);
        AddText(at.StrOk, "str_ok", item => item.Menu.StrOk, (item, value) => item.Menu.StrOk = value);
        // Registers 32 16-bit entries (64 bytes); in GAME the array runs from 22376 up to 22440,
        // where MenuTextColor begins.
        if (at.MenuLineStart is { } address) layout.Int16Array(address, 32, offset_description(address, "menu_line_start"), item => item.Menu.MenuLineStart);
        AddInt16(at.MenuTextColor, "menu_text_color", item => item.Menu.MenuTextColor, (item, value) => item.Menu.MenuTextColor = value);
        AddInt16(at.MenuItemColor, "menu_item_color", item => item.Menu.MenuItemColor, (item, value) => item.Menu.MenuItemColor = value);
        AddInt16(at.MenuLineCount, "menu_line_count", item => item.Menu.MenuLineCount, (item, value) => item.Menu.MenuLineCount = value);
        AddInt16(at.MenuSelectedColor, "menu_selected_color", item => item.Menu.MenuSelectedColor, (item, value) => item.Menu.MenuSelectedColor = value);
        AddFlag(at.MenuOkButton, "menu_ok_button", item => item.Menu.MenuOkButton, (item, value) => item.Menu.MenuOkButton = value);
        AddInt16(at.MenuFirstItem, "menu_first_item", item => item.Menu.MenuFirstItem, (item, value) => item.Menu.MenuFirstItem = value);
        AddFlag(at.NoHi, "NoHi", item => item.Menu.NoHi, (item, value) => item.Menu.NoHi = value);
        AddInt16(at.MenuItemCount, "menu_item_count", item => item.Menu.MenuItemCount, (item, value) => item.Menu.MenuItemCount = value);
        AddFlag(at.MenuFirstDraw, "menu_first_draw", item => item.Menu.MenuFirstDraw, (item, value) => item.Menu.MenuFirstDraw = value);
        AddInt16(at.MenuHiliteColor, "menu_hilite_color", item => item.Menu.MenuHiliteColor, (item, value) => item.Menu.MenuHiliteColor = value);
        AddInt16(at.MenuTextWidth, "menu_text_width", item => item.Menu.MenuTextWidth, (item, value) => item.Menu.MenuTextWidth = value);
        AddInt16(at.MenuMarkedMask, "menu_marked_mask", item => item.Menu.MenuMarkedMask, (item, value) => item.Menu.MenuMarkedMask = value);
        AddFlag(at.MenuPauseMode, "menu_pause_mode (NoWait)", item => item.Menu.MenuPauseMode, (item, value) => item.Menu.MenuPauseMode = value);
        // Registers 32 characters; in GAME they run from 41968 up to 42000, the MenuStartItem
        // address.
        if (at.MenuHotkeys is { } hotkeys) layout.Chars(hotkeys, 32, offset_description(hotkeys, "menu_hotkeys"), item => item.Menu.MenuHotkeys);
        AddInt16(at.MenuStartItem, "menu_start_item", item => item.Menu.MenuStartItem, (item, value) => item.Menu.MenuStartItem = value);
        AddInt16(at.MenuRight, "menu_right", item => item.Menu.MenuRight, (item, value) => item.Menu.MenuRight = value);
        AddInt16(at.MenuBottom, "menu_bottom", item => item.Menu.MenuBottom, (item, value) => item.Menu.MenuBottom = value);
        // The description keeps the code label as it stands rather than a field name.
        AddInt16(at.CachedCity, "(CODE D_116c)", item => item.Animation.CachedCity, (item, value) => item.Animation.CachedCity = value);
        AddInt16(at.CurrentDrive, "current_drive", item => item.Animation.CurrentDrive, (item, value) => item.Animation.CurrentDrive = value);
        AddInt16(at.SaveWidth, "save_width", item => item.Animation.SaveWidth, (item, value) => item.Animation.SaveWidth = value);
        AddBytes(at.EgaPaletteAnim, PaletteBytes, "ega_palette_anim", item => item.Animation.EgaPaletteAnim);
        AddBytes(at.EgaPaletteAnimAlt, PaletteBytes, "ega_palette_anim_alt", item => item.Animation.EgaPaletteAnimAlt);
        AddText(at.BriefingPanName, "briefing_pan_name", item => item.Animation.BriefingPanName, (item, value) => item.Animation.BriefingPanName = value);
        AddText(at.BldPrefix, "bld_prefix", item =>
        item. Animation.BldPrefix, (item, value) => item.Animation.BldPrefix = value);
        AddFlag(at.BldAnimationFlag, "bld_animation_flag", item => item.Animation.BldAnimationFlag, (item, value) => item.Animation.BldAnimationFlag = value);
        // The file name buffer is 14 bytes; in GAME it runs from 17212 to 17226, where the
        // joystick table starts.
        if (at.AnimationFile is { } animationFile)
        {
            layout.Bytes(animationFile, 14, offset_description(animationFile, "animation_file"), item => item.Animation.AnimationFile.Bytes);
            // Nested because the pointer flag is tied to the animation file's address, so the
            // record's name is registered only when both addresses exist.
            if (at.AnimationRecord is { } animationRecord)
            {
                // The record's name pointer is registered with the animation file buffer's address
                // as its target, and the state keeps it as the bool AnimationRecordNamed.
                layout.PointerFlag(animationRecord, offset_description(animationRecord, "animation record: name"), animationFile, item => item.Animation.AnimationRecordNamed, (item, value) => item.Animation.AnimationRecordNamed = value);
            }
        }
        // The offset in the description matches the addresses: GAME's record is at 22346 and its
        // speed at 22352, six bytes later.
        AddInt16(at.AnimationSpeed, "animation record +6 (CODE D_1afe)", item => item.Animation.AnimationSpeed, (item, value) => item.Animation.AnimationSpeed = value);
        AddInt16(at.AnimationX, "animation_x", item => item.Animation.AnimationX, (item, value) => item.Animation.AnimationX = value);
        AddInt16(at.AnimationY, "animation_y", item => item.Animation.AnimationY, (item, value) => item.Animation.AnimationY = value);
        // Twelve bytes past the record start: 22346 + 12 = 22358 in GAME.
        AddInt16(at.AnimationFrameLength, "animation record +12 (CODE D_1b04)", item => item.Animation.AnimationFrameLength, (item, value) => item.Animation.AnimationFrameLength = value);
        AddFlag(at.AnimationActive, "animation_active", item => item.Animation.AnimationActive, (item, value) => item.Animation.AnimationActive = value);
        AddInt16(at.BackdropCode, "backdrop_code (picface)", item => item.Animation.BackdropCode, (item, value) => item.Animation.BackdropCode = value);
        AddInt16(at.BackdropArgB, "backdrop_arg_b (FaceX)", item => item.Animation.BackdropArgB, (item, value) => item.Animation.BackdropArgB = value);
        AddInt16(at.BackdropArgC, "backdrop_arg_c (FaceY)", item => item.Animation.BackdropArgC, (item, value) => item.Animation.BackdropArgC = value);
        AddInt16(at.DefaultDisk, "default_disk", item => item.Disk.DefaultDisk, (item, value) => item.Disk.DefaultDisk = value);
        AddText(at.StrPleaseInsertDisk, "\"Please insert Disk \"", item => item.Disk.StrPleaseInsertDisk, (item, value) => item.Disk.StrPleaseInsertDisk = value);
        AddText(at.StrIf35InsertDisk, "3.5 inch line", item => item.Disk.StrIf35InsertDisk, (item, value) => item.Disk.StrIf35InsertDisk = value);
        AddText(at.StrCloseParen, "\")\"", item => item.Disk.StrCloseParen, (item, value) => item.Disk.StrCloseParen = value);
        AddText(at.StrPressReturn, "\"Press Return\" text", item => item.Disk.StrPressReturn, (item, value) => item.Disk.StrPressReturn = value);
        // Runs only when both the pointer table and the file list are set; the list's length
        // decides how many slots are registered.
        if (at is { DiskFileNames: int names, DiskFiles: { } files })
        {
            for (var i = 0; i < files.Length; i++)
            {
                // A for loop shares one variable across iterations, so the lambdas below capture
                // this per-iteration copy; capturing i would make every one of them index
                // files.Length.
                var index = i;
                // Slots start one word past the table base: in GAME (base 16950) file 0 uses 16952
                // and file 3 uses 16958, so the word at the base itself is not registered.
                var pointer = names + 2 * (index + 1);
                // TextAt is a positional record struct, so it deconstructs into address and
                // length.
                var (textAt, textLength) = files[index];
                // The description counts from 1 while the state's DiskFileNames array is
                // zero-based, so "disk 1" is DiskFileNames[0].
                layout.Text(textAt, textLength, offset_description(textAt, $"disk {index + 1} file name"), item => item.Disk.DiskFileNames[index], (item, value) => item.Disk.DiskFileNames[index] = value);
                // Registers the slot as a fixed pointer to the text just registered; it has no
                // getter or setter on the state.
                layout.FixedPointer(pointer, offset_description(pointer, $"disk_file_names[{index + 1}]"), textAt);
            }
        }
        // With nine 16-bit entries starting 8 bytes before the centre, GAME's centre 17234 gives a
        // table from 17226 to 17244.
        if (at.JoystickDirTableCentre is { } centre) { var tableStart = centre - 8; layout.Int16Array(tableStart, JoystickDirections, offset_description(tableStart, "joystick_dir_table"), item => item.Input.JoystickDirTable); }
        AddInt16(at.JoystickRaw, "joystick_raw", item => item.Input.JoystickRaw, (item, value) => item.Input.JoystickRaw = value);
        AddInt16(at.MouseButtons, "mouse_buttons", item => item.Input.MouseButtons, (item, value) => item.Input.MouseButtons = value);
        AddInt16(at.MouseX, "mouse_x", item => item.Input.MouseX, (item, value) => item.Input.MouseX = value);
        AddInt16(at.MouseY, "mouse_y", item => item.Input.MouseY, (item, value) => item.Input.MouseY = value);
        AddInt16(at.MousePressCount, "mouse_press_count", item => item.Input.MousePressCount, (item, value) => item.Input.MousePressCount = value);
        // Returns the caller's layout itself, not a copy, which is what lets AddGame and the
        // others pass it straight back.
        return layout;

        // Formats the address as at least four lowercase hex digits; 5278 (GAME's color_map_a)
        // becomes "DS:149e color_map_a".
        static string offset_description(int address, string name) => $"DS:{address:x4} {name}";

        // Each helper captures layout and does nothing for a null address, so a build lacking a
        // field simply has no entry for it.
        void AddInt16(int? address, string name, Func<TState, short> get, Action<TState, short> set)
        {
            if (address.HasValue) { var cell = address.GetValueOrDefault(); layout.Int16(cell, offset_description(cell, name), get, set); }
        }

        void AddFlag(int? address, string name, Func<TState, bool> get, Action<TState, bool> set)
        {
            if (address.HasValue) { var cell = address.GetValueOrDefault(); layout.Flag(cell, offset_description(cell, name), get, set); }
        }

        // Text fields carry their length with the address, so a single nullable TextAt decides
        // whether the field exists.
        void AddText(TextAt? place, string name, Func<TState, string> get, Action<TState, string> set)
        {
            if (place.HasValue) { var text = place.GetValueOrDefault(); layout.Text(text.Address, text.Length, offset_description(text.Address, name), get, set); }
        }

        // Byte buffers are registered with a getter only, returning the state's array.
        void AddBytes(int? address, int length, string name, Func<TState, byte[]> buffer)
        {
            if (address.HasValue) { var cell = address.GetValueOrDefault(); layout.Bytes(cell, length, offset_description(cell, name), buffer); }
        }
    }

    /// <summary>
    /// A text field's address and length in the data segment.
    /// </summary>
    private readonly record struct TextAt(int Address, int Length)
    {
        /// <summary>
        /// Lets the Addresses initializers write text places as (address, length) tuples, including
        /// inside the DiskFiles arrays.
        /// </summary>
        public static implicit operator TextAt((int Address, int Length) place) => new(place.Address, place.Length);
    }
}
