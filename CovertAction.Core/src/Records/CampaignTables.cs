/*
 * Holds the campaign's data in one object: the plot record, three growable lists for the cast, its
 * progress and the events, and fixed-size arrays whose lengths come from the constants. At
 * construction every array slot gets a fresh instance, so elements can be read or copied into
 * without null checks.
 */
namespace CovertAction.Core.Records;

// The campaign's own tables.
public sealed class CampaignTables
{
	public Plot Plot { get; } = new();

	public List<Activity> Cast { get; } = [];
	public List<Activity2> CastProgress { get; } = [];
	public List<Event> Events { get; } = [];

	public const int WorldSize = 16;
	public const int PersonCount = 64;
	public const int LocationCount = 256;
	public const int ClueCount = 80;
	public const int SynopsisCount = 128;
	public const int MacGuffinCount = 4;
	public const int ActiveWords = 32;

	public City[] Cities { get; } = Make<City>(WorldSize);
	public Org[] Orgs { get; } = Make<Org>(WorldSize);
	public Person[] Persons { get; } = Make<Person>(PersonCount);
	public Location[] Locations { get; } = Make<Location>(LocationCount);
	public Clue[] Clues { get; } = Make<Clue>(ClueCount);
	public Synopsis[] Synopses { get; } = Make<Synopsis>(SynopsisCount);
	public MacGuffins[] MacGuffins { get; } = Make<MacGuffins>(MacGuffinCount);
	/// <summary>
	/// A raw array of words left at zero rather than objects.
	/// </summary>
	public short[] Active { get; } = new short[ActiveWords];

	/// <summary>
	/// Allocates count elements and constructs each; a count of zero gives an empty array.
	/// </summary>
	private static T[] Make<T>(int count) where T : new()
	{
		var array = new T[count];
		for (int i = 0; i < count; i++) array[i] = new T();
		return array;
	}
}
