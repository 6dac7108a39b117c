/*
 * Builds player-facing text by appending to the shared state.Txt buffer: person names that show a
 * letter until the name bit is known, clue subjects and labels, message descriptions, and city and
 * organization menus. The menu builders also push each listed index into state.Mitem at
 * state.Mindex, so a chosen line maps back to its city or organization. Several builders change
 * state as they write. FormatGameTime sets Min, Hour and Day, and clue wording marks organizations
 * as discovered and sets Picface. AppendMessageText spreads known name, organization and city bits
 * between a message, its partner message and the two persons.
 */
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Core.Campaign;

/// <summary>Contextual text assembly: person names as the player knows
/// them, game time, the global text buffer's token replacement, clue-subject
/// wording, message descriptions and menu lists.</summary>
public static class CampaignTexts
{
    /// <summary>
    /// Bit in a person's Clues meaning their name is known; AppendPersonName tests it.
    /// </summary>
    private const short KnownName = 2;
    private const int Letters = 26;
    /// <summary>
    /// Clue-code categories that get a money suffix in AppendClueLabel. NoItem (-1) means no clue
    /// code, and as a message index the helpers send it to fields of Ct[15] and Nperson.
    /// </summary>
    private const int ItemMoneyHundreds = 5, ItemMoneyThousands = 6, NoItem = -1;
    /// <summary>
    /// Of these bits, AppendMessageText tests MessageDateKnown.
    /// </summary>
    private const short MessageDateKnown = 1, MessageNameKnown = 2, MessageOrgKnown = 4, MessageCityKnown = 8;
    /// <summary>
    /// An event whose Status has any of these low 12 bits set gets its parties described.
    /// </summary>
    private const int EventPartnerBits = 0x0fff;
    private const int MinutesPerDay = 1440;
    /// <summary>
    /// PairOf returns this when no neighbour matches. Unlike NoItem, the helpers treat it as no
    /// message at all: its clues read as 0 and additions are dropped.
    /// </summary>
    private const int NoPair = -2;

    /// <summary>Only the team knows a person's name until one of its members
    /// identifies them.</summary>
    public static void AppendPersonName(CampaignState state, int person)
    {
        if ((state.Ps[person].Clues & KnownName) != 0)
            AppendFullName(state, person);
        else
        {
            // The agent-letter text is appended and its last character is overwritten with person
            // modulo 26 counted from 'A'; person 27 shows as B.
            state.Txt.Text += state.StrAgentLetter;
            state.Txt[state.Txt.Length - 1] = (char)(byte)(person % Letters + 'A');
        }
    }

    public static void AppendFullName(CampaignState state, int person)
    {
        var face = state.Ps[person].Face;
        // Each race's name entries start at twice its number. Face bit 0 picks the first-name
        // list, bits 1–4 the first name and bits 5–8 the surname. Example: face 43 with race 1
        // gives half 2, FirstNames[1][7] and Surnames[3].
        int half = 2 * state.Orgs[state.Ps[person].Org].Race;
        state.Txt.Text += state.FirstNames[face & 1][half + (face >> 1 & 15)];
        state.Txt.Text += state.StrNameSpace;
        state.Txt.Text += state.Surnames[half + (face >> 5 & 15)];
    }

    /// <summary>CStr::Time (campaign time)</summary>
    public static string FormatGameTime(CampaignState state, int minutes)
    {
        // ClockText has a fixed layout: hour digits at 0–1, minutes at 3–4, A or P at 6, month
        // name from 9, day digits at 13–14. Example: 1530 minutes gives Min 30, Hour 1 shown as 01
        // with A, and Day 2.
        TextBuffer text = state.ClockText;
        // The ushort cast wraps minutes into 0..65535.
        int time = (ushort)minutes;
        state.Min = (short)(time % 60);
        PutTwoDigits(text, 3, state.Min);
        time /= 60;
        state.Hour = (short)(time % 24);
        // (Hour + 11) % 12 + 1 gives 12-hour form: hour 0 shows as 12, 12 as 12 and 13 as 1.
        PutTwoDigits(text, 0, (state.Hour + 11) % 12 + 1);
        text[6] = state.Hour > 11 ? 'P' : 'A';
        // The month comes from Pl.Ncase, not from the minutes, so it does not advance as days
        // pass.
        PutText(text, 9, state.MonthNames[state.Pl.Ncase % CampaignState.Months]);
        text.Text += state.ClockDayText;
        // time now holds whole hours, so hours 0–23 are day 1. The day digits are written last,
        // after the month name and the appended day text.
        state.Day = (short)(time / 24 + 1);
        PutTwoDigits(text, 13, state.Day);
        return text.Text;
    }

