/*
 * Gathers the bulletin text as settable strings, each set to the empty string at first; the class
 * itself assembles nothing. Single words and separators sit as their own members beside the longer
 * phrases, so each piece can be joined separately, and any piece left unassigned adds no text
 * rather than a null.
 */
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Core.Campaign;

// The words of the bulletins the strategy timeline reports on.
public sealed class BulletinWords
{
	public string LogFull { get; set; } = "";

	public string GoneIntoHidingStart { get; set; } = "";

	public string GoneIntoHiding { get; set; } = "";

	public string SurveillanceTeam { get; set; } = "";

	public string OutOfHidingStart { get; set; } = "";

	public string OutOfHiding { get; set; } = "";

	public string EndOfCaseSave { get; set; } = "";

	public string InterpolStart { get; set; } = "";

	public string SpottedIn { get; set; } = "";

	public string Exclamation { get; set; } = "";

	public string Interpol { get; set; } = "";

	public string MessageTraffic { get; set; } = "";

	public string From { get; set; } = "";

	public string To { get; set; } = "";

	public string TrafficEnd { get; set; } = "";

	public string SatelliteIntercept { get; set; } = "";

	public string DoubleAgent { get; set; } = "";

	public string WiretapAt { get; set; } = "";

	public string Slash { get; set; } = "";

	public string Reveals { get; set; } = "";

	/// <summary>
	/// He and She are separate members, so whichever one a caller picks must be filled for that
	/// case to show text.
	/// </summary>
	public string He { get; set; } = "";

	public string She { get; set; } = "";

	public string Space { get; set; } = "";

	public string LineBreak { get; set; } = "";

	public string AirportFrom { get; set; } = "";

	public string ReturnedFrom { get; set; } = "";

	public string FullStop { get; set; } = "";

	public string AirportSurveillance { get; set; } = "";

	public string DepartedFrom { get; set; } = "";
}
