/*
 * Lays out a new case. LayOutCase repeats whole attempts until one fits. Each attempt clears every
 * person slot, picks the plot organisations and cities (TheOrgF, TheOrg1, TheOrg2, TheCity1,
 * TheCity2, TheCityF), jitters eastern climates, then places each cast activity through
 * PlaceCastMember. PlaceCastMember rolls places with ChoosePlace and claims person slots with
 * FindOrCreatePerson. BuildingLevel, built from city police, organisation size and covert value
 * and their climate key distance, gates almost every choice. All rolls use state.Random, and a
 * tries counter that reaching 999 marks a search as failed. LinkOrganisations and AddRedHerrings
 * add location links and decoy activities to a laid-out case.
 */
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using static CovertAction.Core.Shared.GameLibrary;

namespace CovertAction.Core.Final;

public static class CaseSetup
{
    /// <summary>
    /// Retry cap for the searches: a tries count at or above it means failure. It is also used as a
    /// far start value for least-distance tracking and as the reset value of event chrons.
    /// </summary>
    private const int MaxTries = 999;
    /// <summary>
    /// Largest key distance allowed between a rolled organisation and TheOrg1 in ChoosePlace, and
    /// between TheCity2 and TheCity1. It is also the span of organisations rolled for red herrings,
    /// which gives indices 4..15.
    /// </summary>
    private const int OrgReach = 12;
    /// <summary>
    /// ChoosePlace rejects organisations whose climate low nibble is this value or less.
    /// LinkOrganisations starts its per-city organisation scan at this index.
    /// </summary>
    private const int WesternmostOrgColumn = 4;

    /// <summary>
    /// Minimum key distance between a rolled city and TheCity1, and a threshold in several plot
    /// searches.
    /// </summary>
    private const int CityDistance = 8;

    /// <summary>
    /// Organisation index treated as the player's own side. It is never picked as a plot
    /// organisation, and several distances are measured from it.
    /// </summary>
    private const int OwnSide = 1;

    private const int LargestBuilding = 5;

    /// <summary>
    /// Bit 0 of Face. About one new face in three gets it, and Female placements clear it.
    /// </summary>
    private const short MaleBit = 1;

    private const int NoPerson = -1;

    /// <summary>Random integer in [0, limit).</summary>
    public static int Random(FinalState state, int limit) => RandomBelow(state.Random, limit);

    /// <summary>Size of a building: a measure of the access an organisation has to a city (0..5).</summary>
    public static int BuildingLevel(FinalState state, int cityNo, int orgNo)
    {
        City cp = state.Ct[cityNo];
        Org op = state.Org[orgNo];
        int dist = KeyDistance(cp.Climate, op.Climate);
        // Worked example: police 2, size 3, key distance 2 gives (2+4)*3/(2+1) = 6.
        int buildLevel = C16.Div(C16.Int((cp.Police + 4) * op.Size), C16.Int(dist + 1));
        if (buildLevel > 0)
        {
            _ = C16.Div(C16.Int(buildLevel * 60), op.Covert);
            // Continuing the example with Covert 9: 6*6/9+1 = 5, then capped at LargestBuilding. A
            // positive raw level therefore always ends as at least 1.
            int quotient = C16.Div(C16.Int(buildLevel * 6), op.Covert) + 1;
            buildLevel = quotient <= LargestBuilding ? quotient : LargestBuilding;
        }

        // The mastermind's own organisation and city always get level 1, whatever the formula
        // gives, even when the formula gives a larger level.
        if (cityNo == state.Pl.BigLoc && orgNo == state.Pl.BigOrg)
        {
            buildLevel = 1;
        }

        // On difficulty 0, city 1 gets a building for the organisation of activity 0's person,
        // which matches PlaceCastMember pinning cast member 0 to city 1.
        if (buildLevel <= 0 && state.Diff == 0 && cityNo == 1 && state.Ac[0].Who >= 0
            && state.Ps[state.Ac[0].Who].Org == orgNo)
        {
            buildLevel = 1;
        }

        return buildLevel;
    }

