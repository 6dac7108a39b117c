/*
 * Drives the campaign clock and turns plot state changes into on-screen reports. PassTime splits
 * elapsed time into hourly AdvanceWorldClock steps. Each step redraws the clock and asks PlotRules
 * whether a plot step runs. A step that runs counts ready events, sends people into hiding, may
 * end the case, schedules one new event, and reports every event whose Chron equals ChronTime. All
 * text is built in the shared buffer campaign.Txt and then shown by PopupMenuOnCleanScreen or
 * ShowBulletin, so each report overwrites the previous one. ResolveInfiltration can lead into
 * SurrenderScene or InterrogateSuspect, and both of those queue messages and advance the clock
 * themselves.
 */
using System;
using CovertAction.Core;
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Game;

/// <summary>
/// The plot machinery and the major flow-control functions: message queueing
/// and the clock, the random event cascade and its bulletins, and the
/// infiltration endings.
/// </summary>
public sealed class PlotEngine
{
    /// <summary>
    /// campaign holds the mutable plot state that every method reads and writes; shared carries
    /// values to and from the next module and is filled in SaveAndHandOff and read in
    /// ResolveInfiltration and InterrogateSuspect.
    /// </summary>
    private readonly CampaignState campaign;
    private readonly SharedState shared;
    private readonly Boundaries world;
    private readonly CampaignScreens screens;
    private readonly CampaignSaves saves;
    private readonly OriginalBehaviour behaviour;

    /// <summary>
    /// Has two uses: it is the Pic value meaning the screen is already cleared, and it is the
    /// Result of EventReady meaning the event is not ready (see AdvanceWorldClock and
    /// CountReadyEvents).
    /// </summary>
    private const int CleanScreen = -1;
    private const int Hour = 60;
    /// <summary>
    /// Message kinds passed to QueueMessage; the other call sites pass bare kind numbers (5, 6, 9,
    /// 10, 12, 13).
    /// </summary>
    private const int MessageOfEvent = 0;
    private const int MessageDeparture = 1;
    private const int MessageHiding = 8;
    private const int MessageOutOfHiding = 9;
    private const int MessageSighting = 11;
    private const sbyte EndOfCasePart = 9;
    /// <summary>
    /// Bits of Person.Clues. AnnounceNewKnowledge reports them in a fixed priority order,
    /// Participant first, not in numeric order.
    /// </summary>
    private const short PhotoKnown = 1;
    private const short NameKnown = 2;
    private const short OrgKnown = 4;
    private const short CityKnown = 8;
    private const short Participant = 16;
    private const short MoreKnown = 32;
    private const short RankKnown = 256;
    private const short RecruitedWhereKnown = 512;
    private const short RecruitedByWhomKnown = 1024;
    /// <summary>
    /// Bits of Event.Status. EventKind masks 0x0F00. Trip (0x900) contains the Meeting bit (0x800),
    /// so ReportEvent compares the masked value with == to tell them apart, while PutMessagesTo
    /// tests the Meeting bit and so also matches trips.
    /// </summary>
    private const int Announced = 8192;
    private const int EventKind = 3840;
    private const int Sent = 512;
    private const int Meeting = 2048;
    private const int Trip = 2304;
    private const int PartnerMember = 255;
    /// <summary>
    /// Alert value of a person turned into a double agent; -1 marks an arrested prisoner and 99 a
    /// released or freed one elsewhere in this class.
    /// </summary>
    private const int Turned = -3;
    /// <summary>
    /// Bits of Synopsis.Clues: the low four bits mark a complete message, the short's sign bit
    /// marks it decoded, and MessageTrip sets bits 1 and 8.
    /// </summary>
    private const short MessageComplete = 15;
    private const short MessageDecoded = -32768;
    private const short MessageTrip = 9;
    /// <summary>
    /// Number of plot-object slots in Mc. Event.Macguff uses bits 0 to 3 for objects taken and bits
    /// 8 to 11 for objects released.
    /// </summary>
    private const int PlotObjects = 4;
    private const int PlayerAgency = 1;
    /// <summary>
    /// Masks off the sign bit of Role before roles are copied into Rknown.
    /// </summary>
    private const int ActiveRoles = 32767;
    private const int NoCastMember = -1;

    public PlotEngine(CampaignState state, SharedState shared, Boundaries world, CampaignScreens screens, CampaignSaves saves, OriginalBehaviour behaviourOrNull = null)
    {
        campaign = state;
        this.shared = shared;
        this.world = world;
        this.screens = screens;
        this.saves = saves;
        // A null behaviour argument falls back to OriginalBehaviour.Faithful, so behaviour is
        // never null afterwards.
        behaviour = behaviourOrNull ?? OriginalBehaviour.Faithful;
    }

    /// <summary><c>PopupMenuOnCleanScreen</c>; clears the screen once before the prompt.</summary>
    public int PopupMenuOnCleanScreen(string text, int x, int y)
    {
        // The screen is cleared only when Pic does not already say it is clean, so a run of popups
        // shares one clear. PassTime(0) here only redraws the place clock, because zero minutes
        // skips both time loops.
        if (campaign.Pic != CleanScreen)
        {
            screens.ClearScreen();
            PassTime(0);
            campaign.Pic = CleanScreen;
        }

        // The prompt's result is returned to the caller; OfferPrisonerExchange treats 1 as
        // acceptance.
        return screens.Menus.QuitPrompt(text, x, y);
    }

    /// <summary><c>PassTime</c> advances the clock an hour at a time.</summary>
    public void PassTime(int minutes)
    {
        // A zero call is a pure clock redraw and advances no time.
        if (minutes == 0)
        {
            screens.DrawPlaceClock();
        }

        // Whole hours go one hour-long AdvanceWorldClock step at a time, so every hour gets its
        // own plot check. Any remainder advances exactly 30 minutes. For example, 150 gives two
        // hour steps and then 30 minutes, and 20 also gives 30. A negative value skips the hour
        // loop and still advances 30, because it is nonzero.
        while (minutes >= Hour)
        {
            AdvanceWorldClock(Hour, false);
            minutes -= Hour;
            // With more than five synopsis entries queued, each hour pauses 30 vsyncs so the
            // passing time is visible.
            if (campaign.NextSyn > 5)
            {
                screens.Output.WaitVsync(30);
            }
        }

        if (minutes != 0)
        {
            AdvanceWorldClock(30, false);
        }
    }

