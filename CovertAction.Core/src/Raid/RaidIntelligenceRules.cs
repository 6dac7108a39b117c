namespace CovertAction.Core.Raid;

using Msc;
using Records;
using Shared;

/// <summary>How present each organisation is in a city, and whether an organisation could plausibly
/// be in a city, from climate distances.</summary>
public static class RaidIntelligenceRules
{
    // Presence tops out at five.
    private const int MaxPresence = 5;

    /// <summary>How strongly an org is present in a town: the town's police against the climate
    /// distance, scaled by the org's size over its covertness, capped at five. The player's big target
    /// always shows 1, and on the easiest level city 1 shows the org of the first active person.</summary>
    public static int OrgPresenceInCity(RaidState state, int city, int org)
    {
        var cityRecord = state.Ct[city];
        var orgRecord = state.Org[org];
        var distance = GameLibrary.KeyDistance(cityRecord.Climate, orgRecord.Climate);
        // With Police 2, Size 3 and distance 1 this is 6*3/2=9. A result of 0 skips scaling.
        var presence = C16.Div(C16.Int((cityRecord.Police + 4) * orgRecord.Size), C16.Int(distance + 1));
        if (presence > 0)
        {
            C16.Div(C16.Int(60 * presence), orgRecord.Covert);
            // With Covert 4: 6*9/4+1=14, which is capped to 5.
            presence = C16.Int(C16.Div(C16.Int(6 * presence), orgRecord.Covert) + 1);
            if (presence > MaxPresence)
            {
                presence = MaxPresence;
            }
        }

        if (city == state.Pl.BigLoc && org == state.Pl.BigOrg)
        {
            // The big target is forced to exactly 1, even when its presence was higher.
            presence = 1;
        }

        // This applies only when nothing else gave a positive presence.
        if (presence <= 0 && state.Diff == 0 && city == 1 && state.Ps[state.Ac[0].Who].Org == org)
        {
            presence = 1;
        }

        return presence;
    }

    /// <summary>Whether an org is plausible in a town: its climate distance to the town plus one and a
    /// half times its distance to the other org must stay under four times the other org's presence
    /// there plus sixteen.</summary>
    public static bool OrgPlausibleInCity(RaidState state, int org, int otherOrg, int city)
    {
        var climate = state.Org[org].Climate;
        var weighted = C16.Int(GameLibrary.KeyDistance(climate, state.Ct[city].Climate) +
                               C16.Div(C16.Int(GameLibrary.KeyDistance(climate, state.Org[otherOrg].Climate) * 3), 2));
        return C16.Int((OrgPresenceInCity(state, city, otherOrg) * 4) + 16) > weighted;
    }
}
