/*
 * Turns a Search into leaked intelligence: SearchYield visits every person with a face, and
 * SearchPerson raises that person's intel according to how close the search came to their
 * organization and city. The raised intel first loosens clues from the person's current
 * activities, then parts of the messages they appear in (each part shown to the player), then bits
 * of what is known about the person themself. Any change in that knowledge is handed to the plot
 * engine as a found or new person. When nothing turns up and a hint is allowed, ShowHint reveals
 * one random fact instead.
 */
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Game;

/// <summary>
/// After a Search, any person who is still on the board might give up what
/// they know: details of their activity, or parts of a message they appear in.
/// Whatever they come to know about themselves is passed on to the plot engine.
/// </summary>
public sealed class Investigation
{
    private CampaignState state;
    private CampaignScreens screens;
    private PlotEngine plot;

    /// <summary>
    /// Masks over clue words: ActivityClueBits is the low five bits of an activity's Clued,
    /// MessageKnown the four message parts, and PersonKnowledgeBits covers bits 0–3 and 8–10 of a
    /// person's knowledge.
    /// </summary>
    private const int ActivityClueBits = 31;
    private const int MessageKnowledgeBits = 15;
    private const int PersonKnowledgeBits = 1807;
    private const int KnowsName = 2;
    private const int KnowsOrganization = 4;
    private const int KnowsCity = 8;
    private const int EvidenceShown = 16;
    private const int NothingKnown = 0;
    private const int EventKindBits = 4095;
    private const int CodedKind = 512;
    private const int MeetingKind = 2048;
    private const int MessageKinds = 3840;
    private const int KnowsWhen = 1;
    private const int KnowsWho = 2;
    private const int KnowsWhoseOrganization = 4;
    private const int KnowsWhere = 8;
    private const int MessageKnown = 15;
    private const int SecondPersonBits = 14;
    private const int MinutesPerDay = 1440;
    private const int BoxColourCga = 4;
    private const int BoxColour = 3;
    private const int TextColour = 11;
    private const int BoxPen = 3;

    public Investigation(CampaignState state, CampaignScreens screens, PlotEngine plot)
    {
        this.state = state;
        this.screens = screens;
        this.plot = plot;
    }

    /// <summary>
    /// After a Search of the given organization and city with the given
    /// strength: every person with a face may give up clues. Shows a hint if
    /// nothing turns up.
    /// </summary>
    public int SearchYield(int org, int city, int strength, int hint)
    {
        // The hint is stored even when the search has no strength and returns at once.
        state.LastHint = (short)hint;

        if (strength <= 0)
            return 0;

        int count = 0;

        // Persons with a zero Face are skipped entirely, so they neither gain intel nor give
        // clues.
        for (int person = 0; person < state.Nperson; person++)
            if (state.Ps[person].Face != 0)
                count += SearchPerson(person, org, city, strength);

        if (count == 0 && hint != 0)
            ShowHint();

        return count;
    }

    /// <summary>One person being searched.</summary>
    private int SearchPerson(int person, int org, int city, int strength)
    {
        Person cover = state.Ps[person];
        int count = 0;

        short country = cover.Org;
        short residence = cover.Loc;

        int countryDistance = WorldRules.MapDistance(state.Orgs[org].Climate, state.Orgs[country].Climate);
        int residenceDistance = WorldRules.MapDistance(state.Ct[city].Climate, state.Ct[residence].Climate);

        /* How close did this cover person come to being found out? */
        short scale = C16.Int(C16.LDiv(C16.LShl((countryDistance + 2) * (residenceDistance + 2), 8), strength + 1));
        short clueScale = C16.Int(C16.LDiv(C16.LShl((countryDistance + 3) * (residenceDistance + 6), 6), strength + 1));

        /* The cleverness of this cover person, and the closeness of the search. */
        short strain = C16.Div(C16.Div((short)10000, C16.Int(state.Diff + 2)), scale);

        // Intel grows by strain²/(Intel/2 + strain + 1), so each search adds less as intel rises.
        // Example: Intel 0 and strain 19 add 361/20 = 18.
        cover.Intel = C16.Int(cover.Intel + C16.Int(C16.LDiv(C16.LMul(strain, strain), C16.Int(C16.Div(cover.Intel, (short)2) + strain + 1))));

        count += LoosenActivityClues(person, org, city, clueScale);

        // A person with no clues yet goes further only when the search matched their organization
        // or their city at distance zero.
        if (cover.Clues == 0 && countryDistance != 0 && residenceDistance != 0)
            return count;

        // A working copy of the clues; the stored Clues stays unchanged, so the comparison below
        // can detect growth.
        ushort knowledge = (ushort)cover.Clues;

        LoosenMessages(person, countryDistance + residenceDistance, ref knowledge);
        knowledge = GrowKnowledge(cover, (org, city), (country, residence), knowledge);

        // Only a real change reaches the plot engine, and each such person counts once toward the
        // yield.
        if ((ushort)cover.Clues != knowledge)
        {
            plot.FindOrCreatePerson(country, residence, knowledge, true);
            count++;
        }

        return count;
    }

