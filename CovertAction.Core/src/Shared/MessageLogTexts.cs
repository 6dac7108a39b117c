namespace CovertAction.Core.Shared;

// The message log's own words: the months and the words its lines are built from.
public sealed class MessageLogTexts
{
	/// <summary>
	/// One name for each of the twelve months.
	/// </summary>
	public string[] MonthNames { get; } = new string[12];

	// The text added to an incoming or an outgoing message.
	public string Received { get; set; } = "";
	public string Sent { get; set; } = "";

	// The space placed where two words meet.
	public string Space { get; set; } = "";

	/// <summary>
	/// Each word starts empty until it is set, so a line built earlier has nothing in that place.
	/// </summary>
	public string Someone { get; set; } = "";
	public string OfThe { get; set; } = "";
	public string In { get; set; } = "";
	public string On { get; set; } = "";
	public string End { get; set; } = "";
}