    /// <summary>Whether an organisation can reach a city.</summary>
    public static bool OrgReachesCity(FinalState state, int fromOrg, int targetOrg, int targetCity)
    {
        Org op2 = state.Org[fromOrg];
        // Distance between the organisations counts one and a half times, with integer division (5
        // becomes 7), plus the distance from fromOrg to the city.
        int reachDist1 = KeyDistance(op2.Climate, state.Org[targetOrg].Climate) * 3 / 2
            + KeyDistance(op2.Climate, state.Ct[targetCity].Climate);
        // Each building level adds 4 to a base reach of 16; for example, level 2 reaches any
        // combined distance below 24.
        return BuildingLevel(state, targetCity, targetOrg) * 4 + 16 > reachDist1;
    }

    /// <summary>Finds the person of an organisation in a city, creating a new one if there is none, and ORs in the
    /// cast bits; returns -1 if there is no person and no cast.</summary>
    public static int FindOrCreatePerson(FinalState state, int personOrg, int personCity, int castBits)
    {
        // The first match has castBits ORed into its Role. With castBits 0 this changes nothing,
        // so a call with 0 acts as a pure lookup.
        for (int person = 0; person < state.Nperson; ++person)
        {
            if (state.Ps[person].Org == personOrg && state.Ps[person].Loc == personCity)
            {
                state.Ps[person].Role |= (short)castBits;
                return person;
            }
        }

        // Rolls a free slot in 1..63 (Face 0 marks a free slot), keeping slot 0 for the
        // mastermind. The roll happens before the castBits check, so a lookup that finds nobody
        // still draws from the random stream.
        int slot;
        do
        {
            slot = Random(state, 64);
        }
        while (state.Ps[slot].Face != 0 || slot == 0);

        if (personOrg == state.Pl.BigOrg && personCity == state.Pl.BigLoc)
        {
            slot = 0;
        }

        // A lookup that found nobody creates nothing.
        if (castBits == 0)
        {
            return NoPerson;
        }

        Person np = state.Ps[slot];
        np.Org = (short)personOrg;
        np.Loc = (short)personCity;
        np.Clues = slot != 0 ? (short)0 : state.Pl.Clues; // unknown to the agent unless it is the mastermind
        np.Role = (short)castBits;
        np.Rknown = 0;
        np.Intel = 0;
        if (slot != 0)
        {
            // Face is 1..32766 and therefore nonzero, which marks the slot as used before MaleBit
            // may be added.
            np.Face = (short)(Random(state, 32766) + 1);
            if (Random(state, 3) == 0)
            {
                np.Face |= MaleBit;
            }
        }
        else
        {
            np.Face = state.Pl.BigFace;
        }

        np.Alert = 0;
        return slot;
    }

    /// <summary>Tries to place a cast character, choosing an organisation and city by roll; returns whether a
    /// suitable place was found.</summary>
    public static bool PlaceCastMember(FinalState state, int castMember)
    {
        Activity ap = state.Ac[castMember];
        CastPlacement placement = (CastPlacement)ap.Status; // ap.Status carries the placement options
        // The role bit is this activity's index, so each cast member owns one bit of Role and
        // Rknown.
        short roleBit = C16.Shl((short)1, castMember);
        int tries = 0;
        int person;
        int placeOrg;
        int placeCity;
        do
        {
            // Each outer attempt rerolls the key and clears clue progress and intel before
            // choosing a new place.
            ap.Key = (short)Random(state, 32767);
            ap.Clued = 0;
            state.Ac2[castMember].Chron = -1;
            state.Ac2[castMember].Intel = 0;
            while (true)
            {
                (placeOrg, placeCity) = ChoosePlace(state, placement, ref tries);
                // A place without a building is rerolled. Once tries reaches MaxTries it is kept
                // anyway, and the tries < MaxTries check below then skips the placement.
                if (BuildingLevel(state, placeCity, placeOrg) == 0 && ++tries < MaxTries)
                {
                    continue;
                }

                // The mastermind always goes to BigOrg/BigLoc, while every other cast member
                // rerolls away from that place.
                if (placement.HasFlag(CastPlacement.Mastermind))
                {
                    placeOrg = state.Pl.BigOrg;
                    placeCity = state.Pl.BigLoc;
                }
                else if (placeOrg == state.Pl.BigOrg && placeCity == state.Pl.BigLoc && ++tries < MaxTries)
                {
                    continue;
                }

                if (state.Diff == 0 && castMember == 0)
                {
                    placeCity = 1;
                }

                // Lookup only. The place is accepted if it is empty or its person holds no role
                // yet, so two cast members never share a person unless tries run out.
                person = FindOrCreatePerson(state, placeOrg, placeCity, 0);
                if (person == NoPerson || state.Ps[person].Role == 0)
                {
                    break;
                }

                if (++tries >= MaxTries)
                {
                    break;
                }
            }

            if (tries < MaxTries)
            {
                // Now creates or claims the person and sets this member's role bit. A non-zero bit
                // keeps the call from returning -1.
                person = FindOrCreatePerson(state, placeOrg, placeCity, roleBit);
                // If the mastermind is already clued to the agent, its role counts as known at
                // once.
                if (placement.HasFlag(CastPlacement.Mastermind) && state.Ps[person].Clues != 0)
                {
                    state.Ps[person].Rknown |= roleBit;
                }

                // An alerted person (negative Alert) gives the role back, and the do-while starts
                // a new outer attempt.
                if (state.Ps[person].Alert < 0)
                {
                    state.Ps[person].Role &= (short)~roleBit;
                }
            }
        }
        while (person != NoPerson && state.Ps[person].Alert < 0 && ++tries < MaxTries);
        // If tries ran out, person may come from the lookup at 242, which can be -1.
        ap.Who = (short)person;

        if (person != NoPerson && placement.HasFlag(CastPlacement.Female))
        {
            state.Ps[person].Face &= ~MaleBit;
        }

        // False after the cap is reached. LayOutCase then counts the whole case as not fitting.
        return tries < MaxTries;
    }

