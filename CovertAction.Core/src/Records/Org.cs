namespace CovertAction.Core.Records;

// An organisation of the world: its short and full names, climate, size, covertness, clues
// and race.
public sealed class Org
{
	public string Sname { get; set; } = "";
	public string Name { get; set; } = "";
	public short Climate { get; set; }
	public short Size { get; set; }
	public short Covert { get; set; }
	public short Clues { get; set; }
	/// <summary>
	/// Race and RaceHi are each a single signed byte.
	/// </summary>
	public sbyte Race { get; set; }
	public sbyte RaceHi { get; set; }
	public void CopyFrom(Org other)
	{
		Sname = other.Sname; Name = other.Name; Climate = other.Climate; Size = other.Size;
		Covert = other.Covert; Clues = other.Clues; Race = other.Race; RaceHi = other.RaceHi;
	}
}
