/*
 * Maps a block of the code module's data segment onto a CryptoState. Each entry ties a byte
 * offset, a size and a label to a getter, and, for scalar and text values, a setter. The label
 * carries the segment address in hex, and the first argument is the same address in decimal, so
 * DS:0f12 is 3858. The two raster-port records are laid out by RasterPortLayout and embedded
 * whole, and pointer entries refer back to them by their offsets. A separate list of offset ranges
 * marks stretches between entries where no field is mapped.
 */
using CovertAction.Core.Crypto;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// Holds only static get-only tables. Both are built once, when the type is first used, and every
/// caller shares the same instances. No call has to come before another to set them up.
/// </summary>
public static class CodeDgroup
{
    /// <summary>
    /// Byte ranges lying in gaps of Layout, where the high end equals the offset of the next mapped
    /// entry. For example, disk_file_names[4] at 4684 ends at 4686 and Rp1X starts at 4688, which
    /// gives (4686, 4688). letter_revealed holds 28 flags from 6780, and if each takes two bytes it
    /// ends at 6836, matching (6836, 6846), which runs up to alphabet_len. Each of the six ranges
    /// lies between entries and touches none of them, so a field added inside one would share bytes
    /// with it.
    /// </summary>
    public static IReadOnlyList<(int LoOffset, int HiOffset)> Scratch { get; } = new[] { (4314, 4316), (4686, 4688), (5005, 5919), (6836, 6846), (7552, 7566), (7584, 7598) };

