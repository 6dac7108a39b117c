using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using static CovertAction.Core.Chase.ChaseState;

namespace CovertAction.Core.Chase;

/// <summary>
/// All state lives in the ChaseState and SharedState passed in; these methods keep none of their
/// own.
/// </summary>
public static class ChaseRules
{
	// Constants in S.CHAS.C. LAST_TILE is zero-indexed: the map is 24 tiles on a side.
	private const int LastTile = MapTiles - 1;

	// Cell-side bits, from S.CHAS.C. A chase can only enter a cell from a side that is
	// connected.
	private const int HorizontalSideBit = 1;
	/// <summary>
	/// A shared side is stored once. Bit 1 of a cell covers its side towards x + 1 and bit 8 its
	/// side towards y + 1, so moving left or up reads the neighbouring cell.
	/// </summary>
	private const int VerticalSideBit = 8;

	// From try_grid in S.CHAS.C.
	private const int SightRange = TileUnits * 6;

	// From try_grid in S.CHAS.C. At night a sighting only carries 64 units each way.
	private const int NightSightRange = TileUnits * 2;

	// From check_location_entry in S.CHAS.C.
	private const int EntryDistance = 6;

	// The caution level's base value.
	private const int AlertBase = 1000;

	private const int MinutesPerDay = 1440;

	/// <summary>
	/// A game minute is 60 frames, and the clock's seconds digits count frames within it.
	/// </summary>
	private const int FramesPerMinute = 60;

	private const int MinutesPerHour = 60;

	public static void SetLeaveGame(SharedState shared, bool leave)
	{
		if (leave)
		{
			// Passing false leaves NextModule as it was.
			shared.NextModule = -1;
		}
	}

	// The strategy model and this library hold no record type in common, so everything the
	// two exchange is copied across. The random seed has to come across: it drives the map,
	// the entry point and the flow of traffic.
	public static void ImportSharedState(ChaseState state, SharedState shared)
	{
		state.InCity = shared.City;
		state.AtLoc = shared.Org;
		state.Status = shared.Flags;
		state.TheCrime = shared.CaseNo;
		state.TheOrg1 = shared.PlotOrg2;
		state.TheOrg2 = shared.PlotOrg3;
		state.TheCity1 = shared.PlotCity2;
		state.TheCity2 = shared.PlotCity3;
		state.Gtime = shared.Clock;
		state.Nperson = shared.NPersons;
		state.Nloc = shared.NLinks;
		state.ChronTime = shared.PlotStep;
		state.MacGuffin = shared.MacGuffin;
		state.Diff = shared.Level;
		state.TheSeed = shared.RandomSeed;
		// These two counts bound the table copies below, so they must be set first.
		state.NACTIVITY = shared.NCast;
		state.NEVENT = shared.NEvents;
		state.Sprung = shared.SelPerson;
		state.GMode = shared.GfxLetter;
		state.NextSyn = shared.NMsgs;
		state.Doubles = shared.CityMask;
		state.InterPol = shared.InterPol;
		state.Skills = shared.SkillBits;

		var tables = shared.Campaign;
		state.Pl.CopyFrom(tables.Plot);
		// Records are copied into the existing objects. Entries past the count keep their prior
		// contents.
		CopyRecords(tables.Cast, state.Ac, state.NACTIVITY, (to, from) => to.CopyFrom(from));
		CopyRecords(tables.CastProgress, state.Ac2, state.NACTIVITY, (to, from) => to.CopyFrom(from));
		CopyRecords(tables.Events, state.Ev, state.NEVENT, (to, from) => to.CopyFrom(from));
		// Cities and organisations copy the whole campaign table, so a table longer than 16
		// throws.
		CopyRecords(tables.Cities, state.Ct, tables.Cities.Length, (to, from) => to.CopyFrom(from));
		CopyRecords(tables.Orgs, state.Org, tables.Orgs.Length, (to, from) => to.CopyFrom(from));
	}

	private static void CopyRecords<T>(
		IReadOnlyList<T> source, T[] target, int count, Action<T, T> copy)
	{
		// The check runs before any write, so a failing table is left untouched, while tables
		// copied before it keep their new data. A negative count copies nothing.
		if (count > target.Length)
		{
			throw new MemoryOverrunException($"{count} records into a table of {target.Length}");
		}
		for (int i = 0; i < count; i++)
		{
			copy(target[i], source[i]);
		}
	}

