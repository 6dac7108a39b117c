namespace CovertAction.Core.Records;

// A person: an organisation, a face, a location, clues, a role and whether it is known,
// intelligence and alert.
public sealed class Person
{
	public short Org { get; set; }
	public short Face { get; set; }
	public short Loc { get; set; }
	public short Clues { get; set; }
	public short Role { get; set; }
	public short Rknown { get; set; }
	public short Intel { get; set; }
	public short Alert { get; set; }
	/// <summary>
	/// Copies all eight fields, so the copy shares nothing with the other person.
	/// </summary>
	public void CopyFrom(Person other)
	{
		Org = other.Org; Face = other.Face; Loc = other.Loc; Clues = other.Clues;
		Role = other.Role; Rknown = other.Rknown; Intel = other.Intel; Alert = other.Alert;
	}
}
