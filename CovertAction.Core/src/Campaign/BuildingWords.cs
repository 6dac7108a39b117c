/*
 * Gathers the building scene's text as settable strings that all start empty, so reading one
 * before it is filled yields no text rather than null. One member differs: FollowedProseKey is a
 * TextBuffer created once with the argument 10 and exposed read-only, so callers change its
 * contents rather than the instance.
 */
using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;

// The words of the building scene.
public sealed class BuildingWords
{
	public string YouAreAt { get; set; } = "";

	public string UnknownBuilding { get; set; } = "";

	public string FewGuards { get; set; } = "";

	public string ExtraGuards { get; set; } = "";

	public string SwarmingGuards { get; set; } = "";

	public string DoYouPlaceWiretap { get; set; } = "";

	public string BreakIntoBuilding { get; set; } = "";

	public string WatchCheckLeave { get; set; } = "";

	public string BuildingScene { get; set; } = "";

	public string BreakInPicture { get; set; } = "";

	public string WiretapPicture { get; set; } = "";

	public string GuardsAre { get; set; } = "";

	public string YouWillHave { get; set; } = "";

	public string MinutesEnd { get; set; } = "";

	public string FollowedScene { get; set; } = "";

	/// <summary>
	/// Get-only, so the buffer cannot be swapped, and every reader sees the one instance made here.
	/// </summary>
	public TextBuffer FollowedProseKey { get; } = new(10);

	public string HeadquartersScene { get; set; } = "";

	public string ArriveAtCia { get; set; } = "";

	public string BinocularsScene { get; set; } = "";

	public string YouNotice { get; set; } = "";

	public string LeavingTheBuilding { get; set; } = "";

	public string WatchMenu { get; set; } = "";

	public string HeLooks { get; set; } = "";

	public string SheLooks { get; set; } = "";

	public string PeriodLine { get; set; } = "";

	public string TraceScene { get; set; } = "";
}