    /// <summary>Chooses an organisation and a city for an activity's place, rolling each missing one.</summary>
    private static (int Org, int City) ChoosePlace(FinalState state, CastPlacement placement, ref int tries)
    {
        // When several flags are set, Org2 overrides Org1, which overrides OrgF.
        int placeOrg = -1;
        if (placement.HasFlag(CastPlacement.OrgF))
        {
            placeOrg = state.TheOrgF;
        }

        if (placement.HasFlag(CastPlacement.Org1))
        {
            placeOrg = state.TheOrg1;
        }

        if (placement.HasFlag(CastPlacement.Org2))
        {
            placeOrg = state.TheOrg2;
        }

        // Rolls 1..15 until an organisation is within OrgReach of TheOrg1, lies east of column 4
        // and is not the own side. If tries runs out, the last roll is kept.
        if (placeOrg == -1)
        {
            do
            {
                placeOrg = Random(state, 15) + 1;
            }
            while ((KeyDistance(state.Org[placeOrg].Climate, state.Org[state.TheOrg1].Climate) > OrgReach
                    || (state.Org[placeOrg].Climate & 15) <= WesternmostOrgColumn
                    || placeOrg == OwnSide) && ++tries < MaxTries);
        }

        // For cities the order is reversed: CityF overrides City2, which overrides City1.
        int placeCity = -1;
        if (placement.HasFlag(CastPlacement.City1))
        {
            placeCity = state.TheCity1;
        }

        if (placement.HasFlag(CastPlacement.City2))
        {
            placeCity = state.TheCity2;
        }

        if (placement.HasFlag(CastPlacement.CityF))
        {
            placeCity = state.TheCityF;
        }

        // Rolls 0..15 until a city is at least CityDistance from TheCity1 and placeOrg has a
        // building there. The tries counter is shared with the caller through ref.
        if (placeCity == -1)
        {
            do
            {
                placeCity = Random(state, 16);
            }
            while ((KeyDistance(state.Ct[placeCity].Climate, state.Ct[state.TheCity1].Climate) < CityDistance
                    || BuildingLevel(state, placeCity, placeOrg) == 0) && ++tries < MaxTries);
        }

        return (placeOrg, placeCity);
    }

    /// <summary>Packs a mastermind-look table into a character's look fields.</summary>
    public static short PackMastermindLook(FinalState state, int n)
    {
        short[] p = state.MastermindLooks[n];
        // Worked example: p0=1, p1=1, p6=0 gives 2+0-1+1 = 2. Each of p2..p5, minus one, then
        // fills a 3-bit field at bits 4, 7, 10 and 13; p2=3 adds 2<<4 = 32.
        int result = (p[1] << 1) + (p[6] << 2) - p[0] + 1;
        for (int j = 0; j < 4; j++)
        {
            result += (p[2 + j] - 1) << ((3 * j) + 4);
        }

        return (short)result;
    }

