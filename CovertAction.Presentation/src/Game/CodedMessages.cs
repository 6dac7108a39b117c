namespace CovertAction.Presentation.Game;

using CovertAction.Core;
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Presentation.Library;

/// <summary>
/// Makes up a secure message from the surveillance log, and decodes one back.
///
/// The message is built from seven paragraph slots visited once each in random order.
/// The city and organisation paragraphs are only read when the sender's or receiver's
/// clue bits already show them; the others are the message proper, a line of filler,
/// and either an alarm paragraph or one naming a helping organisation.
/// </summary>
public sealed class CodedMessages
{
    private readonly CampaignState state;
    private readonly CampaignScreens screens;

    /// <summary>
    /// The paragraph slots a message is made of: sender and receiver city, sender and
    /// receiver organisation, the message proper, filler, and the alarm or helper one.
    /// </summary>
    /// <remarks>
    /// 0x7F marks every slot as visited.
    /// </remarks>
    private const int Paragraphs = 7;
    private const int AllParagraphs = 0x7F;
    private const int SenderCity = 0;
    private const int ReceiverCity = 1;
    private const int SenderOrg = 2;
    private const int ReceiverOrg = 3;
    private const int MessageProper = 4;
    private const int Filler = 5;
    private const int AlarmOrHelper = 6;

    private readonly CovertAction.Core.OriginalBehaviour behaviour;

    // The variables the message's captions borrow.
    private const int Victim = 0;
    private const int SenderOrgValue = 1;
    private const int ReceiverOrgValue = 2;
    private const int SenderCityValue = 3;
    private const int ReceiverCityValue = 4;
    private const int HelperValue = 5;
    private const int PlotObject = 6;

    private const int EventKind = 0xF00;
    private const int Received = 0x300;
    private const int OrgKnown = 4;
    private const int CityKnown = 8;
    private const int PlaceVariants = 8;
    private const int FillerVariants = 12;
    private const int HelperVariants = 2;
    private const int FillerSentencesInTheFile = 16;
    // Above this the alarm paragraph is read instead of a helper one.
    private const int AlarmThreshold = 15;
    private const int AlarmDigit = 6;
    private const short MessageParts = 14;
    private const short NameKnown = 2;
    private const short MessageRead = unchecked((short)0x8000);
    private const int ActiveRoles = 0x7FFF;

    public CodedMessages(CampaignState state, CampaignScreens screens, OriginalBehaviour? behaviourOrNull = null)
    {
        this.state = state;
        this.screens = screens;
        this.behaviour = behaviourOrNull ?? OriginalBehaviour.Faithful;
    }

    private LibraryText text => screens.Text;

    public void ComposeMessageText(int msg)
    {
        Synopsis entry = state.Sn[msg];
        int eventIndex = entry.Data;
        state.Txt.Text = "";
        int who = entry.Who;
        int who2 = entry.Who2;
        bool fromReceiver = false;
        // For a received event, sender and receiver trade places so the message reads from the
        // other side.
        if (eventIndex >= 0 && (state.Ev[eventIndex].Status & EventKind) == Received)
        {
            int swap = who2;
            who2 = who;
            who = swap;
            fromReceiver = true;
        }

        state.VariableValues[Victim] = state.Pl.Object.Text;
        state.VariableValues[PlotObject] = state.Pl.Object2.Text;
        state.VariableValues[SenderOrgValue] = state.Orgs[state.Ps[who].Org].Name;
        state.VariableValues[ReceiverOrgValue] = state.Orgs[state.Ps[who2].Org].Name;
        // Loc always goes with the synopsis's own Who, wherever the swap put that person.
        state.VariableValues[fromReceiver ? ReceiverCityValue : SenderCityValue] = state.Ct[entry.Loc].Name;
        state.VariableValues[fromReceiver ? SenderCityValue : ReceiverCityValue] = state.Ct[entry.Loc2].Name;
        int blocks = 0;
        do
        {
            // Visited slots are skipped and the loop ends only once all seven bits are set, so
            // each slot adds at most one paragraph, in random order.
            int slot = GameLibrary.RandomBelow(state.Random, Paragraphs);
            if ((blocks & (1 << slot)) != 0)
            {
                continue;
            }

            blocks |= 1 << slot;
            switch (slot)
            {
                case SenderCity:
                    // City and organisation slots add nothing unless that person's clue bits show
                    // the city (8) or organisation (4).
                    ReadIfKnown(who, CityKnown, state.SenderCityTag, PlaceVariants);
                    break;
                case ReceiverCity:
                    ReadIfKnown(who2, CityKnown, state.ReceiverCityTag, PlaceVariants);
                    break;
                case SenderOrg:
                    ReadIfKnown(who, OrgKnown, state.SenderOrgTag, PlaceVariants);
                    break;
                case ReceiverOrg:
                    ReadIfKnown(who2, OrgKnown, state.ReceiverOrgTag, PlaceVariants);
                    break;
                case MessageProper:
                    // With no event, the negative index itself is passed on.
                    LibraryTexts.LoadMessageText(
                        state.MessageTag,
                        state.MessageTemplate,
                        state.TheCrime,
                        eventIndex >= 0 ? state.Ev[eventIndex].Synch : eventIndex);

                    state.Txt.Text += state.StrCodedStart;
                    text.ReadTextWithVars(state.TextFileName, state.MessageTag.Text, 0);
                    state.Txt.Text += state.StrCodedEnd;
                    break;
                case Filler:
                    ReadFiller();
                    break;
                case AlarmOrHelper:
                    AppendAlarmOrHelper(entry.Alert, who, who2);
                    break;
            }
        }
        while (blocks != AllParagraphs);
    }

