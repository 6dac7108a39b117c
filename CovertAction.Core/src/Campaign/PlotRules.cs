using System.Collections.Generic;
using System.Linq;
using CovertAction.Core.Shared;
using static System.Math;

namespace CovertAction.Core.Campaign;

/// <summary>
/// The synopsis log, event readiness, a person's first involvement and plot hiding,
/// i.e. the plot step of CA.S (<c>next_day</c>'s body from <c>c_time++</c> to the
/// loop) reduced to its decisions.
///
/// Nothing in it spends time, so every method here leaves "the minutes" to its caller.
/// </summary>
public static class PlotRules
{
    /// <summary>
    /// SYN_MESSAGES, the size of the synopsis log.
    /// </summary>
    public const int MessageLogSize = 128;

    /// <summary>What a synopsis of type 0 announces -- <c>synopsis[n_synop][SYN_DATA] = evt_num</c>.</summary>
    public const int MessageOfEvent = 0;

    /// <summary>
    /// The synopsis type announcing that someone came out of hiding.
    /// </summary>
    public const int MessageOutOfHiding = 9;

    /// <summary>SYN_% 7 -- a plot object was seized.</summary>
    public const int MessagePlotObjectSeized = 7;

    /// <summary>SYS.H, FACE_BITS -- the bits of a face compared for collisions.</summary>
    private const int FaceBits = 63;

    /// <summary>SYS.H, ALERT_INHIDING -- the sentinel that makes the walk-up report say "in hiding".</summary>
    public const short InHiding = -2;

    /// <summary>SYS.H, ALERT_TURNED -- the sentinel a flipped cast member's alert is set to.</summary>
    public const short Turned = -3;

    /// <summary>SYS.H, MATCH_HAPPENING_EVENT -- the bits of an event's status holding its partner's cast member.</summary>
    private const int PartnerBits = 0x0FFF;

    /// <summary>SYS.H, HAPPENING_WAIT_FOR_PARTNER -- a message: carry it out, the partner needn't be able.</summary>
    private const int NoWaitForPartner = 1 << 12;

    /// <summary>SYS.H, NOBODY_HOLDS_IT -- a plot object's holder before anyone possesses it.</summary>
    private const sbyte NobodyHolds = -1;

    /// <summary>
    /// CA.S <c>c_time &gt; 40000</c>: the time after which the case is over.
    /// </summary>
    public const int LastMinute = 40000;

    /// <summary>
    /// The excluded person at the start of a plot step -- "no one excluded yet".
    /// </summary>
    public const short NoOneExcludedYet = -2;

    /// <summary>SYS.H, TRIES -- 999, the pending-event mark and the mark's limit.</summary>
    private const int Tries = 999;

    /// <summary>
    /// How many synopses have to be logged before anyone goes into hiding
    /// (NEXT_SYN &gt; 8).
    /// </summary>
    private const int CastTravels = 8;

    /// <summary>
    /// SYN_ALIVE << 1 | SYN_MARRIED << 2 | SYN_BUILDING << 3 | SYN_CAR << 4 --
    /// the basic clues about a person.
    /// </summary>
    private const int KnownBasics = 0b01111;

    /// <summary>SYS.H, CITY_KNOWN -- the clue telling where a person is.</summary>
    private const short KnownCity = 0b01000;

    /// <summary>
    /// Writes a synopsis line at the cursor. Logging an event fills in who was
    /// announced and where they are and how alert at the time, and likewise the
    /// partner of a partnered event.
    /// </summary>
    /// <returns>
    /// Whether the log reached its end -- in which case the caller runs PRUNE_SYNS.
    /// </returns>
    public static bool QueueMessage(CampaignState state, int kind, int arg)
    {
        // The line at the cursor is rewritten field by field, so nothing from an earlier line in
        // this slot survives in Time, Type, Data, Clues, Who or Alert.
        var entry = state.Sn[state.NextSyn];
        entry.Time = state.Gtime;
        entry.Type = (short)kind;
        entry.Data = (short)arg;
        entry.Clues = 0;
        entry.Who = -1;
        entry.Alert = 0;

        // Only event lines record who and where. For them arg is an event index, so it must be
        // below NEVENT.
        if (kind == MessageOfEvent)
        {
            var evt = state.Ev[arg];
            short cast = state.Ac[evt.Act].Who;

            entry.Who = (sbyte)cast;
            entry.Loc = (sbyte)state.Ps[cast].Loc;
            entry.Alert = state.Ps[cast].Alert;

            // The partnered slot rides with its event.
            if ((evt.Status & PartnerBits) != 0)
            {
                // The partner goes through PartnerMemberOf, so the logged partner is the same one
                // the behaviour fixes pick.
                short partner = state.Ac[PartnerMemberOf(state, arg)].Who;
                entry.Who2 = (sbyte)partner;
                entry.Loc2 = (sbyte)state.Ps[partner].Loc;
            }
        }

        // The cursor moves even when it reaches the end. It returns true once 128 lines are
        // logged, and the caller has to prune before the next call.
        state.NextSyn++;
        return state.NextSyn >= MessageLogSize;
    }

