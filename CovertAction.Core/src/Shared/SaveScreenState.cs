/*
 * Strings start empty, flags false and numbers zero. The only sizes set here are the 29 entries of
 * Texts, the argument 16 given to Digits, and the SlotBlockLength bytes of SlotBlock.
 */
namespace CovertAction.Core.Shared;

/// Save/load screen state: path and error display, slot selection and
/// slot data.
public sealed class SaveScreenState
{
    public const int SlotCount = 4;
    public const int SlotBlockLength = 654;

    public string[] Texts { get; } =
    [
        "", // 0
        "", // 1
        "", // 2
        "", // 3
        "", // 4
        "", // 5
        "", // 6
        "", // 7
        "", // 8
        "", // 9
        "", // 10
        "", // 11
        "", // 12
        "", // 13
        "", // 14
        "", // 15
        "", // 16
        "", // 17
        "", // 18
        "", // 19
        "", // 20
        "", // 21
        "", // 22
        "", // 23
        "", // 24
        "", // 25
        "", // 26
        "", // 27
        "", // 28
    ];

    public bool Loading { get; set; }

    public string SavePath { get; set; } = "";

    public short SaveError { get; set; }

    public short SlotExistsMask { get; set; }

    public short SlotChoice { get; set; }

    public short SlotFileHandle { get; set; }

    public TextBuffer Digits { get; } = new(16);

    /// <summary>
    /// Get-only, so the block is filled in place and never replaced, and its length stays
    /// SlotBlockLength.
    /// </summary>
    public byte[] SlotBlock { get; } = new byte[SlotBlockLength];

    public short SlotLevel { get; set; }
}