	// From can_move in S.CHAS.C: whether a chaser in cell (tx, ty) has an open side in
	// direction dir.
	public static bool CanMove(ChaseState state, int tx, int ty, int dir)
	{
		// The edge tests run before the switch, so dir 0 and dir 3 never read row or column -1. On
		// an edge only the inward direction passes, and in a corner none does.
		if ((tx == 0) && (dir != Directions.Right))
		{
			return false;
		}
		if ((ty == 0) && (dir != Directions.Down))
		{
			return false;
		}
		if ((tx == LastTile) && (dir != Directions.Left))
		{
			return false;
		}
		if ((ty == LastTile) && (dir != Directions.Up))
		{
			return false;
		}

		switch (dir)
		{
			case Directions.Up:
				return SideOpen(state, tx, ty - 1, VerticalSideBit);
			case Directions.Right:
				return SideOpen(state, tx, ty, HorizontalSideBit);
			case Directions.Down:
				return SideOpen(state, tx, ty, VerticalSideBit);
			case Directions.Left:
				return SideOpen(state, tx - 1, ty, HorizontalSideBit);
			default:
				throw new ArgumentOutOfRangeException(
					nameof(dir), dir, "can_move of a direction other than 0..3 returns no value");
		}
	}

	private static bool SideOpen(ChaseState state, int tx, int ty, int bit)
	{
		return (state.MapCells[ChaseState.CellIndex(tx, ty)] & bit) != 0;
	}

	// From try_grid in S.CHAS.C: how far car 0 is from the other car when nothing is in the
	// way, or 0 when the two are not in line or a wall intervenes.
	//
	// SightFlag is only assigned when the two cars are in line; otherwise it keeps its
	// prior value.
	public static int SightDistance(ChaseState state, int car)
	{
		var pursuer = state.Cars[car];
		var quarry = state.Cars[0];

		short dx = C16.Int(quarry.X - pursuer.X);
		short dy = C16.Int(quarry.Y - pursuer.Y);
		short adx = C16.Abs(dx);
		short ady = C16.Abs(dy);

		// Sight is limited at night.
		if (state.Night)
		{
			if ((adx > NightSightRange) || (ady > NightSightRange))
			{
				return 0;
			}
		}

		// Facing left or up, the position rounds up to a tile: X = 40 gives tile 2 facing left and
		// tile 1 otherwise.
		short tileX = C16.Div(C16.Int(((pursuer.Dir == Directions.Left) ? TileUnits - 1 : 0) + pursuer.X), TileUnits);
		short tileY = C16.Div(C16.Int(((pursuer.Dir == Directions.Up) ? TileUnits - 1 : 0) + pursuer.Y), TileUnits);

		// The surviving tests are, in order:
		//
		//   adx = 0, ady < SightRange   (which also covers both distances being 0)
		//   ady = 0, adx < SightRange
		//   neither zero                (falls through -> 0)

		if ((adx == 0) && (ady < SightRange) && (pursuer.X % TileUnits == 0))
		{
			int towards = (dy > 0) ? Directions.Down : Directions.Up;
			bool open = WalkIsOpen(state, tileX, tileY, 0, GameLibrary.Sign(dy), towards, ady);
			// This is set before the wall test. It is true for cars in line even when a wall hides
			// the quarry, and false when they share a spot.
			state.SightFlag = dy != 0;
			if (!open)
			{
				return 0;
			}
			return ady;
		}

		if ((ady == 0) && (adx < SightRange) && (pursuer.Y % TileUnits == 0))
		{
			int towards = (dx > 0) ? Directions.Right : Directions.Left;
			bool open = WalkIsOpen(state, tileX, tileY, GameLibrary.Sign(dx), 0, towards, adx);
			state.SightFlag = dx != 0;
			if (!open)
			{
				return 0;
			}
			return adx;
		}

		return 0;
	}

	private static bool WalkIsOpen(
		ChaseState state, int x, int y, int stepX, int stepY, int towards, short distance)
	{
		// This tests distance / 32 + 1 cells, so ady = 70 walks 3 and a distance of 0 still tests
		// the starting cell. A walk towards the map edge ends there because CanMove refuses the
		// outward side.
		for (int step = 0; C16.Div(distance, TileUnits) >= step; step++)
		{
			if (!CanMove(state, x, y, towards))
			{
				return false;
			}
			x += stepX;
			y += stepY;
		}
		return true;
	}