    /// <summary>Can a pending event happen? CA.S <c>EVENT_READY</c>.</summary>
    public static EventCheck EventReady(CampaignState state, int q)
    {
        var outOfHiding = new List<int>();
        var evt = state.Ev[q];
        // Only pending events (Chron 999) are checked. A happened event holds a ChronTime and a
        // cancelled one holds -1.
        if (evt.Chron != Tries) return new EventCheck(-1, outOfHiding);

        short actor = state.Ac[evt.Act].Who;
        // A turned actor's event still goes ahead when its VP is 0.
        if (state.Ps[actor].Alert == Turned && evt.VP != 0)
            return new EventCheck(-1, outOfHiding);

        // An earlier pending event of the same cast member comes first, so one member's events
        // happen in index order.
        for (int e = 0; e < q; e++)
            if (state.Ev[e].Chron == Tries && state.Ev[e].Act == evt.Act)
                return new EventCheck(-1, outOfHiding);

        if ((evt.Status & PartnerBits) == 0)
        {
            // Nobody does anything before there has been a bit of action.
            if (state.NextSyn <= 5)
                return new EventCheck(-1, outOfHiding);

            // The ordinary case. A hidden cast member blocks its own event.
            short alert = state.Ps[actor].Alert;
            // A negative alert other than Turned blocks the event, and the actor is handed to
            // TrySelectPerson. This method is not a pure check: it can call TrySelectPerson and
            // clear hiding alerts.
            if (alert < 0 && alert != Turned)
            {
                CastRules.TrySelectPerson(state, actor);
                return new EventCheck(-1, outOfHiding);
            }

            // 1 means the event happens alone. A partnered event instead returns its match's
            // index.
            return new EventCheck(1, outOfHiding);
        }

        // Bang, they're a couple.
        int partnerMember = PartnerMemberOf(state, q);
        short partner = state.Ac[partnerMember].Who;
        short partnerAlert = state.Ps[partner].Alert;

        // A message whose partner is hiding does not wait on the partner's pending events.
        bool messageMayGoAhead = partnerAlert < 0
            && partnerAlert != Turned
            && (evt.Status & NoWaitForPartner) != 0;

        int matchingEvent = -1;
        // Partner events are scanned in index order. The first one with the same synch is the
        // match, and a pending one before it blocks unless the message may go ahead.
        for (int e = 0; e < state.NEVENT; e++)
        {
            var other = state.Ev[e];
            if (other.Act != partnerMember) continue;
            if (evt.Synch == other.Synch) { matchingEvent = e; break; }
            if (other.Chron == Tries && !messageMayGoAhead)
                return new EventCheck(-1, outOfHiding);
        }

        // An alert of -1 on either side stops the event here, before anyone comes out of hiding.
        if (state.Ps[actor].Alert == CastRules.Arrested)
        {
            CastRules.TrySelectPerson(state, actor);
            return new EventCheck(-1, outOfHiding);
        }

        if (state.Ps[partner].Alert == CastRules.Arrested)
        {
            CastRules.TrySelectPerson(state, partner);
            return new EventCheck(-1, outOfHiding);
        }

        // Out of hiding together, but only if both of them are.
        if (state.Ps[actor].Alert == InHiding && state.Ps[partner].Alert != CastRules.Arrested)
        {
            // The actor is reset before the partner is tested. Both come out at alert 0, not at
            // their old alert, and the caller is told through OutOfHiding.
            state.Ps[actor].Alert = 0;
            outOfHiding.Add(actor);
        }

        if (state.Ps[partner].Alert == InHiding && state.Ps[actor].Alert != CastRules.Arrested)
        {
            state.Ps[partner].Alert = 0;
            outOfHiding.Add(partner);
        }

        // If no partner event shares the synch, this is -1, the same as "cannot happen".
        return new EventCheck(matchingEvent, outOfHiding);
    }

