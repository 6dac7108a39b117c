/*
 * Moves a campaign between the running state and one save format, either through the shared
 * hand-off block or through a file on disk. Saving copies scalar fields into the shared state,
 * gathers the record arrays into a tables object, packs it to bytes and writes it in table-sized
 * chunks, and loading runs the same steps the other way. A file save writes a header built from
 * the shared state first, and a file load reads that header first, while the hand-off path skips
 * the header and works on the shared block's own tables. _state.SaveMemOffset is set to 0 for
 * files and 1024 for the hand-off, and later steps test it to pick the tables object and to decide
 * whether to close the handle.
 */
using System;
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Persistence;
using CovertAction.Platform;
using C = CovertAction.Msc.C16;
using CovertAction.Presentation.Library;

namespace CovertAction.Presentation.Game;

/// <summary>
/// The two save paths, which share one format: the running game
/// memory-to-memory through the hand-off block, and the disk file the
/// player picks.
/// </summary>
public sealed class CampaignSaves
{
	/// <summary>
	/// Passed to Open as its last argument on both write opens; the load open passes null there
	/// instead.
	/// </summary>
	private const int MayWrite = 128;

	private readonly CampaignState _state;

	private readonly SharedState _shared;

	private readonly Boundaries _world;

	public CampaignSaves(CampaignState state, SharedState shared, Boundaries world)
	{
		_state = state;
		_shared = shared;
		_world = world;
		// Built once here and used by both SaveGame and LoadGame, since both stream their tables
		// through it.
		Chunks = new LibraryChunks(state, world);
	}

	public LibraryChunks Chunks { get; }

	/// <summary>Writes the campaign to a file, or to the hand-off block when the name is the hand-off name.</summary>
	public void SaveGame(String fileName)
	{
		// The plot record takes the current game clock, so the saved date matches the moment of
		// saving.
		_state.Pl.Date = _state.Gtime;
		ExportScalars();
		// Any name other than StrEnvSve is opened as a real file; that name keeps the write inside
		// the shared block.
		if (fileName != _state.StrEnvSve)
		{
			_state.SaveHandle = (short)_world.Files.Open(fileName, OpenMode.WriteOnly | OpenMode.Create | OpenMode.Truncate | OpenMode.Binary, MayWrite);
			// The header is taken from _shared right after ExportScalars, so it holds the values
			// just copied out.
			_world.Files.Write(_state.SaveHandle, SaveFileCodec.Header(_shared));
			// Only the file path sets the plot's city text, using the name of the current city.
			_state.Pl.City.Text = _state.Ct[_state.InCity].Name;
			_state.SaveMemOffset = 0;
		}
		else
		{
			_state.SaveMemOffset = 1024;
		}
		// A file save gets fresh tables, while the hand-off fills the block's own tables in place.
		CampaignTables tables = _state.SaveMemOffset == 0 ? new CampaignTables() : _shared.Campaign;
		ExportTables(tables);
		// The buffer size depends on the cast and event counts, which ExportTables has just set
		// from NACTIVITY and NEVENT.
		byte[] bytes = new byte[CampaignTablesCodec.Size(tables.Cast.Count, tables.Events.Count)];
		CampaignTablesCodec.Store(tables, bytes);
		int offset = 0;
		// Each table goes out as its own chunk in codec order; with sizes 10 and 20, the chunks
		// are bytes 0–9 and then 10–29.
		foreach (int size in CampaignTablesCodec.TableSizes(tables))
		{
			Chunks.WriteChunk(_state.SaveHandle, bytes.AsSpan(offset, size));
			offset += size;
		}
		// Only the file path opened a handle, so only it closes one.
		if (_state.SaveMemOffset == 0)
		{
			_world.Files.Close(_state.SaveHandle);
		}
	}

	/// <summary>
	/// Names the slot file after the text the player typed, reports a file
	/// that cannot be opened, or else writes the game to it.
	/// </summary>
	public bool SaveToNamedFile(String path, Func<String, int, int, int> box)
	{
		SaveScreenState saves = _state.Saves;
		// Keeps the first six characters of the typed text and appends a fixed suffix text; text
		// shorter than six characters makes Substring throw.
		saves.SavePath = path.Substring(0, 6) + saves.Texts[20];
		path = saves.SavePath;
		// This open only checks that the file can be created. It is closed again, and SaveGame
		// then reopens and truncates it.
		saves.SlotFileHandle = (short)_world.Files.Open(path, OpenMode.WriteOnly | OpenMode.Create | OpenMode.Truncate | OpenMode.Binary, MayWrite);
		// -1 marks a failed open: the box shows the path and the method returns false without
		// saving.
		if (saves.SlotFileHandle == -1)
		{
			_state.Txt.Text = saves.Texts[21] + path + saves.Texts[22];
			box(_state.Txt.Text, 100, 80);
			return false;
		}
		_world.Files.Close(saves.SlotFileHandle);
		_state.Menu.MenuPauseMode = true;
		_state.Txt.Text = path + saves.Texts[23];
		box(_state.Txt.Text, 4, 100);
		SaveGame(path);
		return true;
	}