	// From init_cars in S.CHAS.C. Each pursuer is dropped a further quarter tile behind the
	// quarry and faces the same way.
	public static void InitCars(ChaseState state)
	{
		// Multiplying by 10 before the second division keeps a digit. Diff 1 and AlertLevel 0 give
		// 1000 / 4 = 250, then 2500 / 100 = 25, then 250. The result is always a multiple of 10,
		// and Diff + 3 and AlertLevel + 100 must not be 0.
		state.AlertLimit = C16.Div(AlertBase, C16.Int(state.Diff + 3));
		state.AlertLimit = C16.Int(
			C16.Div(C16.Int(10 * state.AlertLimit), C16.Int(state.AlertLevel + 100)) * 10);

		state.Outcome = ChaseOutcome.Lost;

		var quarry = state.Cars[0];
		quarry.X = state.LocX[state.StartLoc];
		quarry.Y = state.LocY[state.StartLoc];
		// The quarry faces up only when the destination lies above; on the same row it faces down.
		quarry.Dir = (state.LocY[state.DestLoc] < quarry.Y)
			? (short)Directions.Up
			: (short)Directions.Down;
		quarry.MarkX = quarry.X;
		quarry.MarkY = quarry.Y;
		quarry.Turn = -1;
		quarry.Alert = 0;
		quarry.Attr = 0;
		quarry.Gear = 2;

		// The step is a quarter tile along the facing. With a one-unit direction vector it is 8,
		// so car 1 starts 8 units behind the quarry and car 2 starts 16 behind.
		short stepX = C16.Div(C16.Int(state.DirDx[quarry.Dir] * TileUnits), 4);
		short stepY = C16.Div(C16.Int(state.DirDy[quarry.Dir] * TileUnits), 4);

		for (int car = 1; car < CarCount; car++)
		{
			var pursuer = state.Cars[car];
			pursuer.X = C16.Int(quarry.X - (stepX * car));
			pursuer.Y = C16.Int(quarry.Y - (stepY * car));
			pursuer.Dir = quarry.Dir;
			pursuer.Flag = true;
			pursuer.MarkX = -1;
			pursuer.Turn = -1;
			pursuer.Alert = 0;
			pursuer.Gear = 0;
		}

		state.DestX = state.LocX[state.DestLoc];
		state.DestY = state.LocY[state.DestLoc];

		// In a running chase the view starts on the quarry.
		if (state.ChaseMode == ChaseMode.Flee)
		{
			state.CurCar = 0;
		}
	}

	// From check_location_entry in S.CHAS.C. A car arriving near a location that holds a
	// clue counts as having entered it.
	//
	// At an unknown location the distance keeps the value of the last known one, unless
	// the behaviour asks for such locations to be skipped.
	public static bool CheckLocationEntry(ChaseState state, SharedState shared, int x, int y, OriginalBehaviour? behaviour = null)
	{
		// Without the campaign every location counts as known.
		int? distance = null;
		// A null behaviour never makes the chase bare.
		bool bare = !state.CampaignMode && (behaviour?.CutContent.StandaloneChase ?? false);
		for (int location = 1; location <= 15; location++)
		{
			if (bare || ((state.Ct[state.InCity].OrgClues & (1 << location)) != 0))
			{
				// A walk along the x axis, then along the y.
				distance = C16.Int(C16.Abs(C16.Int(x - state.LocX[location])) + C16.Abs(C16.Int(y - state.LocY[location])));
			}
			else if (behaviour?.FixChaseEntryAtUnknownLocation == true)
			{
				continue;
			}

			// Only location 1 can get here with no distance. A later unknown location reuses a
			// distance that was already above EntryDistance, or the loop would have returned, so
			// an unknown location never counts as entered.
			int checkedDistance = distance ?? throw new UninitialisedReadException(
				"check_location_entry's distance, location 1 being unknown");

			// The distance is the sum of the axis distances. A car at (100, 50) and a location at
			// (96, 53) are 7 apart, one too far.
			if (checkedDistance <= EntryDistance)
			{
				if (state.CampaignMode)
				{
					// A standalone chase reports the entry without touching shared state.
					shared.OrgOut = C16.Char(location);
					state.AtLoc = shared.OrgOut;
				}
				return true;
			}
		}
		return false;
	}

	// Side.do_time's timespan(), S.CHAS.C: the game time at the current frame, written into
	// the 7-character clock text.
	public static string FormatGameTime(ChaseState state, int frames)
	{
		short value = C16.Int(frames);
		// For example, 3725 frames with Gtime 600 give 662 minutes: hour 11, minute 02, second 05.
		// The minutes wrap at 1440.
		short minutes = C16.Rem(C16.Int(C16.Div(value, FramesPerMinute) + state.Gtime), MinutesPerDay);
		short hour = C16.Div(minutes, MinutesPerHour);
		short min = C16.Rem(minutes, MinutesPerHour);
		short sec = C16.Rem(value, FramesPerMinute);

		// The digits stay in the state's buffer; the returned string is a copy.
		char[] clock = state.ClockText;
		// Only the hour's units digit is written, so hour 11 shows as 1. Slots 1 and 4 keep
		// whatever ClockText already holds.
		clock[0] = Digit(C16.Rem(hour, 10));
		clock[2] = Digit(C16.Div(min, 10));
		clock[3] = Digit(C16.Rem(min, 10));
		clock[5] = Digit(C16.Div(sec, 10));
		clock[6] = Digit(C16.Rem(sec, 10));
		return new string(clock);
	}

	private static char Digit(int value)
	{
		return (char)C16.UChar(value + '0');
	}

	// The map is not populated here.
	public static void MapStub()
	{
	}

	// on_tile_centre in S.CHAS.C has an empty body.
	public static void OnTileCentre()
	{
	}
}