    /// <summary>
    /// The cast member a partner event names its partner by -- its status's low
    /// bits, unless a behaviour fix redirects it.
    /// </summary>
    public static int PartnerMemberOf(CampaignState state, int eventIndex)
    {
        var evt = state.Ev[eventIndex];
        // Only the low byte names the partner, although PartnerBits tests twelve bits.
        int named = evt.Status & 0xFF;
        var behaviour = state.Behaviour;

        // Crime 10's event 20 names the wrong partner; it answers event 19.
        if (behaviour.FixCrime10MeetingPartner
            && IsCrime10Event20(state, eventIndex))
            return state.Ev[19].Act;

        // An event naming its own actor is looked up in the events of the same synch
        // that name it back.
        if (!behaviour.FixReceiveEventNamingItsOwnActor || named != evt.Act)
            return named;

        // The first event in index order wins: same synch, another actor, partnered, and naming
        // this actor back. With no such event the original name stands.
        for (int e = 0; e < state.NEVENT; e++)
        {
            var other = state.Ev[e];
            if (other.Synch != evt.Synch || other.Act == evt.Act || (other.Status & PartnerBits) == 0)
                continue;

            int otherNamed = other.Status & 0xFF;
            if (otherNamed == evt.Act)
                return other.Act;
        }

        return named;
    }

    /// <summary>Whether this is crime 10's event 20 in the shape the fix applies to.</summary>
    private static bool IsCrime10Event20(CampaignState state, int eventIndex)
        => state.TheCrime == 10
            && eventIndex == 20
            && state.NEVENT > 20
            && (state.Ev[20].Status & 0xFF) == 4
            && state.Ev[19].Synch == state.Ev[20].Synch
            && state.Ev[19].Act != state.Ev[20].Act
            && (state.Ev[19].Status & 0xFF) == state.Ev[20].Act
            && !Enumerable.Range(0, state.NEVENT).Any(e =>
                state.Ev[e].Act == 4 && state.Ev[e].Synch == state.Ev[20].Synch);

    /// <summary>
    /// Finds a person living in a city and working for one of its organisations
    /// and adds the flags to their clues, or takes an unused slot of the register
    /// for one and gives flags and a nice face. -1 is returned if that leaves no
    /// clues at all -- CA.S AGENT_IN.
    /// </summary>
    public static int FindOrCreatePerson(CampaignState state, int org, int city, int flags,
        out int oldClues)
    {
        oldClues = 0;
        // The first person with this org and city is used. Their clues gain the flags, and
        // oldClues keeps what they had before.
        for (int p = 0; p < state.Nperson; p++)
        {
            var person = state.Ps[p];
            if (person.Org == org && person.Loc == city)
            {
                oldClues = person.Clues;
                person.Clues |= (short)flags;
                // Clues can only be 0 here if both the old clues and the flags were 0. The caller
                // then gets -1 and oldClues 0.
                if (person.Clues == 0)
                {
                    oldClues = 0;
                    return -1;
                }

                return p;
            }
        }

        // A free slot is one without a face.
        int newIndex;
        do
        {
            // Draws slot 1 to 63, because slot 0 is kept for the player's building. At least one
            // faceless slot must exist, or this never ends.
            newIndex = GameLibrary.RandomBelow(state.Random, 63) + 1;
        } while (state.Ps[newIndex].Face != 0);

        // Landing on the player's own building gives slot 0 and the building's clues.
        if (org == state.Pl.BigOrg && city == state.Pl.BigLoc)
        {
            // The random draw above is spent even when slot 0 replaces it.
            newIndex = 0;
            flags |= state.Pl.Clues;
        }

        // If you just created an empty person, you're a hundred percent sure you
        // don't know them already.
        if (flags == 0) return -1;

        var created = state.Ps[newIndex];
        // oldClues is whatever the slot held before it was reused, for instance slot 0's earlier
        // clues.
        oldClues = created.Clues;
        created.Org = (short)org;
        created.Loc = (short)city;
        created.Clues = (short)flags;
        created.Role = 0;
        created.Rknown = 0;
        // With the fix off, Alert and Intel keep the slot's previous values.
        bool fixFaceAndState = state.Behaviour.FixNewPersonFaceAndState;
        if (fixFaceAndState)
        {
            created.Alert = 0;
            created.Intel = 0;
        }

        // And give them a nice face.
        bool clear;
        do
        {
            clear = true;
            created.Face = (short)GameLibrary.RandomBelow(state.Random, 32767);
            for (int o = 0; o < state.Nperson; o++)
            {
                // With the fix, faces collide when their low six bits match. For example 130 and
                // 66 both give 2. Without it, a collision needs another face of exactly 63 and an
                // odd new face.
                bool collides = fixFaceAndState
                    ? state.Ps[o].Face != 0 && (state.Ps[o].Face & FaceBits) == (created.Face & FaceBits)
                    : state.Ps[o].Face == FaceBits && (created.Face & 1) != 0;
                if (collides && o != newIndex) clear = false;
            }
        } while (!clear);

        return newIndex;
    }