    /// <summary>
    /// value must be 0..99 to give two ASCII digits; 7 gives "07".
    /// </summary>
    private static void PutTwoDigits(TextBuffer text, int position, int value)
    {
        text[position] = (char)(byte)(value / 10 + '0');
        text[position + 1] = (char)(byte)(value % 10 + '0');
    }

    private static void PutText(TextBuffer buffer, int position, string text)
    {
        for (int i = 0; i < text.Length; i++) buffer[position + i] = text[i];
        // The NUL after the copied text ends the field there.
        buffer[position + text.Length] = '\0';
    }

    /// <summary>Removes the spaces from a text.</summary>
    public static void StripSpaces(TextBuffer text)
    {
        // The inner loop removes a whole run of spaces at i before i advances, because each
        // removal shifts the next character into i; "a  b" becomes "ab".
        for (int i = 0; i < text.Length;)
        {
            while (text[i] == ' ') text.RemoveAt(i);
            i++;
        }
    }

    /// <summary>The global text buffer's token-and-insert edits.</summary>
    public static void ReplaceInTextBuffer(CampaignState state, string token, string value)
    {
        int at;
        // Each occurrence is spliced: the text before the token is kept, value is appended, then
        // the remainder after the token. Example: "Go to @." with token "@" and value "Rome"
        // becomes "Go to Rome.".
        while ((at = state.Txt.Text.IndexOf(token, System.StringComparison.Ordinal)) >= 0)
        {
            string rest = state.Txt.Text[at..];
            // The remainder, token included, must fit the 256-byte buffer; 256 or more characters
            // throws before the buffer changes.
            if (rest.Length >= 256)
                throw new MemoryOverrunException(
                    $"a text of {rest.Length} characters behind \"{token}\" into a buffer of 256 bytes");
            state.Txt.Truncate(at);
            state.Txt.Text += value;
            state.Txt.Text += rest[token.Length..];
        }
    }

    /// <summary>CS::MakeClue's subject wording.</summary>
    public static void AppendClueSubject(CampaignState state, int clue, int subject)
    {
        // subject holds a kind in bits 8 and up and an index in the low byte, as
        // ClueRules.MakeClueSubject returns it; (SubjectCity << 8) + 3 names city 3. A kind not
        // listed appends nothing.
        int value = subject & 255;
        switch ((short)subject >> 8)
        {
            case ClueRules.SubjectCity:
                state.Txt.Text += state.Ct[value].Name;
                break;
            case ClueRules.SubjectOrg:
                state.Txt.Text += state.Orgs[value].Name;
                // Bit 1 marks the organization as discovered, which ListKnownOrganizations
                // requires.
                state.Orgs[value].Clues |= 1;
                break;
            case ClueRules.SubjectName:
                AppendFullName(state, value);
                break;
            case ClueRules.SubjectFace:
                state.Txt.Text += state.StrThisFace;
                // Only a fixed phrase is written; the face itself is passed on through Picface.
                state.Picface = state.Ps[value].Face;
                break;
            case ClueRules.SubjectCastMember:
                // Cast entries below NACTIVITY - Diff * 4 get the real code-name wording, and
                // those at or above it the decoy wording. With NACTIVITY 20 and Diff 2 the
                // boundary is 12, so Act 12 is a decoy. The activity comes from the clue, not from
                // subject's low byte.
                int codeNameBoundary = state.NACTIVITY - state.Diff * 4;
                state.Txt.Text += state.Cl[clue].Act < codeNameBoundary
                    ? state.StrCodeNameReal
                    : state.StrCodeNameDecoy;
                break;
        }
    }

