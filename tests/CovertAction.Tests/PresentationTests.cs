/*
 * Tests the keyboard driver, resource lookup and save-slot listing against a host and a file store
 * that live in memory. KeyHost hands queued keys to the driver through HostLink and answers video
 * and clock calls with nothing. MemoryFiles serves byte arrays by name through index handles.
 * World wraps those files in a Boundaries whose other arguments are null or false, and
 * LibraryPictures and LibrarySaves are built on it. Each test writes its input as bytes or keys,
 * then checks what the library reads back.
 */
using System.Buffers.Binary;
using System.Text;
using CovertAction.Content;
using CovertAction.Core.Final;
using CovertAction.Core.Shared;
using CovertAction.Drivers;
using CovertAction.Persistence;
using CovertAction.Platform;
using CovertAction.Presentation;
using CovertAction.Presentation.Library;

namespace CovertAction.Tests;

public class PresentationTests
{
    /// <summary>A host with a queue of keys and a still clock.</summary>
    sealed class KeyHost : IHost, IInput, IVideo, IClock
    {
        /// <summary>
        /// Filled by the test with HostKeys values, low bits a key and high bits flags such as
        /// GreyArrow or Keypad; TryReadKey drains it in order.
        /// </summary>
        public readonly Queue<int> Keys = new();
        public IVideo Video => this;
        public IInput Input => this;
        public IPcmOutput Audio => null!;
        public IClock Clock => this;
        public void Pump() { }
        public bool QuitRequested => false;
        public bool TryReadKey(out int key) => Keys.TryDequeue(out key);
        public void Present(ReadOnlySpan<byte> pixels, ReadOnlySpan<uint> palette) { }
        public void PresentText(TextScreen screen) { }
        /// <summary>
        /// The clock stands still at zero, and Sleep returns at once.
        /// </summary>
        public long Milliseconds => 0;
        public long UnixSeconds => 0;
        public void Sleep(int milliseconds) { }
    }

    [Fact]
    public void KeyboardKeepsTheWaitingKeyAndResolvesTheHostsArrowsAndKeypad()
    {
        var host = new KeyHost();
        var link = new HostLink(new McgaGraphicsDriver(new FontSet(new byte[2]), new byte[768]), host);
        var keyboard = new KeyboardDriver(link) { ArrowKeysWalk = true };
        Assert.True(keyboard.NoKeyWaiting());
        host.Keys.Enqueue(HostKeys.Up | HostKeys.GreyArrow);
        host.Keys.Enqueue(HostKeys.Home | HostKeys.Keypad);
        host.Keys.Enqueue(HostKeys.Left);
        // Asking again leaves the waiting key where it is.
        Assert.False(keyboard.NoKeyWaiting());
        Assert.False(keyboard.NoKeyWaiting());
        // A walking grey arrow is a keypad key, a digit while Num Lock is on.
        Assert.Equal(0x48 << 8 | '8', keyboard.ReadKeyRaw());
        // With Num Lock off, the keypad Home comes back as its own HostKeys value rather than a
        // digit.
        keyboard.SetNumLock(false);
        Assert.Equal(HostKeys.Home, keyboard.ReadKeyRaw());
        // An extended key reads as nought, then its scan code.
        Assert.Equal(0, keyboard.Getch());
        Assert.Equal(0x4B, keyboard.Getch());
        Assert.True(keyboard.NoKeyWaiting());
    }

    /// <summary>Files kept in memory by name, read through handles.</summary>
    sealed class MemoryFiles : IFiles
    {
        /// <summary>
        /// Names match whatever their case, as DOS names do; OpenResource is asked for "own.pic"
        /// while the file is stored as "OWN.PIC".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A handle is an index into this list, and Close removes nothing, so no handle is ever
        /// reused within a test.
        /// </summary>
        readonly List<(byte[] Bytes, int At)> _open = [];
        public int Open(string name, OpenMode mode, int? permission = null)
        {
            if (!Files.TryGetValue(name, out byte[]? bytes)) return -1;
            _open.Add((bytes, 0));
            return _open.Count - 1;
        }
        public int Read(int handle, Span<byte> buffer)
        {
            var (bytes, at) = _open[handle];
            // Past the end, the remainder is negative and clamps to zero. For example, a 3-byte
            // file read at 0 into a 10-byte buffer gives 3.
            int count = Math.Clamp(bytes.Length - at, 0, buffer.Length);
            bytes.AsSpan(at, count).CopyTo(buffer);
            _open[handle] = (bytes, at + count);
            return count;
        }
        public int Seek(int handle, int offset, int origin)
        {
            var (bytes, _) = _open[handle];
            // Origin 2 counts from the end, as in DOS seeks.
            _open[handle] = (bytes, origin == 2 ? bytes.Length + offset : offset);
            return _open[handle].At;
        }
        public int Close(int handle) => 0;
        /// <summary>
        /// A missing name gives DOS error 2 and a handle of -1.
        /// </summary>
        public int DosOpen(string name, int mode, out int handle) => (handle = Open(name, OpenMode.Read)) < 0 ? 2 : 0;
        public int DosRead(int handle, Span<byte> buffer, out int count) { count = Read(handle, buffer); return 0; }
        public int DosSeek(int handle, int offset) { Seek(handle, offset, 0); return 0; }
        public int DosClose(int handle) => 0;
        public bool FindFileOnDisk(string name, int drive) => throw new NotSupportedException();
        public int CurrentDrive() => throw new NotSupportedException();
        public int VerifyDisk(int drive) => throw new NotSupportedException();
        public void ResetDisks() => throw new NotSupportedException();
        public bool ReadBeganWithLineFeed(int handle) => throw new NotSupportedException();
        public int Write(int handle, ReadOnlySpan<byte> data) => throw new NotSupportedException();
        public int Access(string name, int mode) => throw new NotSupportedException();
    }