    /// <summary>
    /// A plot object is seized: the events sharing a synch with its holder's logged
    /// events become pending again, the seizure is logged and nobody holds the
    /// object any more. CA.S <c>seize_plotobject</c>.
    /// </summary>
    /// <returns>The synopsis log reached its end -- the caller runs PRUNE_SYNS.</returns>
    public static bool SeizePlotObject(CampaignState state, int plotObject)
    {
        // One bit per plot object. Object 2 tests bit value 4.
        int flag = 1 << plotObject;
        int newHolder = -1;

        // Walks the log oldest first. The holder becomes the actor of each logged event carrying
        // the bit. From then on, each logged event of the holder sets every event of its synch
        // back to pending.
        for (int syn = 0; syn < state.NextSyn; syn++)
        {
            var message = state.Sn[syn];
            if (message.Type != MessageOfEvent) continue;

            var evt = state.Ev[message.Data];
            if ((evt.Macguff & flag) != 0) newHolder = evt.Act;

            if (newHolder != -1 && evt.Act == newHolder)
                for (int other = 0; other < state.NEVENT; other++)
                {
                    if (evt.Synch == state.Ev[other].Synch)
                        state.Ev[other].Chron = Tries;
                }
        }

        // The seizure is logged before the holder is cleared.
        bool endOfLog = QueueMessage(state, MessagePlotObjectSeized, plotObject);
        state.Mc[plotObject].Who = NobodyHolds;
        return endOfLog;
    }

    /// <summary>
    /// The start of a plot step, body of <c>next_day</c>: runs on a new day or when
    /// noon has just passed (or when forced), advances the chronology, forgets the
    /// cities' clues and lets everyone's suspicion wear off.
    /// </summary>
    /// <returns>Whether a plot step begins.</returns>
    public static bool BeginPlotStep(CampaignState state, int hourBefore, int dayBefore, bool force)
    {
        // Runs on a new day, or when this hour passed noon (11 before, 13 now), or when forced.
        if (hourBefore >= 12 || state.Hour < 12)
            if (dayBefore == state.Day && !force) return false;

        state.ChronTime++;

        foreach (var city in state.Ct) city.Clued = 0;

        // Suspicion wears off.
        for (int p = 0; p < state.Nperson; p++)
        {
            var person = state.Ps[p];
            // Sentinel alerts below 0 are left alone. Alert loses alert/(Diff+3): at Diff 0, 10
            // becomes 7. Any alert below Diff+3 never wears off.
            if (person.Face != 0 && person.Alert >= 0)
                person.Alert -= (short)(person.Alert / (state.Diff + 3));
        }

        state.Alerted -= (short)(state.Alerted / (state.Diff + 3));
        state.ExcludedPerson = NoOneExcludedYet;
        return true;
    }

    /// <summary>
    /// The random decision whether the plot rests that "day".
    /// </summary>
    public static bool SkipPlotStep(CampaignState state, int readyEvents, bool force)
        => GameLibrary.RandomBelow(state.Random, 10) >= state.Diff + 4
        && state.NextSyn > 5
        && readyEvents != 0
        && !force;