    /// <summary>Lays out an entire new adventure.
    /// <para>
    /// <see cref="OriginalBehaviour.FixCaseLayOutDrift"/> restores each organisation's climate before the following
    /// attempt lays the case out again.
    /// </para></summary>
    public static void LayOutCase(
        FinalState state, OriginalBehaviour? behaviour = null, int attemptLimit = int.MaxValue)
    {
        // Detaches every clue from its activity before the new layout.
        foreach (Clue cp in state.Cl)
        {
            cp.Act = -1;
        }

        Array.Fill(state.OrgCounters, (short)2);
        Array.Fill(state.Active, (short)2);
        state.Doubles = 0;
        // Sets up to Diff random bits among 16. Repeated rolls land on the same bit, so fewer bits
        // may end up set.
        for (int i = 0; i < state.Diff; ++i)
        {
            state.Doubles |= (short)(1 << Random(state, 16));
        }

        state.Doubles &= unchecked((short)~(1 << 1));

        // The snapshot is taken once, before any attempt, because MoveEasternOrganisations alters
        // climates within every attempt.
        short[]? climates = behaviour?.FixCaseLayOutDrift == true
            ? state.Org.Select(organisation => organisation.Climate).ToArray()
            : null;
        // Runs one layout attempt and returns true when the attempt failed.
        bool CaseDoesNotFit()
        {
            if (climates is not null)
            {
                for (int i = 0; i < climates.Length; ++i)
                {
                    state.Org[i].Climate = climates[i];
                }
            }

            ClearPersons(state);
            // A failed plot search ends the attempt before any climate move or placement.
            int tries = ChoosePlotOrgsAndCities(state);
            if (tries >= MaxTries)
            {
                return true;
            }

            MoveEasternOrganisations(state);
            for (int i = 0; i < state.NACTIVITY; ++i) // lay out the regular cast
            {
                // A failed placement pushes tries past the cap, but the remaining members are
                // still placed in this attempt.
                tries += PlaceCastMember(state, i) ? 0 : MaxTries;
            }

            return tries >= MaxTries;
        }

        // The default limit makes the retry loop effectively unbounded, and SetChron runs only
        // after a successful attempt.
        for (int attempt = 1; ; attempt++)
        {
            if (attempt > attemptLimit)
            {
                throw new InvalidOperationException($"the case is not laid out after {attemptLimit} attempts");
            }

            if (!CaseDoesNotFit())
            {
                break;
            }
        }

        SetChron(state);
    }

    /// <summary>Resets all persons, the chron time and the mac guffin for a new case.</summary>
    private static void ClearPersons(FinalState state)
    {
        foreach (Person person in state.Ps)
        {
            person.Org = -1;
            person.Face = 0;
            person.Clues = 0;
            person.Alert = 0;
        }

        // Sets Nperson to 64 so that FindOrCreatePerson scans every slot.
        state.Nperson = 64;
        state.ChronTime = 99;
        state.MacGuffin = -1;
        int ev = -1; // runs ev up to the terminating event
        while ((byte)state.Ev[++ev].Act != 255)
        {
        }
    }