    /// <summary>CS::MakeClue's data-out labelling of a clue's code.</summary>
    public static void AppendClueLabel(CampaignState state, int code)
    {
        if (code == NoItem) return;
        // The category is bits 8–11, the label bits 4–6 and the number bits 0–5 plus 1. Example:
        // 0x523 gives category 5, label 2, number 36, then the hundreds suffix.
        int category = (code >> 8) & 15;
        state.Txt.Text += state.ClueLabels[category][code >> 4 & 7];
        // Itoa writes into NumberText's bytes, which are read back through its Text.
        CStr.Itoa((short)((code & 63) + 1), state.NumberText.Bytes, 10);
        state.Txt.Text += state.NumberText.Text;
        if (category == ItemMoneyHundreds) state.Txt.Text += state.ClueSuffixHundreds;
        if (category == ItemMoneyThousands) state.Txt.Text += state.ClueSuffixThousands;
    }

    /// <summary>CStr::Message: describes a message and shares what is known
    /// between the message, its partner message and the persons involved.</summary>
    public static void AppendMessageText(CampaignState state, int msg)
    {
        MessageWords words = state.MessageText;
        Records.Synopsis synopsis = state.Sn[msg];
        int eventIndex = synopsis.Data;
        // A non-negative Data is an event index and prints the event's name. A negative one prints
        // received-from when odd and sent-to when even, so -1 reads as received from.
        state.Txt.Text += eventIndex >= 0 ? state.Ev[eventIndex].Name : ((eventIndex & 1) != 0 ? words.ReceivedFrom : words.SentTo);
        if (eventIndex < 0 || (state.Ev[eventIndex].Status & EventPartnerBits) != 0)
        {
            Records.Person sender = state.Ps[synopsis.Who];
            int recipient = synopsis.Who2;
            Records.Person recipientPerson = state.Ps[recipient];
            // With the pairing fix, the partner is a neighbour with the same time and type and
            // with sender and recipient swapped, otherwise NoPair. Without it, any neighbour with
            // the same time counts and msg - 1 wins over msg + 1. With no match it stays NoItem,
            // whose time, clues and city come from Ct[15] and Nperson.
            int partnerMessage = state.Behaviour.FixLoneMessagePairing ? PairOf(state, msg) : NoItem;
            if (!state.Behaviour.FixLoneMessagePairing)
            {
                if (MessageTime(state, msg + 1) == synopsis.Time) partnerMessage = msg + 1;
                if (MessageTime(state, msg - 1) == synopsis.Time) partnerMessage = msg - 1;
            }
            // The message's own bits decide what is shown: 2 the recipient's name (a letter while
            // the person's name is unknown), 4 their organization's short name, 8 the city in
            // Loc2.
            if ((synopsis.Clues & ClueRules.SubjectName) != 0)
            {
                state.Txt.Text += words.BeforeName;
                CampaignTexts.AppendPersonName(state, recipient);
            }
            else state.Txt.Text += words.Someone;
            if ((synopsis.Clues & ClueRules.SubjectOrg) != 0)
            {
                state.Txt.Text += words.OfThe;
                state.Txt.Text += state.Orgs[recipientPerson.Org].Sname;
            }
            if ((synopsis.Clues & ClueRules.SubjectCity) != 0)
            {
                state.Txt.Text += words.In;
                state.Txt.Text += state.Ct[synopsis.Loc2].Name;
            }
            // When the message and recipient both know the name, or both know organization and
            // city, the name and organization bits (mask 6) pass between them, and the sender's
            // bits go to the partner message. The city bit passes only if Loc2 is where the
            // recipient is.
            if (Identified(synopsis.Clues, recipientPerson.Clues))
            {
                synopsis.Clues |= (short)(recipientPerson.Clues & 6);
                AddMessageClues(state, partnerMessage, sender.Clues & 6);
                recipientPerson.Clues |= (short)(synopsis.Clues & 6);
                if (synopsis.Loc2 == recipientPerson.Loc)
                {
                    synopsis.Clues |= (short)(recipientPerson.Clues & ClueRules.SubjectCity);
                    recipientPerson.Clues |= (short)(synopsis.Clues & ClueRules.SubjectCity);
                }
            }
            // This is the same exchange from the partner's side with the sender; with NoPair the
            // clues read as 0, so it does not fire.
            if (Identified(MessageClues(state, partnerMessage), sender.Clues))
            {
                AddMessageClues(state, partnerMessage, sender.Clues & 6);
                synopsis.Clues |= (short)(recipientPerson.Clues & 6);
                sender.Clues |= (short)(MessageClues(state, partnerMessage) & 6);
                if (MessageCity2(state, partnerMessage) == sender.Loc)
                {
                    AddMessageClues(state, partnerMessage, sender.Clues & ClueRules.SubjectCity);
                    sender.Clues |= (short)(MessageClues(state, partnerMessage) & ClueRules.SubjectCity);
                }
            }
        }
        // Time 2900 gives 2900 / 1440 + 1 = day 3, shown with the campaign's month as in
        // FormatGameTime.
        if ((synopsis.Clues & MessageDateKnown) != 0)
        {
            state.Txt.Text += words.On;
            state.Txt.Text += state.MonthNames[state.Pl.Ncase % CampaignState.Months];
            state.Txt.Text += words.BeforeDay;
            CStr.Itoa((short)(synopsis.Time / MinutesPerDay + 1), state.NumberText.Bytes, 10);
            state.Txt.Text += state.NumberText.Text;
        }
        state.Txt.Text += words.End;
    }