    public void ReadFiller()
    {
        // With FillerTexts on, all 16 sentences can be drawn instead of the first 12.
        text.ReadRandomVariant(
            state.TextFileName,
            state.FillerTag,
            behaviour.CutContent.FillerTexts ? FillerSentencesInTheFile : FillerVariants);
    }

    private void ReadIfKnown(int person, int knowledge, TextBuffer tag, int variants)
    {
        if ((state.Ps[person].Clues & knowledge) != 0)
        {
            text.ReadRandomVariant(state.TextFileName, tag, variants);
        }
    }

    private void AppendAlarmOrHelper(int alarm, int sender, int receiver)
    {
        state.MessageTag.Text = state.AlertTagTemplate;
        // Alarm / 20 clamped to 0..4 raises tag character 6: alarm 50 adds 2, anything from 80 up
        // adds 4.
        state.MessageTag.Bytes[AlarmDigit] += (byte)GameLibrary.Clamp(alarm / 20, 0, 4);
        // Above 15 only the alarm paragraph is read, and no helper is named.
        if (alarm > AlarmThreshold)
        {
            text.ReadTextWithVars(state.TextFileName, state.MessageTag.Text, 0);
            return;
        }

        // The helper comes only from genuine members, below NACTIVITY - Diff * 4.
        int member = GameLibrary.RandomBelow(state.Random, state.NACTIVITY - (state.Diff << 2));
        int helper = state.Ps[state.Ac[member].Who].Org;
        // A helper already belonging to sender or receiver adds no paragraph.
        if (state.Ps[sender].Org != helper && state.Ps[receiver].Org != helper)
        {
            state.VariableValues[HelperValue] = state.Orgs[helper].Name;
            text.ReadRandomVariant(state.TextFileName, state.HelperTag, HelperVariants);
        }
    }

