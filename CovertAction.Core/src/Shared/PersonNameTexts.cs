namespace CovertAction.Core.Shared;

// The words person names are built from.
public sealed class PersonNameTexts
{
	/// <summary>
	/// Every table holds 64 names, so an index into any of them runs from 0 to 63.
	/// </summary>
	public const int NamesPerTable = 64;

	// Two tables of first names.
	public string[][] FirstNames { get; } = [new string[NamesPerTable], new string[NamesPerTable]];
	public string[] Surnames { get; } = new string[NamesPerTable];

	public string Space { get; set; } = "";
	public string AgentPlaceholder { get; set; } = "";
}