    /// <summary>
    /// Someone going into hiding: a random cast member still at large who is not
    /// where the player is, unless one of their events is pending while others are
    /// ready, or someone already hid and the player knows basic clues about them.
    /// </summary>
    /// <returns>
    /// The cast member taken into hiding, or -1 -- including when no-one is
    /// still at large to do so -- with <paramref name="noOneAtLarge"/> as
    /// <c>next_day</c>'s <c>caught = 1</c> puts it.
    /// </returns>
    public static int TryHide(CampaignState state,
        int readyEvents, bool someoneHid, out bool noOneAtLarge)
    {
        int caught, tries = 0;
        do
        {
            // Only the first NACTIVITY - Diff*4 activities are drawn from, so that count must be
            // positive.
            caught = state.Ac[GameLibrary.RandomBelow(
                state.Random, state.NACTIVITY - state.Diff * 4)].Who;
            if (state.Ps[caught].Alert >= 0 && caught != state.ExcludedPerson) break;
        } while (++tries < Tries);

        // True only after 999 failed draws. It is random, so someone eligible may still exist.
        noOneAtLarge = tries == Tries;
        // After a failed search this is simply the last cast member drawn.
        var person = state.Ps[caught];
        bool hereAndPresent = person.Loc == state.InCity
            && person.Org == state.AtLoc && state.Sleepy == 0;

        if (noOneAtLarge || state.NextSyn <= CastTravels || hereAndPresent) return -1;

        // Stays true when the person has no pending event at all.
        bool everyEventBlocked = true;
        for (int q = 0; q < state.NEVENT; q++)
            if (CastRules.PersonOfCastMember(state, state.Ev[q].Act) == caught
                && state.Ev[q].Chron == Tries)
                everyEventBlocked = false;

        // && binds before ||. Either half alone is enough to stop the hiding.
        if (!everyEventBlocked && (readyEvents != 0 || state.ExcludedPerson >= 0)
            || someoneHid && (person.Clues & KnownBasics) != 0)
            return -1;

        // ALERT_INHIDING.
        person.Alert = InHiding;
        return caught;
    }

    /// <summary>Whether the case is over: nobody at large and nothing ready, or the time has run out.</summary>
    public static bool CaseIsOver(CampaignState state, bool noOneAtLarge, int readyEvents)
        => noOneAtLarge && readyEvents == 0 || (ushort)state.Gtime > LastMinute;

    /// <summary>
    /// CA.S <c>SCHED_EVT</c>: the event either happens outright, or together with
    /// its partner's, or waits for the partner's.
    /// </summary>
    public static void ScheduleEvent(CampaignState state, int chosen, int answered)
    {
        var evt = state.Ev[chosen];
        // An unpartnered event happens at once.
        if ((evt.Status & PartnerBits) == 0)
        {
            Happen(state, evt);
            return;
        }

        // Messages don't bother with their partner finding somewhere to be.
        var partner = state.Ev[answered];
        // Any negative partner alert, Turned included, ends a message with Chron 0. It no longer
        // counts as pending and does not happen.
        if ((evt.Status & NoWaitForPartner) != 0
            && state.Ps[state.Ac[partner.Act].Who].Alert < 0)
        {
            evt.Chron = 0;
            return;
        }

        // A partner that already happened or was cancelled passes its Chron on. 7 stays 7 and -1
        // cancels this event too.
        if (partner.Chron != Tries)
        {
            evt.Chron = partner.Chron;
            return;
        }

        // Both halves get the same ChronTime.
        Happen(state, evt);
        Happen(state, partner);

        // The other events of the same synch no longer happen. And when the same
        // person does both halves, neither can happen.
        for (int e = 0; e < state.NEVENT; e++)
        {
            var other = state.Ev[e];
            // With the fix, only partnered events of the synch are cancelled.
            if (evt.Synch != other.Synch || e == chosen || e == answered) continue;
            if (state.Behaviour.FixAnnouncedEventCancelledBySharedMessageId
                && (other.Status & PartnerBits) == 0)
                continue;
            other.Chron = -1;
        }

        // This runs after Happen, so the Ac2 first-step record still stands even though both
        // events end up cancelled.
        if (state.Ac[evt.Act].Who == state.Ac[partner.Act].Who)
        {
            evt.Chron = -1;
            partner.Chron = -1;
        }
    }

    /// <summary>
    /// The event happens now, and its cast member's first step in the plot is
    /// recorded -- CA.S HAPPENING.
    /// </summary>
    private static void Happen(CampaignState state, Records.Event happening)
    {
        // Ac2 Chron -1 means no step yet. Only the first happening sets it.
        happening.Chron = state.ChronTime;

        // First step in the plot.
        if (state.Ac2[happening.Act].Chron == -1)
            state.Ac2[happening.Act].Chron = state.ChronTime;
    }

