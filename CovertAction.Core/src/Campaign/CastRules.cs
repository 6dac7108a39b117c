using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;

/// <summary>Person and cast bookkeeping: adding and releasing persons,
/// losing knowledge of an identity, and choosing whom to spring.</summary>
public static class CastRules
{
    public const int MastermindSlot = 0;           // the master always keeps slot 0
    public const short Arrested = -1;              // alert level: under arrest

    // knowledge kind bits
    public const short KnownPhoto = 1, KnownSelected = 1 << 6, KnownPhotoLost = 1 << 7;
    // role bits naming a person's part in the mission
    public const short CastMemberBits = 0x7fff;
    public const short CastMastermind = 1 << 8;    // marks the mastermind's cast entry
    public const short ChronPending = 999;
    public const short FreeClue = -1;

    /// <summary>CS::NewCitizen (non-fancy): reuses an existing person of the
    /// organization in the city, or fills an unused slot; the mastermind's
    /// organization and city take slot 0.</summary>
    public static int FindOrAddPersonQuiet(CampaignState state, int org, int city, int bits)
    {
        // An existing person of the same organization in the same city is reused and only gains
        // the role bits.
        for (int i = 0; i < state.Nperson; i++)
        {
            Records.Person candidate = state.Ps[i];
            if (candidate.Org != org || candidate.Loc != city) continue;
            candidate.Role |= (short)bits;
            return i;
        }
        int person;
        // Draws until a slot other than 0 with face 0 turns up; with no such slot in 1-63 this
        // never ends.
        do person = GameLibrary.RandomBelow(state.Random, CampaignState.PersonCount);
        while (state.Ps[person].Face != 0 || person == MastermindSlot);
        // The mastermind's organization and city always land in slot 0, whatever the draw picked.
        if (org == state.Pl.BigOrg && city == state.Pl.BigLoc) person = MastermindSlot;
        // Bits 0 returns -1 only after the draw, so such a call still advances the random
        // sequence.
        if (bits == 0) return -1;

        var fresh = state.Ps[person];
        fresh.Org = (short)org;
        fresh.Loc = (short)city;
        fresh.Clues = person != MastermindSlot ? (short)0 : state.Pl.Clues;
        fresh.Role = (short)bits;
        fresh.Rknown = 0;
        fresh.Intel = 0;
        if (person != MastermindSlot)
        {
            // Adding one keeps the face nonzero for a non-negative draw, since face 0 marks a free
            // slot. Bit 0 picks the first-name list in AppendFullName.
            fresh.Face = (short)(GameLibrary.RandomBelow(state.Random, 32766) + 1);
            if (GameLibrary.RandomBelow(state.Random, 3) == 0) fresh.Face |= 1;
        }
        else fresh.Face = state.Pl.BigFace;
        fresh.Alert = 0;
        return person;
    }

    /// <summary>CS::DeletePerson: a person with no mission role leaves play.</summary>
    public static void ReleasePerson(CampaignState state, int person)
    {
        Records.Person victim = state.Ps[person];
        if ((victim.Role & CastMemberBits) != 0) return; // no one in the cast leaves play
        // Face 0 frees the slot for FindOrAddPersonQuiet; org and city -1 keep the reuse scan from
        // matching it.
        victim.Face = 0;
        victim.Org = FreeClue;
        victim.Loc = FreeClue;
        victim.Clues = 0;
    }

    /// <summary>CS::ClearPersonKnowledge wipes the knowledge selected in
    /// <c>kind</c> from a person and their cast entries, halving their
    /// intel, and frees the clues of that kind about them. A cleared
    /// photograph is remembered as lost.</summary>
    public static void ClearPersonKnowledge(CampaignState state, int person, int kind)
    {
        Records.Person subject = state.Ps[person];
        subject.Clues &= (short)~kind;
        // Intel halves toward zero, so 5 becomes 2.
        subject.Intel = (short)(subject.Intel / 2);
        if (kind == KnownPhoto) subject.Clues |= KnownPhotoLost;
        // A cast entry behind several events is halved once per event.
        for (int i = 0; i < state.NEVENT; i++)
        {
            sbyte member = state.Ev[i].Act;
            if (PersonOfCastMember(state, member) != person) continue;
            state.Ac[member].Clued &= (short)~kind;
            state.Ac2[member].Intel = (short)(state.Ac2[member].Intel / 2);
        }
        for (int i = 0; i < CampaignState.ClueCount; i++)
        {
            Records.Clue clue = state.Cl[i];
            // Only clues whose high byte equals kind exactly are freed.
            if (PersonOfCastMember(state, clue.Act) == person && (clue.Info1 >> 8 == kind))
                clue.Act = FreeClue;
        }
    }

    /// <summary>The person behind a cast entry, or -1 for none.</summary>
    internal static int PersonOfCastMember(CampaignState state, int member) =>
        member != FreeClue ? state.Ac[member].Who : -1;

    /// <summary>CS::SelectPerson: notes the person behind the mastermind's
    /// cast entry; on harder levels an arrested, unselected person may be
    /// sprung while that one is still free.</summary>
    public static bool TrySelectPerson(CampaignState state, int person)
    {
        // The last flagged entry below the boundary wins; with none, FlaggedCastPerson keeps its
        // old value.
        for (int k = 0; k < state.NACTIVITY - state.Diff * 4; k++)
            if ((state.Ac[k].Status & CastMastermind) != 0) state.FlaggedCastPerson = state.Ac[k].Who;
        Records.Person chosen = state.Ps[person];
        // Diff 1 or less never springs anyone. The draw happens only once someone was excluded,
        // and then the chance is Diff in 8.
        if ((state.ExcludedPerson == -1 || GameLibrary.RandomBelow(state.Random, 8) < state.Diff)
            && state.Diff > 1 && chosen.Alert == Arrested && (chosen.Clues & CastRules.KnownSelected) == 0
            && state.Ps[state.FlaggedCastPerson].Alert != Arrested)
        {
            state.ExcludedPerson = (short)person;
            state.Sprung = (short)person;
            return true;
        }
        return false;
    }

    /// <summary>Sets every event's schedule to pending.</summary>
    public static void ClearEventSteps(CampaignState state)
    {
        for (int i = 0; i < state.NEVENT; i++)
            state.Ev[i].Chron = ChronPending;
    }
}