    public void ShowMessageDecode(int msg)
    {
        screens.Screens.DrawFilmBorder();
        screens.Output.DrawTextFlag0(state.StrMessageDecode, 32 + 88, 6 + 12, 5);
        Synopsis sent = state.Sn[msg];
        int eventIndex = sent.Data;
        int who = sent.Who;
        int who2 = sent.Who2;
        int decodedIndex;
        if (eventIndex >= 0)
        {
            // This swap only decides which dossier appears under From and To; the sharing below
            // uses the synopsis's own Who and Who2.
            if ((state.Ev[eventIndex].Status & EventKind) == Received)
            {
                int swap = who2;
                who2 = who;
                who = swap;
            }

            decodedIndex = DecodeParts(msg);
            Synopsis decoded2 = state.Sn[decodedIndex];
            // MessageParts 14 is name 2, organisation 4 and city 8. The order leaves both sides
            // with the union: the sender takes the other's parts first, the other then takes the
            // sender's, and both synopses copy from the updated persons.
            state.Ps[sent.Who].Clues |= (short)(decoded2.Clues & MessageParts);
            OrCluesOf(decoded2.Who, (short)(sent.Clues & MessageParts));
            // The sender learns the role bit of the event's Act, the receiver that of its status
            // low byte.
            state.Ps[sent.Who].Rknown |= C16.Shl(1, state.Ev[eventIndex].Act);
            state.Ps[sent.Who2].Rknown |= C16.Shl(1, state.Ev[eventIndex].Status & 255);
            sent.Clues |= (short)(CluesOf(decoded2.Who) & MessageParts);
            decoded2.Clues |= (short)(state.Ps[sent.Who].Clues & MessageParts);
        }
        else
        {
            // Without an event each side learns its own role bits, bit 15 left out.
            state.Ps[who].Rknown |= (short)(state.Ps[who].Role & ActiveRoles);
            state.Ps[who2].Rknown |= (short)(state.Ps[who2].Role & ActiveRoles);
            decodedIndex = msg;
        }

        screens.Output.DrawTextFlag0(state.StrDecodeFrom, 32, 48, 5);
        screens.Output.DrawTextFlag0(state.StrDecodeTo, 32 + 128, 48, 5);
        // A dossier is drawn only for a person with some clue bit.
        if (state.Ps[who].Clues != 0)
        {
            screens.DataFiles.DrawPersonDossier(who, 32, 48 + 8);
        }

        if (state.Ps[who2].Clues != 0)
        {
            screens.DataFiles.DrawPersonDossier(who2, 32 + 128, 48 + 8);
        }

        screens.Output.DrawTextFlag0(state.StrDecodeMessage, 32, 119, 5);
        state.Txt.Text = "";
        screens.DescribeEvent(eventIndex);
        screens.Text.DrawWrappedText(30, 32, 127, 0);
        state.Animation.SaveWidth = 320;
        screens.Screens.WaitForKey();
        // Both synopses are marked read; without an event they are the same one.
        sent.Clues |= MessageRead;
        state.Sn[decodedIndex].Clues |= MessageRead;
    }

    /// <summary>
    /// The clue bits of <paramref name="person"/>; for a negative index they are read
    /// from the two bytes kept in front of the persons table.
    /// </summary>
    private short CluesOf(int person)
    {
        // The low byte comes from character 12 and the high byte from character 13.
        return person >= 0
            ? state.Ps[person].Clues
            : (short)(TextByte(12) | (TextByte(13) << 8));
    }

    /// <summary>
    /// A byte of the text held in front of the persons table.
    /// </summary>
    /// <remarks>
    /// Throws when that text is too short to hold the record read there.
    /// </remarks>
    private int TextByte(int position)
    {
        // Needs at least position + 2 characters, so 15 for position 13.
        if (state.TextBeforePersons.Length <= position + 1)
        {
            throw new InvalidOperationException(
                "the text in front of the persons table is shorter than the record the original reads there");
        }

        return (byte)state.TextBeforePersons[position];
    }

    /// <summary>
    /// Adds clue bits to a person, writing through the same bytes for a negative index.
    /// </summary>
    private void OrCluesOf(int person, short bits)
    {
        if (person >= 0)
        {
            state.Ps[person].Clues |= bits;
        }
        else
        {
            int clues = CluesOf(person) | bits;
            char[] repacked = state.TextBeforePersons.ToCharArray();
            repacked[12] = (char)(clues & 255);
            repacked[13] = (char)((clues >> 8) & 255);
            // Both bytes are written back so CluesOf reads the new bits.
            state.TextBeforePersons = new string(repacked);
        }
    }

    /// <summary>
    /// Adds random clue bits to every synopsis sent at the same time as
    /// <paramref name="msg"/>, and returns the index of the last other one (-1 if
    /// there is none).
    /// </summary>
    private int DecodeParts(int msg)
    {
        int otherEvent = -1;
        for (int synopsisIndex = 0; synopsisIndex < state.NextSyn; synopsisIndex++)
        {
            Synopsis entry = state.Sn[synopsisIndex];
            // Counts msg itself too.
            if (state.Sn[msg].Time == entry.Time)
            {
                // 2 - Diff rounds: two at Diff 0, none at Diff 2.
                for (int round = 0; round < 2 - state.Diff; round++)
                {
                    short before = entry.Clues;
                    // Each round draws until a new bit among bits 0..3 is set, or stops at once
                    // when name, organisation and city were all already known.
                    do
                    {
                        entry.Clues |= C16.Shl(1, GameLibrary.RandomBelow(state.Random, 4));
                    }
                    while (entry.Clues == before && (before & MessageParts) != MessageParts);
                }

                // A synopsis still without any message part is given the name.
                if ((entry.Clues & MessageParts) == 0)
                {
                    entry.Clues |= NameKnown;
                }

                if (synopsisIndex != msg)
                {
                    otherEvent = synopsisIndex;
                }
            }
        }

        return otherEvent;
    }
}