    /// <summary>
    /// Entries run in ascending offset order, so gaps can be read off directly; for example,
    /// backdrop_code at 7550 ends at 7552, where a scratch range begins. Bytes, Chars and the array
    /// entries take only a getter that returns the member itself, so no setter is given. Both
    /// Pointer entries list the two raster-port parts by offset, with their own record first. The
    /// FixedPointer entries at 4678 to 4684 each hold the constant offset of one disk file name
    /// text. CODEstatus is stored as a 16-bit value and cast to and from Options.
    /// </summary>
    public static StateLayout<CryptoState> Layout { get; } = new StateLayout<CryptoState>("CODE DGROUP").Bytes(3858, 16, "DS:0f12 color_map_a", s => s.ColorMapA).Bytes(3874, 16, "DS:0f22 color_map_b", s => s.ColorMapB).Bytes(3970, 16, "DS:0f82 colour map of DoCode", s => s.ColorMapStart)
        .Int16(4162, "DS:1042 default_disk", s => s.Disk.DefaultDisk, (s, v) => s.Disk.DefaultDisk = v)
        .Part(4164, "DS:1044 RpBackX", RasterPortLayout.Layout, s => s.RpBackX)
        .Pointer(4182, "DS:1056 RpBack", s => s.RpBack, (s, v) => s.RpBack = v, (4164, s => s.RpBackX), (4688, s => s.Rp1X))
        .Chars(4186, 28, "DS:105a cipher_alphabet", s => s.CipherAlphabet)
        .Chars(4216, 28, "DS:1078 plain_alphabet", s => s.PlainAlphabet)
        .Chars(4246, 28, "DS:1096 guess_table", s => s.GuessTable)
        .Text(4278, 30, "DS:10b6 title text", s => s.StrCryptoTitle, (s, v) => s.StrCryptoTitle = v)
        .Text(4308, 2, "DS:10d4 \"0\"", s => s.StrZero, (s, v) => s.StrZero = v)
        .Text(4311, 2, "DS:10d7 \"-\"", s => s.StrDash, (s, v) => s.StrDash = v)
        .Text(4316, 41, "DS:10dc str_quit_confirm2", s => s.StrQuitConfirm2, (s, v) => s.StrQuitConfirm2 = v)
        .Text(4357, 8, "DS:1105 \"PAUSED\"", s => s.StrPaused, (s, v) => s.StrPaused = v)
        .Text(4365, 17, "DS:110d \"MESSAGE DECODED\"", s => s.StrMessageDecoded, (s, v) => s.StrMessageDecoded = v)
        .Text(4382, 9, "DS:111e timer_text", s => s.TimerText, (s, v) => s.TimerText = v)
        .Text(4392, 21, "DS:1128 str_one_moment", s => s.Menu.StrOneMoment, (s, v) => s.Menu.StrOneMoment = v)
        .Text(4413, 41, "DS:113d str_quit_confirm", s => s.Menu.StrQuitConfirm, (s, v) => s.Menu.StrQuitConfirm = v)
        .Int16(4460, "DS:116c D_116c", s => s.Animation.CachedCity, (s, v) => s.Animation.CachedCity = v)
        .Int16(4462, "DS:116e current_drive", s => s.Animation.CurrentDrive, (s, v) => s.Animation.CurrentDrive = v)
        .Int16(4464, "DS:1170 save_width", s => s.Animation.SaveWidth, (s, v) => s.Animation.SaveWidth = v)
        .Bytes(4468, 17, "DS:1174 ega_palette_anim", s => s.Animation.EgaPaletteAnim)
        .Bytes(4486, 17, "DS:1186 ega_palette_anim_alt", s => s.Animation.EgaPaletteAnimAlt)
        .Text(4503, 3, "DS:1197 str_ok", s => s.Menu.StrOk, (s, v) => s.Menu.StrOk = v)
        .Text(4506, 13, "DS:119a briefing_pan_name", s => s.Animation.BriefingPanName, (s, v) => s.Animation.BriefingPanName = v)
        .Text(4519, 4, "DS:11a7 bld_prefix", s => s.Animation.BldPrefix, (s, v) => s.Animation.BldPrefix = v)
        .Flag(4524, "DS:11ac bld_animation_flag", s => s.Animation.BldAnimationFlag, (s, v) => s.Animation.BldAnimationFlag = v)
        .Bytes(4526, 14, "DS:11ae animation_file", s => s.Animation.AnimationFile.Bytes)
        .Int16Array(4540, 9, "DS:11bc joystick_dir_table", s => s.Input.JoystickDirTable)
        .Text(4558, 10, "DS:11ce disk 1 file name", s => s.Disk.DiskFileNames[0], (s, v) => s.Disk.DiskFileNames[0] = v)
        .Text(4568, 9, "DS:11d8 disk 2 file name", s => s.Disk.DiskFileNames[1], (s, v) => s.Disk.DiskFileNames[1] = v)
        .Text(4577, 8, "DS:11e1 disk 3 file name", s => s.Disk.DiskFileNames[2], (s, v) => s.Disk.DiskFileNames[2] = v)
        .Text(4585, 7, "DS:11e9 disk 4 file name", s => s.Disk.DiskFileNames[3], (s, v) => s.Disk.DiskFileNames[3] = v)
        .Text(4592, 20, "DS:11f0 \"Please insert Disk \"", s => s.Disk.StrPleaseInsertDisk, (s, v) => s.Disk.StrPleaseInsertDisk = v)
        .Text(4612, 23, "DS:1204 3.5 inch line", s => s.Disk.StrIf35InsertDisk, (s, v) => s.Disk.StrIf35InsertDisk = v)
        .Text(4635, 2, "DS:121b \")\"", s => s.Disk.StrCloseParen, (s, v) => s.Disk.StrCloseParen = v)
        .Text(4637, 41, "DS:121d \"Press Return\" text", s => s.Disk.StrPressReturn, (s, v) => s.Disk.StrPressReturn = v)
        .FixedPointer(4678, "DS:1246 disk_file_names[1]", 4558)
        .FixedPointer(4680, "DS:1248 disk_file_names[2]", 4568)
        .FixedPointer(4682, "DS:124a disk_file_names[3]", 4577)
        .FixedPointer(4684, "DS:124c disk_file_names[4]", 4585)
        .Part(4688, "DS:1250 Rp1X", RasterPortLayout.Layout, s => s.Rp1X)
        .Pointer(4706, "DS:1262 Rp1", s => s.Rp1, (s, v) => s.Rp1 = v, (4688, s => s.Rp1X), (4164, s => s.RpBackX))
        .UInt32(6530, "DS:1982 holdrand", s => s.Random.State, (s, v) => s.Random.State = v)
        .Int16(6778, "DS:1a7a elapsed_seconds", s => s.ElapsedSeconds, (s, v) => s.ElapsedSeconds = v)
        .FlagArray(6780, 28, "DS:1a7c letter_revealed", s => s.LetterRevealed)
        .Int16(6846, "DS:1abe alphabet_len", s => s.AlphabetLen, (s, v) => s.AlphabetLen = v)
        .Int16Array(6848, 28, "DS:1ac0 letter_count", s => s.LetterCount)
        .PointerFlag(6904, "DS:1af8 animation record: name", 4526, s => s.Animation.AnimationRecordNamed, (s, v) => s.Animation.AnimationRecordNamed = v)
        .Int16(6910, "DS:1afe D_1afe", s => s.Animation.AnimationSpeed, (s, v) => s.Animation.AnimationSpeed = v)
        .Int16(6912, "DS:1b00 animation_x", s => s.Animation.AnimationX, (s, v) => s.Animation.AnimationX = v)
        .Int16(6914, "DS:1b02 animation_y", s => s.Animation.AnimationY, (s, v) => s.Animation.AnimationY = v)
        .Int16(6916, "DS:1b04 D_1b04", s => s.Animation.AnimationFrameLength, (s, v) => s.Animation.AnimationFrameLength = v)
        .Int16Array(6934, 32, "DS:1b16 menu_line_start", s => s.Menu.MenuLineStart)
        .Int16(6998, "DS:1b56 menu_text_color", s => s.Menu.MenuTextColor, (s, v) => s.Menu.MenuTextColor = v)
        .Int16(7000, "DS:1b58 menu_item_color", s => s.Menu.MenuItemColor, (s, v) => s.Menu.MenuItemColor = v)
        .Int16(7002, "DS:1b5a menu_line_count", s => s.Menu.MenuLineCount, (s, v) => s.Menu.MenuLineCount = v)
        .Int16(7004, "DS:1b5c menu_selected_color", s => s.Menu.MenuSelectedColor, (s, v) => s.Menu.MenuSelectedColor = v)
        .Int16(7024, "DS:1b70 joystick_raw", s => s.Input.JoystickRaw, (s, v) => s.Input.JoystickRaw = v)
        .Bytes(7026, 512, "DS:1b72 message_text", s => s.MessageText.Bytes)
        .Int16(7538, "DS:1d72 CODEdiff", s => s.CODEdiff, (s, v) => s.CODEdiff = v)
        .Int16(7542, "DS:1d76 random_seed", s => s.RandomSeed, (s, v) => s.RandomSeed = v)
        .Int16(7544, "DS:1d78 CODEstatus", s => (short)s.CODEstatus, (s, v) => s.CODEstatus = (CovertAction.Core.Shared.Options)v)
        .Int16(7546, "DS:1d7a gfx_letter", s => s.GfxLetter, (s, v) => s.GfxLetter = v)
        .Flag(7548, "DS:1d7c menu_ok_button", s => s.Menu.MenuOkButton, (s, v) => s.Menu.MenuOkButton = v)
        .Int16(7550, "DS:1d7e backdrop_code", s => s.Animation.BackdropCode, (s, v) => s.Animation.BackdropCode = v)
        .Flag(7566, "DS:1d8e CODESuccess", s => s.CODESuccess, (s, v) => s.CODESuccess = v)
        .Int16(7568, "DS:1d90 CODERtime", s => s.CODERtime, (s, v) => s.CODERtime = v)
        .Int16(7570, "DS:1d92 menu_first_item", s => s.Menu.MenuFirstItem, (s, v) => s.Menu.MenuFirstItem = v)
        .Flag(7572, "DS:1d94 animation_active", s => s.Animation.AnimationActive, (s, v) => s.Animation.AnimationActive = v)
        .Flag(7574, "DS:1d96 NoHi", s => s.Menu.NoHi, (s, v) => s.Menu.NoHi = v)
        .Int16(7576, "DS:1d98 menu_item_count", s => s.Menu.MenuItemCount, (s, v) => s.Menu.MenuItemCount = v)
        .Flag(7578, "DS:1d9a menu_first_draw", s => s.Menu.MenuFirstDraw, (s, v) => s.Menu.MenuFirstDraw = v)
        .Int16(7580, "DS:1d9c menu_hilite_color", s => s.Menu.MenuHiliteColor, (s, v) => s.Menu.MenuHiliteColor = v)
        .Int16(7582, "DS:1d9e menu_text_width", s => s.Menu.MenuTextWidth, (s, v) => s.Menu.MenuTextWidth = v)
        .Int16(7598, "DS:1dae menu_marked_mask", s => s.Menu.MenuMarkedMask, (s, v) => s.Menu.MenuMarkedMask = v)
        .Int16(7600, "DS:1db0 backdrop_arg_b", s => s.Animation.BackdropArgB, (s, v) => s.Animation.BackdropArgB = v)
        .Flag(7602, "DS:1db2 menu_pause_mode", s => s.Menu.MenuPauseMode, (s, v) => s.Menu.MenuPauseMode = v)
        .Int16(7604, "DS:1db4 mouse_buttons", s => s.Input.MouseButtons, (s, v) => s.Input.MouseButtons = v)
        .Int16(7606, "DS:1db6 mouse_x", s => s.Input.MouseX, (s, v) => s.Input.MouseX = v)
        .Int16(7608, "DS:1db8 mouse_y", s => s.Input.MouseY, (s, v) => s.Input.MouseY = v)
        .Int16(7610, "DS:1dba mouse_press_count", s => s.Input.MousePressCount, (s, v) => s.Input.MousePressCount = v)
        .Int16(7612, "DS:1dbc backdrop_arg_c", s => s.Animation.BackdropArgC, (s, v) => s.Animation.BackdropArgC = v)
        .Int16(7614, "DS:1dbe CODEQuit", s => s.CODEQuit, (s, v) => s.CODEQuit = v)
        .Chars(7616, 32, "DS:1dc0 menu_hotkeys", s => s.Menu.MenuHotkeys)
        .Int16(7648, "DS:1de0 menu_start_item", s => s.Menu.MenuStartItem, (s, v) => s.Menu.MenuStartItem = v)
        .Int16(7650, "DS:1de2 menu_right", s => s.Menu.MenuRight, (s, v) => s.Menu.MenuRight = v)
        .Int16(7652, "DS:1de4 menu_bottom", s => s.Menu.MenuBottom, (s, v) => s.Menu.MenuBottom = v);
}
