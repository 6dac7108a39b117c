/*
 * Holds the default disk number, four disk file names that start empty (matching Disks), and the
 * strings used to ask for a disk.
 */
namespace CovertAction.Core.Menus;

/// <summary>Shared SYS1.SRC disk-swap state.</summary>
public sealed class DiskPromptState
{
    public const int Disks = 4;

    public short DefaultDisk { get; set; }

    public string[] DiskFileNames { get; } = ["", "", "", ""];

    public string StrPleaseInsertDisk { get; set; } = "";

    public string StrIf35InsertDisk { get; set; } = "";

    public string StrCloseParen { get; set; } = "";

    public string StrPressReturn { get; set; } = "";
}
