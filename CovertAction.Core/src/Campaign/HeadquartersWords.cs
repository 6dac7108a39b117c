/*
 * Holds headquarters wording: six advice buffers, plus settable strings for the floor menu, the
 * intelligence, data, crypto and office scenes, and the organization and city summaries. The
 * strings start empty and can be replaced whole. The advice buffers are created once with capacity
 * 9, and only their content changes.
 */
using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;
/// <summary>The built-in wording of the headquarters' own house screens: the
/// standing advice over each investigation branch, the floor menu, the
/// personnel file view, the interrogation progress, the data services and
/// liaison office. Literal values come from a supplied message catalog.</summary>
public sealed class HeadquartersWords
{
    /// <summary>
    /// All six advice buffers, from known through elsewhere, share capacity 9.
    /// </summary>
    public TextBuffer AdviceKnownKey { get; } = new(9);
    public TextBuffer AdviceBuildingKey { get; } = new(9);
    public TextBuffer AdviceNoBuildingKey { get; } = new(9);
    public TextBuffer AdviceSeenKey { get; } = new(9);
    public TextBuffer AdviceUnseenKey { get; } = new(9);
    public TextBuffer AdviceElsewhereKey { get; } = new(9);
    public string FloorMenu { get; set; } = "";
    public string IntelligenceScene { get; set; } = "";
    public string IntelligenceMenu { get; set; } = "";
    public string NoNewInformationLocal { get; set; } = "";
    public string NoNewInformationWorld { get; set; } = "";
    public string AgentConfesses { get; set; } = "";
    public string SearchHisFiles { get; set; } = "";
    public string AgentInnocent { get; set; } = "";
    public string DataScene { get; set; } = "";
    public string DataMenu { get; set; } = "";
    public string DataMenuEnd { get; set; } = "";
    public string CryptoScene { get; set; } = "";
    public string CryptoMenu { get; set; } = "";
    /// <summary>
    /// Office scene wording is held twice, once for a female and once for a male agent.
    /// </summary>
    public string OfficeSceneOfFemaleAgent { get; set; } = "";
    public string OfficeSceneOfMaleAgent { get; set; } = "";
    public string GoingOver { get; set; } = "";
    public string LookIntoOrganizations { get; set; } = "";
    public string OrganizationIndent { get; set; } = "";
    public string OrganizationEnd { get; set; } = "";
    public string ActiveCities { get; set; } = "";
    public string CityEnd { get; set; } = "";
    public string NotMuchToGo { get; set; } = "";
    public string TheOrganization { get; set; } = "";
    public string HasA { get; set; } = "";
    public string RightHereIn { get; set; } = "";
    public string SuggestGoThere { get; set; } = "";
    public string VitalInfo { get; set; } = "";
    public string NameSpace { get; set; } = "";
    public string CheckWithCrypto { get; set; } = "";
    public string EnoughEvidence { get; set; } = "";
    public string CheckOutPerson { get; set; } = "";
    /// <summary>
    /// The pronouns are kept as separate strings, set like the other wording.
    /// </summary>
    public string He { get; set; } = "";
    public string She { get; set; } = "";
    public string RightHereInCity { get; set; } = "";
    public string FullStop { get; set; } = "";
}