    /// <summary>The clue-giving loop over each activity this person's doing.</summary>
    private int LoosenActivityClues(int person, int org, int city, int clueScale)
    {
        int given = 0;

        for (int i = 0; i < state.NACTIVITY; i++)
        {
            Activity activity = state.Ac[i];
            Activity2 detail = state.Ac2[i];

            // Only this person's activities that have started are used: Chron must be set (not -1)
            // and no later than ChronTime.
            if (activity.Who != person || detail.Chron > state.ChronTime || detail.Chron == -1)
                continue;

            // Example: Diff 0 and clueScale 288 add 5000/3/288 = 5 intel to the activity.
            detail.Intel = C16.Int(detail.Intel + C16.Div(C16.Div((short)5000, C16.Int(state.Diff + 3)), C16.Int(clueScale)));

            int knows = state.BitCount[activity.Clued & ActivityClueBits];
            // The threshold rises with the square of the clues already known. With none known it
            // is 4<<5 = 128, so with Cover 2 the activity needs intel above 32 to give one up.
            // Clues stop once all five bits are set.
            while (C16.Int(detail.Intel * (activity.Cover + 2)) > C16.Int((knows + 2) * (knows + 2) << 5)
                && (activity.Clued & ActivityClueBits) != ActivityClueBits)
            {
                given += screens.AddRandomClue(i, org, city) ? 1 : 0;
                knows = state.BitCount[activity.Clued & ActivityClueBits];
            }
        }

        return given;
    }

    /// <summary>Each message this person appears in can give up its specifics.</summary>
    private void LoosenMessages(int person, int distance, ref ushort knowledge)
    {
        Person cover = state.Ps[person];
        // The bar rises by one for each later message this person is in, so the first messages
        // give up parts most easily.
        int messageClueNumber = 2;

        for (int i = 0; i < state.NextSyn; i++)
        {
            Synopsis message = state.Sn[i];

            if (message.Who != person)
                continue;

            Event ev = state.Ev[message.Data];
            Activity act = state.Ac[ev.Act];

            // Parts come out while Cover·Intel/96 beats twice the parts known plus the message's
            // number, until all four parts are known.
            while (C16.Div(C16.Int(act.Cover * cover.Intel), (short)96)
                    > 2 * state.BitCount[message.Clues & MessageKnown] + messageClueNumber
                && (message.Clues & MessageKnown) != MessageKnown)
            {
                short part = C16.Shl((short)1, GameLibrary.RandomBelow(state.Random, 4));

                // An already-known part is skipped and the loop draws again, re-checking the
                // condition.
                if ((message.Clues & part) != 0)
                    continue;

                LearnPartOfMessage(person, i, part, distance, ref knowledge);
            }

            messageClueNumber++;

            // For message kinds, once any of the who, organization or where parts is known, the
            // second person is passed to the plot engine with those bits. The where bit is passed
            // only when the message's place is still that person's residence.
            if ((ev.Status & MessageKinds) != 0 && (message.Clues & SecondPersonBits) != 0)
            {
                Person who2 = state.Ps[message.Who2];
                plot.FindOrCreatePerson(who2.Org, who2.Loc, (message.Clues & KnowsWho) | (message.Clues & KnowsWhoseOrganization), false);

                if (message.Loc2 == who2.Loc)
                    plot.FindOrCreatePerson(who2.Org, who2.Loc, message.Clues & KnowsWhere, false);
            }
        }
    }

