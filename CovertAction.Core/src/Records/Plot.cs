/*
 * Holds the plot record: numeric fields, three fixed-capacity text buffers, a handle string and a
 * 512-byte history. CopyFrom turns this record into a field-by-field duplicate of another. The
 * buffers and the history are copied into this record's own storage, so later edits to either
 * record do not reach the other.
 */
using CovertAction.Core.Shared;

namespace CovertAction.Core.Records;

// The plot's own record.
public sealed class Plot
{
	public short Type { get; set; }
	public short Done { get; set; }
	public short Clues { get; set; }
	public short BigOrg { get; set; }
	public short BigLoc { get; set; }
	public short BigFace { get; set; }
	public short BigIndex { get; set; }
	public short Index { get; set; }
	public short Crime { get; set; }
	public short World { get; set; }
	public short VPs { get; set; }
	public short Ncase { get; set; }
	public short Date { get; set; }
	/// <summary>
	/// Twelve bytes, so at most eleven characters fit before the end mark.
	/// </summary>
	public TextBuffer City { get; } = new(12);
	public short Rank { get; set; }
	public short Dummy { get; set; }
	public TextBuffer Object { get; } = new(40);
	public TextBuffer Object2 { get; } = new(40);
	public string Handle { get; set; } = "";
	public byte[] History { get; } = new byte[512];
	public uint Bigs { get; set; }

	public void CopyFrom(Plot other)
	{
		Type = other.Type; Done = other.Done; Clues = other.Clues; BigOrg = other.BigOrg;
		BigLoc = other.BigLoc; BigFace = other.BigFace; BigIndex = other.BigIndex; Index = other.Index;
		Crime = other.Crime; World = other.World; VPs = other.VPs; Ncase = other.Ncase; Date = other.Date;
		City.CopyFrom(other.City); Rank = other.Rank; Dummy = other.Dummy;
		Object.CopyFrom(other.Object); Object2.CopyFrom(other.Object2); Handle = other.Handle;
		// Copies all 512 bytes into the existing array, so this record keeps its own array
		// reference.
		other.History.CopyTo(History, 0); Bigs = other.Bigs;
	}
}