    static Boundaries World(IFiles files) => new(null!, null!, null!, null!, null!, files, null, false, null);

    [Fact]
    public void ResourcesAreFoundInTheArchivesDirectoryOrElseInTheirOwnFiles()
    {
        // A count, then 24 bytes an entry: the name padded to 12, the size at 16 and the offset at 20.
        byte[] archive = new byte[2 + 2 * 24 + 6];
        // The archive is 56 bytes: a 2-byte count, two 24-byte entries from offsets 2 and 26, then
        // 6 bytes of data.
        BinaryPrimitives.WriteUInt16LittleEndian(archive, 2);
        string[] names = ["TITLE.PIC", "FACES.PIC"];
        for (int i = 0; i < 2; i++)
        {
            Span<byte> entry = archive.AsSpan(2 + 24 * i, 24);
            Encoding.Latin1.GetBytes(names[i], entry);
            BinaryPrimitives.WriteInt32LittleEndian(entry[16..], 3);
            BinaryPrimitives.WriteInt32LittleEndian(entry[20..], 50 + 3 * i);
        }
        // FACES.PIC starts at 50 + 3 × 1 = 53, so this byte is the first one its read returns.
        archive[53] = 7;
        var files = new MemoryFiles();
        files.Files["DATA.CAT"] = archive;
        files.Files["OWN.PIC"] = [9];
        var pictures = new LibraryPictures(World(files));
        // This is read before any archive is open, so the name is found as a file of its own.
        Assert.Equal([9], pictures.ReadToEnd(pictures.OpenResource("own.pic", 0)));

        Assert.True(pictures.OpenArchive("DATA.CAT"));
        // The archive's handle comes back, at the resource's offset, whatever the name's case.
        int handle = pictures.OpenResource("faces.pic", 0);
        Assert.Equal(pictures.ArchiveHandle, handle);
        Assert.Equal(7, pictures.ReadToEnd(handle)[0]);
        // A name not listed in the archive opens its own file and gets a handle of its own.
        Assert.NotEqual(pictures.ArchiveHandle, pictures.OpenResource("OWN.PIC", 0));
    }

    [Fact]
    public void SaveSlotIsDescribedWithTheSaveTextsAndALoadDropsTheClearedFlag()
    {
        var shared = new SharedState { Level = 2 };
        var plot = shared.Campaign.Plot;
        (plot.Handle, plot.Rank, plot.City.Text, plot.Ncase, plot.Date) = ("Max", 4, "Rome", 27, 4320);
        byte[] body = new byte[CampaignTablesCodec.Size(0, 0)];
        CampaignTablesCodec.Store(shared.Campaign, body);
        var files = new MemoryFiles();
        // The slot's extension is the ListExtension text, which is set below to its bracketed
        // name, so "A:CA1.XX" finds this file.
        files.Files["A:CA1.<ListExtension>"] = [.. SaveFileCodec.Header(shared), .. body];

        var state = new FinalState();
        // Every save text except the last value in the enum gets its own name in brackets, so the
        // description shows which text stands where.
        foreach (SaveText text in Enum.GetValues<SaveText>()[..^1])
            state.Saves.Texts[(int)text] = "<" + text + ">";
        state.MonthNames[3] = "April";
        state.Saves.SavePath = "A:CA1.XX";
        string loaded = "";
        var saves = new LibrarySaves(state, World(files), null!, null!, path => loaded = path, null!, null!);
        Assert.True(saves.ListSaveSlot(describe: true));
        Assert.Equal("<SlotNameStart>Max<SlotNameEnd>4<SlotRankEnd>Rome<ColonSpace>April<Space>4<CommaSpace>1992<LevelRegional><SlotEnd>",
            state.Txt.Text);
        // No file has this slot's name.
        state.Saves.SavePath = "A:CA2.XX";
        state.Txt.Text = "";
        Assert.False(saves.ListSaveSlot(describe: true));
        Assert.Equal("<SlotEmpty>", state.Txt.Text);

        // Listing without describe hands the slot's path to the load callback and leaves Sound set
        // while dropping Cleared.
        state.Status = Options.Cleared | Options.Sound;
        Assert.True(saves.ListSaveSlot(describe: false));
        Assert.Equal(("A:CA2.<ListExtension>", Options.Sound), (loaded, state.Status));
    }
}
