using CovertAction.Core.Shared;

namespace CovertAction.Core.Raid;

// A room of the layout: position, size, a bit set of doors, status, type and distance.
public sealed class Room
{
	public sbyte X { get; set; }
	public sbyte Y { get; set; }
	public sbyte Dx { get; set; }
	public sbyte Dy { get; set; }
	/// <summary>
	/// One bit per door, so at most 32 doors can be marked.
	/// </summary>
	public int Doors { get; set; }
	public RoomStatus Status { get; set; }
	public short Type { get; set; }
	public short ToDist { get; set; }
}