    /// <summary>
    /// Showing one part of a message to whoever's loosening. Reshows the
    /// dossier, shows the message with its heading, waits, and records what
    /// has been learned.
    /// </summary>
    private void LearnPartOfMessage(int person, int message, int part, int distance, ref ushort knowledge)
    {
        Person cover = state.Ps[person];
        Synopsis record = state.Sn[message];
        Event ev = state.Ev[record.Data];

        InvestigationWords words = state.InvestigationWords;

        screens.DataFiles.DrawPersonDossier(person, 0, 0);
        state.Txt.Text = "";

        if ((ev.Status & CodedKind) != 0)
            state.Txt.Text = words.CodedMessageHeading;
        // A meeting heading replaces a coded one if both kind bits are set.
        if ((ev.Status & MeetingKind) != 0)
            state.Txt.Text = words.MeetingNotesHeading;

        state.Txt.Text += record.Clues == 0 ? words.NewInformation : words.AdditionalInformation;

        CampaignTexts.AppendPersonName(state, person);
        state.Txt.Text += words.NameSpace;
        CampaignTexts.AppendMessageText(state, message);
        state.Txt.Text += words.DotsLine;

        /* Timestamp. */
        if ((part & KnowsWhen) != 0)
        {
            state.Txt.Text += words.On;
            // Day numbers are 1-based: Time 2000 gives 2000/1440 + 1 = 2.
            state.Txt.Text += state.MonthNames[state.Pl.Ncase % 12];
            state.Txt.Text += words.DateSpace;
            state.NumberText.Text = ((record.Time / MinutesPerDay) + 1).ToString();
            state.Txt.Text += state.NumberText.Text;
        }

        if ((ev.Status & EventKindBits) != 0)
        {
            /* A message involving another agent. */
            Person who2 = state.Ps[record.Who2];

            if ((part & KnowsWho) != 0)
            {
                // The name bit is set on the second person before the name is appended, and it
                // stays set, unlike the temporary set in ShowHint.
                who2.Clues |= KnowsName;
                CampaignTexts.AppendPersonName(state, record.Who2);
            }
            if ((part & KnowsWhoseOrganization) != 0)
            {
                state.Txt.Text += words.OfThe;
                state.Txt.Text += state.Orgs[who2.Org].Name;
            }
            if ((part & KnowsWhere) != 0)
            {
                state.Txt.Text += words.In;
                state.Txt.Text += state.Ct[record.Loc2].Name;
            }

            state.Txt.Text += words.LineEnd;

            // The text box is drawn and the player sees it before the part is recorded, then sees
            // the refreshed dossier.
            screens.Output.DrawFramedBox(16, 96, 264, 48, state.CGA ? BoxColourCga : BoxColour);
            state.Rp1.BPen = BoxPen;
            screens.Text.DrawWrappedText(32, 20, 100, TextColour);

            screens.Screens.WaitForKey();

            record.Clues |= (short)part;

            screens.DataFiles.DrawPersonDossier(person, 0, 0);
            screens.Screens.WaitForKey();

            cover.Clues |= EvidenceShown;
        }
        else
        {
            // Without a kind, all three second-person bits are marked at once, and the
            // activity-reveal test below always passes unless the activity is already known.
            record.Clues |= SecondPersonBits;
            screens.Screens.WaitForKey();
        }

        record.Clues |= (short)part;

        /* At the lowest difficulty a fully read message from close by, or any
           message without a kind, reveals the activity behind it. */
        short activityBit = C16.Shl((short)1, ev.Act);

        // The activity bit is indexed by the event's activity number in the person's Rknown word.
        if ((cover.Rknown & activityBit) == 0
            && ((state.Diff < 1 && distance == 0 && (record.Clues & MessageKnown) == MessageKnown)
                || (ev.Status & EventKindBits) == 0))
        {
            cover.Rknown |= activityBit;
            // Evidence moves from the stored person to the working knowledge, so SearchPerson sees
            // a change and reports this person.
            knowledge |= EvidenceShown;
            cover.Clues &= ~EvidenceShown;
            record.Clues |= MessageKnown;
        }
    }

