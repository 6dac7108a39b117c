using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;

/// <summary>The archive's clue subjects: the recognizable targets a piece
/// of intelligence can name, with their per-kind counting and their wording
/// in the team's own screen text.</summary>
public static class ClueRules
{
    // what an intelligence clue's recognizable target can be
    public const int SubjectFace = 1, SubjectName = 2, SubjectOrg = 4, SubjectCity = 8, SubjectCastMember = 16;

    /// <summary>CS::MakeClue's per-kind counting: names the recognizable
    /// target, counting its cities or organizations for the record.</summary>
    public static int MakeClueSubject(CampaignState state, int slot, int kind)
    {
        // The clue's activity must be a valid cast index, because its person is looked up before
        // the kind is checked.
        short activity = state.Cl[slot].Act;
        short person = state.Ac[activity].Who;
        switch (kind)
        {
            case SubjectCity:
                short city = state.Ps[person].Loc;
                state.Active[city]++;
                // Kind goes in the high byte and the index in the low byte, so indexes must stay
                // under 256. SubjectOrg with organization 3 gives 0x403.
                return (kind << 8) + city;
            case SubjectOrg:
                short org = state.Ps[person].Org;
                // Also marks the organization as discovered and appends its name to the text
                // buffer.
                state.OrgCounters[org]++;
                state.Orgs[org].Clues |= 1;
                state.Txt.Text += state.Orgs[org].Name;
                return (kind << 8) + org;
            case SubjectName:
            case SubjectFace:
                return (kind << 8) + person;
            case SubjectCastMember:
                // Stores the cast entry index, not the person.
                return activity + (kind << 8);
            default:
                return kind;
        }
    }

}
