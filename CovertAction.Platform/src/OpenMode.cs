namespace CovertAction.Platform;

// DOS open() mode bits — the O_RDONLY/O_WRONLY/O_RDWR/O_CREAT/O_TRUNC/O_TEXT/O_BINARY flags.
[Flags]
public enum OpenMode
{
    /// <summary>
    /// Read is zero, so HasFlag(Read) is always true; test the access mode by masking the low two
    /// bits.
    /// </summary>
    Read = 0,
    ReadOnly = Read,
    Write = 1,
    WriteOnly = Write,
    ReadWrite = 2,
    Create = 0x100,
    Truncate = 0x200,
    Text = 0x4000,
    Binary = 0x8000
}
