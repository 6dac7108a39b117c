/*
 * Declares the file and disk service an implementation supplies. Open, Read, Write, Close and Seek
 * work on handles and return integers. The Dos-prefixed calls return an integer status and hand
 * the opened handle or the byte count back through out parameters. Disk calls take a drive number.
 */
using System;

namespace CovertAction.Platform
{
    /// <summary>
    /// File and disk service.
    /// </summary>
    public interface IFiles
    {
        bool FindFileOnDisk(string name, int drive);
        int CurrentDrive();
        int VerifyDisk(int drive);
        void ResetDisks();
        int Open(string name, OpenMode mode, int? permission = null);
        int Read(int handle, Span<byte> buffer);
        bool ReadBeganWithLineFeed(int handle);
        int Write(int handle, ReadOnlySpan<byte> data);
        int Close(int handle);
        int Seek(int handle, int offset, int origin);
        int Access(string name, int mode);
        int DosOpen(string name, int mode, out int handle);
        int DosRead(int handle, Span<byte> buffer, out int count);
        int DosClose(int handle);
        int DosSeek(int handle, int offset);
    }
}
