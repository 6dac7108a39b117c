/*
 * Declares how each labelled field of the Bug! data group maps onto an ElectronicsState, by
 * chaining registrations on a GroupBuilder built from the state's specification. Each Electronics
 * call takes a (start, end) pair, and the calls chained after it attach entries to that pair. An
 * entry is either only a label with a count, or a label with a getter, or a label with a getter
 * and a setter on a member of the state. Between some registrations the reader r is moved with
 * AdvanceVirtual and AdvanceVirtualBytes. Those calls are its only use, and r is never handed to
 * the builder.
 */
namespace CovertAction.Persistence.Dgroup;

using CovertAction.Core.Electronics;
using CovertAction.Core.Graphics;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;

/// <summary>
/// Typed builder for the Bug! data group.
/// </summary>
public static partial class BugDgroup
{
    /// <summary>
    /// The outer s is read only for its Specification. Every accessor lambda declares its own s
    /// parameter, so it works on whatever state the builder later passes in, not on this captured
    /// one.
    /// </summary>
    public static GroupBuilder Build(ElectronicsState s, BinaryReader r)
    {
        // The builder is seeded from the specification's Blocks and Sub alone, and no entry exists
        // until the Electronics calls below add them.
        var b = new GroupBuilder(s.Specification.Blocks, s.Specification.Sub);
        // The overloads differ by their second argument. An int gives only a label and a count,
        // while a lambda binds the entry to a state member. This range mixes both kinds: BUGMoveX
        // is bound to s.BUGMoveX, but Connect is a bare count of 20.
        b.Electronics((0, 4)).Rw16Arr("BUGMoveX", s => s.BUGMoveX)
            .Rw16Arr("BUGMoveY", s => s.BUGMoveY).Rw16Arr("Connect", 20)
            .Rw16Arr("Pin", 20).Rw16Arr("Terminal", 36).Rw8Arr("BitCount", 2)
            .Rat("TruthTables", s => s.TruthTables);
        b.Electronics((0, 5)).Rw16Arr("QuitPhones", 20).Rw16Arr("FlowCode", 2).Rw8Arr("TimeText", 2);
        // PhonesOk here is a label-only 8-bit entry. The (210, 211) range later binds a 16-bit
        // PhonesOk to s.PhonesOk with a setter.
        b.Electronics((16, 18)).Rw16Arr("ExitPhones", 20).Rw16Arr("QuickCode", 2).Rw8("PhonesTapped")
            .Rw8("PhonesOk");
        b.Electronics((18, 19)).Rw8("Cruise").Rw8Arr("Monitor", 17);
        b.Electronics((19, 33)).Rw16("DrawMode");
        b.Electronics((44, 45)).Rw8("CopSwitch").Rw8("WaterCool").Rw8("Chimney").Rw8("DriveFlag");
        b.Electronics((45, 46)).Rw8("CructH").Rw8("CructM").Rw8("BatteryH").Rw8("BatteryM")
            .Rw8("Fuse").Rw8("Burnt");
        b.Electronics((46, 48)).Rw16Arr("Current", 10);
        b.Electronics((48, 49)).Rw16Arr("CarOn", 8);
        b.Electronics((56, 64)).Rw16Arr("Previous", 10);
        b.Electronics((64, 65)).Rw16Arr("Start", 20);
        b.Electronics((65, 66)).Rw8Arr("StopDot", 2).Rw8Arr("StopTwo", 20);
        b.Electronics((69, 71)).Rw16Arr("NewPhones", 15).Rw16Arr("NewDot", 15).Rw16Arr("NewTwo", 15);
        b.Electronics((72, 73)).Rw16Arr("Gain", 10);
        b.Electronics((73, 76)).Rw16Arr("Adv", 30);
        b.Electronics((76, 77)).Rw16Arr("Curr", 30);
        b.Electronics((84, 85)).Rw8("PopOld").Rw8("DoubleFlag").Rw16("Value");
        b.Electronics((85, 86)).Rw16Arr("X88bc", 4).Rw8("Yw1");
        b.Electronics((88, 89)).Rw16Arr("X88fc", 4).Rw8("XDir").Rw8("YDir");
        b.Electronics((89, 90)).Rw16Arr("XDir89bc", 4);
        // These four ranges nest: each start is one above the previous start and each end one
        // below the previous end, from (90, 104) in to (93, 101). The RpBackX getter is registered
        // on both the outermost and the third range.
        b.Electronics((90, 104)).Rp("RpBackX", s => s.RpBackX);
        b.Electronics((91, 103)).Rb("RpBack", s => s.RpBack, (s, v) => s.RpBack = v);
        b.Electronics((92, 102)).Rp("RpBackX", s => s.RpBackX);
        b.Electronics((93, 101)).Rp("Rp1X", s => s.Rp1X);
        // Ranges are not registered in ascending order: (83, 84) comes after (93, 101). The next
        // line reuses (89, 90), which already carried XDir89bc.
        b.Electronics((83, 84)).Rw8Arr("ColorMapA", s => s.ColorMapA).Rw8Arr("ColorMapB", s => s.ColorMapB);
        b.Electronics((89, 90)).Rw16("Diff", s => s.Diff, (s, v) => s.Diff = v);
        // RpSprite follows the same nesting as RpBack: RpSpriteX at (105, 120) and (107, 118)
        // surrounds RpSprite at (106, 119).
        b.Electronics((105, 120)).Rp("RpSpriteX", s => s.RpSpriteX);
        b.Electronics((106, 119)).Rb("RpSprite", s => s.RpSprite, (s, v) => s.RpSprite = v);
        b.Electronics((107, 118)).Rp("RpSpriteX", s => s.RpSpriteX);
        b.Electronics((112, 115)).Rat("Sprite[0,0]", s => s.Sprite);
        // Images is bound with the same getter under (122, 124), (126, 127) and later (314, 326).
        b.Electronics((122, 124)).Ra("Images", s => s.Images);
        b.Electronics((123, 125)).Ra("PuzzleImages", s => s.PuzzleImages);
        b.Electronics((126, 127)).Ra("Images", s => s.Images);
        b.Electronics((127, 128)).Rs("ClockStr", s => s.ClockStr, (s, v) => s.ClockStr = v);
        // Rp1 repeats the nesting pattern: Rp1X at (128, 138) and (130, 136) surrounds Rp1 at
        // (129, 137). Then (135, 137) reuses the RpBackX getter inside that span.
        b.Electronics((128, 138)).Rp("Rp1X", s => s.Rp1X);
        b.Electronics((129, 137)).Rb("Rp1", s => s.Rp1, (s, v) => s.Rp1 = v);
        b.Electronics((130, 136)).Rp("Rp1X", s => s.Rp1X);
        b.Electronics((135, 137)).Rp("RpBackX", s => s.RpBackX);
        // Status is an Options value. The getter casts it to short, and the setter casts the read
        // number back to Options. Mode at (195, 196) uses the same pattern with ElectronicsMode.
        b.Electronics((150, 161)).Rw16("Status", s => (short)s.Status, (s, v) => s.Status = (Options)v);
        // The label Random is used twice: here as a 32-bit entry on s.Random.State, and at (166,
        // 174) as a 16-bit entry on s.RandomSeed.
        b.Electronics((152, 153)).Rn32("Random", s => s.Random.State, (s, v) => s.Random.State = v);
        // The label BUGchip[0] is bound to the whole s.BUGchip member, as Sprite[0,0] and
        // Board[0][0] are to s.Sprite and s.Board. The indices appear only in the labels.
        b.Electronics((161, 175)).Rat("BUGchip[0]", s => s.BUGchip);
        b.Electronics((166, 174)).Rn16("Random", s => s.RandomSeed, (s, v) => s.RandomSeed = v);
        b.Electronics((181, 187)).Rw16Arr("Quick", 6);
        b.Electronics((189, 190)).Rw16("BestPhones", s => s.BestPhones, (s, v) => s.BestPhones = v)
            .Rw16("CursorCol", s => s.CursorCol, (s, v) => s.CursorCol = v);
        b.Electronics((190, 191)).Rb("CGA", s => s.CGA, (s, v) => s.CGA = v).Rw8("Options").Rw8("Color")
            .Rw8("CursorRow", s => s.CursorRow, (s, v) => s.CursorRow = v)
            .Rw8("CarriedChip", s => s.CarriedChip, (s, v) => s.CarriedChip = v);
        b.Electronics((195, 196)).Rw8("BugNo")
            .Rw16("Mode", s => (short)s.Mode, (s, v) => s.Mode = (ElectronicsMode)v);
        // The Total count is 24 * 6 * 2 = 288 elements, followed by 3 for Savings in the same
        // range.
        b.Electronics((196, 206)).Rw16Arr("Total", 24 * 6 * 2).Rw16Arr("Savings", 3);
        b.Electronics((199, 200)).Rw16Arr("Review", 13)
            .Rw16("ResultPhones", s => s.ResultPhones, (s, v) => s.ResultPhones = v);
        b.Electronics((200, 202)).Rw16("TickCount", s => s.TickCount, (s, v) => s.TickCount = v)
            .Rw16("AlarmCount", s => s.AlarmCount, (s, v) => s.AlarmCount = v);
        b.Electronics((201, 204)).Rat("Connect", s => s.Connect);
        b.Electronics((202, 204)).Rat("Pin", s => s.Pin);
        // TerminalFlags is registered through Ru with a getter and no setter.
        b.Electronics((204, 205)).Ru("TerminalFlags", s => s.TerminalFlags);
        b.Electronics((206, 207)).Rw16("TimeLeft", s => s.TimeLeft, (s, v) => s.TimeLeft = v);
        b.Electronics((207, 211)).Rw16("ChipTypeLimit", s => s.ChipTypeLimit, (s, v) => s.ChipTypeLimit = v);
        b.Electronics((208, 209)).Rat("Board[0][0]", s => s.Board);
        b.Electronics((210, 211)).Rw16("PhonesOk", s => s.PhonesOk, (s, v) => s.PhonesOk = v)
            .Rw16("BaseLevel", s => s.BaseLevel, (s, v) => s.BaseLevel = v);
        b.Electronics((211, 212)).Rw16Arr("Terms", 34).Rw8Arr("Turn", 15).Rw8Arr("TrueLoopClue", 19);
        b.Electronics((218, 219)).Rw8("BestTracer").Rw8("MaskX")
            .Rw16("StartMark", s => s.StartMark, (s, v) => s.StartMark = v);
        b.Electronics((219, 222)).Rw8("XPopOld");
        // This range binds many Rd entries, each with a getter and a setter. The three External
        // entries between them carry only a label.
        b.Electronics((224, 225)).Rw8("NewJack")
            .Rd("PopupSheetName", s => s.PopupSheetName, (s, v) => s.PopupSheetName = v)
            .Rd("BoardSheetName", s => s.BoardSheetName, (s, v) => s.BoardSheetName = v)
            .Rd("FacesWomenName", s => s.FacesWomenName, (s, v) => s.FacesWomenName = v)
            .Rd("FacesMenName", s => s.FacesMenName, (s, v) => s.FacesMenName = v)
            .Rd("BugsSheetName", s => s.BugsSheetName, (s, v) => s.BugsSheetName = v)
            .External("BugStatusSheet").External("StatusSheet").External("Overlay2ErrorSheet")
            .Rd("StrCarTracer", s => s.StrCarTracer, (s, v) => s.StrCarTracer = v)
            .Rd("StrPercentComplete", s => s.StrPercentComplete, (s, v) => s.StrPercentComplete = v)
            .Rd("StrAlarm", s => s.StrAlarm, (s, v) => s.StrAlarm = v)
            .Rd("StrTapsCompleted", s => s.StrTapsCompleted, (s, v) => s.StrTapsCompleted = v)
            .Rd("StrTracerInstalled", s => s.StrTracerInstalled, (s, v) => s.StrTracerInstalled = v)
            .Rd("StrTimeExpired", s => s.StrTimeExpired, (s, v) => s.StrTimeExpired = v)
            .Rd("StrPhonesTapped", s => s.StrPhonesTapped, (s, v) => s.StrPhonesTapped = v)
            .Rd("StrNo", s => s.StrNo, (s, v) => s.StrNo = v)
            .Rd("StrAlarms", s => s.StrAlarms, (s, v) => s.StrAlarms = v)
            .Rd("StrQuitConfirm", s => s.StrQuitConfirm, (s, v) => s.StrQuitConfirm = v)
            .Rd("StrPaused", s => s.StrPaused, (s, v) => s.StrPaused = v);
        // DefaultDisk is bound to s.Disk.DefaultDisk here. The (238, 241) range ends with a
        // label-only Disk.DefaultDisk.
        b.Electronics((225, 226)).Rw16("DefaultDisk", s => s.Disk.DefaultDisk, (s, v) => s.Disk.DefaultDisk = v)
            .Rd("Menu.StrOneMoment", s => s.Menu.StrOneMoment, (s, v) => s.Menu.StrOneMoment = v)
            .Rd("Menu.StrQuitConfirm", s => s.Menu.StrQuitConfirm, (s, v) => s.Menu.StrQuitConfirm = v)
            .Rw16Arr("Animation.Pads", 2)
            .Rw16("Animation.CachedCity", s => s.Animation.CachedCity, (s, v) => s.Animation.CachedCity = v);
        // The two EgaPaletteAnim entries pass a getter without a setter, unlike most Rd entries in
        // this method.
        b.Electronics((226, 227))
            .Rw16("Animation.CurrentDrive", s => s.Animation.CurrentDrive, (s, v) => s.Animation.CurrentDrive = v)
            .Rw16Arr("Animation.Disk", 4)
            .Rw16("Animation.SaveWidth", s => s.Animation.SaveWidth, (s, v) => s.Animation.SaveWidth = v)
            .Rd("Animation.EgaPaletteAnim", s => s.Animation.EgaPaletteAnim)
            .Rd("Animation.EgaPaletteAnimAlt", s => s.Animation.EgaPaletteAnimAlt);
        b.Electronics((227, 228)).Rd("Menu.StrOk", s => s.Menu.StrOk, (s, v) => s.Menu.StrOk = v)
            .Rd("Animation.BriefingPanName", s => s.Animation.BriefingPanName, (s, v) => s.Animation.BriefingPanName = v)
            .Rd("Animation.BldPrefix", s => s.Animation.BldPrefix, (s, v) => s.Animation.BldPrefix = v)
            .Rw16Arr("Animation.BriefingMusic", 12);
        // AnimationFile is bound through its Bytes member with no setter. JoystickDirTable is
        // bound by getter, while the following Input.Joystick has only a count of 24.
        b.Electronics((228, 233))
            .Rb("Animation.BldAnimationFlag", s => s.Animation.BldAnimationFlag, (s, v) => s.Animation.BldAnimationFlag = v)
            .Rd("Animation.AnimationFile", s => s.Animation.AnimationFile.Bytes)
            .Rw16Arr("Input.JoystickDirTable", s => s.Input.JoystickDirTable);
        b.Electronics((229, 231)).Rw16Arr("Input.Joystick", 24);
        // The four DiskFileNames accessors index elements 0 to 3 directly, so s.Disk.DiskFileNames
        // must hold at least four elements whenever these accessors run.
        b.Electronics((232, 237))
            .Rd("Disk.DiskFileNames[0]", s => s.Disk.DiskFileNames[0], (s, v) => s.Disk.DiskFileNames[0] = v)
            .Rd("Disk.DiskFileNames[1]", s => s.Disk.DiskFileNames[1], (s, v) => s.Disk.DiskFileNames[1] = v)
            .Rd("Disk.DiskFileNames[2]", s => s.Disk.DiskFileNames[2], (s, v) => s.Disk.DiskFileNames[2] = v)
            .Rd("Disk.DiskFileNames[3]", s => s.Disk.DiskFileNames[3], (s, v) => s.Disk.DiskFileNames[3] = v)
            .Rd("Disk.StrPleaseInsertDisk", s => s.Disk.StrPleaseInsertDisk, (s, v) => s.Disk.StrPleaseInsertDisk = v)
            .Rd("Disk.StrIf35InsertDisk", s => s.Disk.StrIf35InsertDisk, (s, v) => s.Disk.StrIf35InsertDisk = v)
            .Rd("Disk.StrCloseParen", s => s.Disk.StrCloseParen, (s, v) => s.Disk.StrCloseParen = v)
            .Rd("Disk.StrPressReturn", s => s.Disk.StrPressReturn, (s, v) => s.Disk.StrPressReturn = v);
        b.Electronics((233, 239))
            .Rb("Animation.AnimationRecordNamed", s => s.Animation.AnimationRecordNamed, (s, v) => s.Animation.AnimationRecordNamed = v)
            .Rw16("Animation.AnimationSpeed", s => s.Animation.AnimationSpeed, (s, v) => s.Animation.AnimationSpeed = v)
            .Rw16("Animation.AnimationX", s => s.Animation.AnimationX, (s, v) => s.Animation.AnimationX = v)
            .Rw16("Animation.AnimationY", s => s.Animation.AnimationY, (s, v) => s.Animation.AnimationY = v);
        b.Electronics((234, 238))
            .Rw16("Animation.AnimationFrameLength", s => s.Animation.AnimationFrameLength, (s, v) => s.Animation.AnimationFrameLength = v)
            .Rw16Arr("Menu.MenuLineStart", s => s.Menu.MenuLineStart)
            .Rw16("Menu.MenuTextColor", s => s.Menu.MenuTextColor, (s, v) => s.Menu.MenuTextColor = v)
            .Rw16("Menu.MenuItemColor", s => s.Menu.MenuItemColor, (s, v) => s.Menu.MenuItemColor = v)
            .Rw16("Menu.MenuLineCount", s => s.Menu.MenuLineCount, (s, v) => s.Menu.MenuLineCount = v)
            .Rw16("Menu.MenuSelectedColor", s => s.Menu.MenuSelectedColor, (s, v) => s.Menu.MenuSelectedColor = v);
        // The entry labelled Menu.MenuMessage reads s.MessageText.Bytes, not a member of s.Menu,
        // and has no setter.
        b.Electronics((238, 241)).Rw16Arr("Menu.MenuLineLengths", 4)
            .Rw16Arr("Menu.MenuLines", 200)
            .Rw16("Input.JoystickRaw", s => s.Input.JoystickRaw, (s, v) => s.Input.JoystickRaw = v)
            .Rd("Menu.MenuMessage", s => s.MessageText.Bytes)
            .Rb("Menu.MenuOkButton", s => s.Menu.MenuOkButton, (s, v) => s.Menu.MenuOkButton = v)
            .Rw16("Animation.BackdropCode", s => s.Animation.BackdropCode, (s, v) => s.Animation.BackdropCode = v)
            .Rw16("Menu.MenuFirstItem", s => s.Menu.MenuFirstItem, (s, v) => s.Menu.MenuFirstItem = v)
            .Rb("Animation.AnimationActive", s => s.Animation.AnimationActive, (s, v) => s.Animation.AnimationActive = v)
            .Rw16("Disk.DefaultDisk");
        b.Electronics((239, 245)).Rw16Arr("TrueLoopPayoff", 37);
        b.Electronics((241, 242)).Rw16Arr("LaunchInv", 19).Rb("Menu.NoHi", s => s.Menu.NoHi, (s, v) => s.Menu.NoHi = v);
        b.Electronics((242, 243)).Rw16("Menu.MenuItemCount", s => s.Menu.MenuItemCount, (s, v) => s.Menu.MenuItemCount = v)
            .Rw8Arr("Drag", 2);
        // (243, 256) is label-only. The later (243, 244) range for origin starts at the same
        // point.
        b.Electronics((243, 256)).Rw16("Detected");
        b.Electronics((245, 252))
            .Rb("Menu.MenuFirstDraw", s => s.Menu.MenuFirstDraw, (s, v) => s.Menu.MenuFirstDraw = v)
            .Rw16Arr("currMenu", 4).Rw16("altDir")
            .Rw16("altStep").Rw16("altStepH");
        // The reader is moved directly, at this point in the sequence of registrations.
        // AdvanceVirtual and AdvanceVirtualBytes take separate counts and often appear as a pair,
        // here 862 then 8.
        r.AdvanceVirtual(862);
        r.AdvanceVirtualBytes(8);
        b.Electronics((256, 261))
            .Rw16("Menu.MenuHiliteColor", s => s.Menu.MenuHiliteColor, (s, v) => s.Menu.MenuHiliteColor = v);
        r.AdvanceVirtual(31883);
        // (243, 244) is registered after (256, 261), again out of ascending order.
        b.Electronics((243, 244)).Rw16Arr("origin", 3);
        // Rnv32 is the only entry in this method registered with no label and no accessor.
        b.Electronics((257, 258)).Rnv32();
        b.Electronics((260, 271))
            .Rw16("Menu.MenuTextWidth", s => s.Menu.MenuTextWidth, (s, v) => s.Menu.MenuTextWidth = v);
        r.AdvanceVirtual(11640);
        r.AdvanceVirtualBytes(4);
        b.Electronics((271, 275))
            .Rw16("Menu.MenuMarkedMask", s => s.Menu.MenuMarkedMask, (s, v) => s.Menu.MenuMarkedMask = v);
        r.AdvanceVirtual(46);
        b.Electronics((275, 280)).Rv("Menu.MenuHotkeys", s => s.Menu.MenuHotkeys)
            .Rw16("Animation.BackdropArgB", s => s.Animation.BackdropArgB, (s, v) => s.Animation.BackdropArgB = v);
        r.AdvanceVirtual(13175);
        r.AdvanceVirtualBytes(44);
        // (282, 287) is registered before the lower ranges (280, 281) and (281, 282) that follow
        // it.
        b.Electronics((282, 287))
            .Rb("Menu.MenuPauseMode", s => s.Menu.MenuPauseMode, (s, v) => s.Menu.MenuPauseMode = v);
        b.Electronics((280, 281))
            .Rw16("Animation.BackdropArgC", s => s.Animation.BackdropArgC, (s, v) => s.Animation.BackdropArgC = v);
        b.Electronics((281, 282)).Rw16("DoneFlag", s => s.DoneFlag, (s, v) => s.DoneFlag = v);
        // Four reader moves run back to back, alternating AdvanceVirtual and AdvanceVirtualBytes,
        // with no registration between them.
        r.AdvanceVirtual(5225);
        r.AdvanceVirtualBytes(40);
        r.AdvanceVirtual(2357);
        r.AdvanceVirtualBytes(2);
        b.Electronics((287, 292))
            .Rw16("Menu.MenuStartItem", s => s.Menu.MenuStartItem, (s, v) => s.Menu.MenuStartItem = v)
            .Rw16("Menu.MenuRight", s => s.Menu.MenuRight, (s, v) => s.Menu.MenuRight = v)
            .Rw16("Menu.MenuBottom", s => s.Menu.MenuBottom, (s, v) => s.Menu.MenuBottom = v);
        // Labels here are bound to differently named members: Person to s.Ps, Location to s.Lc,
        // City to s.Ct, on through Plot to s.Pl, and Activity2 to s.Ac2. KeyStr alone in this
        // range is label-only.
        b.Electronics((262, 282)).Rw8Arr("Person", s => s.Ps).Rw8Arr("Location", s => s.Lc).Rw8Arr("City", s => s.Ct)
            .Rw8Arr("Org", s => s.Org).Rw8Arr("Activity", s => s.Ac).Rw8Arr("Clue", s => s.Cl)
            .Rw8Arr("Synopsis", s => s.Sn).Rw8Arr("Event", s => s.Ev).Rw8Arr("Plot", s => s.Pl).Rw8("KeyStr")
            .Rs("ClockText", s => s.ClockText, (s, v) => s.ClockText = v)
            .Rw16("Gtime", s => s.Gtime, (s, v) => s.Gtime = v)
            .Rw16("Nperson", s => s.Nperson, (s, v) => s.Nperson = v)
            .Rw16("Nloc", s => s.Nloc, (s, v) => s.Nloc = v)
            .Rw16("NextSyn", s => s.NextSyn, (s, v) => s.NextSyn = v)
            .Rw16("ChronTime", s => s.ChronTime, (s, v) => s.ChronTime = v)
            .Rw16("NACTIVITY", s => s.NACTIVITY, (s, v) => s.NACTIVITY = v)
            .Rw16("InCity", s => s.InCity, (s, v) => s.InCity = v)
            .Rw16("AtLoc", s => s.AtLoc, (s, v) => s.AtLoc = v)
            .Rw16Arr("Active", s => s.Active).Rw16Arr("OrgCounters", s => s.OrgCounters)
            .Rw8Arr("Activity2", s => s.Ac2).Rw8Arr("BitCount", s => s.BitCount);
        r.AdvanceVirtual(3649);
        b.Electronics((291, 300)).Rw16Arr("CurrentMenu", 2);
        // Two AdvanceVirtual calls follow one another with no registration between them.
        r.AdvanceVirtual(5042);
        r.AdvanceVirtual(17358);
        b.Electronics((298, 302)).Rw16Arr("Moves", 4)
            .Rw16("PopupAnchorX", s => s.PopupAnchorX, (s, v) => s.PopupAnchorX = v);
        r.AdvanceVirtual(60);
        b.Electronics((302, 307)).Rw16("PopupAnchorY", s => s.PopupAnchorY, (s, v) => s.PopupAnchorY = v);
        r.AdvanceVirtual(52);
        r.AdvanceVirtualBytes(20);
        // Animation.CurrentDrive was bound with accessors at (226, 227). This later entry repeats
        // the label without any accessor.
        b.Electronics((303, 305)).Rw16("Animation.CurrentDrive");
        r.AdvanceVirtual(2);
        r.AdvanceVirtualBytes(64);
        // The BugCrypted label is bound to s.CodedFlag.
        b.Electronics((305, 312)).Rw16("BugCrypted", s => s.CodedFlag, (s, v) => s.CodedFlag = v);
        r.AdvanceVirtual(2);
        r.AdvanceVirtualBytes(2);
        r.AdvanceVirtual(68);
        b.Electronics((309, 311)).Rw8Arr("SheetDisk", 8);
        b.Electronics((310, 318)).Rw8Arr("StatusStrings", 6);
        // Animation.Pads[0] is label-only here, while Animation.Pads was registered as a 2-element
        // array at (225, 226).
        b.Electronics((312, 321)).Rw16("Animation.Pads[0]");
        r.AdvanceVirtual(30);
        r.AdvanceVirtualBytes(12);
        // PopupPictures, Images and BoardColorMap are bound by getter only, with reader moves
        // between each registration.
        b.Electronics((313, 314)).Rat("PopupPictures", s => s.PopupPictures);
        r.AdvanceVirtual(111);
        b.Electronics((314, 326)).Ra("Images", s => s.Images);
        r.AdvanceVirtual(80);
        b.Electronics((318, 319)).Rat("BoardColorMap", s => s.BoardColorMap);
        r.AdvanceVirtual(135);
        r.AdvanceVirtualBytes(28);
        // The IntelTexts strings each get a getter and setter through Rs. A reader move separates
        // each registration except the last two, which follow one another directly.
        b.Electronics((320, 321)).Rs("IntelTexts.CodedMessage", s => s.IntelTexts.CodedMessage, (s, v) => s.IntelTexts.CodedMessage = v);
        r.AdvanceVirtual(385);
        b.Electronics((322, 326)).Rs("IntelTexts.MeetingNotes", s => s.IntelTexts.MeetingNotes, (s, v) => s.IntelTexts.MeetingNotes = v);
        r.AdvanceVirtual(8);
        b.Electronics((324, 325)).Rs("IntelTexts.NewInformation", s => s.IntelTexts.NewInformation, (s, v) => s.IntelTexts.NewInformation = v);
        r.AdvanceVirtual(7);
        b.Electronics((326, 327)).Rs("IntelTexts.AdditionalInformation", s => s.IntelTexts.AdditionalInformation, (s, v) => s.IntelTexts.AdditionalInformation = v);
        b.Electronics((327, 329)).Rs("IntelTexts.AfterName", s => s.IntelTexts.AfterName, (s, v) => s.IntelTexts.AfterName = v);
        // Returns the builder created at the start, after every call above has been made on it.
        // The reader itself is not returned.
        return b;
    }
}
