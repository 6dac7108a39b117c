namespace CovertAction.Core.Records;

// A clue: the organisation and location it concerns, the activity, and two pieces of
// information with their keys.
public sealed class Clue
{
	/// <summary>
	/// These two are signed bytes, -128 to 127.
	/// </summary>
	public sbyte Sorg { get; set; }
	public sbyte Sloc { get; set; }
	public short Act { get; set; }
	public short Info1 { get; set; }
	public short Key1 { get; set; }
	public short Info2 { get; set; }
	public short Key2 { get; set; }

	public void CopyFrom(Clue other)
	{
		Sorg = other.Sorg; Sloc = other.Sloc; Act = other.Act;
		Info1 = other.Info1; Key1 = other.Key1; Info2 = other.Info2; Key2 = other.Key2;
	}
}
