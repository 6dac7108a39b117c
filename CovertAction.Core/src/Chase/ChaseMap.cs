using CovertAction.Core.Shared;
using static CovertAction.Core.Chase.ChaseState;

namespace CovertAction.Core.Chase;

/// <summary>
/// Builds a chase's map from its seed: the roads between the tiles, the ground picture of each
/// block, the tiles no road passes, and where each location lies. The same seed always builds the
/// same map.
/// </summary>
public static class ChaseMap
{
	/// <summary>
	/// The ground pictures the generator asks for, and all the cells CHASE.PIC holds.
	/// </summary>
	public const int Grounds = 16;
	public const int AllGrounds = 20;

	// The cell-side bits ChaseRules.CanMove reads: towards x + 1 and towards y + 1.
	private const byte East = 1;
	private const byte South = 8;

	// The ground index is kept in the bits the roads leave free: its low four bits in the high
	// nibble, its fifth bit in bit 1.
	private const int GroundShift = 4;
	private const byte GroundHighBit = 2;

	// Roads run on tiles 1..22; the edge tiles only lead inwards, so no road is laid to them.
	private const int First = 1;
	private const int Last = MapTiles - 2;

	// Of the sides left out of the spanning tree all but one in this many are opened as well, so
	// the streets form a grid with loops and not a maze.
	private const int ExtraRoadIn = 3;

	// Locations keep at least this many tiles apart (x plus y), as long as room allows.
	private const int LocationSpacing = 4;
	private const int PlacementTries = 200;

	public static void Build(ChaseState state, short seed, bool allGrounds)
	{
		state.MapSeed = seed;
		state.Random.Srand(seed);
		Array.Clear(state.MapCells);
		LayRoads(state);
		for (int x = 0; x < MapTiles; x++)
		{
			for (int y = 0; y < MapTiles; y++)
			{
				int cell = CellIndex(x, y);
				int ground = GameLibrary.RandomBelow(state.Random, allGrounds ? AllGrounds : Grounds);
				state.MapCells[cell] |= (byte)(((ground & 15) << GroundShift) | ((ground >> 4) != 0 ? GroundHighBit : 0));
				state.HighGround[cell] = !HasRoad(state, x, y);
			}
		}
		PlaceLocations(state);
	}

	/// <summary>
	/// The ground picture of the block whose top left corner is tile (x, y).
	/// </summary>
	public static int Ground(ChaseState state, int x, int y)
	{
		byte cell = state.MapCells[CellIndex(x, y)];
		return (cell >> GroundShift) | ((cell & GroundHighBit) != 0 ? 16 : 0);
	}

	/// <summary>Whether any road leads out of tile (x, y).</summary>
	public static bool HasRoad(ChaseState state, int x, int y)
	{
		for (int dir = 0; dir < 4; dir++)
		{
			if (ChaseRules.CanMove(state, x, y, dir))
			{
				return true;
			}
		}
		return false;
	}

	// A random spanning tree over the inner tiles keeps every road reachable from every other;
	// some of the sides left out are opened after it.
	private static void LayRoads(ChaseState state)
	{
		var sides = new List<(int X, int Y, byte Bit)>();
		for (int x = First; x <= Last; x++)
		{
			for (int y = First; y <= Last; y++)
			{
				if (x < Last) sides.Add((x, y, East));
				if (y < Last) sides.Add((x, y, South));
			}
		}
		// A Fisher-Yates shuffle, then Kruskal's joining of the tiles' sets.
		for (int i = sides.Count - 1; i > 0; i--)
		{
			int j = GameLibrary.RandomBelow(state.Random, i + 1);
			(sides[i], sides[j]) = (sides[j], sides[i]);
		}
		int[] set = [.. Enumerable.Range(0, MapTiles * MapTiles)];
		foreach (var (x, y, bit) in sides)
		{
			int a = Find(set, CellIndex(x, y));
			int b = Find(set, bit == East ? CellIndex(x + 1, y) : CellIndex(x, y + 1));
			if (a != b)
			{
				set[a] = b;
			}
			else if (GameLibrary.RandomBelow(state.Random, ExtraRoadIn) == 0)
			{
				continue;
			}
			state.MapCells[CellIndex(x, y)] |= bit;
		}
	}

	private static int Find(int[] set, int cell)
	{
		while (set[cell] != cell)
		{
			cell = set[cell] = set[set[cell]];
		}
		return cell;
	}

	private static void PlaceLocations(ChaseState state)
	{
		for (int location = 0; location < Locations; location++)
		{
			int x, y, tries = 0;
			do
			{
				x = First + GameLibrary.RandomBelow(state.Random, Last - First + 1);
				y = First + GameLibrary.RandomBelow(state.Random, Last - First + 1);
			} while (++tries < PlacementTries && (TooClose(state, location, x, y) || !OnStreet(state, x, y)));
			state.LocX[location] = (short)(x * TileUnits);
			state.LocY[location] = (short)(y * TileUnits);
		}
	}

	// A car leaves a location up or down (ChaseRules.InitCars), so a location lies on a street
	// that runs both ways.
	private static bool OnStreet(ChaseState state, int x, int y)
		=> ChaseRules.CanMove(state, x, y, Directions.Up) && ChaseRules.CanMove(state, x, y, Directions.Down);

	private static bool TooClose(ChaseState state, int placed, int x, int y)
	{
		for (int other = 0; other < placed; other++)
		{
			int distance = Math.Abs(state.LocX[other] / TileUnits - x) + Math.Abs(state.LocY[other] / TileUnits - y);
			if (distance < LocationSpacing)
			{
				return true;
			}
		}
		return false;
	}
}
