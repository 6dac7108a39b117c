using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Persistence;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

/// <summary>
/// The hand-off of the campaign state. <see cref="WriteEnvState"/> gathers the campaign's scalars and tables into the shared
/// block and, unless the chosen environment is the scratch one, into a save file; <see cref="ReadEnvState"/> restores them.
/// </summary>
/// <param name="state">The campaign whose state is handed on.</param>
/// <param name="shared">The shared block the scalars and tables are exchanged through.</param>
/// <param name="world">The platform's file, input and mouse boundaries.</param>
/// <param name="messageBox">Shows a message at the given position; used for the file-not-found notice.</param>
public sealed class LibraryHandOff(ICampaignCopy state, SharedState shared, Boundaries world,
    Action<TextBuffer, int, int> messageBox)
{
    // The save file's creation mask.
    private const int MayWrite = 128;

    /// <summary>
    /// Screen position handed to the message box for the file-not-found notice.
    /// </summary>
    private const int ErrorBoxX = 100;

    private const int ErrorBoxY = 80;

    // The display letter of CGA mode.
    private const char CgaLetter = 'C';

    private readonly ICampaignCopy _state = state;

    private readonly SharedState _shared = shared;

    private readonly Boundaries _world = world;

    private readonly Action<TextBuffer, int, int> _messageBox = messageBox;

    /// <summary>Writes and reads the tables one chunk at a time.</summary>
    public LibraryChunks Chunks { get; } = new(state.HandOff, world);

    /// <summary>
    /// Stamps the plot's date, copies the scalars into the shared block and then the tables: into a new save file with its
    /// header when <paramref name="fileName"/> is not the scratch environment, otherwise into the shared block itself.
    /// </summary>
    /// <param name="fileName">The save file's name.</param>
    public void WriteEnvState(string fileName)
    {
        var h = _state.HandOff;
        // The plot record takes the current game time before anything is copied, so the plot that
        // is saved carries the time of the save.
        _state.Pl.Date = _state.Gtime;
        ExportScalars();
        // Any name but the scratch environment's goes to a save file; the scratch name writes into
        // the shared block only.
        if (fileName != h.StrEnvSve)
        {
            // Truncate makes sure no bytes are left over from an older, longer file.
            h.StateHandle = (short)_world.Files.Open(fileName,
                OpenMode.WriteOnly | OpenMode.Create | OpenMode.Truncate | OpenMode.Binary, MayWrite);
            // The header goes first because ReadEnvState reads a 1008-byte header before it reads
            // the tables.
            _world.Files.Write(h.StateHandle, SaveFileCodec.Header(_shared));
            // This must come before ExportTables, which copies the plot record with the city name
            // in it.
            _state.Pl.City.Text = _state.Ct[_state.InCity].Name;
            // The stream test below only checks whether SharedCursor is zero: zero means a file,
            // and any other value means the shared block.
            h.SharedCursor = 0;
        }
        else
        {
            h.SharedCursor = 1024;
        }

        var stream = h.SharedCursor == 0;
        // A file is written from fresh tables, so the shared block's own tables stay as they are;
        // the scratch environment fills the block's tables directly.
        var tables = stream ? new CampaignTables() : _shared.Campaign;
        ExportTables(tables);
        // The cast and event tables were trimmed to NACTIVITY and NEVENT by ExportTables, so the
        // buffer holds exactly those records.
        var buffer = new byte[CampaignTablesCodec.Size(tables.Cast.Count, tables.Events.Count)];
        CampaignTablesCodec.Store(tables, buffer);
        var offset = 0;
        // Each table is its own chunk, in the order TableSizes gives; the reader walks the same
        // sizes, so both sides must keep that order.
        foreach (var size in CampaignTablesCodec.TableSizes(tables))
        {
            Chunks.WriteChunk(h.StateHandle, buffer.AsSpan(offset, size));
            offset += size;
        }

        // Only a file handle is closed; in block mode StateHandle is left untouched.
        if (stream) _world.Files.Close(h.StateHandle);
    }

    /// <summary>
    /// Restores the scalars and the tables: from the save file <paramref name="fileName"/> after its header, or from the shared
    /// block when it names the scratch environment. A missing file shows the not-found notice and changes nothing.
    /// </summary>
    /// <param name="fileName">The save file to read.</param>
    public void ReadEnvState(string fileName)
    {
        var h = _state.HandOff;
        if (fileName != h.StrEnvSveRead)
        {
            h.StateHandle = (short)_world.Files.Open(fileName, OpenMode.ReadOnly | OpenMode.Binary, null);
            // On failure the notice is shown and the method returns before any scalar or table has
            // changed.
            if (h.StateHandle == -1)
            {
                _state.MessageText.Text = h.StrFileError + fileName + h.StrFileErrorEnd;
                _messageBox(_state.MessageText, ErrorBoxX, ErrorBoxY);
                return;
            }
            // The header has to load before ImportScalars, because the scalars are read out of the
            // shared block that the header fills.
            ReadHeader(h.StateHandle);
            h.SharedCursor = 0;
        }
        else
        {
            h.SharedCursor = 1024;
        }

        var stream = h.SharedCursor == 0;
        // The scalars come first because the counts they restore set the size of the cast and
        // event tables below.
        ImportScalars(stream);
        var tables = stream ? new CampaignTables() : _shared.Campaign;
        // For a file, this export fills the cast and event lists up to the counts just restored,
        // which gives the buffer its size; the chunks read below then overwrite those bytes.
        if (stream) ExportTables(tables);
        else if (tables.Cast.Count != _state.NACTIVITY || tables.Events.Count != _state.NEVENT)
            // The block's tables must match the counts just restored; a mismatch would build a table from the wrong bytes.
            throw new MemoryOverrunException(
                $"the hand-off block's tables hold a cast of {tables.Cast.Count} and {tables.Events.Count} events, its counts say {_state.NACTIVITY} and {_state.NEVENT}: the original reads the bytes that lie there");
        var buffer = new byte[CampaignTablesCodec.Size(tables.Cast.Count, tables.Events.Count)];
        CampaignTablesCodec.Store(tables, buffer);
        var offset = 0;
        foreach (var size in CampaignTablesCodec.TableSizes(tables))
        {
            Chunks.ReadChunk(h.StateHandle, buffer.AsSpan(offset, size));
            offset += size;
        }
        // Load decodes with the same counts that sized the buffer.
        CampaignTablesCodec.Load(buffer, tables.Cast.Count, tables.Events.Count, tables);
        ImportTables(tables);
        if (stream) _world.Files.Close(h.StateHandle);
    }

    // Loads the file's header into the shared block but keeps the block's three segment words.
    private void ReadHeader(int handle)
    {
        // A short read throws rather than loading part of a header.
        var bytes = new byte[1008];
        if (_world.Files.Read(handle, bytes) < bytes.Length)
            throw new UninitialisedReadException("the head of a save file that is shorter than its 1008 bytes: the rest is what the stack held");
        // The three segment words belong to the running program and not to the file, so they are
        // kept across LoadHeader.
        var (graphics, miscellaneous, sound) = (_shared.SegGfx, _shared.SegMisc, _shared.SegSnd);
        SaveFileCodec.LoadHeader(bytes, _shared);
        (_shared.SegGfx, _shared.SegMisc, _shared.SegSnd) = (graphics, miscellaneous, sound);
    }

    /// <summary>
    /// The field names differ between the two sides (TheOrg1 goes to PlotOrg2, for example);
    /// ImportScalars must mirror this mapping field for field.
    /// </summary>
    private void ExportScalars()
    {
        _shared.City = _state.InCity;
        _shared.Org = _state.AtLoc;
        _shared.Flags = _state.Status;
        _shared.CaseNo = _state.TheCrime;
        _shared.PlotOrg2 = _state.TheOrg1;
        _shared.PlotOrg3 = _state.TheOrg2;
        _shared.PlotCity2 = _state.TheCity1;
        _shared.PlotCity3 = _state.TheCity2;
        _shared.Clock = _state.Gtime;
        _shared.NPersons = _state.Nperson;
        _shared.NLinks = _state.Nloc;
        _shared.PlotStep = _state.ChronTime;
        _shared.MacGuffin = _state.MacGuffin;
        _shared.Level = _state.Diff;
        _shared.RandomSeed = _state.TheSeed;
        _shared.NCast = _state.NACTIVITY;
        _shared.NEvents = _state.NEVENT;
        _shared.SelPerson = _state.Sprung;
        _shared.GfxLetter = _state.GMode;
        _shared.NMsgs = _state.NextSyn;
        _shared.CityMask = _state.Doubles;
        _shared.InterPol = _state.InterPol;
        _shared.SkillBits = _state.Skills;
        _shared.Heat = _state.Alerted;
    }

    // A save file keeps the current display letter; otherwise the block's letter is taken. `CGA` re-derives from the letter.
    private void ImportScalars(bool fromFile)
    {
        _state.InCity = _shared.City;
        _state.AtLoc = _shared.Org;
        _state.Status = _shared.Flags;
        _state.TheCrime = _shared.CaseNo;
        _state.TheOrg1 = _shared.PlotOrg2;
        _state.TheOrg2 = _shared.PlotOrg3;
        _state.TheCity1 = _shared.PlotCity2;
        _state.TheCity2 = _shared.PlotCity3;
        _state.Gtime = _shared.Clock;
        _state.Nperson = _shared.NPersons;
        _state.Nloc = _shared.NLinks;
        _state.ChronTime = _shared.PlotStep;
        _state.MacGuffin = _shared.MacGuffin;
        _state.Diff = _shared.Level;
        _state.TheSeed = _shared.RandomSeed;
        _state.NACTIVITY = _shared.NCast;
        _state.NEVENT = _shared.NEvents;
        _state.Sprung = _shared.SelPerson;
        if (!fromFile) _state.GMode = (sbyte)_shared.GfxLetter;
        // CGA is recomputed on both paths, so it always matches GMode.
        _state.CGA = _state.GMode == CgaLetter;
        _state.NextSyn = _shared.NMsgs;
        _state.Doubles = _shared.CityMask;
        _state.InterPol = _shared.InterPol;
        _state.Skills = _shared.SkillBits;
        _state.Alerted = _shared.Heat;
    }

    // Copies the plot, the cast and event pools up to their counts, the remaining tables whole, and the counters.
    private void ExportTables(CampaignTables tables)
    {
        tables.Plot.CopyFrom(_state.Pl);
        Fill(tables.Cast, _state.Ac, _state.NACTIVITY, (to, from) => to.CopyFrom(from));
        Fill(tables.CastProgress, _state.Ac2, _state.NACTIVITY, (to, from) => to.CopyFrom(from));
        Fill(tables.Events, _state.Ev, _state.NEVENT, (to, from) => to.CopyFrom(from));
        Copy(tables.Cities, _state.Ct, (to, from) => to.CopyFrom(from));
        Copy(tables.Orgs, _state.Org, (to, from) => to.CopyFrom(from));
        Copy(tables.Persons, _state.Ps, (to, from) => to.CopyFrom(from));
        Copy(tables.Locations, _state.Lc, (to, from) => to.CopyFrom(from));
        Copy(tables.Clues, _state.Cl, (to, from) => to.CopyFrom(from));
        Copy(tables.Synopses, _state.Sn, (to, from) => to.CopyFrom(from));
        Copy(tables.MacGuffins, _state.Mc, (to, from) => to.CopyFrom(from));
        // The org counters follow Active in one array; ImportTables splits it at Active.Length, so
        // tables.Active must hold both lengths.
        _state.Active.CopyTo(tables.Active, 0);
        _state.OrgCounters.CopyTo(tables.Active, _state.Active.Length);
    }

    /// <summary>
    /// Copies into the existing arrays in place; slots past a table's count keep their old records.
    /// For example, a cast of 5 read into 20 slots leaves slots 5 to 19 unchanged.
    /// </summary>
    private void ImportTables(CampaignTables tables)
    {
        _state.Pl.CopyFrom(tables.Plot);
        Copy(_state.Ac, tables.Cast, (to, from) => to.CopyFrom(from));
        Copy(_state.Ac2, tables.CastProgress, (to, from) => to.CopyFrom(from));
        Copy(_state.Ev, tables.Events, (to, from) => to.CopyFrom(from));
        Copy(_state.Ct, tables.Cities, (to, from) => to.CopyFrom(from));
        Copy(_state.Org, tables.Orgs, (to, from) => to.CopyFrom(from));
        Copy(_state.Ps, tables.Persons, (to, from) => to.CopyFrom(from));
        Copy(_state.Lc, tables.Locations, (to, from) => to.CopyFrom(from));
        Copy(_state.Cl, tables.Clues, (to, from) => to.CopyFrom(from));
        Copy(_state.Sn, tables.Synopses, (to, from) => to.CopyFrom(from));
        Copy(_state.Mc, tables.MacGuffins, (to, from) => to.CopyFrom(from));
        tables.Active.AsSpan(0, _state.Active.Length).CopyTo(_state.Active);
        tables.Active.AsSpan(_state.Active.Length, _state.OrgCounters.Length).CopyTo(_state.OrgCounters);
    }

    // Refills the list with copies of the first `count` records; a count outside the array is refused.
    private static void Fill<T>(List<T> target, T[] source, int count, Action<T, T> copy) where T : new()
    {
        // A count of zero leaves the list empty.
        if (count < 0 || count > source.Length)
            throw new MemoryOverrunException(
                $"a table of {count} records is handed on from one of {source.Length}: the original goes on with what lies behind it");
        target.Clear();
        for (var index = 0; index < count; index++)
        {
            // Each entry is a new record, so the list never holds the state's own record objects.
            T record = new();
            copy(record, source[index]);
            target.Add(record);
        }
    }

    // Copies the records into the array in place; a source longer than the array is refused.
    private static void Copy<T>(T[] target, IReadOnlyList<T> source, Action<T, T> copy)
    {
        // A shorter source leaves the rest of the array unchanged.
        if (source.Count > target.Length)
            throw new MemoryOverrunException(
                $"a table of {source.Count} records is taken over into one of {target.Length}: the original writes on behind it");
        for (var index = 0; index < source.Count; index++) copy(target[index], source[index]);
    }
}
