/*
 * Registers the dossier strings of RaidState with a StateLayout<RaidState>, pairing each fixed
 * data-segment offset with a getter and setter on RaidState.Dossier or on its Words and Names
 * parts. AddDossierTexts first chains single Text entries, each with a decimal offset, a byte
 * size, a DS label and a property pair. It then calls TextTable once for each list-valued field,
 * passing an offset, a label, a text set and a selector. All of these entries go onto the one
 * layout object the caller passes in, and the method returns nothing and keeps no state of its
 * own.
 */
using CovertAction.Core.Raid;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

public static partial class TacDgroup {
    /// <summary>
    /// The single texts form one fluent chain, so each Text call must return something that accepts
    /// the next .Text, while the tables are added by separate TextTable calls. Past DS:274b the
    /// sizes do not always reach the next offset: RelatedClues at 11109 with size 16 ends at 11125,
    /// yet NoneRelated starts at 11127, and Words.On at 11492 with size 5 ends at 11497, yet
    /// Words.End starts at 11499. The run from MasterPlan at 13804 to NoActivity is contiguous,
    /// since 13885 + 14 = 13899.
    /// </summary>
    private static void AddDossierTexts(StateLayout<RaidState> layout) {
        // Each label's hex part is the decimal offset written in hex, for example 9692 = 0x25dc,
        // so the number and the label must change together. From DS:25dc to DS:274b the texts sit
        // end to end, so each size must equal the gap to the next offset. For example, 9693 + 52 =
        // 9745, and 9746 + 36 = 9782. The Words and Names entries are grouped by the
        // object they fill rather than by address, so they come after DS:363d even though most of
        // their offsets are lower. Words.In and Words.Space are separate copies from Dossier.In
        // and Names.Space, each bound to its own property, so editing one leaves the other
        // unchanged.
        layout.Text(9692, 1, "DS:25dc PlotPrefix", s => s.Dossier.PlotPrefix, (s, v) => s.Dossier.PlotPrefix = v)
            .Text(9693, 52, "DS:25dd PlotSuffix", s => s.Dossier.PlotSuffix, (s, v) => s.Dossier.PlotSuffix = v)
            .Text(9745, 1, "DS:2611 IdentifiedPrefix", s => s.Dossier.IdentifiedPrefix, (s, v) => s.Dossier.IdentifiedPrefix = v)
            .Text(9746, 36, "DS:2612 IdentifiedMiddle", s => s.Dossier.IdentifiedMiddle, (s, v) => s.Dossier.IdentifiedMiddle = v)
            .Text(9782, 2, "DS:2636 IdentifiedSuffix", s => s.Dossier.IdentifiedSuffix, (s, v) => s.Dossier.IdentifiedSuffix = v)
            .Text(9784, 34, "DS:2638 PhotoPrefix", s => s.Dossier.PhotoPrefix, (s, v) => s.Dossier.PhotoPrefix = v)
            .Text(9818, 3, "DS:265a PhotoSuffix", s => s.Dossier.PhotoSuffix, (s, v) => s.Dossier.PhotoSuffix = v)
            .Text(9821, 1, "DS:265d SpottedPrefix", s => s.Dossier.SpottedPrefix, (s, v) => s.Dossier.SpottedPrefix = v)
            .Text(9822, 22, "DS:265e SpottedMiddle", s => s.Dossier.SpottedMiddle, (s, v) => s.Dossier.SpottedMiddle = v)
            .Text(9844, 2, "DS:2674 SpottedSuffix", s => s.Dossier.SpottedSuffix, (s, v) => s.Dossier.SpottedSuffix = v)
            .Text(9846, 1, "DS:2676 MemberPrefix", s => s.Dossier.MemberPrefix, (s, v) => s.Dossier.MemberPrefix = v)
            .Text(9847, 41, "DS:2677 MemberMiddle", s => s.Dossier.MemberMiddle, (s, v) => s.Dossier.MemberMiddle = v)
            .Text(9888, 2, "DS:26a0 MemberSuffix", s => s.Dossier.MemberSuffix, (s, v) => s.Dossier.MemberSuffix = v)
            .Text(9890, 52, "DS:26a2 InformationPrefix", s => s.Dossier.InformationPrefix, (s, v) => s.Dossier.InformationPrefix = v)
            .Text(9942, 2, "DS:26d6 InformationSuffix", s => s.Dossier.InformationSuffix, (s, v) => s.Dossier.InformationSuffix = v)
            .Text(9944, 32, "DS:26d8 RankPrefix", s => s.Dossier.RankPrefix, (s, v) => s.Dossier.RankPrefix = v)
            .Text(9976, 2, "DS:26f8 RankSuffix", s => s.Dossier.RankSuffix, (s, v) => s.Dossier.RankSuffix = v)
            .Text(9978, 39, "DS:26fa RecruitingPrefix", s => s.Dossier.RecruitingPrefix, (s, v) => s.Dossier.RecruitingPrefix = v)
            .Text(10017, 2, "DS:2721 RecruitingSuffix", s => s.Dossier.RecruitingSuffix, (s, v) => s.Dossier.RecruitingSuffix = v)
            .Text(10019, 39, "DS:2723 RecruiterPrefix", s => s.Dossier.RecruiterPrefix, (s, v) => s.Dossier.RecruiterPrefix = v)
            .Text(10058, 2, "DS:274a RecruiterSuffix", s => s.Dossier.RecruiterSuffix, (s, v) => s.Dossier.RecruiterSuffix = v)
            .Text(11079, 5, "DS:2b47 ClueTitle", s => s.Dossier.ClueTitle, (s, v) => s.Dossier.ClueTitle = v)
            .Text(11084, 10, "DS:2b4c Source", s => s.Dossier.Source, (s, v) => s.Dossier.Source = v)
            .Text(11094, 2, "DS:2b56 Slash", s => s.Dossier.Slash, (s, v) => s.Dossier.Slash = v)
            .Text(11096, 2, "DS:2b58 ReportNewline", s => s.Dossier.ReportNewline, (s, v) => s.Dossier.ReportNewline = v)
            .Text(11098, 11, "DS:2b5a MethodLabel", s => s.Dossier.MethodLabel, (s, v) => s.Dossier.MethodLabel = v)
            .Text(11109, 16, "DS:2b65 RelatedClues", s => s.Dossier.RelatedClues, (s, v) => s.Dossier.RelatedClues = v)
            .Text(11127, 8, "DS:2b77 NoneRelated", s => s.Dossier.NoneRelated, (s, v) => s.Dossier.NoneRelated = v)
            .Text(11178, 7, "DS:2baa ClueTag", s => s.Dossier.ClueTag, (s, v) => s.Dossier.ClueTag = v)
            .Text(11206, 2, "DS:2bc6 ActivityPeriod", s => s.Dossier.ActivityPeriod, (s, v) => s.Dossier.ActivityPeriod = v)
            .Text(11208, 11, "DS:2bc8 ThisFace", s => s.Dossier.ThisFace, (s, v) => s.Dossier.ThisFace = v)
            .Text(11219, 9, "DS:2bd3 CodeNameReal", s => s.Dossier.CodeNameReal, (s, v) => s.Dossier.CodeNameReal = v)
            .Text(11228, 12, "DS:2bdc CodeNameDecoy", s => s.Dossier.CodeNameDecoy, (s, v) => s.Dossier.CodeNameDecoy = v)
            .Text(11240, 3, "DS:2be8 Hundreds", s => s.Dossier.Hundreds, (s, v) => s.Dossier.Hundreds = v)
            .Text(11243, 4, "DS:2beb Thousands", s => s.Dossier.Thousands, (s, v) => s.Dossier.Thousands = v)
            .Text(11247, 5, "DS:2bef ClueTagBasic", s => s.Dossier.ClueTagBasic, (s, v) => s.Dossier.ClueTagBasic = v)
            .Text(11252, 7, "DS:2bf4 ClueTagCase", s => s.Dossier.ClueTagCase, (s, v) => s.Dossier.ClueTagCase = v)
            .Text(11259, 7, "DS:2bfb ClueTagCast", s => s.Dossier.ClueTagCast, (s, v) => s.Dossier.ClueTagCast = v)
            .Text(11266, 10, "DS:2c02 CluesFile", s => s.Dossier.CluesFile, (s, v) => s.Dossier.CluesFile = v)
            .Text(11277, 7, "DS:2c0d Name", s => s.Dossier.Name, (s, v) => s.Dossier.Name = v)
            .Text(11284, 7, "DS:2c14 Rank", s => s.Dossier.Rank, (s, v) => s.Dossier.Rank = v)
            .Text(11291, 7, "DS:2c1b Org", s => s.Dossier.Org, (s, v) => s.Dossier.Org = v)
            .Text(11298, 8, "DS:2c22 City", s => s.Dossier.City, (s, v) => s.Dossier.City = v)
            .Text(11306, 10, "DS:2c2a Recruited", s => s.Dossier.Recruited, (s, v) => s.Dossier.Recruited = v)
            .Text(11316, 5, "DS:2c34 By", s => s.Dossier.By, (s, v) => s.Dossier.By = v)
            .Text(11321, 5, "DS:2c39 In", s => s.Dossier.In, (s, v) => s.Dossier.In = v)
            .Text(11326, 2, "DS:2c3e Period", s => s.Dossier.Period, (s, v) => s.Dossier.Period = v)
            .Text(11328, 8, "DS:2c40 Role", s => s.Dossier.Role, (s, v) => s.Dossier.Role = v)
            .Text(11336, 20, "DS:2c48 RoleNotInvolved", s => s.Dossier.RoleNotInvolved, (s, v) => s.Dossier.RoleNotInvolved = v)
            .Text(11356, 15, "DS:2c5c RoleUnknown", s => s.Dossier.RoleUnknown, (s, v) => s.Dossier.RoleUnknown = v)
            .Text(11371, 15, "DS:2c6b UnderArrest", s => s.Dossier.UnderArrest, (s, v) => s.Dossier.UnderArrest = v)
            .Text(11386, 12, "DS:2c7a Hiding", s => s.Dossier.Hiding, (s, v) => s.Dossier.Hiding = v)
            .Text(11398, 9, "DS:2c86 TurnedNote", s => s.Dossier.TurnedNote, (s, v) => s.Dossier.TurnedNote = v)
            .Text(11408, 2, "DS:2c90 Quote", s => s.Dossier.Quote, (s, v) => s.Dossier.Quote = v)
            .Text(11412, 22, "DS:2c94 NotDecoded", s => s.Dossier.NotDecoded, (s, v) => s.Dossier.NotDecoded = v)
            .Text(11434, 8, "DS:2caa More", s => s.Dossier.More, (s, v) => s.Dossier.More = v)
            .Text(12026, 9, "DS:2efa MessageFile", s => s.Dossier.MessageFile, (s, v) => s.Dossier.MessageFile = v)
            .Text(12035, 9, "DS:2f03 MessageTemplate", s => s.Dossier.MessageTemplate, (s, v) => s.Dossier.MessageTemplate = v)
            .Text(12068, 6, "DS:2f24 Ellipsis", s => s.Dossier.Ellipsis, (s, v) => s.Dossier.Ellipsis = v)
            .Text(13804, 12, "DS:35ec MasterPlan", s => s.Dossier.MasterPlan, (s, v) => s.Dossier.MasterPlan = v)
            .Text(13816, 11, "DS:35f8 Secret", s => s.Dossier.Secret, (s, v) => s.Dossier.Secret = v)
            .Text(13827, 9, "DS:3603 Arrested", s => s.Dossier.Arrested, (s, v) => s.Dossier.Arrested = v)
            .Text(13836, 10, "DS:360c InHiding", s => s.Dossier.InHiding, (s, v) => s.Dossier.InHiding = v)
            .Text(13846, 8, "DS:3616 Turned", s => s.Dossier.Turned, (s, v) => s.Dossier.Turned = v)
            .Text(13854, 15, "DS:361e PersonnelFile", s => s.Dossier.PersonnelFile, (s, v) => s.Dossier.PersonnelFile = v)
            .Text(13869, 13, "DS:362d ActionTeam", s => s.Dossier.ActionTeam, (s, v) => s.Dossier.ActionTeam = v)
            .Text(13882, 3, "DS:363a Comma", s => s.Dossier.Comma, (s, v) => s.Dossier.Comma = v)
            .Text(13885, 14, "DS:363d NoActivity", s => s.Dossier.NoActivity, (s, v) => s.Dossier.NoActivity = v)
            .Text(11443, 12, "DS:2cb3 Received", s => s.Dossier.Words.Received, (s, v) => s.Dossier.Words.Received = v)
            .Text(11455, 12, "DS:2cbf Sent", s => s.Dossier.Words.Sent, (s, v) => s.Dossier.Words.Sent = v)
            .Text(11467, 2, "DS:2ccb Space", s => s.Dossier.Words.Space, (s, v) => s.Dossier.Words.Space = v)
            .Text(11469, 9, "DS:2ccd Someone", s => s.Dossier.Words.Someone, (s, v) => s.Dossier.Words.Someone = v)
            .Text(11478, 9, "DS:2cd6 OfThe", s => s.Dossier.Words.OfThe, (s, v) => s.Dossier.Words.OfThe = v)
            .Text(11487, 5, "DS:2cdf In", s => s.Dossier.Words.In, (s, v) => s.Dossier.Words.In = v)
            .Text(11492, 5, "DS:2ce4 On", s => s.Dossier.Words.On, (s, v) => s.Dossier.Words.On = v)
            .Text(11499, 2, "DS:2ceb End", s => s.Dossier.Words.End, (s, v) => s.Dossier.Words.End = v)
            .Text(12121, 8, "DS:2f59 AgentPlaceholder", s => s.Dossier.Names.AgentPlaceholder, (s, v) => s.Dossier.Names.AgentPlaceholder = v)
            .Text(13417, 2, "DS:3469 Space", s => s.Dossier.Names.Space, (s, v) => s.Dossier.Names.Space = v);
        // Each TextTable call gives its start offset in decimal and again in hex in its label,
        // just as the single texts do, so 9666 goes with DS:25c2. MonthNames starts 26 bytes
        // before PlotPrefix at 9692 and fills Words.MonthNames, while the other Words entries are
        // single texts.
        TextTable(layout, 9666, "DS:25c2 MonthNames", MonthNamesTexts, s => s.Dossier.Words.MonthNames);
        // RankNames at 10790 (DS:2a26) starts 32 bytes before the first ClueLabels table at 10822.
        TextTable(layout, 10790, "DS:2a26 RankNames", RankNamesTexts, s => s.Dossier.RankNames);
        // ClueMethods starts at 11136, one byte past the end of NoneRelated (11127 + 8 = 11135),
        // and lies below ClueTag at 11178.
        TextTable(layout, 11136, "DS:2b80 ClueMethods", ClueMethodsTexts, s => s.Dossier.ClueMethods);
        // ActivityPhrases at 9538 is the lowest offset in the method, 128 bytes below MonthNames
        // at 9666, which shows that the tables are listed here by the object they fill and not by
        // address.
        TextTable(layout, 9538, "DS:2542 ActivityPhrases", ActivityPhrasesTexts, s => s.Dossier.ActivityPhrases);
        // ClueTokens at 11196 starts 11 bytes after ClueTag ends (11178 + 7 = 11185) and 10 bytes
        // before ActivityPeriod at 11206.
        TextTable(layout, 11196, "DS:2bbc ClueTokens", ClueTokensTexts, s => s.Dossier.ClueTokens);
        // Surnames at 13676 lies 128 bytes above FirstNames1 at 13548 and 128 bytes below
        // MasterPlan at 13804. Together with AgentPlaceholder and Names.Space, these three tables
        // are what fill Dossier.Names.
        TextTable(layout, 13676, "DS:356c Surnames", SurnamesTexts, s => s.Dossier.Names.Surnames);
        // FirstNames0 starts one byte past Names.Space (13417 + 2 = 13419). Its selector indexes
        // Names.FirstNames, and with the next call also using index 1, that collection needs at
        // least two elements whenever the selectors run.
        TextTable(layout, 13420, "DS:346c FirstNames0", FirstNames0Texts, s => s.Dossier.Names.FirstNames[0]);
        // FirstNames1 starts at 13420 + 128 = 13548, which in hex is 0x346c + 0x80 = 0x34ec.
        TextTable(layout, 13548, "DS:34ec FirstNames1", FirstNames1Texts, s => s.Dossier.Names.FirstNames[1]);
        // Each of the eight ClueLabels calls fills one index of Dossier.ClueLabels, from 0 through
        // 7, and table i starts at 10822 + 16 × i. For example, index 3 starts at 10822 + 48 =
        // 10870, which is DS:2a76. Moving one of these tables means changing both its decimal
        // offset and its hex label and keeping the 16-byte step to its neighbours.
        TextTable(layout, 10822, "DS:2a46 ClueLabels0", ClueLabels0Texts, s => s.Dossier.ClueLabels[0]);
        // Index 1: 10822 + 16 = 10838, which is 0x2a46 + 0x10 = 0x2a56.
        TextTable(layout, 10838, "DS:2a56 ClueLabels1", ClueLabels1Texts, s => s.Dossier.ClueLabels[1]);
        // Index 2: 10822 + 32 = 10854 (DS:2a66).
        TextTable(layout, 10854, "DS:2a66 ClueLabels2", ClueLabels2Texts, s => s.Dossier.ClueLabels[2]);
        TextTable(layout, 10870, "DS:2a76 ClueLabels3", ClueLabels3Texts, s => s.Dossier.ClueLabels[3]);
        // Index 4: 10822 + 64 = 10886 (DS:2a86).
        TextTable(layout, 10886, "DS:2a86 ClueLabels4", ClueLabels4Texts, s => s.Dossier.ClueLabels[4]);
        // Index 5: 10822 + 80 = 10902 (DS:2a96).
        TextTable(layout, 10902, "DS:2a96 ClueLabels5", ClueLabels5Texts, s => s.Dossier.ClueLabels[5]);
        // Index 6: 10822 + 96 = 10918 (DS:2aa6).
        TextTable(layout, 10918, "DS:2aa6 ClueLabels6", ClueLabels6Texts, s => s.Dossier.ClueLabels[6]);
        // Index 7 is the last one bound: 10822 + 112 = 10934 (DS:2ab6). The next registered offset
        // above it is ClueTitle at 11079.
        TextTable(layout, 10934, "DS:2ab6 ClueLabels7", ClueLabels7Texts, s => s.Dossier.ClueLabels[7]);
    }
}
