/*
 * Renders the library's intelligence screens (team rosters, the master plan, a person's dossier
 * with her message log, the news and message chronology, and clue reports) and updates the
 * campaign's knowledge bits as it does so. Nearly every method builds its text in the one shared
 * message buffer, state.MessageText, and then draws it. Each step therefore overwrites or appends
 * to what the previous step left there, and calls must keep their present order. Knowledge is kept
 * as bit masks: person Clues, activity Clued, org Clues and the InterPol mask, and several screens
 * set these bits just by being viewed. Clue reports fill free slots of the 80-entry clue table and
 * cross-reference them by key and by subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using static CovertAction.Msc.C16;

namespace CovertAction.Presentation.Library;

/// <summary>
/// Displays personnel dossiers, message logs, chronologies, clue reports, and forensic
/// intelligence resolution.
/// </summary>
public sealed class LibraryDossiers( //
    ILibraryState state, ICampaignTables campaign, ILibraryTextState textState, DossierTexts texts, //
    LibraryOutput output, LibraryText text, LibraryScreens screens, ILibraryScreenState screen, IRandomSource random)
{
    /// <summary>
    /// Palette indices for the text and line colours used on these screens.
    /// </summary>
    private const int BlueGrey = 5;
    private const int Grey = 7;
    private const int Red = 4;
    private const int LightRed = 12;
    private const int Yellow = 14;
    private const int White = 15;
    /// <summary>
    /// Field numbers passed to DrawScreenFrame for the personnel and dossier frames.
    /// </summary>
    private const int PersonnelFileField = 9;
    private const int DossierField = 3;
    /// <summary>
    /// Activity Status bit; the master plan skips any activity that carries it.
    /// </summary>
    private const int CastMasterMind = 256;
    /// <summary>
    /// Mask over the low 15 role bits; a person with none of them set is treated as having no part
    /// in a plot.
    /// </summary>
    private const int CastMembers = 32767;
    /// <summary>
    /// Bits of a person's Clues mask. FiveFacts (31) covers the five low bits 1, 2, 4, 8 and 16,
    /// and MemberFacts (14) is 2 | OrgKnown | CityKnown.
    /// </summary>
    private const int PhotoKnown = 1;
    private const int OrgKnown = 4;
    private const int CityKnown = 8;
    private const int FiveFacts = 31;
    private const int PhotoForgotten = 128;
    private const int RankKnown = 256;
    private const int NearestCityKnown = 512;
    private const int RecruiterKnown = 1024;
    private const int MemberFacts = 14;
    /// <summary>
    /// Values of a person's Alert field that get a status note on the plan and the dossier.
    /// </summary>
    private const int Arrested = -1;
    private const int InHiding = -2;
    private const int Turned = -3;
    /// <summary>
    /// Decoded is the top bit of a message-log entry's Clues. MessageKind masks bits 8–11 of an
    /// event's Status, which the listings compare with the four kind values below.
    /// </summary>
    private const int Decoded = 0x8000;
    private const int MessageKind = 3840;
    private const int CodedA = 512;
    private const int CodedB = 768;
    private const int PartlyKnownA = 2048;
    private const int PartlyKnownB = 2304;

    /// <summary>
    /// Slots in the message-text variable array, filled before an event message is expanded.
    /// </summary>
    private const int VictimValue = 0;
    private const int SenderOrgValue = 1;
    private const int SenderCityValue = 3;
    private const int ObjectValue = 6;
    private const int MessageWordPeriod = 5;

    /// <summary>
    /// A listing that reaches this y shows the "more" prompt and starts a new page.
    /// </summary>
    private const int PageBottom = 192;
    private const int PhotoClip = 108;
    /// <summary>
    /// Event Status bits: NewsEvent marks a news item, SentMessage picks "sent a message to" over
    /// "met with", and the low four bits (EventPartner) index the other activity.
    /// </summary>
    private const int NewsEvent = 8192;
    private const int SentMessage = 512;
    private const int EventPartner = 15;
    /// <summary>
    /// Message-log record types: -1 is an empty record that the chronology skips, and 0 is an event
    /// message.
    /// </summary>
    private const int UnusedRecord = -1;
    private const int EventMessage = 0;
    private const int ChronologyField = 14;
    /// <summary>
    /// Offset of the date inside the formatted game-time string.
    /// </summary>
    private const int DateInClockText = 9;
    /// <summary>
    /// Subject kinds, held in a clue subject's high byte, while the low byte indexes the person,
    /// org or city.
    /// </summary>
    private const int SubjectFace = 1;
    private const int SubjectPerson = 2;
    private const int SubjectOrg = 4;
    private const int SubjectCity = 8;
    private const int SubjectCastMember = 16;
    /// <summary>
    /// Character positions in a clue tag whose digits are raised to select a clue-file entry.
    /// </summary>
    private const int TagItemKind = 2;
    private const int TagSubjectKind = 3;
    private const int TagVariant = 5;
    /// <summary>
    /// Indices into the clue text variables; only the first ClueVariables of them are handed to the
    /// clue file reader.
    /// </summary>
    private const int KeyValue = 0;
    private const int PersonValue = 1;
    private const int OrgValue = 2;
    private const int CityValue = 3;
    private const int ClueVariables = 5;
    private const int ClueTagCapacity = 8;
    private const int PhotoClue = 1;
    /// <summary>
    /// Size of the clue table. A slot whose Act is FreeClue is unused, and MethodImages is the
    /// sprite index of method 0's picture.
    /// </summary>
    private const int ClueCount = 80;
    private const int FreeClue = -1;
    private const int MethodImages = 96;

    /// <summary>
    /// Shows a team's dossier screen: the org's members with each one's known city;
    /// org 0 shows the master plan.
    /// </summary>
    public void ShowPersonnelFile(int org, bool revealMembers)
    {
        // Org 0 stands for the master plan rather than a team. Either screen stays up until a key
        // is pressed.
        if (org == 0) ShowMasterPlan(); else ShowActionTeam(org, revealMembers);

        screens.WaitForKey();
    }

    /// <summary>Org dossier: its roster of members.</summary>
    private void ShowActionTeam(int org, bool revealMembers)
    {
        var buf = state.MessageText;

        // Opening a team's file marks bit 1 << org in the InterPol mask; for example, org 3 sets
        // bit 8.
        campaign.InterPol |= (short)(1 << org);

        screens.DrawScreenFrame(texts.PersonnelFile, PersonnelFileField);

        buf.Text = campaign.Orgs[org].Name;
        buf.Text += texts.ActionTeam;
        output.DrawTextFlag0(buf.Text, 80, 16, BlueGrey);

        // Member rows start at y 32 and step down 8 pixels each.
        int h = 32;
        bool noneShown = true;
        // Person 0 is never listed. Only persons of this org that have at least one role bit are
        // shown.
        for (int n = 1; n < campaign.Nperson; n++)
        {
            var person = campaign.Ps[n];

            if (person.Org != org || (person.Role & CastMembers) == 0) continue;

            if (revealMembers) person.Clues |= MemberFacts; // Knowing the members reveals the org's and the city.

            buf.Truncate(0);

            CampaignLibrary.AppendPersonName(buf, campaign.Ps, campaign.Orgs, texts.Names, n);

            if ((person.Clues & CityKnown) != 0)
            {
                buf.Text += texts.Comma;
                buf.Text += campaign.Ct[person.Loc].Name;
            }

            output.DrawTextFlag0(buf.Text, 80, h, LightRed);
            h += 8;
            noneShown = false;
        }

        // A team with no plotting members gets a single "no activity" line where the first row
        // would have been, since h is still 32.
        if (noneShown) output.DrawTextFlag0(texts.NoActivity, 80, h, LightRed);
    }

    /// <summary>The master plan's active blueprints, each with its fate and agent.</summary>
    private void ShowMasterPlan()
    {
        var buf = state.MessageText;

        // The master plan is org 0's file, so it sets bit 0, which is what 1 << org gives for org
        // 0.
        campaign.InterPol |= 1;

        screens.DrawScreenFrame(texts.MasterPlan, PersonnelFileField);

        int h = 32;
        buf.Truncate(0);
        // Five copies of the secret label form the banner drawn at both the top and the bottom of
        // the page.
        for (int i = 0; i < 5; i++) buf.Text += texts.Secret;

        output.DrawTextFlag0(buf.Text, 12, 16, Yellow);
        output.DrawTextFlag0(buf.Text, 12, 188, Yellow);

        // Only the first NACTIVITY minus four per difficulty level are shown. The same bound
        // elsewhere separates real activities from decoys, so with 16 activities at difficulty 1,
        // slots 0–11 appear.
        for (int u = 0; campaign.NACTIVITY - campaign.Diff * 4 > u; u++)
        {
            var activity = campaign.Ac[u];

            // The plan has two rows of four, and slot 4 moves everything down 80 pixels. This
            // shift happens even when slot 4 itself is skipped.
            if (u == 4) h += 80;
            if ((activity.Status & CastMasterMind) != 0) continue;

            // Slots 0–3 sit in columns at x 28, 100, 172 and 244, and slots 4–7 reuse the same
            // columns.
            int x = (u & 3) * 72 + 28;

            var agent = campaign.Ps[activity.Who];

            // The portrait is skipped only when PhotoForgotten is set without PhotoKnown. With
            // neither bit set, or with both, it is drawn.
            if ((agent.Clues & (PhotoKnown | PhotoForgotten)) != PhotoForgotten)
                screens.DrawPortrait(agent.Face, x, h); // agent's photo, unless you've forgotten him

            // If the agent has no alert state, the buffer stays empty and the two draws below show
            // nothing.
            buf.Truncate(0);
            switch (agent.Alert)
            {
                case Arrested: buf.Text = texts.Arrested; break;
                case InHiding: buf.Text = texts.InHiding; break;
                case Turned: buf.Text = texts.Turned; break;
            }

            // Drawing the same note one pixel apart in two colours gives it a shadow.
            output.DrawTextFlag0(buf.Text, x - 1, h + 16, BlueGrey);
            output.DrawTextFlag0(buf.Text, x - 2, h + 16, LightRed);

            buf.Text = activity.Name;
            // The activity name is centred 25 pixels right of the column's x and 56 pixels below
            // the portrait's top.
            text.DrawTextCentered(buf.Text, x + 25, h + 56, LightRed);

            // h alternates between 32 and 40 (or 112 and 120 on the second row). Skipped entries
            // don't toggle it.
            h ^= 8; // stagger neighbouring entries
        }
    }

    /// <summary>
    /// Runs an event's message through the message text with its variables set from
    /// the plot's objects and the sender's org and city.
    /// </summary>
    public void LoadEventText(int eventNo)
    {
        // The two objects are set on every call. The sender's org and city are set only for a real
        // event, so a negative number leaves the earlier sender values in place.
        var values = textState.VariableValues;
        values[VictimValue] = campaign.Pl.Object.Text;
        values[ObjectValue] = campaign.Pl.Object2.Text;

        if (eventNo >= 0)
        {
            var sender = campaign.Ps[campaign.Ac[campaign.Ev[eventNo].Act].Who];
            values[SenderOrgValue] = campaign.Orgs[sender.Org].Name;
            values[SenderCityValue] = campaign.Ct[sender.Loc].Name;
        }

        // A negative eventNo is itself passed on as the message selector. Otherwise the event's
        // Synch value selects the message.
        var what = eventNo >= 0 ? campaign.Ev[eventNo].Synch : eventNo;

        // The tag is built from the crime and the selector, and the message file's entry under
        // that tag is then read with the variables filled in. ListMessages relies on that text
        // landing in the shared buffer between its quotes.
        LibraryTexts.LoadMessageText(texts.MessageTag, texts.MessageTemplate, campaign.TheCrime, what);
        text.ReadTextWithVars(texts.MessageFile, texts.MessageTag.Text);
    }

    /// <summary>
    /// Shows a person's dossier and lists her message-log entries below it: each entry's fully
    /// decoded message, or — for a partly known one — just the words she has noticed.
    /// </summary>
    public void ShowSuspectDossier(int person, int x, int y)
    {
        // A nonzero y means the dossier is drawn inside another screen (compact). It then gets no
        // frame, no history line, no photo and no message list, and top keeps the start row for
        // the clamp further down.
        int top = y;
        bool compact = top != 0;
        var buf = state.MessageText;
        var p = campaign.Ps[person];

        if (y != 0) x += 4;
        else
        {
            // The full-screen form draws the frame and title, then starts its text at y 18 (20
            // after the next step) and 10 pixels further right.
            DrawDossierFrame(person);
            y = 18;
            x += 10;
        }

        y += 2;

        // Name
        buf.Text = texts.Name;
        CampaignLibrary.AppendPersonName(buf, campaign.Ps, campaign.Orgs, texts.Names, person);
        output.DrawTextFlag0(buf.Text, x, y, Grey);

        // Rank, if known.
        if ((p.Clues & RankKnown) != 0)
        {
            // The default rank comes from bits 2–4 of the face code. Every activity this person
            // runs overrides it, and the last one in table order wins.
            int rank = (p.Face >> 2) & 7;
            for (int j = 0; j < campaign.NACTIVITY; j++)
                if (campaign.Ac[j].Who == person) rank = campaign.Ac[j].Rank;

            buf.Text = texts.Rank;
            buf.Text += texts.RankNames[rank];
            y += 8;
            output.DrawTextFlag0(buf.Text, x, y, Grey);
        }

        // Org, if known — and knowing it tells you the org exists.
        if ((p.Clues & OrgKnown) != 0)
        {
            // Seeing her org named sets bit 1 of that org's Clues, as AppendSubjectText and
            // RevealPersonFacts also do.
            campaign.Orgs[p.Org].Clues |= 1;

            buf.Text = texts.Org;
            buf.Text += campaign.Orgs[p.Org].Name;
            y += 8;
            output.DrawTextFlag0(buf.Text, x, y, Grey);
        }

        // Home city, if known.
        if ((p.Clues & CityKnown) != 0)
        {
            buf.Text = texts.City;
            buf.Text += campaign.Ct[p.Loc].Name;
            y += 8;
            output.DrawTextFlag0(buf.Text, x, y, Grey);
        }

        // History: who recruited her, then the nearest city.
        AppendRecruitment(person);

        // The line is drawn only when the built history exceeds 12 characters.
        if (buf.Length > 12 && !compact) // no history in the compact listing
        {
            buf.Text += texts.Period;
            y += 8;
            output.DrawTextFlag0(buf.Text, x, y, Grey);
        }

        if ((p.Clues & PhotoKnown) != 0 && !compact)
        {
            // The portrait goes at the top right with the photo clip sprite over it.
            screens.DrawPortrait(p.Face, 264, 8);
            output.DrawImage(screen.Sprite, PhotoClip, 299, 40);
        }

        // Roles start 10 pixels under the last fact line. DrawRoles returns the y of its last note
        // line.
        y = DrawRoles(person, x, y + 10);
        y += 2;
        // The message list starts 8 pixels past the roles and no lower than row 99. When a photo
        // is known it also starts no higher than 54 below top, so it clears the portrait. For
        // example, roles ending at y 40 in a full dossier give 40 + 2 + 8 = 50, which is raised to
        // 54.
        y = GameLibrary.Clamp(y + 8, (p.Clues & PhotoKnown) != 0 ? top + 54 : 0, 99);

        ListMessages(person, x, y, compact);
    }

    /// <summary>The dossier title: their name over a full-screen frame.</summary>
    private void DrawDossierFrame(int person)
    {
        var buf = state.MessageText;
        buf.Truncate(0);
        CampaignLibrary.AppendPersonName(buf, campaign.Ps, campaign.Orgs, texts.Names, person);
        screens.DrawScreenFrame(buf.Text, DossierField);
    }

    /// <summary>Who recruited her, and the city nearest to her home.</summary>
    private void AppendRecruitment(int person)
    {
        var buf = state.MessageText;
        var p = campaign.Ps[person];

        // The label always starts a fresh buffer, replacing whatever the dossier drew last.
        buf.Text = texts.Recruited;
        if ((p.Clues & RecruiterKnown) != 0)
        {
            // The first plan-mate of her org, unless that is she herself.

            for (int j = 0; j < campaign.NACTIVITY; j++)
            {
                short recruiter = campaign.Ac[j].Who;
                // Activities are scanned in table order, and the scan stops at the first one whose
                // agent shares her org. If that agent is she herself, no recruiter name is added.
                if (p.Org != campaign.Ps[recruiter].Org) continue;
                if (person != recruiter)
                {
                    buf.Text += texts.By;
                    CampaignLibrary.AppendRealName(buf, campaign.Ps, campaign.Orgs, texts.Names, recruiter);
                }
                break;
            }
        }

        // Closest city to her home, other than it.
        if ((p.Clues & NearestCityKnown) != 0)
        {
            // A linear search for the smallest distance to any city other than her own; on a tie
            // the earlier city is kept. A distance of 999 or more is never taken, which leaves
            // nearby at -1 and adds no city.
            int nearby = -1;
            int best = 999;
            for (int c = 0; c < campaign.Ct.Count; c++)
            {
                if (c != p.Loc && GameLibrary.CityDistance(campaign.Ct, c, p.Loc) < best)
                {
                    nearby = c;
                    best = GameLibrary.CityDistance(campaign.Ct, c, p.Loc);
                }
            }

            if (nearby != -1)
            {
                buf.Text += texts.In;
                buf.Text += campaign.Ct[nearby].Name;
            }
        }
    }

    /// <summary>
    /// Draws the roles she is known to play, then any arrest, hiding or turned note, between
    /// two rules; returns the new y.
    /// </summary>
    private int DrawRoles(int person, int x, int y)
    {
        var buf = state.MessageText;
        var p = campaign.Ps[person];

        // The rules are 128 pixels wide.
        output.DrawLine(x, y - 2, x + 128, y - 2, LightRed);

        // One line is drawn for each activity k whose bit 1 << k is set in her Rknown mask.
        bool roleRevealed = false;
        for (int k = 0; k < campaign.NACTIVITY; k++)
        {
            if ((p.Rknown & ((short)1 << k)) != 0)
            {
                buf.Text = texts.Role;
                buf.Text += campaign.Ac[k].Name;
                output.DrawTextFlag0(buf.Text, x, y, Grey);
                roleRevealed = true;
            }
        }
        if (!roleRevealed)
        {
            // With no known role, "not involved" is shown only when all five low clue bits are
            // known and she has no role bits; otherwise the role is shown as unknown.
            buf.Text = (p.Clues & FiveFacts) == FiveFacts && (p.Role & CastMembers) == 0
                ? texts.RoleNotInvolved
                : texts.RoleUnknown;
            output.DrawTextFlag0(buf.Text, x, y, Grey);
        }

        // Alert holds one value, so at most one banner matches, and a matching banner moves y down
        // 8 before it is drawn.
        foreach ((int alert, string banner) in new[]
        {
            (Arrested, texts.UnderArrest),
            (InHiding, texts.Hiding),
            (Turned, texts.TurnedNote),
        })
        {
            if (p.Alert != alert) continue;
            buf.Text = banner;
            y += 8;
            output.DrawTextFlag0(buf.Text, x, y, BlueGrey);
        }

        // The closing rule sits 8 pixels under the last line. The returned y is that last line,
        // not the rule.
        output.DrawLine(x, y + 8, x + 128, y + 8, LightRed);
        return y;
    }

    /// <summary>Pages the person's known message-log entries, 37 columns per line.</summary>
    private void ListMessages(int person, int x, int y, bool compact)
    {
        var buf = state.MessageText;

        int synGot = 0;
        // Compact dossiers list no messages, because NextMessage never matches when compact is
        // set.
        if (!NextMessage(person, compact, ref synGot, false)) return;
        for (; ; )
        {
            buf.Truncate(0);

            // The entry's header is wrapped at 37 columns. The message body below it is indented 4
            // pixels and wrapped at 36.
            CampaignLibrary.AppendMsgLogEntry(buf, campaign, texts.Names, texts.Words, texts.NumberText, synGot);
            y = text.DrawWrappedText(37, x, y, BlueGrey);

            var s = campaign.Sn[synGot];
            int eventNo = s.Data;

            // A decoded entry is quoted in full; LoadEventText appends the expanded message
            // between the two quote marks.
            if ((s.Clues & Decoded) != 0)
            {
                buf.Text = texts.Quote;
                LoadEventText(eventNo);
                buf.Text += texts.Quote;
                y = text.DrawWrappedText(36, x + 4, y, LightRed);
            }
            else
            {
                // For an undecoded entry, the two coded kinds get a "not decoded" line. The two
                // partly known kinds get the message cut down to the words marked in the entry's
                // Clues. Any other kind shows only the header.
                int kind = campaign.Ev[eventNo].Status & MessageKind;
                if (kind is CodedA or CodedB)
                {
                    output.DrawText(texts.NotDecoded, x + 4, y, Red);
                    y += 8;
                }
                if (kind is PartlyKnownA or PartlyKnownB)
                {
                    buf.Truncate(0);

                    LoadEventText(eventNo);

                    LibraryTexts.KeepMarkedWords(buf, s.Clues, MessageWordPeriod, texts.Ellipsis);
                    y = text.DrawWrappedText(36, x + 4, y, LightRed);
                }
            }

            // On overflow the index is not advanced. The loop therefore draws the entry that
            // crossed the bottom again at the top of the new page, at y 16.
            if (y >= PageBottom)
            {
                output.DrawText(texts.More, 256, PageBottom, LightRed);
                screens.WaitForKey();
                DrawDossierFrame(person);
                y = 16;
            }
            else if (!NextMessage(person, compact, ref synGot, true)) break;
        }
    }

    /// <summary>
    /// The next message-log entry worth listing at/after msg (advancing first by one when
    /// asked); returns false when none remain.
    /// </summary>
    private bool NextMessage(int person, bool compact, ref int msg, bool advance)
    {
        // With advance set the scan starts one past the current entry; otherwise the current entry
        // itself is tested first.
        msg += advance ? 1 : 0;

        // An entry qualifies only if it is about this person and has at least one clue bit. When
        // no entry qualifies, msg is left at NextSyn.
        while (msg < campaign.NextSyn)
        {
            var s = campaign.Sn[msg];
            if (s.Who == person && s.Clues != 0 && !compact) return true;
            msg++;
        }

        return false;
    }

    /// <summary>
    /// Lists today's papers or the message chronology, page by page: news events with their
    /// date, decoded messages quoted in full, and partly decoded ones with only the known words.
    /// </summary>
    public void ShowChronology(bool chronology, Func<int, string> formatGameTime, Action<int> describeEvent)
    {
        var buf = state.MessageText;

        screens.DrawScreenFrame(chronology ? texts.ChronologyTitle : texts.NewsTitle, ChronologyField);

        int y = 16;
        for (int n = 0; n < campaign.NextSyn; n++)
        {
            // Empty records are skipped before the page loop. The inner loop repeats the same
            // record after a page break, so an entry that ran off the page is drawn again in full
            // on the next one.
            if (campaign.Sn[n].Type == UnusedRecord) continue;
            while (true)
            {
                if (campaign.Sn[n].Type == EventMessage)
                {
                    var ev = campaign.Ev[campaign.Sn[n].Data];
                    int kind = ev.Status & MessageKind;

                    // News events are listed in both modes. Other messages are listed only in
                    // chronology mode, and only once at least one of their clue bits is known.
                    if ((ev.Status & NewsEvent) != 0)
                    {
                        // A news event: its date, then what happened.
                        output.DrawTextFlag0(formatGameTime((int)campaign.Sn[n].Time).Substring(DateInClockText), 8, y, Grey);
                        // The date takes one row, and the event's description is wrapped below it,
                        // indented to x 12.
                        y += 8;
                        buf.Truncate(0);
                        describeEvent(campaign.Sn[n].Data);
                        y = text.DrawWrappedText(36, 12, y, LightRed);
                    }
                    else if (campaign.Sn[n].Clues != 0 && chronology)
                    {
                        // The pattern "kind is CodedA or PartlyKnownA" binds before &&. This
                        // branch therefore needs a decoded entry of one of those two kinds, and
                        // shows "activity sent to / met with partner" followed by the quoted text.
                        if ((campaign.Sn[n].Clues & Decoded) != 0 && kind is CodedA or PartlyKnownA)
                        {
                            buf.Text = campaign.Ac[ev.Act].Name;
                            buf.Text += (ev.Status & SentMessage) != 0 ? texts.SentMsgTo : texts.MetWith;
                            // The partner activity is the event's low four Status bits.
                            buf.Text += campaign.Ac[ev.Status & EventPartner].Name;

                            output.DrawTextFlag0(buf.Text, 8, y, Grey);
                            y += 8;

                            buf.Text = texts.NewsQuoteOpen;

                            describeEvent(campaign.Sn[n].Data);

                            buf.Text += texts.NewsQuoteClose;
                            y = text.DrawWrappedText(36, 12, y, LightRed);
                        }
                        else if (kind == PartlyKnownA)
                        {
                            // A PartlyKnownA message that isn't decoded is shown as a noted
                            // meeting with only its marked words. Decoded entries of the B kinds
                            // and undecoded CodedA entries are not listed.
                            output.DrawTextFlag0(texts.MeetingNoted, 8, y, Grey);
                            y += 8;

                            buf.Truncate(0);
                            describeEvent(campaign.Sn[n].Data);

                            LibraryTexts.KeepMarkedWords(buf, campaign.Sn[n].Clues, MessageWordPeriod, texts.Ellipsis);

                            y = text.DrawWrappedText(36, 12, y, LightRed);
                        }
                    }
                }

                // If the entry ended above the bottom, the loop moves to the next record.
                // Otherwise it prompts, waits, redraws the frame with the continuation header, and
                // restarts at y 16 with the same record.
                if (y < PageBottom) break;

                output.DrawText(texts.ChronologyMore, 256, PageBottom, LightRed);
                screens.WaitForKey();
                screens.DrawScreenFrame(chronology ? texts.ChronologyHeader : texts.NewsHeader, ChronologyField);
                y = 16;
            }
        }

        // y is still 16 at the end only if nothing was listed on the last page.
        if (y == 16) output.DrawText(texts.NoEntries, 12, y, Grey);

        screens.WaitForKey();
    }

    /// <summary>
    /// Expands a clue's text from the clue file onto the message text, with its key and
    /// subject filled in, and picks the clue's method.
    /// </summary>
    public void ExpandClueText(int subject, int key, int clue)
    {
        var buf = state.MessageText;
        var values = textState.VariableValues;

        // The low byte indexes the person, org or city. Sar of the subject by 8 gives its kind,
        // one of the Subject values.
        int subjectValue = subject & 0xFF;

        // The working copy of the clue tag.
        var tag = new TextBuffer(ClueTagCapacity) { Text = texts.ClueTagBasic };
        // Key bits 8–11 raise the item-kind digit of the tag.
        AddToDigit(tag, TagItemKind, (key >> 8) & 0x0F);

        // The loop below adds log2 of the subject kind to the subject digit. For city (8) it runs
        // for 8, 4 and 2, adding 3; for face (1) it adds nothing.
        int i;
        // The subject kind's bit position picks the tag's subject digit.
        for (short s = Sar((short)subject, 8); s > 1; s = (short)(s >> 1))
            AddToDigit(tag, TagSubjectKind, 1);

        // The key's text becomes the first variable.
        i = buf.Length;
        // The key text is appended after the current contents, copied out as variable 0, then cut
        // off again, so the buffer ends as it began.
        CampaignLibrary.AppendKeyText(buf, texts.ClueLabels, texts.NumberText, texts.Hundreds, texts.Thousands, key);
        values[VictimValue] = buf.Text.Substring(i);
        buf.Truncate(i);

        // Clue-file entries begin with a one-character header, or a two-character one for activity
        // clues. The first character's low nibble is the method, and the header is stripped at the
        // end.
        int headerLength = 1;
        switch (Sar((short)subject, 8))
        {
            case SubjectFace:  // face: the portrait
                // A face subject only selects the portrait to show; it fills no variable.
                screen.Picface = campaign.Ps[subjectValue].Face;
                break;
            case SubjectPerson:  // person: the real name
                // Uses the same append, copy and truncate steps as the key text, giving variable
                // 1.
                CampaignLibrary.AppendRealName(buf, campaign.Ps, campaign.Orgs, texts.Names, subjectValue);
                values[PersonValue] = buf.Text.Substring(i);
                buf.Truncate(i);
                break;
            case SubjectOrg:  // org
                values[OrgValue] = campaign.Orgs[subjectValue].Name;
                break;
            case SubjectCity:  // city
                values[CityValue] = campaign.Ct[subjectValue].Name;
                break;
            case SubjectCastMember: // clue to activity
                // For activity clues the tag built above is discarded and replaced by a case tag
                // or a cast tag.
                headerLength = 2;
                int act = campaign.Cl[clue].Act;
                // The same NACTIVITY - Diff*4 bound as the master plan: activities below it are
                // real, the rest are decoys.
                if (act < campaign.NACTIVITY - (campaign.Diff << 2)) // real: the crime
                {
                    tag.Text = texts.ClueTagCase;
                    AddToDigit(tag, TagVariant, subjectValue);
                    // For example, crime 23 adds 3 to the subject digit and 2 to the item digit.
                    // The subject's low byte raises the variant digit.
                    AddToDigit(tag, TagSubjectKind, campaign.TheCrime % 10);
                    AddToDigit(tag, TagItemKind, campaign.TheCrime / 10);
                }
                else // decoy: who's doing it
                {
                    // Decoys select their entry from the agent's face code. For face 29, 29 % 6 =
                    // 5 is added at position 5 and (29 >> 3) % 4 = 3 at position 3.
                    short face = campaign.Ps[campaign.Ac[act].Who].Face;
                    tag.Text = texts.ClueTagCast;
                    AddToDigit(tag, 5, face % 6);       // role
                    AddToDigit(tag, 3, (face >> 3) % 4);    // org
                }
                break;
            // case 3 is unused
        }

        // Marks where the clue-file text will start in the buffer.
        i = buf.Length;

        var parsed = new System.Collections.Generic.List<string>();
        // The reader receives copies of the first five variables.
        parsed.AddRange(values.Take(ClueVariables));
        text.ReadClearedText(texts.CluesFile, tag.Text, texts.ClueTokens, parsed, ClueVariables);

        // The method is the low nibble of the header's first character.
        texts.ClueMethod = (short)(buf[i] & 0x0F);

        // The text after the header is copied out and put back at i, which removes the header from
        // the buffer.
        string rest = TextFrom(buf, i + headerLength);
        buf.Truncate(i);
        buf.Text += rest;
    }

    /// <summary>Adds a value to a digit character of a tag.</summary>
    private static void AddToDigit(TextBuffer tag, int position, int value) => tag[position] = (char)UChar(tag[position] + value);

    /// <summary>Decodes the text from a position up to its end mark.</summary>
    private static string TextFrom(TextBuffer buffer, int start)
    {
        // Searches the raw bytes for the zero that ends the text. If there is none, it throws
        // rather than read past the buffer.
        int end = Array.IndexOf(buffer.Bytes, (byte)0, start);
        if (end < 0)
            throw new MemoryOverrunException(
                $"no end mark behind position {start} of a text of {buffer.Bytes.Length} bytes");

        // Latin-1 maps each byte to exactly one character.
        return System.Text.Encoding.Latin1.GetString(buffer.Bytes, start, end - start);
    }

    /// <summary>Works out the key code of an activity's clue.</summary>
    public int LookupClueText(int member, bool whole)
    {
        var activity = campaign.Ac[member];
        int key = activity.Key & 0xFF;
        // whole keeps the low 7 bits; otherwise bit 0 is dropped. A low byte of 181 gives 53 whole
        // or 90 halved. A real activity's code then puts its clue type's low byte above the key.
        key = whole ? (key & 0x7F) : (key >> 1);

        // A real activity's code is its clue type and key.

        if (campaign.NACTIVITY - (campaign.Diff << 2) > member)
            return ((activity.Ctype & 0xFF) << 8) + key;

        // A decoy's code comes from its agent's role and org in the clue file.
        short face = campaign.Ps[activity.Who].Face;

        // For a decoy, the tag digits come from the face code as in ExpandClueText. The low nibble
        // of the entry's second character becomes the code's high part.
        var tag = new TextBuffer(ClueTagCapacity) { Text = texts.ClueTag };
        AddToDigit(tag, 5, face % 6);
        AddToDigit(tag, 3, (face >> 3) % 4);

        var buf = state.MessageText;
        // The buffer is cut back to this length after the clue-file read.
        int i = buf.Length;

        var parsed = new List<string>();
        parsed.AddRange(textState.VariableValues.Take(ClueVariables));
        text.ReadClearedText(texts.CluesFile, tag.Text, texts.ClueTokens, parsed, ClueVariables);

        buf.Truncate(i);
        return ((buf[i + 1] & 0x0F) << 8) + key;
    }

    /// <summary>Appends the text a clue's subject stands for, or nothing if it stands for none.</summary>
    public void AppendSubjectText(int clue, int subject)
    {
        var buf = state.MessageText;
        // Uses the same subject encoding as ExpandClueText. Kinds outside the five handled below
        // leave the buffer unchanged.
        int subjectValue = subject & 0xff;

        switch (Sar((short)subject, 8))
        {
            case SubjectCity: buf.Text += campaign.Ct[subjectValue].Name; break; // city
            case SubjectOrg:                                                    // org
                buf.Text += campaign.Orgs[subjectValue].Name;
                // Naming an org in a clue marks the org itself as known.
                campaign.Orgs[subjectValue].Clues |= 1;
                break;
            case SubjectPerson:                                                 // person: name and alias
                CampaignLibrary.AppendRealName(buf, campaign.Ps, campaign.Orgs, texts.Names, subjectValue);
                break;
            case SubjectFace:                                                   // face
                buf.Text += texts.ThisFace;
                // Besides the label, this selects the face that the report screen draws.
                screen.Picface = campaign.Ps[subjectValue].Face;
                break;
            case SubjectCastMember:                                             // clue to activity: real or decoy
                buf.Text += campaign.Cl[clue].Act < campaign.NACTIVITY - (campaign.Diff << 2)
                    ? texts.CodeNameReal : texts.CodeNameDecoy;
                break;
        }
    }

    /// <summary>
    /// Picks a clue method not yet used for an activity and shows its report. Returns false
    /// if all five are already known.
    /// </summary>
    public bool RevealCastClue(int member, int org, int city, Action<int, int, int, int> showClueReport = null)
    {
        var activity = campaign.Ac[member];

        // When all five method bits are set, there is nothing left to reveal.
        if ((activity.Clued & FiveFacts) == FiveFacts) return false;

        int method;
        do
        {
            // Draws a random method among 1, 2, 4, 8 and 16 until it finds one not yet used. The
            // city rule runs after the beginner rule, so at difficulty 0 a type-2 activity with
            // neither bit gets its city clue first and its activity clue next. Forced choices only
            // name unset bits.
            method = 1 << GameLibrary.RandomBelow(random, ClueVariables);

            // A beginner always gets the activity clue first.
            if (campaign.Diff == 0 && (activity.Clued & SubjectCastMember) == 0)
                method = SubjectCastMember;

            // On the easier levels, a type-2 activity gives its city clue first.
            if (activity.Ctype == 2 && campaign.Diff < 2 && (activity.Clued & SubjectCity) == 0)
                method = SubjectCity;
        }
        while ((activity.Clued & method) != 0);

        (showClueReport ?? ShowClueReport)(org, city, member, method);

        return true;
    }

    /// <summary>
    /// Records one clue and renders its report screen: its source and text, then the other
    /// clues whose key or subject matches.
    /// </summary>
    public void ShowClueReport(int org, int city, int member, int method)
    {
        var activity = campaign.Ac[member];
        // Methods above the five fact bits are checked and stored shifted down by 5: 32 becomes 1,
        // 512 becomes 16.
        if (method > FiveFacts) method >>= 5;
        // Each method is recorded once per activity; a repeat returns without drawing anything.
        if ((activity.Clued & method) != 0) return;

        // The first free slot is used. With all 80 slots taken, nothing is recorded or shown.
        for (int k = 0; k < ClueCount; k++)
        {
            var buf = state.MessageText;

            var clue = campaign.Cl[k];

            if (clue.Act == FreeClue)
            {
                clue.Sorg = (sbyte)org;
                clue.Sloc = (sbyte)city;
                clue.Act = (short)member;

                // Info1 holds the subject code, with its kind in the high byte, and Key1 holds the
                // halved key code. Both drive the related-clue matching below.
                clue.Info1 = (short)CampaignLibrary.ClueTargetCode(buf, campaign, k, method);
                clue.Key1 = (short)LookupClueText(member, false);
                activity.Clued |= (short)method;

                screens.DrawScreenFrame(texts.ClueTitle, PersonnelFileField);

                state.Rp1.BPen = White;

                buf.Text = texts.Source;
                buf.Text += campaign.Orgs[clue.Sorg].Name;
                buf.Text += texts.Slash;
                buf.Text += campaign.Ct[clue.Sloc].Name;
                buf.Text += texts.ReportNewline;

                // ActivityClueText calls back into ExpandClueText, which appends the clue text and
                // sets ClueMethod.
                CampaignLibrary.ActivityClueText(campaign.Cl, k, ExpandClueText);

                // For sources past org 1, the method becomes 1 if the coded flag is 1 and 0
                // otherwise.
                if (clue.Sorg > 1)
                    texts.ClueMethod = (short)(texts.CodedFlag == 1 ? 1 : 0);

                buf.Text += texts.MethodLabel;
                buf.Text += texts.ClueMethods[texts.ClueMethod];
                // The source line and clue text are wrapped at 31 columns from (16, 17).
                text.DrawWrappedText(31, 16, 17, BlueGrey);

                // A face clue shows the portrait chosen while expanding. Other clues show the
                // method's picture at sprite index ClueMethod + 96.
                if (method == SubjectFace)
                {
                    screens.DrawPortrait(screen.Picface, 264, 18);
                    output.DrawImage(screen.Sprite, PhotoClip, 299, 46);
                }
                else
                {
                    output.DrawImage(screen.Sprite, texts.ClueMethod + MethodImages, 272, 16);
                }

                output.DrawTextFlag0(texts.RelatedClues, 16, 66, BlueGrey);

                // The related clues: same key first, then same subject.
                int h = 76;
                int portraitY = 73;
                bool related = false;

                // Pass 0 lists clues with the same Key1, and pass 1 those with the same Info1,
                // skipping free slots and this clue's own slot.
                for (int match = 0; match < 2; match++)
                {
                    for (int i = 0; i < ClueCount; i++)
                    {
                        var other = campaign.Cl[i];
                        if (other.Act == FreeClue || k == i) continue;

                        // Past y 180 the current pass stops; the second pass then also stops at
                        // its first used slot other than this one.
                        if (h > 180) break;

                        if ((match != 0 && clue.Info1 == other.Info1) || (match == 0 && clue.Key1 == other.Key1))
                        {
                            buf.Truncate(0);
                            // Each related clue sits on a panel at a random x from 4 to 15.
                            int nx = GameLibrary.RandomBelow(random, 12) + 4;
                            screens.DrawPanel(nx, h - 2);

                            // Activity clues get the full clue expansion. Others are built from
                            // activity phrases, with callbacks for the key and the subject.
                            if (Sar(other.Info1, 8) == SubjectCastMember)
                                CampaignLibrary.ActivityClueText(campaign.Cl, i, ExpandClueText);
                            else
                                CampaignLibrary.AppendActivityText(
                                    buf, campaign.Cl, texts.ActivityPhrases, texts.ActivityPeriod, i,
                                    key => CampaignLibrary.AppendKeyText(buf, texts.ClueLabels, texts.NumberText, texts.Hundreds, texts.Thousands, key),
                                    AppendSubjectText);

                            buf.Text += texts.ReportNewline;
                            related = true;

                            // The next related clue starts 4 pixels under this one's last line.
                            h = text.DrawWrappedText(32, nx + 8, h, 0) + 4;

                            if (Sar(other.Info1, 8) == SubjectFace)
                            {
                                // Face clues stack portraits down the right edge, 40 rows apart.
                                // The third, at portraitY 153, is clamped to 150, and its clip (177)
                                // to 176.
                                screens.DrawPortrait(campaign.Ps[campaign.Ac[other.Act].Who].Face, 264, GameLibrary.Clamp(portraitY, 0, 150));
                                output.DrawImage(screen.Sprite, PhotoClip, 299, GameLibrary.Clamp(portraitY + 24, 0, 176));
                                portraitY += 40;
                            }
                        }
                    }
                }

                // If no clue matched in either pass, a "none related" line is drawn.
                if (!related) output.DrawTextFlag0(texts.NoneRelated, 16, 72, BlueGrey);

                screens.WaitForKey();

                // Clears the portrait chosen during expansion once the report is dismissed.
                screen.Picface = -1;

                return;
            }
        }
    }

    /// <summary>
    /// Announces each fact newly learned about a person, one message at a time, showing her
    /// dossier before each.
    /// </summary>
    public void RevealPersonFacts(int person, int before, Action<string, int, int> messageBox)
    {
        var txt = state.MessageText;

        void Announce(string prefix, string suffix)
        {
            txt.Text = prefix;
            CampaignLibrary.AppendPersonName(txt, campaign.Ps, campaign.Orgs, texts.Names, person);
            txt.Text += suffix;
            messageBox(txt.Text, 20, 60);
        }

        var p = campaign.Ps[person];

        // On entry, Clues holds the new facts. It is swapped for the earlier mask before, and the
        // new bits are added back one at a time.
        short was = p.Clues;
        p.Clues = (short)before;

        // If nothing changed, nothing is announced or shown.
        if (was == Int(before)) return;

        do
        {
            ShowSuspectDossier(person, 0, 0);

            texts.Paused = 0;

            // Bits set in before but not in the new mask are kept, so the loop works toward the
            // union of both masks.
            was |= p.Clues;

            // One fact is announced per pass, each over a dossier drawn with the facts known so
            // far, in this order: bit 16, bit 2, photo, city, org, bit 32, rank, nearest city,
            // recruiter. For example, before 1 and new 13 announce the city (8) first, then the
            // org (4).
            int gained = was ^ p.Clues;
            if ((gained & 16) != 0)
            {
                p.Clues |= 16;
                Announce(texts.PlotPrefix, texts.PlotSuffix);
            }
            else if ((gained & 2) != 0)
            {
                txt.Text = texts.IdentifiedPrefix;
                CampaignLibrary.AppendPersonName(txt, campaign.Ps, campaign.Orgs, texts.Names, person);
                txt.Text += texts.IdentifiedMiddle;

                // The bit is set between the two names, so the second name is built with the fact
                // already known.
                p.Clues |= 2;

                CampaignLibrary.AppendPersonName(txt, campaign.Ps, campaign.Orgs, texts.Names, person);
                txt.Text += texts.IdentifiedSuffix;

                messageBox(txt.Text, 20, 60);

            }
            else if ((gained & PhotoKnown) != 0)
            {
                p.Clues |= PhotoKnown;
                Announce(texts.PhotoPrefix, texts.PhotoSuffix);
            }
            else if ((gained & CityKnown) != 0)
            {
                p.Clues |= CityKnown;
                Announce(texts.SpottedPrefix, texts.SpottedMiddle + campaign.Ct[p.Loc].Name + texts.SpottedSuffix);
                // Spotting her in a city raises that city's Active count.
                campaign.Active[p.Loc]++;
            }
            else if ((gained & OrgKnown) != 0)
            {
                p.Clues |= OrgKnown;
                Announce(texts.MemberPrefix, texts.MemberMiddle + campaign.Orgs[p.Org].Name + texts.MemberSuffix);
                // Learning her org marks the org known and raises its counter.
                campaign.Orgs[p.Org].Clues |= 1;
                campaign.OrgCounters[p.Org]++;
            }
            else if ((gained & 32) != 0)
            {
                p.Clues |= 32;
                Announce(texts.InformationPrefix, texts.InformationSuffix);
            }
            else if ((gained & RankKnown) != 0)
            {
                p.Clues |= RankKnown;
                Announce(texts.RankPrefix, texts.RankSuffix);
            }
            else if ((gained & NearestCityKnown) != 0)
            {
                p.Clues |= NearestCityKnown;
                Announce(texts.RecruitingPrefix, texts.RecruitingSuffix);
            }
            else if ((gained & RecruiterKnown) != 0)
            {
                p.Clues |= RecruiterKnown;
                Announce(texts.RecruiterPrefix, texts.RecruiterSuffix);
            }
        }
        while (p.Clues != was);
        // After the last announcement, the dossier is shown once more with every fact in place and
        // waits for a key.
        ShowSuspectDossier(person, 0, 0);
        screens.WaitForKey();
    }
}