    /// <summary>Chooses the organisations and cities for the story plot.</summary>
    private static int ChoosePlotOrgsAndCities(FinalState state)
    {
        int Distance(int a, int b) => KeyDistance(state.Org[a].Climate, state.Org[b].Climate);
        int CityFromOrgDistance(int org, int city) => KeyDistance(state.Org[org].Climate, state.Ct[city].Climate);
        bool East(int org) => (state.Org[org].Climate & 15) > 4;

        // One tries counter covers all six searches, so the budget is shared. Once it is spent,
        // each later search makes a single roll and keeps it.
        int tries = 0;
        do
        {
            state.TheOrgF = (short)(Random(state, 15) + 1);
            if (Distance(OwnSide, state.TheOrgF) <= 10 && state.TheOrgF != OwnSide)
            {
                break;
            }
        }
        while (++tries < MaxTries);

        do
        {
            // TheOrg1 must be far from the own side, near the mastermind's organisation, and east,
            // meaning its climate low nibble is above 4.
            state.TheOrg1 = (short)(Random(state, 15) + 1);
            if (Distance(OwnSide, state.TheOrg1) >= CityDistance
                && Distance(state.Pl.BigOrg, state.TheOrg1) <= CityDistance && East(state.TheOrg1))
            {
                break;
            }
        }
        while (++tries < MaxTries);

        do
        {
            state.TheOrg2 = (short)(Random(state, 15) + 1);
            if (Distance(state.TheOrg1, state.TheOrg2) <= CityDistance && East(state.TheOrg2))
            {
                break;
            }
        }
        while (++tries < MaxTries);

        do
        {
            // TheCity1 must be far from the own side, hold a TheOrg1 building, and not be the
            // mastermind's city.
            state.TheCity1 = (short)Random(state, 16);
            if (CityFromOrgDistance(OwnSide, state.TheCity1) >= CityDistance
                && BuildingLevel(state, state.TheCity1, state.TheOrg1) != 0 && state.Pl.BigLoc != state.TheCity1)
            {
                break;
            }
        }
        while (++tries < MaxTries);

        do
        {
            state.TheCity2 = (short)Random(state, 16);
            if (KeyDistance(state.Ct[state.TheCity1].Climate, state.Ct[state.TheCity2].Climate) <= OrgReach
                && BuildingLevel(state, state.TheCity2, state.TheOrg2) != 0 && state.Pl.BigLoc != state.TheCity2)
            {
                break;
            }
        }
        while (++tries < MaxTries);

        do
        {
            // TheCityF lies near the own side and must hold a TheOrgF building.
            state.TheCityF = (short)Random(state, 16);
            if (CityFromOrgDistance(OwnSide, state.TheCityF) <= 10 && BuildingLevel(state, state.TheCityF, state.TheOrgF) != 0)
            {
                break;
            }
        }
        while (++tries < MaxTries);

        // The returned total signals failure when it is at or above MaxTries.
        return tries;
    }

    /// <summary>Shifts the climate of organisations in the east by a small random amount.</summary>
    private static void MoveEasternOrganisations(FinalState state)
    {
        foreach (Org orgp in state.Org)
        {
            // Only organisations whose low nibble is above 7 move. Both nibbles shift by -2..+2,
            // clamped to 0..15; for example, climate 0x3A can become 0x18 through 0x5C.
            int newDig = orgp.Climate & 15;
            if (newDig > 7)
            {
                newDig = Clamp(Random(state, 5) + newDig - 2, 0, 15);
                int newMajDig = Clamp((orgp.Climate / 16) + Random(state, 5) - 2, 0, 15);
                orgp.Climate = (short)((newMajDig << 4) + newDig);
            }
        }
    }

