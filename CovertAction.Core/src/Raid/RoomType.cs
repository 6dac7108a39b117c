/*
 * Describes a kind of room; its name starts empty, never null.
 */
namespace CovertAction.Core.Raid;

// A kind of room.
public sealed class RoomType
{
	public string Name { get; set; } = "";
	public short Intel { get; set; }
	public short Size { get; set; }
	public short Where { get; set; }
}