	/// <summary>The two file screens.</summary>
	public LibrarySaves SaveScreens(LibraryInput input, LibraryMenus menus, Func<String, int, int, int> box)
	{
		// The screens get callbacks that lead back into LoadGame and SaveToNamedFile with the same
		// box, plus an adapter that passes the text object's Text to the box.
		return new LibrarySaves(
			_state,
			_world,
			input,
			menus,
			path => LoadGame(path, box),
			(text, x, y) => box(text.Text, x, y),
			path => SaveToNamedFile(path, box));
	}

	/// <summary>Reads the campaign from a file, or from the hand-off block when the name is the hand-off name.</summary>
	public void LoadGame(String fileName, Func<String, int, int, int> errorBox)
	{
		CityScreenWords words = _state.CityWords;
		// Any other name is opened as a file; if the open fails, the error box is shown and
		// nothing is imported.
		if (fileName != words.HandOffName)
		{
			_state.SaveHandle = (short)_world.Files.Open(fileName, OpenMode.ReadOnly | OpenMode.Binary, null);
			if (_state.SaveHandle == -1)
			{
				_state.Txt.Text = words.FileError + fileName + words.FileErrorEnd;
				errorBox(_state.Txt.Text, 100, 80);
				return;
			}
			// The header is read before ImportScalars, so the shared fields hold the file's values
			// when they are copied in.
			ReadHeader(_state.SaveHandle);
			_state.SaveMemOffset = 0;
		}
		else
		{
			_state.SaveMemOffset = 1024;
		}
		bool fromFile = _state.SaveMemOffset == 0;
		ImportScalars(fromFile);
		CampaignTables tables = fromFile ? new CampaignTables() : _shared.Campaign;
		if (fromFile)
		{
			// Exporting into fresh tables sizes Cast and Events from the NACTIVITY and NEVENT just
			// imported, so the buffer length matches what the file holds; Load then rebuilds the
			// tables from the bytes read.
			ExportTables(tables);
		}
		else if (tables.Cast.Count != _state.NACTIVITY || tables.Events.Count != _state.NEVENT)
		{
			// The hand-off tables must already match the imported counts; a mismatch throws
			// instead of reading beyond them.
			throw new MemoryOverrunException($"the hand-off block's tables hold a cast of {tables.Cast.Count} and {tables.Events.Count} events, its counts say {_state.NACTIVITY} and {_state.NEVENT}: the original reads the bytes that lie there");
		}
		byte[] bytes = new byte[CampaignTablesCodec.Size(tables.Cast.Count, tables.Events.Count)];
		CampaignTablesCodec.Store(tables, bytes);
		int offset = 0;
		foreach (int size in CampaignTablesCodec.TableSizes(tables))
		{
			// Chunks are read back in the same order and sizes that SaveGame wrote them.
			Chunks.ReadChunk(_state.SaveHandle, bytes.AsSpan(offset, size));
			offset += size;
		}
		CampaignTablesCodec.Load(bytes, tables.Cast.Count, tables.Events.Count, tables);
		ImportTables(tables);
		if (fromFile)
		{
			_world.Files.Close(_state.SaveHandle);
		}
	}

	/// <summary>
	/// Reads the 1008-byte head of a save file into the shared state,
	/// keeping the three segment values it held before.
	/// </summary>
	private void ReadHeader(int handle)
	{
		// The header has a fixed size of 1008 bytes; a short read throws rather than leaving part
		// of it unfilled.
		byte[] bytes = new byte[1008];
		if (_world.Files.Read(handle, bytes) < bytes.Length)
		{
			throw new UninitialisedReadException("the head of a save file that is shorter than its 1008 bytes: the rest is what the stack held");
		}
		// The three segment values belong to the running process, so they are kept before
		// LoadHeader and restored after it.
		short[] segments = [_shared.SegGfx, _shared.SegMisc, _shared.SegSnd];
		SaveFileCodec.LoadHeader(bytes, _shared);
		(_shared.SegGfx, _shared.SegMisc, _shared.SegSnd) = (segments[0], segments[1], segments[2]);
	}

