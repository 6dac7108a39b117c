using CovertAction.Core.Campaign;
using CovertAction.Core.Shared;

namespace CovertAction.Presentation.Game;

// Wiring of the campaign state to the shared library routines for building types, links and the
// clues of links.
internal static class BuildingGlue
{
    internal static int AppendBuildingType(CampaignState state, int city, int org)
    {
        return CampaignLibrary.AppendBuildingType(state.Txt, state.BuildingKinds,
            (c, o) => WorldRules.OrgPresence(state, c, o), city, org);
    }

    internal static int FindOrAddLink(CampaignState state, int org, int city, int flags)
    {
        // The link count AddLink returns is stored back into Nloc.
        int result = CampaignLibrary.AddLink(state.Lc, state.Ct, state.Nloc, org, city, flags, out int linkCount);
        state.Nloc = (short)linkCount;
        return result;
    }

    // The ClueDetailOf of SCREENS.C; link being -1 reads the special link's clue byte.
    internal static int LinkClues(CampaignState state, int link)
        => link == -1 ? state.Ps[63].Role & 255 : state.Lc[link].Clues & 255;
}
