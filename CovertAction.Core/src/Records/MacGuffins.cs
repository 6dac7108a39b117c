namespace CovertAction.Core.Records;

// A macguffin: its name, the kind of thing, whose it is.
public sealed class MacGuffins
{
	public string Name { get; set; } = "";
	/// <summary>
	/// Both are signed bytes.
	/// </summary>
	public sbyte Type { get; set; }
	public sbyte Who { get; set; }

	public void CopyFrom(MacGuffins other) { Name = other.Name; Type = other.Type; Who = other.Who; }
}
