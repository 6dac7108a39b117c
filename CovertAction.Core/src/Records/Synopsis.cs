/*
 * Holds one synopsis step as five short fields and two pairs of signed-byte who and location
 * values; CopyFrom overwrites all nine from another step.
 */
namespace CovertAction.Core.Records;

// A step of the plot synopsis: what, when, who and where.
public sealed class Synopsis
{
	public short Type { get; set; }
	public short Time { get; set; }
	public short Data { get; set; }
	public short Clues { get; set; }
	public short Alert { get; set; }
	public sbyte Who { get; set; }
	public sbyte Loc { get; set; }
	public sbyte Who2 { get; set; }
	public sbyte Loc2 { get; set; }

	public void CopyFrom(Synopsis other)
	{
		Type = other.Type; Time = other.Time; Data = other.Data; Clues = other.Clues;
		Alert = other.Alert; Who = other.Who; Loc = other.Loc; Who2 = other.Who2; Loc2 = other.Loc2;
	}
}
