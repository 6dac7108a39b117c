using System.Text;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Launcher
{
    /// <summary> Presents a <see cref="GameFolder"/>'s files to the game as the MS-DOS original's library did: with DOS drive numbers, the same failure values and the end-of-text mark in text files. </summary>
    /// <remarks> <see cref="TakeConsoleOutput"/> is the simulated console: everything the game writes to it that has not been taken yet. Not thread safe. </remarks>
    public sealed class GameFolderFiles(GameFolder folder, string? writeFolder = null) : IFiles, IDisposable
    {
        GameFolder Folder { get; } = folder;
        String? WriteFolder { get; } = writeFolder;

        /// <summary> C:, the drive reported as current. </summary>
        const int DriveC = 3;
        /// <summary> The first handle given to an open file; the original reserves 0-4 for the standard DOS handles. </summary>
        const int FirstHandle = 5;
        /// <summary> The original's failure value for a failed open. </summary>
        const int Failed = -1;
        /// <summary> Ends what the game reads in a text file. </summary>
        const byte EndOfText = 0x1A;

        readonly List<OpenFile?> _open = [];
        readonly StringBuilder _console = new();

        /// <summary> One open file. </summary>
        /// <param name="Stream"> The open file's contents. </param>
        /// <param name="Text"> Whether reads stop at the end-of-text mark and drop each carriage return before a line feed. </param>
        sealed record OpenFile(Stream Stream, bool Text)
        {
            /// <summary> Whether what was last read began with a line feed. </summary>
            public bool ReadBeganWithLineFeed { get; set; }
        }

        public bool FindFileOnDisk(string name, int drive)
        {
            return Folder.Find(name) is not null;
        }

        public int CurrentDrive() => DriveC;

        public int VerifyDisk(int drive) => 0;

        public void ResetDisks() { }

        /// <summary> Writes go to a copy in the write folder, started from the game folder's original, so the originals stay untouched; reads prefer that copy where there is one. </summary>
        public int Open(string name, OpenMode mode, int? permission = null)
        {
            // Trailing spaces are trimmed and a drive prefix is dropped, so "C:SAVE1  " and
            // "SAVE1" open the same file.
            name = WithoutDrive(name.TrimEnd(' '));
            bool writes = (mode & (OpenMode.WriteOnly | OpenMode.ReadWrite | OpenMode.Create)) != 0;
            // Upper-cased, so names differing only in case share one kept copy.
            String? kept = WriteFolder is null ? null : Path.Combine(WriteFolder, name.ToUpperInvariant());  // Where a writable copy is kept.

            Stream stream;
            try
            {
                if (writes)
                {
                    // The original is looked up only when there is no kept copy yet, so an
                    // existing kept copy is never copied over.
                    var original = File.Exists(kept) ? null : Folder.Find(name);  // The original to start a kept copy from.
                    // Nothing to write to and not told to create: fail as for an unknown name.
                    if (kept is null || !File.Exists(kept) && original is null && !mode.HasFlag(OpenMode.Create)) return Failed;
                    Directory.CreateDirectory(WriteFolder!);  // kept is non-null here, so WriteFolder is too.
                    // With Truncate the contents would be discarded anyway, so no copy is made.
                    if (original is not null && !mode.HasFlag(OpenMode.Truncate)) File.Copy(original, kept);
                    // OpenOrCreate keeps what is there and starts at position 0, so writes
                    // overwrite from the start.
                    stream = new FileStream(kept, mode.HasFlag(OpenMode.Truncate) ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                else
                {
                    var found = kept is not null && File.Exists(kept) ? kept : Folder.Find(name);
                    if (found is not null) stream = File.OpenRead(found);
                    else return Failed;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Failed; }

            // The lowest free slot is reused: with handles 5 and 6 open and 5 closed, the next
            // open gets 5 again.
            int index = _open.IndexOf(null);
            if (index < 0) { _open.Add(null); index = _open.Count - 1; }
            _open[index] = new(stream, mode.HasFlag(OpenMode.Text));
            return FirstHandle + index;
        }

        public int Read(int handle, Span<byte> buffer)
        {
            var file = OpenFileOf(handle);
            if (file is null) return Failed;
            try { return file.Text ? ReadText(file, buffer) : file.Stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false); }
            catch (IOException) { return Failed; }
        }

        /// <summary> A text file read: it stops at the end-of-text mark and drops each carriage return that comes before a line feed. </summary>
        static int ReadText(OpenFile file, Span<byte> buffer)
        {
            var read = file.Stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            // Set from the bytes as read, before carriage returns are dropped.
            file.ReadBeganWithLineFeed = read > 0 && buffer[0] == '\n';
            int used = 0;
            for (int i = 0; i < read; i++)
            {
                // Moving to the end makes every later read return 0, so the mark ends the file for
                // good.
                if (buffer[i] == EndOfText) { file.Stream.Seek(0, SeekOrigin.End); break; }
                bool lineFeedFollows = i + 1 >= read ? Unread(file.Stream, file.Stream.ReadByte()) == '\n' : buffer[i + 1] == '\n';  // Past the buffer, the next byte is looked at and left for the next read.
                // Compacting in place works because used never passes i: "A\r\nB" reads 4 bytes
                // and returns 3, "A\nB".
                if (!(buffer[i] == '\r' && lineFeedFollows)) buffer[used++] = buffer[i];
            }
            return used;
        }

        /// <summary> Whether the last read on this handle began with a line feed. </summary>
        public bool ReadBeganWithLineFeed(int handle)
        {
            var file = OpenFileOf(handle);
            return file is not null && file.ReadBeganWithLineFeed;
        }

        public int Write(int handle, ReadOnlySpan<byte> data)
        {
            // Standard output and standard error go to the simulated console.
            if (handle is 1 or 2) { _console.Append(Encoding.Latin1.GetString(data)); return data.Length; }
            var file = OpenFileOf(handle);
            // Files opened only for reading cannot be written.
            if (file is null || !file.Stream.CanWrite) return Failed;
            try { file.Stream.Write(data); }
            catch (IOException) { return Failed; }
            return data.Length;
        }

        public string TakeConsoleOutput()
        {
            var text = _console.ToString();
            _console.Clear();
            return text;
        }

        /// <summary> Whether a file is there and, with mode bit 2, writable; only kept copies can be written. </summary>
        public int Access(string name, int mode)
        {
            name = WithoutDrive(name);
            var kept = WriteFolder is null ? null : Path.Combine(WriteFolder, name.ToUpperInvariant());
            if (kept is not null && File.Exists(kept))
                return (mode & 2) != 0 && File.GetAttributes(kept).HasFlag(FileAttributes.ReadOnly) ? Failed : 0;
            // Without a kept copy a file can only be read, so asking to write always fails.
            return (mode & 2) != 0 || Folder.Find(name) is null ? Failed : 0;
        }

        public int Close(int handle)
        {
            var file = OpenFileOf(handle);
            if (file is null) return Failed;
            // The slot is freed first, so a failing dispose still releases the handle.
            _open[handle - FirstHandle] = null;
            try { file.Stream.Dispose(); } catch (IOException) { return Failed; }
            return 0;
        }

        public int Seek(int handle, int offset, int origin)
        {
            var file = OpenFileOf(handle);
            // 0, 1 and 2 match SeekOrigin's Begin, Current and End.
            if (file is null || origin is < 0 or > 2) return Failed;
            try { return (int)file.Stream.Seek(offset, (SeekOrigin)origin); }
            catch (IOException) { return Failed; }
        }

        /// <summary> MS-DOS's own open, always in binary mode. </summary>
        public int DosOpen(string name, int mode, out int handle)
        {
            // Only the low two bits of the DOS mode are kept.
            handle = Open(name, OpenMode.Binary | (OpenMode)(mode & 3));
            return handle == Failed ? NoSuchFile : 0;
        }

        /// <summary> MS-DOS's read to the end of the buffer or of what is there. </summary>
        public int DosRead(int handle, Span<byte> buffer, out int count)
        {
            // A failed read gives a count of 0; the code returned depends only on whether the
            // handle is open.
            count = Math.Max(0, Read(handle, buffer));
            return OpenFileOf(handle) is null ? NoSuchHandle : 0;
        }

        public int DosClose(int handle) => Close(handle) == Failed ? NoSuchHandle : 0;

        /// <summary>
        /// Always seeks from the start of the file.
        /// </summary>
        public int DosSeek(int handle, int offset) => Seek(handle, offset, 0) == Failed ? NoSuchHandle : 0;

        // MS-DOS's error codes for a file not found and an invalid handle.
        const int NoSuchFile = 2;
        const int NoSuchHandle = 6;

        public void Dispose()
        {
            // Errors are ignored so every stream still gets disposed.
            foreach (var file in _open) { try { file?.Stream.Dispose(); } catch (IOException) { } }
            _open.Clear();
        }

        /// <summary>
        /// "C:SAVE" becomes "SAVE"; a name of one character is left as it is.
        /// </summary>
        static string WithoutDrive(string name) => name.Length > 1 && name[1] == ':' && char.IsAsciiLetter(name[0]) ? name[2..] : name;

        /// <summary>
        /// Handles below 5, the standard ones among them, never map to an open file.
        /// </summary>
        OpenFile? OpenFileOf(int handle) => handle >= FirstHandle && handle - FirstHandle < _open.Count ? _open[handle - FirstHandle] : null;

        /// <summary> Steps back over a byte that was read, if one was, and returns it. </summary>
        static int Unread(Stream stream, int value)
        {
            // ReadByte gives -1 at the end, and then there is nothing to step back over.
            if (value >= 0) stream.Seek(-1, SeekOrigin.Current);
            return value;
        }
    }
}
