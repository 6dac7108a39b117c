using System.Collections.Generic;

namespace CovertAction.Core.Shared
{
    ///<summary>Read-only image and screen state needed by save rendering.</summary>
    public interface ILibraryScreenState
    {
        sbyte GMode { get; }
        bool CGA { get; }
        byte[] PhotoColorMap { get; }
        IReadOnlyList<Graphics.Image> Sprite { get; }
        /// <summary>
        /// The only settable member of this otherwise read-only interface.
        /// </summary>
        short Picface { get; set; }
    }

    ///<summary>Save-game state, editing state, and parser tables.</summary>
    public interface ILibrarySaveState : ILibraryState
    {
        /// <summary>
        /// Inherits ILibraryState, so save code reaches Status and the message buffer through the
        /// same object.
        /// </summary>
        SaveScreenState Saves { get; }
        string[] MonthNames { get; }
    }

    ///<summary>Text buffers and message-specific tables used by the I/O library.</summary>
    public interface ILibraryTextState
    {
        ///<summary>The <c>TOKEN-TAIL[ 256 ]</c> byte buffer — unbuffered keyboard text the device driver deposits for the screen editor (distinct from <b>MessageText</b>).</summary>
        TextBuffer TokenTail { get; }

        ///<summary>The MESSAGE EQU <c>'+'</c> marker string table (assembler macro).</summary>
        IReadOnlyList<string> VariableNames { get; }

        ///<summary>Last seven replacements for MESSAGE variable names.</summary>
        IList<string> VariableValues { get; }

        ///<summary>'<b>…Do Not Release…Clearance Approved…Radio Frequency…</b>'</summary>
        string ClearanceNotice { get; }

        ///<summary>Line separator for the current write mode (CR or LF).</summary>
        string LineSeparator { get; }

        ///<summary>Maximum capacity of <c>memory.MessageText</c> — every editor (screen, answer, token,
        ///scratch, doll-line, command) shares one 256-byte line cap.</summary>
        public const int MessageVariables = 7, LineCapacity = 256;
    }

    ///<summary>Core I/O output-port state controlled by the legacy code.</summary>
    public interface ILibraryState
    {
        ///<summary>Options of current game.</summary>
        Options Status { get; set; }

        ///<summary>Quit handler.</summary>
        short Quit { get; set; }

        ///<summary>Screen palette banks for machines without the hardware palette facility.</summary>
        byte[] ColorMapA { get; }
        /// <summary>
        /// Both maps are get-only, so through this interface they can only be changed in place.
        /// </summary>
        byte[] ColorMapB { get; }

        ///<summary>The <c>Message[ MSIZ ]</c> workspace (<c>keyBuff</c> in <see cref="Input"/>).</summary>
        TextBuffer MessageText { get; }

        ///<summary>Legacy alias and menu grouping tables.</summary>
        Menus.MenuState Menu { get; }
        Menus.AnimationState Animation { get; }
        Menus.DiskPromptState Disk { get; }
        Machine.InputState Input { get; }

        ///<summary>Finalized bitmap buffers for the on-screen displays.</summary>
        Graphics.RasterPort Rp1 { get; }
        Graphics.RasterPort RpBack { get; }
    }

    ///<summary>Player options.</summary>
    [System.Flags]
    public enum Options : short
    {
        None,
        /// <summary>
        /// Flags start at bit 1, and value 1 has no name, so a value with bit 0 set has no named
        /// form and prints as a number.
        /// </summary>
        Female = 1 << 1,
        Sound = 1 << 2,
        Animation = 1 << 3,
        Joystick = 1 << 4,
        Practice = 1 << 5,
        SavedInFinal = 1 << 6,
        /// <summary>
        /// The highest flag is 0x80, so every option fits in the low byte of the short.
        /// </summary>
        Cleared = 1 << 7
    }

    #region Save / load (File 785)
    ///<summary>Named strings emitted by the campaign save/load screens.</summary>
    public enum SaveText
    {
        // The two prompts (the display cursor moves to the third line before each)
        SelectLoadFile, SelectSaveFile,
        // '.CA' (followed by a period)
        ListExtension,
        // Start of each slot: '1. ' or '# '
        SlotNameStart,
        // Spaces to column 33, then the 2-char rank
        SlotNameEnd,
        // Start of the next line, first nibble of Clearance Level flags
        SlotRankEnd,
        // Before clearance level description
        ColonSpace,
        // Between score and summary value on the 4-byte 'Save game statistics'
        Space,
        // Comma and space
        CommaSpace,
        // Values of CLocal bit 0001
        LevelLocal,
        // Values of CLocal bit 0002
        LevelNational,
        // Values of CLocal bit 0004
        LevelRegional,
        // Values of CLocal bit 0010
        LevelGlobal,
        // End of all 4 lines of a slot or of the empty prompt
        SlotEnd,
        // 'Empty\r'
        SlotEmpty,
        // 'Game saved.\r'
        GameSaved,
        GameNotSaved,
        WriteDenied,
        DiskFull,
        PressKey,
        // '.CA*\r' (marks the file erased)
        WriteExtension,
        FileError,
        LineBreak,
        SaveInProgress,
        // 'Drive [?]: ' (for fewer than 28 characters free on a buffered save)
        DriveQuestionLoad,
        DriveQuestionSave,
        DriveInstruction,
        DriveCancel,
        NoDisk,
        /// <summary>
        /// Not a message key: its value, 29, counts the keys above it, so it must stay last.
        /// </summary>
        Count,
    }
    #endregion
}
