namespace CovertAction.Core.Records;

// A member of the cast: who, cover, name, key, status, clued, kind, rank and a spare word.
public sealed class Activity
{
	public short Who { get; set; }
	public short Cover { get; set; }
	public string Name { get; set; } = "";
	public short Key { get; set; }
	public short Status { get; set; }
	public short Clued { get; set; }
	public short Ctype { get; set; }
	public short Rank { get; set; }
	public short Dummy { get; set; }
	/// <summary>
	/// Copies field by field, so the two records stay separate objects; the name is an immutable
	/// string and can be shared.
	/// </summary>
	public void CopyFrom(Activity other)
	{
		Who = other.Who; Cover = other.Cover; Name = other.Name; Key = other.Key;
		Status = other.Status; Clued = other.Clued; Ctype = other.Ctype; Rank = other.Rank; Dummy = other.Dummy;
	}
}

// A cast member's progress: when, intelligence, and who came first.
public sealed class Activity2
{
	public short Chron { get; set; }
	public short Intel { get; set; }
	public short Firstwho { get; set; }
	/// <summary>
	/// Field by field, like Activity.CopyFrom.
	/// </summary>
	public void CopyFrom(Activity2 other) { Chron = other.Chron; Intel = other.Intel; Firstwho = other.Firstwho; }
}
