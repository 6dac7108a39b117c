using static CovertAction.Core.Chase.ChaseState;

namespace CovertAction.Core.Chase;

/// <summary>What one frame's drive did to a car.</summary>
public enum DriveResult
{
	Moved,
	/// <summary>The car took its pending turn at a crossing.</summary>
	Turned,
	/// <summary>The car stands at a crossing with no road ahead.</summary>
	Blocked,
}

/// <summary>
/// The rules that drive the cars over a built map and decide who sees whom. Like ChaseRules, they
/// keep no state of their own.
/// </summary>
public static class ChaseDriving
{
	/// <summary>Frames the quarry may stay out of every pursuer's view before the track is lost.</summary>
	public const int LostLimit = 120;

	/// <summary>Closer than this many units (x plus y), a car can stop or catch another.</summary>
	public const int CatchDistance = 8;

	/// <summary>A pursuer seen within this many units, or right behind, draws the quarry's notice.</summary>
	public const int NoticeRange = TileUnits * 3;

	/// <summary>Within this many units a pursuer keeps track of car 0 out of line of sight too.</summary>
	public const int TrackingRange = TileUnits * 2;

	/// <summary>Alert ratios (percent of AlertLimit) at which the quarry grows wary, and notices.</summary>
	public const int WarnRatio = 50;
	public const int NoticedRatio = 100;

	public static bool AtNode(Car car) => (car.X % TileUnits == 0) && (car.Y % TileUnits == 0);

	public static int Opposite(int dir) => (dir + 2) & 3;

	/// <summary>The distance between two cars along the streets' axes.</summary>
	public static int Distance(Car a, Car b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

	/// <summary>
	/// Moves a car Gear units along its facing. At each crossing it takes its pending turn when a
	/// road leads that way (a turn that can't be taken stays pending for the next crossing), and
	/// it stops where no road leads on.
	/// </summary>
	public static DriveResult Drive(ChaseState state, Car car)
	{
		var result = DriveResult.Moved;
		int left = car.Gear;
		while (left > 0)
		{
			if (AtNode(car))
			{
				int tx = car.X / TileUnits, ty = car.Y / TileUnits;
				if ((car.Turn >= 0) && (car.Turn != car.Dir) && ChaseRules.CanMove(state, tx, ty, car.Turn))
				{
					car.Dir = car.Turn;
					car.Turn = Directions.None;
					result = DriveResult.Turned;
				}
				if (!ChaseRules.CanMove(state, tx, ty, car.Dir))
				{
					return DriveResult.Blocked;
				}
			}
			int dx = state.DirDx[car.Dir], dy = state.DirDy[car.Dir];
			int along = (dx != 0) ? car.X : car.Y;
			int toNode = (dx + dy > 0) ? TileUnits - (along % TileUnits) : along % TileUnits;
			int step = Math.Min(left, (toNode == 0) ? TileUnits : toNode);
			car.X = (short)(car.X + (dx * step));
			car.Y = (short)(car.Y + (dy * step));
			left -= step;
		}
		return result;
	}

	/// <summary>
	/// The way to leave the crossing a car stands on along a shortest road to the tile holding
	/// (x, y): straight on when that is one of the shortest, else the first in the order up,
	/// right, down, left. None when the car is there already or no road leads there.
	/// </summary>
	public static int RouteTowards(ChaseState state, Car car, int x, int y)
	{
		int[] distance = DistancesTo(state, x / TileUnits, y / TileUnits);
		int tx = car.X / TileUnits, ty = car.Y / TileUnits;
		int here = distance[CellIndex(tx, ty)];
		if (here <= 0)
		{
			return Directions.None;
		}
		int best = Directions.None;
		for (int dir = 0; dir < 4; dir++)
		{
			if (ChaseRules.CanMove(state, tx, ty, dir)
				&& (distance[CellIndex(tx + state.DirDx[dir], ty + state.DirDy[dir])] == here - 1)
				&& ((best == Directions.None) || (dir == car.Dir)))
			{
				best = dir;
			}
		}
		return best;
	}

	// A breadth-first walk out from the target over the open sides: each tile's count of tiles
	// to the target, or -1 where no road reaches.
	private static int[] DistancesTo(ChaseState state, int x, int y)
	{
		int[] distance = new int[MapTiles * MapTiles];
		Array.Fill(distance, -1);
		var queue = new Queue<(int X, int Y)>();
		distance[CellIndex(x, y)] = 0;
		queue.Enqueue((x, y));
		while (queue.Count > 0)
		{
			var (cx, cy) = queue.Dequeue();
			for (int dir = 0; dir < 4; dir++)
			{
				if (!ChaseRules.CanMove(state, cx, cy, dir))
				{
					continue;
				}
				int next = CellIndex(cx + state.DirDx[dir], cy + state.DirDy[dir]);
				if (distance[next] < 0)
				{
					distance[next] = distance[CellIndex(cx, cy)] + 1;
					queue.Enqueue((cx + state.DirDx[dir], cy + state.DirDy[dir]));
				}
			}
		}
		return distance;
	}

	/// <summary>
	/// One frame of watching: a pursuer that has car 0 in line of sight, or within TrackingRange,
	/// marks where it is; one seen within NoticeRange or within a tile draws its notice, by one
	/// plus the car's conspicuousness. WatchCount counts the frames no pursuer has car 0 in view, and AlertRatio
	/// is the most noticed pursuer's alert in percent of AlertLimit. Returns whether car 0 is in
	/// view.
	/// </summary>
	public static bool Watch(ChaseState state)
	{
		var quarry = state.Cars[0];
		bool seen = false;
		int highest = 0;
		for (int car = 1; car < CarCount; car++)
		{
			var pursuer = state.Cars[car];
			int sight = ChaseRules.SightDistance(state, car);
			int distance = Distance(pursuer, quarry);
			if ((sight > 0) || (distance <= TrackingRange))
			{
				seen = true;
				pursuer.MarkX = quarry.X;
				pursuer.MarkY = quarry.Y;
				if ((distance <= TileUnits) || ((sight > 0) && (sight <= NoticeRange)))
				{
					pursuer.Alert = (short)(pursuer.Alert + 1 + pursuer.Conspicuousness);
				}
			}
			highest = Math.Max(highest, (int)pursuer.Alert);
		}
		state.WatchCount = seen ? (short)0 : (short)(state.WatchCount + 1);
		state.AlertRatio = (short)((state.AlertLimit > 0) ? Math.Min(highest * 100 / state.AlertLimit, short.MaxValue) : 0);
		return seen;
	}
}