	/// <summary>
	/// Copies the shared scalars into the campaign state, the reverse of ExportScalars. The
	/// graphics letter is taken only from the hand-off, so a file load keeps the current mode and
	/// only recomputes CGA from it.
	/// </summary>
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
		if (!fromFile)
		{
			_state.GMode = C.Char(_shared.GfxLetter);
		}
		_state.CGA = _state.GMode == 'C';
		_state.NextSyn = _shared.NMsgs;
		_state.Doubles = _shared.CityMask;
		_state.InterPol = _shared.InterPol;
		_state.Skills = _shared.SkillBits;
		_state.Alerted = _shared.Heat;
	}

	/// <summary>Copies the loaded tables into the campaign state.</summary>
	private void ImportTables(CampaignTables tables)
	{
		_state.Pl.CopyFrom(tables.Plot);
		Take(_state.Ac, tables.Cast, (to, from) => to.CopyFrom(from));
		Take(_state.Ac2, tables.CastProgress, (to, from) => to.CopyFrom(from));
		Take(_state.Ev, tables.Events, (to, from) => to.CopyFrom(from));
		Take(_state.Ct, tables.Cities, (to, from) => to.CopyFrom(from));
		Take(_state.Orgs, tables.Orgs, (to, from) => to.CopyFrom(from));
		Take(_state.Ps, tables.Persons, (to, from) => to.CopyFrom(from));
		Take(_state.Lc, tables.Locations, (to, from) => to.CopyFrom(from));
		Take(_state.Cl, tables.Clues, (to, from) => to.CopyFrom(from));
		Take(_state.Sn, tables.Synopses, (to, from) => to.CopyFrom(from));
		Take(_state.Mc, tables.MacGuffins, (to, from) => to.CopyFrom(from));
		// tables.Active holds Active followed by OrgCounters; with lengths 5 and 3, they are
		// filled from indices 0–4 and 5–7.
		tables.Active.AsSpan(0, _state.Active.Length).CopyTo(_state.Active);
		tables.Active.AsSpan(_state.Active.Length, _state.OrgCounters.Length).CopyTo(_state.OrgCounters);
	}

	/// <summary>
	/// Copies source records into the existing target records. A longer source throws, and target
	/// entries past the source count keep their old contents.
	/// </summary>
	private static void Take<T>(T[] target, System.Collections.Generic.IReadOnlyList<T> source, Action<T, T> copy)
	{
		if (source.Count > target.Length)
		{
			throw new MemoryOverrunException($"a table of {source.Count} records is loaded into one of {target.Length}: the original writes on behind it");
		}
		for (int i = 0; i < source.Count; i++)
		{
			copy(target[i], source[i]);
		}
	}

	/// <summary>SaveGame's straight assignments, the other way about.</summary>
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
		// Stored as the character code of the mode letter, which ImportScalars turns back through
		// C.Char.
		_shared.GfxLetter = (short)_state.GMode;
		_shared.NMsgs = _state.NextSyn;
		_shared.CityMask = _state.Doubles;
		_shared.InterPol = _state.InterPol;
		_shared.SkillBits = _state.Skills;
		_shared.Heat = _state.Alerted;
	}

	/// <summary>
	/// The counted tables (cast, cast progress, events) take only the first NACTIVITY or NEVENT
	/// records; every other table copies each slot of its fixed array.
	/// </summary>
	private void ExportTables(CampaignTables tables)
	{
		tables.Plot.CopyFrom(_state.Pl);
		Fill(tables.Cast, _state.Ac, _state.NACTIVITY, (to, from) => to.CopyFrom(from));
		Fill(tables.CastProgress, _state.Ac2, _state.NACTIVITY, (to, from) => to.CopyFrom(from));
		Fill(tables.Events, _state.Ev, _state.NEVENT, (to, from) => to.CopyFrom(from));
		Copy(tables.Cities, _state.Ct, (to, from) => to.CopyFrom(from));
		Copy(tables.Orgs, _state.Orgs, (to, from) => to.CopyFrom(from));
		Copy(tables.Persons, _state.Ps, (to, from) => to.CopyFrom(from));
		Copy(tables.Locations, _state.Lc, (to, from) => to.CopyFrom(from));
		Copy(tables.Clues, _state.Cl, (to, from) => to.CopyFrom(from));
		Copy(tables.Synopses, _state.Sn, (to, from) => to.CopyFrom(from));
		Copy(tables.MacGuffins, _state.Mc, (to, from) => to.CopyFrom(from));
		_state.Active.CopyTo(tables.Active, 0);
		_state.OrgCounters.CopyTo(tables.Active, _state.Active.Length);
	}

	/// <summary>
	/// Rebuilds the list with new copies of the first count records; a negative count, or one
	/// beyond the array, throws before the list is cleared.
	/// </summary>
	private static void Fill<T>(System.Collections.Generic.List<T> target, T[] source, int count, Action<T, T> copy)
		where T : new()
	{
		if (count < 0 || count > source.Length)
		{
			throw new MemoryOverrunException($"a table of {count} records is saved from one of {source.Length}: the original writes on with what lies behind it");
		}
		target.Clear();
		for (int i = 0; i < count; i++)
		{
			T made = new();
			copy(made, source[i]);
			target.Add(made);
		}
	}

	/// <summary>
	/// Copies one record for each target slot, so the source array must be at least as long as the
	/// target.
	/// </summary>
	private static void Copy<T>(T[] target, T[] source, Action<T, T> copy)
	{
		for (int i = 0; i < target.Length; i++)
		{
			copy(target[i], source[i]);
		}
	}
}
