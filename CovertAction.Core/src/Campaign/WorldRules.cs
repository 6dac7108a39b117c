using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using static System.Math;

namespace CovertAction.Core.Campaign;

/// <summary>
/// The world half of CA.C: how close two places of a grid are, where an
/// organisation has a presence, how suspicion spreads, and who may build where.
/// </summary>
public static class WorldRules
{
    /// <summary>
    /// The cap on OrgPresence.
    /// </summary>
    private const int StrongestPresence = 5;

    /// <summary>
    /// How far apart two places of the grid are -- CA.C position_to_position:
    /// twice the longer run plus the shorter one.
    /// </summary>
    public static int MapDistance(int posA, int posB)
    {
        int columns = Abs(Column(posA) - Column(posB));
        int rows = Abs(Row(posA) - Row(posB));
        // The longer run counts double. Column 1 row 2 against column 4 row 3 gives 2*3 + 1 = 7.
        // Bits above the low byte are ignored.
        return columns <= rows ? 2 * rows + columns : 2 * columns + rows;
    }

    /// <summary>The low four bits of a position.</summary>
    private static int Column(int position) => position & 15;

    /// <summary>The next four bits of a position.</summary>
    private static int Row(int position) => (position & 240) >> 4;

    /// <summary>
    /// Whether an organisation may put a building up in a city
    /// (CA.C BUILD_ORG's condition).
    /// </summary>
    public static bool BuildingPlausible(CampaignState state, int orgA, int orgB, int city)
    {
        short orgAClimate = state.Orgs[orgA].Climate;

        // The org-to-org distance is weighted by 3/2 with integer division, so 5 counts as 7.
        int distance = MapDistance(orgAClimate, state.Ct[city].Climate)
            + MapDistance(orgAClimate, state.Orgs[orgB].Climate) * 3 / 2;

        // Each presence step allows 4 more distance. With no presence the distance must be below
        // 16.
        return OrgPresence(state, city, orgB) * 4 + 16 > distance;
    }

    /// <summary>
    /// How strongly one organisation is present in one city, 0 for none at all
    /// and thereafter 1 to <see cref="StrongestPresence"/> (CA.C CITY_ORG_CONNECT).
    /// </summary>
    public static int OrgPresence(CampaignState state, int city, int org)
    {
        var c = state.Ct[city];
        var o = state.Orgs[org];

        // (police + 4) * size over distance + 1. A city on the org's own climate divides by 1.
        int presence = C16.Div(
            C16.Int((c.Police + 4) * o.Size), (short)(MapDistance(c.Climate, o.Climate) + 1));

        if (presence > 0)
        {
            C16.Div(C16.Int(60 * presence), o.Covert);
            // The result is scaled by covertness, then 1 is added so that any positive result is
            // at least 1.
            presence = C16.Div(C16.Int(6 * presence), o.Covert) + 1;

            if (presence > StrongestPresence) presence = StrongestPresence;
        }

        // Everyone has some force at their headquarters.
        if (city == state.Pl.BigLoc && org == state.Pl.BigOrg) presence = 1;

        // And on the easiest level, the first cast member's organisation in city 1.
        if (presence <= 0 && state.Diff == 0 && city == 1 && state.Ps[state.Ac[0].Who].Org == org)
            presence = 1;

        return presence;
    }

    /// <summary>Someone is sneaking around: leak alert to everyone watching,
    /// scaled down with how far apart they are.</summary>
    public static void RaiseSuspicion(CampaignState state, int org, int city, int amount)
    {
        // A zero or negative amount changes nothing, not even Alerted.
        if (amount <= 0) return;

        // Halved with integer division, so 5 adds 2.
        state.Alerted += (short)(amount / 2);

        for (int p = 0; p < state.Nperson; p++)
        {
            var person = state.Ps[p];
            if (person.Face != 0 && person.Alert >= 0)
            {
                int orgDistance = MapDistance(state.Orgs[org].Climate, state.Orgs[person.Org].Climate);
                int cityDistance = MapDistance(state.Ct[city].Climate, state.Ct[person.Loc].Climate);

                // ((orgDistance + 4) * (cityDistance + 2) << 8) / (amount + 1). At both distances
                // 0 and amount 7 this is 2048 / 8 = 256.
                short raise = C16.Int(C16.LDiv(
                    C16.Int((orgDistance + 4) * (cityDistance + 2)) << 8,
                    C16.Int(amount + 1)));

                // 2500 / 256 adds 9. Farther people get a larger divisor and a smaller rise.
                person.Alert += C16.Div(2500, raise);
            }
        }
    }
}