    public void QueueMessage(int kind, int arg)
    {
        // A true result from PlotRules.QueueMessage shows the log-full text as a popup.
        if (PlotRules.QueueMessage(campaign, kind, arg))
        {
            campaign.Txt.Text = campaign.Bulletins.LogFull;
            PopupMenuOnCleanScreen(campaign.Txt.Text, 50, 50);
        }
    }

    /// <summary><c>EventReady</c>; reports whoever comes out of hiding.</summary>
    public int EventReady(int q)
    {
        // Every call reports the people PlotRules says have left hiding, with a bulletin and a
        // queued message. AdvanceWorldClock calls this many times per step, through
        // CountReadyEvents, the rescan and the random draw, so each of those calls can produce
        // these reports.
        PlotRules.EventCheck check = PlotRules.EventReady(campaign, q);
        foreach (int person in check.OutOfHiding)
        {
            campaign.Txt.Text = campaign.Bulletins.OutOfHidingStart;
            CampaignTexts.AppendPersonName(campaign, person);
            campaign.Txt.Text += campaign.Bulletins.OutOfHiding;
            ShowBulletin(campaign.Bulletins.SurveillanceTeam);
            QueueMessage(MessageOutOfHiding, person);
        }

        // Result is CleanScreen when event q cannot happen now; any other value is passed on to
        // PlotRules.ScheduleEvent.
        return check.Result;
    }

    public void SeizePlotObject(int plotObject)
    {
        // As in QueueMessage, a true result means the log-full text is shown.
        if (PlotRules.SeizePlotObject(campaign, plotObject))
        {
            campaign.Txt.Text = campaign.Bulletins.LogFull;
            PopupMenuOnCleanScreen(campaign.Txt.Text, 50, 50);
        }
    }

    public int FindOrCreatePerson(int org, int city, int flags, bool announce)
    {
        // before receives the person's Clues as they were before the call, so AnnounceNewKnowledge
        // can present only what this call added.
        int person = PlotRules.FindOrCreatePerson(campaign, org, city, flags, out int before);
        if (person != NoCastMember && announce)
        {
            AnnounceNewKnowledge(person, before);
        }

        return person;
    }

    /// <summary><c>AnnounceNewKnowledge</c> announces each newly learned clue in turn.</summary>
    public void AnnounceNewKnowledge(int person, int oldClues)
    {
        // On entry record.Clues already holds the new bits. They are reset to oldClues and then
        // restored one bit per pass, so each dossier drawing shows only what has been announced so
        // far.
        Person record = campaign.Ps[person];
        short newClues = record.Clues;
        record.Clues = (short)oldClues;
        // Nothing new means no dossier, no popups and no key wait.
        if (newClues == oldClues)
        {
            return;
        }

        KnowledgeWords words = campaign.Knowledge;
        // Each pass announces the highest-priority missing bit and sets it in record.Clues, and
        // the loop ends once every bit is restored. For example, with old 1 and new 3, one pass
        // announces NameKnown and then stops.
        do
        {
            screens.DataFiles.DrawPersonDossier(person, 0, 0);
            campaign.Menu.MenuPauseMode = false;
            // ORing the old bits in keeps newClues a superset of record.Clues, so bits present
            // only in oldClues are never treated as missing.
            newClues |= record.Clues;
            int diff = newClues ^ record.Clues;
            if ((diff & Participant) > 0)
            {
                record.Clues |= Participant;
                Announce(person, "", words.Participant);
            }
            else if ((diff & NameKnown) > 0)
            {
                // The name is appended on both sides of setting NameKnown, so the two appends read
                // different Clues values.
                campaign.Txt.Text = "";
                CampaignTexts.AppendPersonName(campaign, person);
                campaign.Txt.Text += words.Identified;
                record.Clues |= NameKnown;
                CampaignTexts.AppendPersonName(campaign, person);
                campaign.Txt.Text += words.LineBreak;
                PopupMenuOnCleanScreen(campaign.Txt.Text, 20, 60);
            }
            else if ((diff & PhotoKnown) > 0)
            {
                record.Clues |= PhotoKnown;
                Announce(person, words.Photograph, words.PhotographEnd);
            }
            else if ((diff & CityKnown) > 0)
            {
                record.Clues |= CityKnown;
                campaign.Txt.Text = "";
                CampaignTexts.AppendPersonName(campaign, person);
                campaign.Txt.Text += words.Spotted;
                campaign.Txt.Text += campaign.Ct[record.Loc].Name;
                campaign.Txt.Text += words.LineBreak;
                PopupMenuOnCleanScreen(campaign.Txt.Text, 20, 60);
                // Learning a person's city raises the Active counter of that city; ReportTraffic
                // raises the same counter.
                campaign.Active[record.Loc]++;
            }
            else if ((diff & OrgKnown) > 0)
            {
                record.Clues |= OrgKnown;
                campaign.Txt.Text = "";
                CampaignTexts.AppendPersonName(campaign, person);
                campaign.Txt.Text += words.Member;
                campaign.Txt.Text += campaign.Orgs[record.Org].Name;
                campaign.Txt.Text += words.LineBreak;
                PopupMenuOnCleanScreen(campaign.Txt.Text, 20, 60);
                // Learning a person's organisation marks the organisation itself as known (bit 1)
                // and raises its counter.
                campaign.Orgs[record.Org].Clues |= 1;
                campaign.OrgCounters[record.Org]++;
            }
            else if ((diff & MoreKnown) > 0)
            {
                record.Clues |= MoreKnown;
                Announce(person, words.AdditionalInformation, words.LineBreak);
            }
            else if ((diff & RankKnown) > 0)
            {
                record.Clues |= RankKnown;
                Announce(person, words.Rank, words.LineBreak);
            }
            else if ((diff & RecruitedWhereKnown) > 0)
            {
                record.Clues |= RecruitedWhereKnown;
                Announce(person, words.RecruitedWhere, words.LineBreak);
            }
            else if ((diff & RecruitedByWhomKnown) > 0)
            {
                record.Clues |= RecruitedByWhomKnown;
                Announce(person, words.RecruitedByWhom, words.LineBreak);
            }
        }
        while (record.Clues != newClues);

        // A final drawing with every bit in place, held until a key is pressed.
        screens.DataFiles.DrawPersonDossier(person, 0, 0);
        screens.Screens.WaitForKey();
    }

