/*
 * Binds each dossier text string of ElectronicsState to a fixed offset and byte length in the DS
 * block, so a generic StateLayout can move it between the persisted bytes and the live object.
 * Each registration carries the offset, the length, a label that repeats the offset in hex, and a
 * getter/setter pair over the same Dossier property. Single strings are registered first through
 * the chained Text calls, and the four indexed text tables follow through TextTable. Registration
 * order comes from call order, not from offset size.
 */
using CovertAction.Core.Electronics;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// Declarative field layout for the dossier texts of the electronics data group.
/// Fields are registered in persisted order.
/// </summary>
public static partial class BugDgroup
{
    /// <summary>
    /// The result of the Text chain is discarded, so the registrations take effect on layout
    /// itself; the method adds entries and returns nothing. Each Text registration precedes every
    /// TextTable registration because of the statement order below.
    /// </summary>
    private static void AddDossierTexts(StateLayout<ElectronicsState> layout)
    {
        // The first argument is the decimal form of the hex offset in the label, and the second is
        // the length; within a run, offset plus length gives the next offset. For example,
        // PlotPrefix at 6874 (0x1ADA) with length 1 ends where PlotSuffix starts at 6875 (0x1ADB),
        // and 6875 + 52 = 6927 is IdentifiedPrefix. The runs are not one contiguous block: after
        // RecruiterSuffix ends at 7242 the next offset is 8261. To keep a label and its numbers in
        // step when editing, change both forms of the offset together. Each setter writes only the
        // property its getter reads, so the two lambdas of an entry must name the same member.
        layout
            .Text(6874, 1, "DS:1ada PlotPrefix", s => s.Dossier.PlotPrefix, (s, v) => s.Dossier.PlotPrefix = v)
            .Text(6875, 52, "DS:1adb PlotSuffix", s => s.Dossier.PlotSuffix, (s, v) => s.Dossier.PlotSuffix = v)
            .Text(6927, 1, "DS:1b0f IdentifiedPrefix", s => s.Dossier.IdentifiedPrefix, (s, v) => s.Dossier.IdentifiedPrefix = v)
            .Text(6928, 36, "DS:1b10 IdentifiedMiddle", s => s.Dossier.IdentifiedMiddle, (s, v) => s.Dossier.IdentifiedMiddle = v)
            .Text(6964, 2, "DS:1b34 IdentifiedSuffix", s => s.Dossier.IdentifiedSuffix, (s, v) => s.Dossier.IdentifiedSuffix = v)
            .Text(6966, 34, "DS:1b36 PhotoPrefix", s => s.Dossier.PhotoPrefix, (s, v) => s.Dossier.PhotoPrefix = v)
            .Text(7000, 3, "DS:1b58 PhotoSuffix", s => s.Dossier.PhotoSuffix, (s, v) => s.Dossier.PhotoSuffix = v)
            .Text(7003, 1, "DS:1b5b SpottedPrefix", s => s.Dossier.SpottedPrefix, (s, v) => s.Dossier.SpottedPrefix = v)
            .Text(7004, 22, "DS:1b5c SpottedMiddle", s => s.Dossier.SpottedMiddle, (s, v) => s.Dossier.SpottedMiddle = v)
            .Text(7026, 2, "DS:1b72 SpottedSuffix", s => s.Dossier.SpottedSuffix, (s, v) => s.Dossier.SpottedSuffix = v)
            .Text(7028, 1, "DS:1b74 MemberPrefix", s => s.Dossier.MemberPrefix, (s, v) => s.Dossier.MemberPrefix = v)
            .Text(7029, 41, "DS:1b75 MemberMiddle", s => s.Dossier.MemberMiddle, (s, v) => s.Dossier.MemberMiddle = v)
            .Text(7070, 2, "DS:1b9e MemberSuffix", s => s.Dossier.MemberSuffix, (s, v) => s.Dossier.MemberSuffix = v)
            .Text(7072, 52, "DS:1ba0 InformationPrefix", s => s.Dossier.InformationPrefix, (s, v) => s.Dossier.InformationPrefix = v)
            .Text(7124, 2, "DS:1bd4 InformationSuffix", s => s.Dossier.InformationSuffix, (s, v) => s.Dossier.InformationSuffix = v)
            .Text(7126, 32, "DS:1bd6 RankPrefix", s => s.Dossier.RankPrefix, (s, v) => s.Dossier.RankPrefix = v)
            .Text(7158, 2, "DS:1bf6 RankSuffix", s => s.Dossier.RankSuffix, (s, v) => s.Dossier.RankSuffix = v)
            .Text(7160, 39, "DS:1bf8 RecruitingPrefix", s => s.Dossier.RecruitingPrefix, (s, v) => s.Dossier.RecruitingPrefix = v)
            .Text(7199, 2, "DS:1c1f RecruitingSuffix", s => s.Dossier.RecruitingSuffix, (s, v) => s.Dossier.RecruitingSuffix = v)
            .Text(7201, 39, "DS:1c21 RecruiterPrefix", s => s.Dossier.RecruiterPrefix, (s, v) => s.Dossier.RecruiterPrefix = v)
            .Text(7240, 2, "DS:1c48 RecruiterSuffix", s => s.Dossier.RecruiterSuffix, (s, v) => s.Dossier.RecruiterSuffix = v)
            .Text(8261, 5, "DS:2045 ClueTitle", s => s.Dossier.ClueTitle, (s, v) => s.Dossier.ClueTitle = v)
            .Text(8266, 10, "DS:204a Source", s => s.Dossier.Source, (s, v) => s.Dossier.Source = v)
            .Text(8276, 2, "DS:2054 Slash", s => s.Dossier.Slash, (s, v) => s.Dossier.Slash = v)
            .Text(8278, 2, "DS:2056 ReportNewline", s => s.Dossier.ReportNewline, (s, v) => s.Dossier.ReportNewline = v)
            .Text(8280, 11, "DS:2058 MethodLabel", s => s.Dossier.MethodLabel, (s, v) => s.Dossier.MethodLabel = v)
            .Text(8291, 16, "DS:2063 RelatedClues", s => s.Dossier.RelatedClues, (s, v) => s.Dossier.RelatedClues = v)
            .Text(8309, 8, "DS:2075 NoneRelated", s => s.Dossier.NoneRelated, (s, v) => s.Dossier.NoneRelated = v)
            .Text(8360, 7, "DS:20a8 ClueTag", s => s.Dossier.ClueTag, (s, v) => s.Dossier.ClueTag = v)
            .Text(8388, 2, "DS:20c4 ActivityPeriod", s => s.Dossier.ActivityPeriod, (s, v) => s.Dossier.ActivityPeriod = v)
            .Text(8390, 11, "DS:20c6 ThisFace", s => s.Dossier.ThisFace, (s, v) => s.Dossier.ThisFace = v)
            .Text(8401, 9, "DS:20d1 CodeNameReal", s => s.Dossier.CodeNameReal, (s, v) => s.Dossier.CodeNameReal = v)
            .Text(8410, 12, "DS:20da CodeNameDecoy", s => s.Dossier.CodeNameDecoy, (s, v) => s.Dossier.CodeNameDecoy = v)
            .Text(8429, 5, "DS:20ed ClueTagBasic", s => s.Dossier.ClueTagBasic, (s, v) => s.Dossier.ClueTagBasic = v)
            .Text(8434, 7, "DS:20f2 ClueTagCase", s => s.Dossier.ClueTagCase, (s, v) => s.Dossier.ClueTagCase = v)
            .Text(8441, 7, "DS:20f9 ClueTagCast", s => s.Dossier.ClueTagCast, (s, v) => s.Dossier.ClueTagCast = v)
            .Text(8448, 10, "DS:2100 CluesFile", s => s.Dossier.CluesFile, (s, v) => s.Dossier.CluesFile = v)
            .Text(8459, 7, "DS:210b Name", s => s.Dossier.Name, (s, v) => s.Dossier.Name = v)
            .Text(8466, 7, "DS:2112 Rank", s => s.Dossier.Rank, (s, v) => s.Dossier.Rank = v)
            .Text(8473, 7, "DS:2119 Org", s => s.Dossier.Org, (s, v) => s.Dossier.Org = v)
            .Text(8480, 8, "DS:2120 City", s => s.Dossier.City, (s, v) => s.Dossier.City = v)
            .Text(8488, 10, "DS:2128 Recruited", s => s.Dossier.Recruited, (s, v) => s.Dossier.Recruited = v)
            .Text(8498, 5, "DS:2132 By", s => s.Dossier.By, (s, v) => s.Dossier.By = v)
            .Text(8503, 5, "DS:2137 In", s => s.Dossier.In, (s, v) => s.Dossier.In = v)
            .Text(8508, 2, "DS:213c Period", s => s.Dossier.Period, (s, v) => s.Dossier.Period = v)
            .Text(8510, 8, "DS:213e Role", s => s.Dossier.Role, (s, v) => s.Dossier.Role = v)
            .Text(8518, 20, "DS:2146 RoleNotInvolved", s => s.Dossier.RoleNotInvolved, (s, v) => s.Dossier.RoleNotInvolved = v)
            .Text(8538, 15, "DS:215a RoleUnknown", s => s.Dossier.RoleUnknown, (s, v) => s.Dossier.RoleUnknown = v)
            .Text(8553, 15, "DS:2169 UnderArrest", s => s.Dossier.UnderArrest, (s, v) => s.Dossier.UnderArrest = v)
            .Text(8568, 12, "DS:2178 Hiding", s => s.Dossier.Hiding, (s, v) => s.Dossier.Hiding = v)
            .Text(8580, 9, "DS:2184 TurnedNote", s => s.Dossier.TurnedNote, (s, v) => s.Dossier.TurnedNote = v)
            .Text(8590, 2, "DS:218e Quote", s => s.Dossier.Quote, (s, v) => s.Dossier.Quote = v)
            .Text(8594, 22, "DS:2192 NotDecoded", s => s.Dossier.NotDecoded, (s, v) => s.Dossier.NotDecoded = v)
            .Text(8616, 8, "DS:21a8 More", s => s.Dossier.More, (s, v) => s.Dossier.More = v)
            .Text(10986, 12, "DS:2aea MasterPlan", s => s.Dossier.MasterPlan, (s, v) => s.Dossier.MasterPlan = v)
            .Text(10998, 11, "DS:2af6 Secret", s => s.Dossier.Secret, (s, v) => s.Dossier.Secret = v)
            .Text(11009, 9, "DS:2b01 Arrested", s => s.Dossier.Arrested, (s, v) => s.Dossier.Arrested = v)
            .Text(11018, 10, "DS:2b0a InHiding", s => s.Dossier.InHiding, (s, v) => s.Dossier.InHiding = v)
            .Text(11028, 8, "DS:2b14 Turned", s => s.Dossier.Turned, (s, v) => s.Dossier.Turned = v)
            .Text(11036, 15, "DS:2b1c PersonnelFile", s => s.Dossier.PersonnelFile, (s, v) => s.Dossier.PersonnelFile = v)
            .Text(11051, 13, "DS:2b2b ActionTeam", s => s.Dossier.ActionTeam, (s, v) => s.Dossier.ActionTeam = v)
            .Text(11064, 3, "DS:2b38 Comma", s => s.Dossier.Comma, (s, v) => s.Dossier.Comma = v)
            .Text(11067, 14, "DS:2b3b NoActivity", s => s.Dossier.NoActivity, (s, v) => s.Dossier.NoActivity = v)

            // Message words (DS:21b1..21e9), registered after the other texts.
            .Text(8625, 12, "DS:21b1 Received", s => s.Dossier.Words.Received, (s, v) => s.Dossier.Words.Received = v)
            .Text(8637, 12, "DS:21bd Sent", s => s.Dossier.Words.Sent, (s, v) => s.Dossier.Words.Sent = v)
            .Text(8649, 2, "DS:21c9 Space", s => s.Dossier.Words.Space, (s, v) => s.Dossier.Words.Space = v)
            .Text(8651, 9, "DS:21cb Someone", s => s.Dossier.Words.Someone, (s, v) => s.Dossier.Words.Someone = v)
            .Text(8660, 9, "DS:21d4 OfThe", s => s.Dossier.Words.OfThe, (s, v) => s.Dossier.Words.OfThe = v)
            .Text(8669, 5, "DS:21dd In", s => s.Dossier.Words.In, (s, v) => s.Dossier.Words.In = v)
            .Text(8674, 5, "DS:21e2 On", s => s.Dossier.Words.On, (s, v) => s.Dossier.Words.On = v)
            .Text(8681, 2, "DS:21e9 End", s => s.Dossier.Words.End, (s, v) => s.Dossier.Words.End = v);

        // TextTable receives the same layout, a hex offset matching its label, a texts collection
        // and a selector returning the Dossier collection to fill. Unlike the setters above, this
        // selector returns the collection itself rather than assigning a new value. RankNames at
        // 0x1F24 (7972) falls inside the gap between RecruiterSuffix, which ends at 7242, and
        // ClueTitle, which starts at 8261.
        TextTable(layout, 0x1F24, "DS:1f24 RankNames", RankNamesTexts, s => s.Dossier.RankNames);
        // 0x207E is 8318, which is just after NoneRelated ends (8309 + 8 = 8317) and before
        // ClueTag at 8360.
        TextTable(layout, 0x207E, "DS:207e ClueMethods", ClueMethodsTexts, s => s.Dossier.ClueMethods);
        // 0x1A40 is 6720, below PlotPrefix at 6874, the lowest offset in the Text chain. It is
        // still registered after every Text entry, because registration follows call order rather
        // than offset.
        TextTable(layout, 0x1A40, "DS:1a40 ActivityPhrases", ActivityPhrasesTexts, s => s.Dossier.ActivityPhrases);
        // 0x20BA is 8378, after ClueTag ends (8360 + 7 = 8367) and before ActivityPeriod at 8388.
        // This makes it the last registration of the method.
        TextTable(layout, 0x20BA, "DS:20ba ClueTokens", ClueTokensTexts, s => s.Dossier.ClueTokens);
    }
}
