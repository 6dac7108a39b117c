namespace CovertAction.Core.Records;

// A time-line event: its activity, when it happens, the message number it shares, its name,
// status, macguffin and victory points.
public sealed class Event
{
	public sbyte Act { get; set; }
	public sbyte ActHi { get; set; }
	public short Chron { get; set; }
	/// <summary>
	/// Events with equal values here share a message number.
	/// </summary>
	public short Synch { get; set; }
	public string Name { get; set; } = "";
	/// <summary>
	/// EntriesBeforeEventText treats any set bit among the low twelve as a cancellation.
	/// </summary>
	public short Status { get; set; }
	public short Macguff { get; set; }
	public short VP { get; set; }
	public void CopyFrom(Event other)
	{
		Act = other.Act; ActHi = other.ActHi; Chron = other.Chron; Synch = other.Synch;
		Name = other.Name; Status = other.Status; Macguff = other.Macguff; VP = other.VP;
	}
}
