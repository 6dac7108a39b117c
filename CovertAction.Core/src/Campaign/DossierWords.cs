using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;
/// <summary>The built-in wording of the dossier views: the person-by-person
/// briefing on a suspected agent, its names for each rank, and the message
/// record's stored description. Literal values come from a supplied message
/// catalog.</summary>
public sealed class DossierWords
{
    public const int Ranks = 8;

    public string Name { get; set; } = "";
    public string Rank { get; set; } = "";
    public string Org { get; set; } = "";
    public string City { get; set; } = "";
    public string Recruited { get; set; } = "";
    public string By { get; set; } = "";
    public string In { get; set; } = "";
    public string FullStop { get; set; } = "";
    public string Role { get; set; } = "";
    public string RoleNotInvolved { get; set; } = "";
    public string RoleUnknown { get; set; } = "";
    public string UnderArrest { get; set; } = "";
    public string InHiding { get; set; } = "";
    public string Turned { get; set; } = "";
    public string MessageNotDecoded { get; set; } = "";
    public string More { get; set; } = "";
    public string OpenQuote { get; set; } = "";
    public string CloseQuote { get; set; } = "";

    /// <summary>
    /// Holds one name per rank. Unlike the strings above, these entries are null until the catalog
    /// fills them.
    /// </summary>
    public string[] RankNames { get; } = new string[Ranks];
}
