/*
 * Holds one guard's raid state as plain settable properties with no logic of its own: a status of
 * actor flags, a current position and a destination, and short values for everything else.
 */
using CovertAction.Core.Shared;

namespace CovertAction.Core.Raid;

// A guard of the raid.
public sealed class BadGuy
{
	public ActorFlags Status { get; set; }
	public short Px { get; set; }
	public short Py { get; set; }
	public short Destx { get; set; }
	public short Desty { get; set; }
	public short Pose { get; set; }
	public short Dir { get; set; }
	public short Mode { get; set; }
	public short Fire { get; set; }
	public short Room { get; set; }
	public short Pause { get; set; }
	public short Sighting { get; set; }
	public short Sighted { get; set; }
	public short Stun { get; set; }
}