    /// <summary>
    /// Builds before + name + after in the shared buffer and shows it at the fixed announcement
    /// position.
    /// </summary>
    private void Announce(int person, string before, string after)
    {
        campaign.Txt.Text = before;
        CampaignTexts.AppendPersonName(campaign, person);
        campaign.Txt.Text += after;
        PopupMenuOnCleanScreen(campaign.Txt.Text, 20, 60);
    }

    /// <returns>The suspicion the printed alert level comes from.</returns>
    public int AppendAlertLevel(int org, int city)
    {
        // With no presence of org in city, the text gets the quiet wording and suspicion 0.
        if (WorldRules.OrgPresence(campaign, city, org) == 0)
        {
            campaign.Txt.Text += campaign.Knowledge.Quiet;
            return 0;
        }

        int person = FindOrCreatePerson(org, city, 0, false);
        // Base suspicion is the map distance between the player agency's climate and org's
        // climate, times Alerted, divided by 24. For example, distance 12 and Alerted 10 give 120
        // / 24 = 5. The person lookup does not announce.
        int suspicion = C16.Div(C16.Int(WorldRules.MapDistance(campaign.Orgs[PlayerAgency].Climate, campaign.Orgs[org].Climate) * campaign.Alerted), (short)24);
        if (person != NoCastMember)
        {
            // A known person pulls the value halfway toward their own Alert. For example, Alert 29
            // with base 5 gives (29 + 5) / 2 = 17.
            suspicion = C16.Div(C16.Int(campaign.Ps[person].Alert + suspicion), (short)2);
        }

        // A city flagged in Doubles adds 16. OfferPrisonerExchange sets these bits.
        if ((campaign.Doubles & C16.Shl((short)1, city)) != 0)
        {
            suspicion = C16.Int(suspicion + 16);
        }

        // Negative results, for example from a prisoner's Alert of -1 or a turned agent's -3, read
        // as 99.
        if (suspicion < 0)
        {
            suspicion = 99;
        }

        // Twelve points per wording step, capped at the fifth entry. For example, 17 gives entry
        // 1, and 48 or more, including 99, gives entry 4.
        int level = Math.Min(suspicion / 12, 4);
        campaign.Txt.Text += campaign.Knowledge.Alertness[level];
        return suspicion;
    }

    public void SaveAndHandOff()
    {
        // The shared fields are filled before the hand-off save. NextModule and GameMode both come
        // from Quit, and a NextModule of -1 leads to the goodbye picture and a key wait.
        shared.Alert = (short)AppendAlertLevel(campaign.AtLoc, campaign.InCity);
        shared.LevelCopy = campaign.Diff;
        shared.NextModule = (sbyte)campaign.Quit;
        shared.GameMode = (sbyte)campaign.Quit;
        shared.Elapsed = 0;
        saves.SaveGame(campaign.StrHandOffSave);
        world.Graphics.SetPalette(campaign.EgaPalette);
        world.Graphics.ShowPage(0);
        if (shared.NextModule == -1)
        {
            screens.Pictures.LoadPictureSwapped(campaign.StrGoodbyePicture, 0);
            screens.Screens.WaitForKey();
        }
    }

    public void AdvanceWorldClock(int minutes, bool force)
    {
        // Hour and Day are captured before Gtime moves so PlotRules can tell whether this step
        // crossed into a new hour or day.
        int startHour = campaign.Hour;
        int startDay = campaign.Day;
        campaign.Gtime += (short)minutes;
        screens.DrawPlaceClock();
        screens.Output.WaitVsync(2);
        // Most calls stop here after only the clock redraw; force is also passed to PlotRules.
        if (!PlotRules.BeginPlotStep(campaign, startHour, startDay, force))
        {
            return;
        }

        int ready = CountReadyEvents();
        if (PlotRules.SkipPlotStep(campaign, ready, force))
        {
            return;
        }

        // When no more than Diff events are ready, ExcludedPerson is cleared and the events are
        // checked again, and ready becomes 1 at the first one EventReady now accepts.
        if (ready <= campaign.Diff)
        {
            campaign.ExcludedPerson = NoCastMember;
            // Readiness checks use indices below NEVENT - 1, while the report loop further down
            // covers all NEVENT events.
            for (int q = 0; campaign.NEVENT - 1 > q; q++)
            {
                if (EventReady(q) != CleanScreen)
                {
                    ready = 1;
                    break;
                }
            }
        }

        // Hiding happens before the end check because SendIntoHiding produces the crisis flag that
        // CaseIsOver reads.
        bool crisis = SendIntoHiding(ready);
        if (PlotRules.CaseIsOver(campaign, crisis, ready))
        {
            // EndTheCase throws, so nothing below runs once the case is over.
            EndTheCase();
        }

        // Forced steps, such as the four-hour steps after an interrogation, still run hiding and
        // the end check but schedule no event and report nothing.
        if (force)
        {
            return;
        }

        if (ready != 0)
        {
            int chosen, answered;
            do
            {
                // Random indices below NEVENT - 1 are drawn until EventReady accepts one, and its
                // answer is handed to ScheduleEvent.
                chosen = GameLibrary.RandomBelow(campaign.Random, campaign.NEVENT - 1);
                answered = EventReady(chosen);
            }
            while (answered == CleanScreen);

            PlotRules.ScheduleEvent(campaign, chosen, answered);
        }

        // An event is reported when its Chron equals ChronTime; ReportDeparture then gets one
        // chance per step.
        for (int happening = 0; campaign.NEVENT > happening; happening++)
        {
            if (campaign.Ev[happening].Chron == campaign.ChronTime)
            {
                ReportEvent(happening);
            }
        }

        ReportDeparture();
    }