    /// <summary>
    /// A face or date bit alone does not identify: both sides need the name, or both need
    /// organization and city together.
    /// </summary>
    private static bool Identified(short messageClues, short personClues) =>
        ((messageClues & ClueRules.SubjectName) != 0 && (personClues & ClueRules.SubjectName) != 0)
        || ((messageClues & ClueRules.SubjectOrg) != 0 && (messageClues & ClueRules.SubjectCity) != 0
            && (personClues & ClueRules.SubjectOrg) != 0 && (personClues & ClueRules.SubjectCity) != 0);

    /// <summary>
    /// Checks msg + 1, then msg - 1, within 0..NextSyn - 1; a match at msg - 1 overrides one at msg
    /// + 1.
    /// </summary>
    private static int PairOf(CampaignState state, int msg)
    {
        Records.Synopsis synopsis = state.Sn[msg];
        int partner = NoPair;
        foreach (int neighbour in new[] { msg + 1, msg - 1 })
        {
            if (neighbour < 0 || neighbour >= state.NextSyn) continue;
            Records.Synopsis other = state.Sn[neighbour];
            if (other.Time == synopsis.Time && other.Type == synopsis.Type && other.Who == synopsis.Who2 && other.Who2 == synopsis.Who)
                partner = neighbour;
        }
        return partner;
    }

    /// <summary>
    /// For index -1, time is read from Ct[15].Police, clues from Ct[15].Clued and the city from
    /// Nperson's high byte as a signed byte.
    /// </summary>
    private static short MessageTime(CampaignState state, int msg) =>
        msg == NoItem ? state.Ct[15].Police : state.Sn[msg].Time;

    private static short MessageClues(CampaignState state, int msg) =>
        msg == NoPair ? (short)0 : msg == NoItem ? state.Ct[15].Clued : state.Sn[msg].Clues;

    private static void AddMessageClues(CampaignState state, int msg, int bits)
    {
        if (msg == NoPair) return;
        if (msg == NoItem) state.Ct[15].Clued |= (short)bits;
        else state.Sn[msg].Clues |= (short)bits;
    }

    private static int MessageCity2(CampaignState state, int msg) =>
        msg == NoItem ? (sbyte)(state.Nperson >> 8) : state.Sn[msg].Loc2;

    /// <summary>CS::ListCITIES: assembles the city menu and its data
    /// table.</summary>
    public static void ListCities(CampaignState state)
    {
        // Every city is listed in index order, and Mindex advances past each pushed index.
        for (int ci = 0; ci < CampaignState.WorldSize; ci++)
        {
            state.Txt.Text += state.ListItemPrefix;
            state.Txt.Text += state.Ct[ci].Name;
            state.Txt.Text += state.ListItemSuffix;
            state.Mitem[state.Mindex++] = (short)ci;
        }
    }

    /// <summary>CS::ListOrgs: lists the discovered organizations (the first
    /// one excluded) as a menu and its data table.</summary>
    public static void ListKnownOrganizations(CampaignState state)
    {
        // The loop starts at 1, so organization 0 is not listed, and an organization appears only
        // when its Clues bit 1 has been set by clue wording.
        for (int oi = 1; oi < CampaignState.WorldSize; oi++)
            if ((state.Orgs[oi].Clues & 1) != 0)
            {
                state.Txt.Text += state.OrgListPrefix;
                state.Txt.Text += state.Orgs[oi].Name;
                state.Txt.Text += state.OrgListSuffix;
                state.Mitem[state.Mindex++] = (short)oi;
            }
    }
}
