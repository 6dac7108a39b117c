/*
 * Holds the text pieces and scratch buffers used to compose dossiers, the message log, chronology
 * and news pages, and clue reports. Strings start empty and fixed arrays start with null entries,
 * so all of them must be filled before any text is built. Only the three short fields hold
 * numbers, and all three start at zero.
 */
namespace CovertAction.Core.Shared;

public sealed class DossierTexts
{
    public PersonNameTexts Names { get; } = new();

    public string MessageTemplate { get; set; } = "";
    public string MessageFile { get; set; } = "";
    /// <summary>
    /// Unlike the get-only members, this buffer can be replaced through init. Its type matches the
    /// numberText that CampaignLibrary passes to CStr.Itoa.
    /// </summary>
    public TextBuffer NumberText { get; init; } = new(10);
    public MessageLogTexts Words { get; } = new();

    public string Ellipsis { get; set; } = "";

    public TextBuffer MessageTag { get; } = new(9);

    public string[] RankNames { get; } = new string[8];
    public string PersonnelFile { get; set; } = "";
    public string ActionTeam { get; set; } = "";
    public string MasterPlan { get; set; } = "";
    public string Secret { get; set; } = "";
    public string Arrested { get; set; } = "";
    public string InHiding { get; set; } = "";
    public string Turned { get; set; } = "";
    public string Comma { get; set; } = "";
    public string NoActivity { get; set; } = "";

    public string Name { get; set; } = "";
    public string Rank { get; set; } = "";
    public string Org { get; set; } = "";
    public string City { get; set; } = "";
    public string Recruited { get; set; } = "";
    public string By { get; set; } = "";
    public string In { get; set; } = "";
    public string Period { get; set; } = "";
    public string Role { get; set; } = "";
    public string RoleNotInvolved { get; set; } = "";
    public string RoleUnknown { get; set; } = "";
    public string UnderArrest { get; set; } = "";
    public string Hiding { get; set; } = "";
    public string TurnedNote { get; set; } = "";
    public string NotDecoded { get; set; } = "";
    public string More { get; set; } = "";
    public string Quote { get; set; } = "";

    public string ChronologyTitle { get; set; } = "";
    public string NewsTitle { get; set; } = "";
    public string ChronologyHeader { get; set; } = "";
    public string NewsHeader { get; set; } = "";
    public string SentMsgTo { get; set; } = "";
    public string MetWith { get; set; } = "";
    public string NewsQuoteOpen { get; set; } = "";
    public string NewsQuoteClose { get; set; } = "";
    public string MeetingNoted { get; set; } = "";
    public string ChronologyMore { get; set; } = "";
    public string NoEntries { get; set; } = "";

    /// <summary>
    /// Sixteen rows of eight, the shape AppendKeyText indexes with key bits 8-11 and 4-6. Each row
    /// is built as its own array. Hundreds and Thousands match that method's suffixes for kinds 5
    /// and 6.
    /// </summary>
    public string[][] ClueLabels { get; } =
        Enumerable.Range(0, 16).Select(_ => new string[8]).ToArray();
    public string Hundreds { get; set; } = "";
    public string Thousands { get; set; } = "";

    public string CluesFile { get; set; } = "";

    public string[] ClueTokens { get; } = new string[5];
    public short ClueMethod { get; set; } = new short();
    public string ClueTagBasic { get; set; } = "";
    public string ClueTagCase { get; set; } = "";
    public string ClueTagCast { get; set; } = "";
    public string ClueTag { get; set; } = "";
    public string ClueTitle { get; set; } = "";

    public string Source { get; set; } = "";
    public string Slash { get; set; } = "";
    public string ReportNewline { get; set; } = "";
    public string MethodLabel { get; set; } = "";
    public string[] ClueMethods { get; } = new string[7];
    public string RelatedClues { get; set; } = "";
    public string NoneRelated { get; set; } = "";
    public string ThisFace { get; set; } = "";
    public short CodedFlag { get; set; } = new short();

    public string CodeNameReal { get; set; } = "";
    public string CodeNameDecoy { get; set; } = "";

    /// <summary>
    /// Forty entries, arranged as eight rows of five the way ClueKindIndex counts them. Item bits
    /// 8-10 pick the row, and subject codes from 1 to 31 keep the column within 0-4, so indexes
    /// stay within 0-39.
    /// </summary>
    public string[] ActivityPhrases { get; } = new string[40];
    public string ActivityPeriod { get; set; } = "";
    public string PlotPrefix { get; set; } = "";
    public string PlotSuffix { get; set; } = "";
    public string IdentifiedPrefix { get; set; } = "";
    public string IdentifiedMiddle { get; set; } = "";
    public string IdentifiedSuffix { get; set; } = "";
    public string PhotoPrefix { get; set; } = "";
    public string PhotoSuffix { get; set; } = "";
    public string SpottedPrefix { get; set; } = "";
    public string SpottedMiddle { get; set; } = "";
    public string SpottedSuffix { get; set; } = "";
    public string MemberPrefix { get; set; } = "";
    public string MemberMiddle { get; set; } = "";
    public string MemberSuffix { get; set; } = "";
    public string InformationPrefix { get; set; } = "";
    public string InformationSuffix { get; set; } = "";
    public string RankPrefix { get; set; } = "";
    public string RankSuffix { get; set; } = "";
    public string RecruitingPrefix { get; set; } = "";
    public string RecruitingSuffix { get; set; } = "";
    public string RecruiterPrefix { get; set; } = "";
    public string RecruiterSuffix { get; set; } = "";
    public short Paused { get; set; } = new short();
}