    /// <summary>
    /// Counts the events among the first NEVENT - 1 that EventReady accepts, with the side effects
    /// EventReady has.
    /// </summary>
    private int CountReadyEvents()
    {
        int ready = 0;
        for (int q = 0; campaign.NEVENT - 1 > q; q++)
        {
            if (EventReady(q) != CleanScreen)
            {
                ready++;
            }
        }

        return ready;
    }

    private bool SendIntoHiding(int ready)
    {
        bool hidden = false;
        bool crisis = false;
        int person;
        // TryHide is called until it returns NoCastMember. hidden tells it whether someone has
        // already gone into hiding this step, and crisis keeps the value from the final call.
        while ((person = PlotRules.TryHide(campaign, ready, hidden, out crisis)) != NoCastMember)
        {
            // A bulletin appears only for people the player knows something about; the hiding
            // message is queued for everyone.
            if (campaign.Ps[person].Clues != 0)
            {
                campaign.Txt.Text = campaign.Bulletins.GoneIntoHidingStart;
                CampaignTexts.AppendPersonName(campaign, person);
                campaign.Txt.Text += campaign.Bulletins.GoneIntoHiding;
                ShowBulletin(campaign.Bulletins.SurveillanceTeam);
            }

            QueueMessage(MessageHiding, person);
            hidden = true;
        }

        return crisis;
    }

    private void EndTheCase()
    {
        // The clues of person 0 are copied to Pl before the end-of-case save.
        campaign.Pl.Clues = campaign.Ps[0].Clues;
        saves.SaveGame(campaign.Bulletins.EndOfCaseSave);
        screens.Menus.CheckForDisk(1, 1);
        SaveAndHandOff();
        // NextModule is overwritten after SaveAndHandOff has set it from Quit. The exception then
        // leaves the running module.
        shared.NextModule = EndOfCasePart;
        throw new ProgramExitException((short)0);
    }

    private void ReportEvent(int happening)
    {
        Event current = campaign.Ev[happening];
        // The event message is queued first, and ReportIntercepts and ReportReturns then scan Sn
        // for MessageOfEvent entries with this event's index.
        QueueMessage(MessageOfEvent, happening);
        int suspect = campaign.Ac[current.Act].Who;
        int plotObject;
        for (plotObject = 0; PlotObjects > plotObject; plotObject++)
        {
            // Bit n of Macguff gives object n to the suspect and bit n + 8 takes it from its
            // holder. For example, 0x102 gives object 1 away and frees object 0.
            if ((current.Macguff & (1 << plotObject)) != 0)
            {
                TakeObject(happening, plotObject, suspect);
            }

            if ((current.Macguff & 0x100 << plotObject) != 0)
            {
                campaign.Mc[plotObject].Who = -1;
            }
        }

        // Announced events are described in a plain bulletin and get none of the traffic,
        // intercept or return reports.
        if ((current.Status & Announced) != 0)
        {
            campaign.Txt.Text = "";
            screens.DescribeEvent(happening);
            ShowBulletin("");
            return;
        }

        if ((current.Status & EventKind) == Sent && campaign.NextSyn > 5)
        {
            ReportTraffic(happening, suspect);
        }

        // plotObject is reused to hold the link index AddLink returns for the suspect's
        // organisation and city, with -1 meaning none.
        plotObject = CampaignLibrary.AddLink(campaign.Lc, campaign.Ct, campaign.Nloc, campaign.Ps[suspect].Org, campaign.Ps[suspect].Loc, 0, out int _);
        // A turned suspect always leaks. Otherwise the link's Tapped value is the chance out of
        // 50; for example, Tapped 25 beats a draw from 0 to 49 in 25 of 50 cases.
        if (campaign.Ps[suspect].Alert == Turned || (plotObject != -1 && campaign.Lc[plotObject].Tapped > GameLibrary.RandomBelow(campaign.Random, 50)))
        {
            ReportIntercepts(happening, suspect);
        }

        // A trip is reported only when the player already has the suspect's photograph.
        if ((current.Status & EventKind) == Trip && (campaign.Ps[suspect].Clues & PhotoKnown) != 0)
        {
            ReportReturns(happening, suspect);
        }
    }

    private void TakeObject(int happening, int plotObject, int suspect)
    {
        // The holder is set whether or not the sighting is reported.
        campaign.Mc[plotObject].Who = (sbyte)suspect;
        // RandomBelow(2) is 0 or 1, so Diff 0 always reports, Diff 1 reports half the time and
        // Diff 2 or more never does. The event must also be unannounced, with more than five
        // messages queued.
        if (GameLibrary.RandomBelow(campaign.Random, 2) >= campaign.Diff && (campaign.Ev[happening].Status & Announced) == 0 && campaign.NextSyn > 5)
        {
            short where = campaign.Ps[suspect].Loc;
            campaign.Txt.Text = campaign.Bulletins.InterpolStart;
            campaign.Txt.Text += campaign.Mc[plotObject].Name;
            campaign.Txt.Text += campaign.Bulletins.SpottedIn;
            campaign.Txt.Text += campaign.Ct[where].Name;
            campaign.Txt.Text += campaign.Bulletins.Exclamation;
            ShowBulletin(campaign.Bulletins.Interpol);
            // The argument packs the object index in the high byte and the city index in the low
            // byte.
            QueueMessage(MessageSighting, (plotObject << 8) + where);
        }
    }

    private void ReportTraffic(int happening, int suspect)
    {
        campaign.Txt.Text = campaign.Bulletins.MessageTraffic;
        int where;
        // A coin flip picks the suspect's own city (from) or the city of the person holding the
        // partner activity (to); either way that city's Active counter rises.
        if (GameLibrary.RandomBelow(campaign.Random, 2) != 0)
        {
            campaign.Txt.Text += campaign.Bulletins.From;
            where = campaign.Ps[suspect].Loc;
        }
        else
        {
            campaign.Txt.Text += campaign.Bulletins.To;
            where = campaign.Ps[campaign.Ac[PlotRules.PartnerMemberOf(campaign, happening)].Who].Loc;
        }

        campaign.Txt.Text += campaign.Ct[where].Name;
        campaign.Active[where]++;
        campaign.Txt.Text += campaign.Bulletins.TrafficEnd;
        ShowBulletin(campaign.Bulletins.SatelliteIntercept);
    }

