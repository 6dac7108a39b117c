/*
 * Holds one organisation location's counters and a 32-bit Seen word; CopyFrom overwrites all five
 * fields from another location.
 */
namespace CovertAction.Core.Records;

// A location of an organisation.
public sealed class Location
{
	public short Org { get; set; }
	public short Loc { get; set; }
	public short Clues { get; set; }
	public short Tapped { get; set; }
	public uint Seen { get; set; }

	public void CopyFrom(Location other)
	{
		Org = other.Org; Loc = other.Loc; Clues = other.Clues; Tapped = other.Tapped; Seen = other.Seen;
	}
}
