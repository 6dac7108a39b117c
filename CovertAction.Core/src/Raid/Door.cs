namespace CovertAction.Core.Raid;

// A door between two rooms.
public sealed class Door
{
	/// <summary>
	/// Each of these is a signed byte.
	/// </summary>
	public sbyte Room1 { get; set; }
	public sbyte Room2 { get; set; }
	public sbyte X { get; set; }
	public sbyte Y { get; set; }
	public sbyte Dir { get; set; }
}