    private void ReportIntercepts(int happening, int suspect)
    {
        Event current = campaign.Ev[happening];
        Person source = campaign.Ps[suspect];
        BulletinWords words = campaign.Bulletins;
        for (int slot = 0; campaign.NextSyn > slot; slot++)
        {
            Synopsis message = campaign.Sn[slot];
            // Only this event's messages stamped with the current Gtime are read, which matches
            // the message ReportEvent has just queued in this step.
            if (message.Type != MessageOfEvent || message.Data != happening || message.Time != campaign.Gtime)
            {
                continue;
            }

            // An intercepted message is marked complete and decoded.
            message.Clues |= MessageComplete;
            message.Clues |= MessageDecoded;
            Person other = campaign.Ps[message.Who2];
            // A turned source also reveals the other party's city and organisation and the partner
            // activity's role bit. The text then refers to the source as He or She by Face bit 1,
            // not by name.
            if (source.Alert == Turned)
            {
                campaign.Txt.Text = words.DoubleAgent;
                other.Clues |= CityKnown | OrgKnown;
                other.Rknown |= C16.Shl((short)1, (sbyte)PlotRules.PartnerMemberOf(campaign, happening));
            }
            else
            {
                campaign.Txt.Text = words.WiretapAt;
            }

            campaign.Txt.Text += campaign.Orgs[source.Org].Name;
            campaign.Txt.Text += words.Slash;
            campaign.Txt.Text += campaign.Ct[source.Loc].Name;
            campaign.Txt.Text += words.Reveals;
            if (source.Alert == Turned)
            {
                campaign.Txt.Text += (source.Face & 1) != 0 ? words.He : words.She;
            }
            else
            {
                CampaignTexts.AppendPersonName(campaign, suspect);
                campaign.Txt.Text += words.Space;
            }

            CampaignTexts.AppendMessageText(campaign, slot);
            campaign.Txt.Text += words.LineBreak;
            if ((current.Status & EventKind) == Meeting)
            {
                screens.DescribeEvent(happening);
                // At a meeting the other party's whole Role is copied into Rknown.
                other.Rknown |= other.Role;
            }
            else if (source.Alert == Turned)
            {
                screens.DescribeEvent(happening);
            }

            ShowBulletin("");
        }
    }

    private void ReportReturns(int happening, int suspect)
    {
        BulletinWords words = campaign.Bulletins;
        for (int slot = 0; campaign.NextSyn > slot; slot++)
        {
            Synopsis message = campaign.Sn[slot];
            // Only messages whose two cities differ, that is messages about a move, produce a
            // return report.
            if (message.Type != MessageOfEvent || message.Data != happening || message.Loc == message.Loc2)
            {
                continue;
            }

            campaign.Txt.Text = words.AirportFrom;
            campaign.Txt.Text += campaign.Orgs[PlayerAgency].Name;
            campaign.Txt.Text += words.Slash;
            campaign.Txt.Text += campaign.Ct[message.Loc].Name;
            campaign.Txt.Text += words.LineBreak;
            CampaignTexts.AppendPersonName(campaign, suspect);
            campaign.Txt.Text += words.ReturnedFrom;
            campaign.Txt.Text += campaign.Ct[message.Loc2].Name;
            campaign.Txt.Text += words.FullStop;
            ShowBulletin(words.AirportSurveillance);
            // MessageTrip sets bits 1 and 8 of the message's Clues.
            message.Clues |= MessageTrip;
        }
    }

    private void ReportDeparture()
    {
        // fromCity is read only when TryDepart returns a person. The queued argument packs the
        // person in the high byte and the city in the low byte.
        int person = PlotRules.TryDepart(campaign, out int fromCity);
        if (person == NoCastMember)
        {
            return;
        }

        campaign.Txt.Text = "";
        CampaignTexts.AppendPersonName(campaign, person);
        campaign.Txt.Text += campaign.Bulletins.DepartedFrom;
        campaign.Txt.Text += campaign.Ct[fromCity].Name;
        campaign.Txt.Text += campaign.Bulletins.FullStop;
        ShowBulletin(campaign.Bulletins.AirportSurveillance);
        QueueMessage(MessageDeparture, (person << 8) + fromCity);
    }

    /// <returns><c>True</c> when the exchange was accepted.</returns>
    public bool OfferPrisonerExchange()
    {
        // The prisoner is chosen before the menu. The choices are appended to whatever text the
        // caller left in Txt; SurrenderScene leaves the interrogation prose there.
        int swap = LeastValuablePrisoner();
        campaign.Txt.Text += campaign.StrExchangeChoices;
        if (PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21) != 1)
        {
            return false;
        }

        campaign.Txt.Text = campaign.StrExchangedFor;
        if (swap != NoCastMember)
        {
            Person released = campaign.Ps[swap];
            CampaignTexts.AppendPersonName(campaign, swap);
            campaign.Txt.Text += campaign.StrExchangedEnd;
            // The released prisoner gets Alert 99 and Clues bit 64, loses their link, and is
            // reported with kind 13.
            released.Alert = 99;
            released.Clues |= 64;
            CampaignLibrary.RemoveLink(campaign.Lc, campaign.Nloc, campaign.Ct, released.Org, released.Loc);
            QueueMessage(13, swap);
        }
        else
        {
            campaign.Txt.Text += campaign.StrTwoDoubleAgents;
            // Without a prisoner, two random bits among 16 are set in Doubles, which
            // AppendAlertLevel reads as +16 suspicion. The two draws can pick the same bit.
            campaign.Doubles |= C16.Shl((short)1, GameLibrary.RandomBelow(campaign.Random, 16));
            campaign.Doubles |= C16.Shl((short)1, GameLibrary.RandomBelow(campaign.Random, 16));
        }

        PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 121);
        return true;
    }

    private int LeastValuablePrisoner()
    {
        int found = NoCastMember;
        int bestCover = 99;
        // Scans the first NACTIVITY - 4 * Diff activities.
        for (int q = 0; campaign.NACTIVITY - (campaign.Diff << 2) > q; q++)
        {
            int who = campaign.Ac[q].Who;
            int cover = campaign.Ac[q].Cover;
            for (int happening = 0; campaign.NEVENT - 1 > happening; happening++)
            {
                // Each event of the activity with Chron 999 lowers its cover by 2. For example,
                // cover 5 with two such events gives 1.
                if (campaign.Ev[happening].Act == q && campaign.Ev[happening].Chron == 999)
                {
                    cover -= 2;
                }
            }

            // Only holders with Alert -1, the value InterrogateSuspect gives an arrested captive,
            // qualify. The <= means a later activity wins a tie.
            if (campaign.Ps[who].Alert == -1 && cover <= bestCover)
            {
                found = who;
                bestCover = cover;
            }
        }

        return found;
    }

    /// <remarks>A keystroke interrupts the wait on the next hour.</remarks>
    public void WaitInHotel()
    {
        // Sleepy stays 1 while waiting. The key is checked before each hour, and the wait also
        // ends once Quit becomes nonzero.
        campaign.Sleepy = 1;
        while (campaign.Quit == 0)
        {
            if (world.Input.Kbhit())
            {
                break;
            }

            AdvanceWorldClock(Hour, false);
        }

        campaign.Sleepy = 0;
    }

    /// <summary><c>SurrenderScene</c>: the player is caught and either exchanged or escapes.</summary>
    public void SurrenderScene()
    {
        world.Graphics.SetColorMaps(campaign.SurrenderColorMap, campaign.SurrenderColorMap);
        screens.Menus.StartAnimation(campaign.StrSurrenderScene, 224, 0);
        campaign.Txt.Text = "";
        screens.LoadProseText(campaign.GrilledProseKey, 24, "", 0);
        if (OfferPrisonerExchange())
        {
            // After an accepted exchange, any Diff other than 0 also removes the link for the
            // current place.
            if (campaign.Diff != 0)
            {
                CampaignLibrary.RemoveLink(campaign.Lc, campaign.Nloc, campaign.Ct, campaign.AtLoc, campaign.InCity);
            }

            campaign.LeavingBuilding = 1;
            return;
        }

        // Two to four spells of six hours (12 to 24 hours). After each spell a pending Sprung
        // person is reported as freed.
        for (int wait = 0; GameLibrary.RandomBelow(campaign.Random, 3) + 2 > wait; wait++)
        {
            PassTime(360);
            if (campaign.Sprung != NoCastMember)
            {
                Person sprung = campaign.Ps[campaign.Sprung];
                screens.ClearScreen();
                world.Graphics.SetColorMaps(campaign.WarningColorMap, campaign.WarningColorMap);
                screens.Menus.StartAnimation(campaign.StrWarningScene, 160, 0);
                campaign.Txt.Text = campaign.StrJailBreakIn;
                campaign.Txt.Text += campaign.Ct[sprung.Loc].Name;
                campaign.Txt.Text += campaign.StrJailBreakCityEnd;
                campaign.Txt.Text += campaign.Orgs[sprung.Org].Name;
                campaign.Txt.Text += campaign.StrJailBreakAgentsFree;
                CampaignTexts.AppendPersonName(campaign, campaign.Sprung);
                campaign.Txt.Text += campaign.StrJailBreakEnd;
                PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
                // The freed agent gets the same marks as an exchanged prisoner (bit 64, Alert 99,
                // link removed) with message kind 10, and Sprung is cleared so the report happens
                // only once.
                sprung.Clues |= 64;
                sprung.Alert = 99;
                CampaignLibrary.RemoveLink(campaign.Lc, campaign.Nloc, campaign.Ct, sprung.Org, sprung.Loc);
                QueueMessage(10, campaign.Sprung);
                campaign.Sprung = NoCastMember;
            }
        }

        world.Graphics.SetColorMaps(campaign.EscapeColorMap, campaign.EscapeColorMap);
        screens.Menus.StartAnimation(campaign.StrEscapeScene, 224, 0);
        campaign.Txt.Text = "";
        screens.LoadProseText(campaign.EscapeProseKey, 24, "", 0);
        PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
        // After the escape, Quit is set to 7, which WaitInHotel's loop and SaveAndHandOff read.
        campaign.Quit = 7;
    }

    /// <summary><c>InterrogateSuspect</c> runs the verdict, the release or the jail path.</summary>
    public void InterrogateSuspect(int person)
    {
        Person captive = campaign.Ps[person];
        // The interrogation takes place at the player's agency, with the captive's face at a fixed
        // position; Face bit 1 sets the animation's script variable 0 to -1, otherwise 1.
        campaign.AtLoc = PlayerAgency;
        campaign.FaceX = 24;
        campaign.FaceY = 37;
        campaign.Picface = captive.Face;
        world.Graphics.SetColorMaps(campaign.InterrogationColorMap, campaign.InterrogationColorMap);
        screens.Menus.StartAnimation(campaign.StrInterrogationScene, 224, 0);
        screens.Animation.SetScriptVar(0, (captive.Face & 1) != 0 ? -1 : 1);
        // A NotHurt of 0 in shared turns the captive instead of arresting them, and a turned
        // captive gives up all roles at once.
        bool doubleAgent = shared.NotHurt == 0;
        campaign.Txt.Text = campaign.StrYouAccuse;
        CampaignTexts.AppendPersonName(campaign, person);
        campaign.Txt.Text += campaign.StrAccuseRoles;
        if (doubleAgent)
        {
            captive.Rknown |= (short)(captive.Role & ActiveRoles);
        }

        bool guilty = false;
        int leader = NoCastMember;
        // Covers the first NACTIVITY - 4 * Diff activities. Any known role among them makes the
        // captive guilty, and leader ends as the last of these activities the captive holds.
        for (int q = 0; campaign.NACTIVITY - campaign.Diff * 4 > q; q++)
        {
            if ((captive.Rknown & C16.Shl((short)1, q)) != 0)
            {
                guilty = true;
                campaign.Txt.Text += campaign.Ac[q].Name;
                campaign.Txt.Text += campaign.StrAccuseRoleEnd;
            }

            if (campaign.Ac[q].Who == person)
            {
                leader = q;
            }
        }

        // Unless the captive belongs to the player's agency or is turned, their organisation's
        // link in their city is removed.
        if (captive.Org != PlayerAgency && !doubleAgent)
        {
            CampaignLibrary.RemoveLink(campaign.Lc, campaign.Nloc, campaign.Ct, captive.Org, captive.Loc);
        }

        if (!guilty)
        {
            // The release holds Alert at -1 while its text is shown, then sets it to 99, raises
            // suspicion by 99 and queues kind 9. A released Sprung person is no longer pending.
            captive.Alert = -1;
            campaign.Txt.Text = campaign.StrNoEvidence;
            CampaignTexts.AppendPersonName(campaign, person);
            campaign.Txt.Text += (captive.Face & 1) != 0 ? campaign.StrNoEvidenceHe : campaign.StrNoEvidenceShe;
            campaign.Txt.Text += campaign.StrReleased;
            PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
            captive.Alert = 99;
            WorldRules.RaiseSuspicion(campaign, captive.Org, captive.Loc, 99);
            QueueMessage(9, person);
            if (person == campaign.Sprung)
            {
                campaign.Sprung = NoCastMember;
            }

            return;
        }

        PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
        // A guilty verdict adds a link of weight 12 for the player's agency in the current city,
        // and Nloc takes the new count.
        CampaignLibrary.AddLink(campaign.Lc, campaign.Ct, campaign.Nloc, PlayerAgency, campaign.InCity, 12, out int linkCount);
        campaign.Nloc = (short)linkCount;
        campaign.Txt.Text = "";
        if (!doubleAgent)
        {
            captive.Alert = -1;
            screens.LoadProseText(campaign.ArrestProseKey, 24, "", 0);
        }
        else
        {
            captive.Alert = Turned;
            screens.LoadProseText(campaign.DoubleAgentProseKey, 24, "", 0);
        }

        // Kind 12 is queued for a turned captive and 6 for an arrest; the captive's messages are
        // then questioned.
        QueueMessage(doubleAgent ? 12 : 6, person);
        screens.Menus.ClearAnimationArea();
        PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
        PutMessagesTo(person);
        // 1823 sets Photo, Name, Org, City, Participant, Rank, RecruitedWhere and RecruitedByWhom:
        // every Clues bit except MoreKnown.
        captive.Clues |= 1823;
        if (!doubleAgent && captive.Rknown == 0)
        {
            AdvanceWorldClock(240, true);
            return;
        }

        // Status bit 256 on the captive's activity makes the leader break. Every activity holder
        // in range then gets clues 31 and all roles, and each dossier is shown with a key wait.
        bool leaderBreaks = leader != NoCastMember && (campaign.Ac[leader].Status & 256) != 0;
        if (leaderBreaks)
        {
            campaign.Txt.Text = campaign.StrMastermindBreaks;
            LibraryTexts.WrapTextBuffer(campaign.Txt, 24, campaign.LineEnd);
            screens.Menus.ClearAnimationArea();
            PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
        }

        for (int q = 0; campaign.NACTIVITY - campaign.Diff * 4 > q; q++)
        {
            if (campaign.Ac[q].Who == person)
            {
                // Activities the captive holds get Clued bits 0 to 4.
                campaign.Ac[q].Clued |= 31;
            }

            if (leaderBreaks)
            {
                short holder = campaign.Ac[q].Who;
                campaign.Ps[holder].Clues |= 31;
                campaign.Ps[holder].Rknown |= (short)(campaign.Ps[holder].Role & ActiveRoles);
                screens.DataFiles.DrawPersonDossier(holder, 0, 0);
                screens.Screens.WaitForKey();
            }
        }

        if (!doubleAgent)
        {
            ShowJail(person);
        }

        // The extra scene runs only when the behaviour setting enables it and the captive holds an
        // activity.
        if (behaviour.CutContent.CapturedDossier && leader != NoCastMember)
        {
            ShowCapturedDossier(person);
        }

        ShowChiefsComment(person, leader);
        // The forced four-hour step lets hiding and the end check run without scheduling new
        // events.
        AdvanceWorldClock(240, true);
    }

    private void PutMessagesTo(int person)
    {
        Person captive = campaign.Ps[person];
        for (int slot = 0; campaign.NextSyn > slot; slot++)
        {
            Synopsis message = campaign.Sn[slot];
            // Messages the person did not send are skipped. From Diff 2 on, so are incomplete
            // ones, unless the captive is turned.
            if (message.Type != MessageOfEvent || message.Who != person || (message.Clues & MessageComplete) == 0 && campaign.Diff >= 2 && captive.Alert != Turned)
            {
                continue;
            }

            short status = campaign.Ev[message.Data].Status;
            // Only meetings and sent messages are asked about; the Meeting bit test also lets
            // trips through.
            if ((status & Meeting) == 0 && (status & Sent) == 0)
            {
                continue;
            }

            campaign.Txt.Text = "";
            screens.LoadProseText(campaign.QuestionProseKey, 24, "", 0);
            CampaignTexts.AppendMessageText(campaign, slot);
            campaign.Txt.Text += campaign.StrYouAsk;
            // The captive confesses when the message's low five Clues bits hold at least 2 * Diff
            // set bits, or when the captive is turned. For example, Diff 2 needs four bits, and
            // Diff 0 always confesses.
            bool confesses = campaign.BitCount[message.Clues & 31] >= campaign.Diff * 2 || captive.Alert == Turned;
            campaign.Txt.Text += confesses ? campaign.StrConfesses : campaign.StrDoesNotRemember;
            LibraryTexts.WrapTextBuffer(campaign.Txt, 24, campaign.LineEnd);
            screens.Menus.ClearAnimationArea();
            PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 21);
            if (confesses)
            {
                // The 96-column strip at x 224 is saved to RpBack around the decode display, the
                // left 224 columns are filled with colour 5, and the strip is then restored.
                world.Graphics.CopyRect(campaign.Rp1, 224, 0, 96, 200, campaign.RpBack, 224, 0);
                screens.Messages.ShowMessageDecode(slot);
                world.Graphics.FillRect(campaign.Rp1, 0, 0, 224, 200, 5);
                world.Graphics.CopyRect(campaign.RpBack, 224, 0, 96, 200, campaign.Rp1, 224, 0);
                campaign.Animation.SaveWidth = 224;
            }
        }
    }

    private void ShowJail(int person)
    {
        Person captive = campaign.Ps[person];
        screens.ClearScreen();
        campaign.FaceX = 101;
        campaign.FaceY = 19;
        campaign.Picface = captive.Face;
        world.Graphics.SetColorMaps(campaign.JailColorMap, campaign.JailColorMap);
        screens.Menus.StartAnimation(campaign.StrJailScene, 168, 0);
        screens.Animation.SetScriptVar(0, (captive.Face & 1) != 0 ? -1 : 1);
        campaign.Txt.Text = "";
        CampaignTexts.AppendPersonName(campaign, person);
        campaign.Txt.Text += campaign.StrTakenToJail;
        PopupMenuOnCleanScreen(campaign.Txt.Text, 24, 21);
    }

    /// <remarks>A cut-content scene, shown only when the behaviour settings enable it.</remarks>
    public const string CapturedDossierScene = "captrd01.pan";

    public void ShowCapturedDossier(int person)
    {
        Person captive = campaign.Ps[person];
        screens.ClearScreen();
        world.Graphics.SetColorMaps(campaign.SurrenderColorMap, campaign.SurrenderColorMap);
        screens.Menus.StartAnimation(CapturedDossierScene, 224, 0);
        screens.Animation.SetScriptVar(0, (captive.Face & 1) != 0 ? -1 : 1);
        campaign.Txt.Text = "";
        CampaignTexts.AppendPersonName(campaign, person);
        PopupMenuOnCleanScreen(campaign.Txt.Text, 24, 21);
    }

    private void ShowChiefsComment(int person, int member)
    {
        screens.ClearScreen();
        world.Graphics.SetColorMaps(campaign.BriefingColorMap, campaign.BriefingColorMap);
        screens.Menus.StartAnimation(campaign.StrBriefingScene, 0, 0);
        screens.Animation.SetScriptVar(0, 2);
        campaign.Txt.Text = "";
        CampaignTexts.AppendPersonName(campaign, person);
        // The name is moved to its own buffer because Txt is cleared and refilled by
        // LoadProseText.
        TextBuffer name = new(20) { Text = campaign.Txt.Text };
        campaign.Txt.Text = "";
        // Someone who holds no activity counts as rank NACTIVITY. The prose gets (rank - 1) / 3,
        // so ranks 1 to 3 give 0 and rank 7 gives 2.
        int rank = member == NoCastMember ? campaign.NACTIVITY : campaign.Ac[member].Rank;
        screens.LoadProseText(campaign.CaptureProseKey, 36, name.Text, (rank - 1) / 3);
        LibraryTexts.WrapTextBuffer(campaign.Txt, 40, campaign.LineEnd);
        PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 149);
    }

    private void ShowBulletin(string title)
    {
        // Every bulletin uses the same picture, colour map, banner shapes and caption; only the
        // title varies.
        screens.Screens.ShowBulletin(title, campaign.RpPic, campaign.BulletinColorMap, campaign.BannerShapes, campaign.StrBulletinCaption);
    }

    public void ResolveInfiltration(int org, int city)
    {
        // Kind 5 packs the organisation in the high byte and the city in the low byte. A weight-12
        // link is added, Nloc takes its new count, and the organisation is marked known.
        QueueMessage(5, (org << 8) + city);
        int addedLink = CampaignLibrary.AddLink(campaign.Lc, campaign.Ct, campaign.Nloc, org, city, 12, out int locations);
        campaign.Nloc = (short)locations;
        campaign.Orgs[org].Clues |= 1;
        int target = shared.Person;
        // A nonzero EntryMode raises suspicion by the amount in shared.Value.
        if (campaign.EntryMode != 0)
        {
            WorldRules.RaiseSuspicion(campaign, org, city, shared.Value);
        }

        int spotted = FindOrCreatePerson(org, city, 0, false);
        // A shared.Person of NoCastMember means the player was caught: suspicion rises by 100 and
        // the surrender scene takes over.
        if (target == NoCastMember)
        {
            WorldRules.RaiseSuspicion(campaign, org, city, 100);
            SurrenderScene();
            return;
        }

        // Result bit 1 seizes every plot object held by the person found at the site, each with
        // its own briefing popup.
        if ((shared.Result & 1) != 0 && spotted != NoCastMember)
        {
            for (int plotObject = 0; PlotObjects > plotObject; plotObject++)
            {
                if (campaign.Mc[plotObject].Who == spotted)
                {
                    world.Graphics.SetColorMaps(campaign.BriefingColorMap, campaign.BriefingColorMap);
                    screens.Menus.StartAnimation(campaign.StrInfiltrationBriefingScene, 0, 0);
                    screens.Animation.SetScriptVar(0, 2);
                    campaign.Txt.Text = campaign.StrFoundObject;
                    campaign.Txt.Text += campaign.Mc[plotObject].Name;
                    campaign.Txt.Text += campaign.StrFoundObjectEnd;
                    PopupMenuOnCleanScreen(campaign.Txt.Text, 16, 149);
                    SeizePlotObject(plotObject);
                }
            }
        }

        campaign.Lc[addedLink].Tapped += (short)target;
        // Result bit 2 takes that person to interrogation.
        if ((shared.Result & 2) != 0)
        {
            InterrogateSuspect(spotted);
        }
    }
}