    /// <summary>
    /// A moving cast member whose city is known and who is alert enough leaves
    /// for another city where their organisation is present and nobody known lives
    /// -- up to four candidate cities are drawn. Returns the cast member taken to
    /// a city, or -1.
    /// </summary>
    public static int TryDepart(CampaignState state, out int fromCity)
    {
        fromCity = -1;
        for (int a = 0; a < state.NACTIVITY; a++)
        {
            // Status bit 8 marks a cast member that moves.
            if ((state.Ac[a].Status & 8) == 0) continue;

            short who = state.Ac[a].Who;
            var person = state.Ps[who];
            // Needs a known city, a location other than the player's city, and an alert above a
            // draw below 128/(Diff+1). At Diff 1 that draw is below 64.
            if ((person.Clues & KnownCity) == 0
                || person.Alert <= GameLibrary.RandomBelow(state.Random, MessageLogSize / (state.Diff + 1))
                || person.Loc == state.InCity)
                continue;

            // At most four cities out of 0 to 15 are tried. The first that fits is taken and the
            // method returns, so one departure per call at most.
            for (int tries = 0; tries < 4; tries++)
            {
                int candidate = GameLibrary.RandomBelow(state.Random, CampaignState.WorldSize);

                if (WorldRules.OrgPresence(state, candidate, person.Org) == 0) continue;

                bool lookOnly = state.Behaviour.FixDepartureLookup;
                // With the fix, the city is only looked at. Without it, FindOrCreatePerson with
                // flags 0 runs, which spends random draws.
                int dwelling = lookOnly
                    ? PersonAt(state, person.Org, candidate)
                    : FindOrCreatePerson(state, person.Org, candidate, 0, out _);

                bool someone = lookOnly
                    ? dwelling != -1 && (state.Ps[dwelling].Role != 0 || state.Ps[dwelling].Clues != 0)
                    : RoleOf(state, dwelling) != 0 || CluesOf(state, dwelling) != 0;

                if (someone) continue;

                fromCity = person.Loc;
                if (dwelling != -1 || !lookOnly)
                    CastRules.ReleasePerson(state, dwelling);
                person.Loc = (short)candidate;

                // Where they are isn't known any more.
                CastRules.ClearPersonKnowledge(state, who, KnownCity);
                // Halving rounds down, so 9 becomes 4.
                person.Alert /= 2;
                return who;
            }
        }

        return -1;
    }

    /// <summary>The person of an organisation living in a city, or -1.</summary>
    private static int PersonAt(CampaignState state, int org, int city)
    {
        for (int p = 0; p < state.Nperson; p++)
            if (state.Ps[p].Org == org && state.Ps[p].Loc == city) return p;
        return -1;
    }

    /// <summary>A person's role; with no person, the word the original reads in front of
    /// the persons table.</summary>
    private static int RoleOf(CampaignState state, int person)
        => person != -1
            ? state.Ps[person].Role
            : WordOfText(state.TextBeforePersons, 14);

    /// <summary>
    /// A person's clues, or with no person the word at offset 12 of the text before the persons
    /// table.
    /// </summary>
    private static int CluesOf(CampaignState state, int person)
        => person != -1
            ? state.Ps[person].Clues
            : WordOfText(state.TextBeforePersons, 12);

    /// <summary>
    /// Two characters taken as low bytes, little-endian: 0x34 then 0x12 gives 0x1234. A text
    /// shorter than position + 2 throws.
    /// </summary>
    private static int WordOfText(string text, int position)
        => text.Length >= position + 2
            ? (short)((byte)text[position] | ((byte)text[position + 1] << 8))
            : throw new InvalidOperationException(
                "the text in front of the persons table is shorter than the record the original reads there");

    /// <summary>
    /// The outcome of <see cref="EventReady"/>.
    /// </summary>
    /// <param name="Result">
    /// -1 when the event cannot happen, 1 when it can on its own, otherwise the
    /// partner's matching event (or -1 if none was found).
    /// </param>
    /// <param name="OutOfHiding">Whoever came out of hiding for it.</param>
    public readonly record struct EventCheck(int Result, IReadOnlyList<int> OutOfHiding);
}