    /// <summary>Adds sets of telephone numbers and addresses to the organisations.</summary>
    public static void LinkOrganisations(FinalState state)
    {
        // Records that an organisation has a building in a city.
        void TellOfBuilding(FinalState ft, int org, int city)
        {
            // AddLink reports the new link count, which becomes Nloc. The city also records this
            // organisation's bit in OrgClues.
            CampaignLibrary.AddLink(ft.Lc, ft.Ct, ft.Nloc, org, city, 4, out int nl);
            ft.Nloc = (short)nl;
            ft.Ct[city].OrgClues |= (short)(1 << org);
        }

        foreach (Org orgp in state.Org)
        {
            orgp.Clues = 0;
        }

        // For each organisation, every city reached from the own side gets a link (for
        // organisation 0, every city does), and bit 0 of the organisation's Clues is set.
        for (int org = 0; org < 16; org++)
        {
            int leastDistance = MaxTries;
            int closestCity = -1;
            int nextCity = -1;
            for (int city = 0; city < 16; city++)
            {
                bool reaches = OrgReachesCity(state, OwnSide, org, city);
                if (BuildingLevel(state, city, org) != 0)
                {
                    int distance = KeyDistance(state.Ct[city].Climate, state.Org[org].Climate);
                    // nextCity is the city displaced as closest, which is not necessarily the
                    // second nearest.
                    if (distance < leastDistance)
                    {
                        leastDistance = distance;
                        nextCity = closestCity;
                        closestCity = city;
                    }
                }

                if (reaches || org == 0)
                {
                    TellOfBuilding(state, org, city);
                    state.Org[org].Clues |= 1;
                    // Setting leastDistance to -1 means later cities replace closestCity only with
                    // a distance below -1.
                    leastDistance = -1;
                }
            }

            if (closestCity != -1)
            {
                TellOfBuilding(state, org, closestCity);
            }

            if (nextCity != -1)
            {
                TellOfBuilding(state, org, nextCity);
            }
        }

        // Cities reached by fewer than two organisations (index 4 and up) get a link to their
        // closest building organisation, and cities reached by fewer than three also get one to
        // the previously closest.
        for (int city = 0; city < 16; city++)
        {
            int reachedBy = 0;
            int leastDistance = MaxTries;
            int closestOrg = -1;
            int nextOrg = -1;
            for (int org = WesternmostOrgColumn; org < 16; org++)
            {
                bool reaches = OrgReachesCity(state, OwnSide, org, city);
                if (BuildingLevel(state, city, org) != 0)
                {
                    int distance = KeyDistance(state.Ct[city].Climate, state.Org[org].Climate);
                    if (distance < leastDistance)
                    {
                        leastDistance = distance;
                        nextOrg = closestOrg;
                        closestOrg = org;
                    }
                }

                if (reaches)
                {
                    ++reachedBy;
                }
            }

            if (reachedBy < 2 && closestOrg != -1)
            {
                TellOfBuilding(state, closestOrg, city);
            }

            if (reachedBy < 3 && nextOrg != -1)
            {
                TellOfBuilding(state, nextOrg, city);
            }
        }
    }

    /// <summary>Adds activities at false places.</summary>
    public static void AddRedHerrings(FinalState state)
    {
        // Appends Diff*4 decoy activities after the existing ones, each at an otherwise empty
        // place.
        short ac = state.NACTIVITY; // local activity index counter for the red herrings
        short firstNewCast = ac;
        while (ac < state.Diff * 4 + firstNewCast)
        {
            int newOrg;
            // Rolls organisations 4..15, skipping the mastermind's.
            while ((newOrg = Random(state, OrgReach) + 4) == state.Pl.BigOrg)
            {
                // rerun this iteration
            }

            int newLoc;
            // Keeps rolling cities until the organisation has a building there.
            do
            {
                newLoc = Random(state, 16);
            }
            while (BuildingLevel(state, newLoc, newOrg) == 0);

            // only add a red herring on a place with no existing person
            if (FindOrCreatePerson(state, newOrg, newLoc, 0) != NoPerson)
            {
                continue;
            }

            Activity newOp = state.Ac[ac];
            // The place is empty, so this creates a new person whose Role is bit 15.
            newOp.Who = (short)FindOrCreatePerson(state, newOrg, newLoc, unchecked((short)0x8000));
            newOp.Name = state.RedHerringRole;
            newOp.Cover = (short)(Random(state, 4) + 3);
            bool unique;
            do
            {
                newOp.Key = (short)Random(state, 32767);
                unique = true;
                for (int j = 0; j < ac; j++)
                {
                    // Bits 1..6 of the key (mask 126) must differ from every earlier activity,
                    // including earlier herrings.
                    if ((newOp.Key & 126) == (state.Ac[j].Key & 126))
                    {
                        unique = false; // these bits shouldn't match any other activity
                    }
                }
            }
            while (!unique);

            newOp.Status = 0;
            newOp.Clued = 0;
            // Chron is 4 through NEVENT/2+3.
            state.Ac2[ac].Chron = (short)(Random(state, state.NEVENT / 2) + 4);
            state.Ac2[ac].Intel = 0;
            newOp.Ctype = (short)Random(state, 7);
            newOp.Rank = (short)Random(state, 7);
            ac++;
        }

        // NACTIVITY grows only after the loop, so the bounds above use the original count.
        state.NACTIVITY += (short)(state.Diff * 4);
    }

    /// <summary>Resets the chron of every event for a new case.</summary>
    public static void SetChron(FinalState state)
    {
        for (int e = 0; e < state.NEVENT; ++e)
        {
            // Every event's chron is set to 999 (MaxTries).
            state.Ev[e].Chron = MaxTries;
        }
    }
}