    /// <summary>
    /// The person's knowledge grows with their intel, first about what the
    /// search had in common with them.
    /// </summary>
    private ushort GrowKnowledge(Person who, (int Org, int City) searched, (int Org, int Loc) home, ushort knowledge)
    {
        // Knowledge is counted over bits 0–3 plus bits 8–10, at 25 intel per bit. Example: one bit
        // known and Intel 60 allows two more, since 75 is not below 60. Zero knowledge never grows
        // here.
        while (knowledge != 0
               && (state.BitCount[(knowledge & PersonKnowledgeBits) >> 8] + state.BitCount[knowledge & 15]) * 25 < who.Intel
               && (knowledge & PersonKnowledgeBits) != PersonKnowledgeBits)
        {
            int bit;

            // A matching organization or city is learned first, and it ends the growth for this
            // call, so at most one such bit is added.
            if (searched.Org == home.Org && (knowledge & KnowsOrganization) == 0)
            {
                knowledge |= KnowsOrganization;
                break;
            }
            if (searched.City == home.Loc && (knowledge & KnowsCity) == 0)
            {
                knowledge |= KnowsCity;
                break;
            }

            // The draw repeats until it hits a bit inside the mask that is not yet known. The loop
            // condition above guarantees such a bit exists.
            do
            {
                bit = C16.Shl((short)1, GameLibrary.RandomBelow(state.Random, 12));
            }
            while ((bit & knowledge & PersonKnowledgeBits) != 0 || (bit & PersonKnowledgeBits) == 0);

            knowledge |= (ushort)bit;
        }

        return knowledge;
    }

    /// <summary>Nobody's talking, so have a hint.</summary>
    private void ShowHint()
    {
        state.Txt.Text = "";

        short person = state.Ac[GameLibrary.RandomBelow(state.Random, state.NACTIVITY)].Who;
        Person who = state.Ps[person];

        // A hint with no picture unless a case sets one.
        state.Picface = -1;

        // Higher difficulty narrows the choice. At Diff 3 only cases 0–4 can come up, so the
        // default is never reached.
        switch (GameLibrary.RandomBelow(state.Random, 8 - state.Diff))
        {
            case 0:
                state.Txt.Text = state.Ct[who.Loc].Name;
                state.Active[who.Loc]++;
                break;

            case 1:
                state.Txt.Text = state.Orgs[who.Org].Name;
                state.OrgCounters[who.Org]++;
                state.Orgs[who.Org].Clues |= 1;
                break;

            case 2:
                state.Txt.Text = state.InvestigationWords.LooksHint;
                state.Picface = who.Face;
                break;

            case 3:
                // The name bit is set only long enough to append the name, then restored, so the
                // hint does not count as learning it.
                short clues = who.Clues;
                who.Clues |= KnowsName;

                state.Txt.Text = "";
                CampaignTexts.AppendPersonName(state, person);

                who.Clues = clues;
                break;

            case 4:
            case 6:
                // Each building hint draws its own random activity, independent of the person
                // chosen above.
                ShowBuildingHint(state.AtLoc, state.Ps[state.Ac[GameLibrary.RandomBelow(state.Random, state.NACTIVITY)].Who].Loc, -2, 12, 1);
                break;

            default:
                ShowBuildingHint(state.Ps[state.Ac[GameLibrary.RandomBelow(state.Random, state.NACTIVITY)].Who].Org, state.InCity, -2, 12, 1);
                break;
        }

        // A failed building hint clears the text, and then no hint is shown.
        if (state.Txt.Text.Length > 0)
        {
            CampaignScreens.EmptyStub();
            screens.Screens.WaitForKey();
        }
    }

    /// <summary>A hint naming an organization's building in a city.</summary>
    private void ShowBuildingHint(int org, int city, int buildingPicture, int buildingBits, int orgKnown)
    {
        if (WorldRules.BuildingPlausible(state, state.AtLoc, org, city)
            && (state.Ct[city].OrgClues & C16.Shl((short)1, org)) == 0
            && WorldRules.OrgPresence(state, city, org) != 0)
        {
            // Setting the organization's bit in the city blocks this same hint from coming up
            // again.
            state.Ct[city].OrgClues |= C16.Shl((short)1, org);

            BuildingGlue.FindOrAddLink(state, org, city, buildingBits);
            state.Orgs[org].Clues |= (short)orgKnown;

            state.Txt.Text = state.Orgs[org].Name;
            BuildingGlue.AppendBuildingType(state, city, org);
            state.Txt.Text += state.InvestigationWords.BuildingIn;
            state.Txt.Text += state.Ct[city].Name;

            // Callers pass -2 here as the picture to show.
            state.Picface = (short)buildingPicture;
        }
        else
        {
            state.Txt.Text = "";
        }
    }
}
