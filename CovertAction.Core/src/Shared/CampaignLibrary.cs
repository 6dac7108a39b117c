/*
 * Builds display text for persons, buildings, clues and logged messages from the campaign tables,
 * and creates or updates the person, building-link and clue records behind that text. Methods
 * write into a TextBuffer passed in, and call back through delegates for the pieces they do not
 * build themselves. Some text methods also change state: AppendMsgLogEntry merges known bits
 * between messages and persons, and ClueTargetCode raises counters on every call.
 */
using CovertAction.Core.Records;
using CovertAction.Msc;

namespace CovertAction.Core.Shared;

public static class CampaignLibrary
{
    private const int NameKnown = 2;
    /// <summary>
    /// Any of the low 15 Role bits stops ClearUnusedPerson from wiping a person.
    /// </summary>
    private const int CastMembers = 32767;
    private const int Letters = 26;
    private const int OtherPersons = 63;
    private const int Faces = 32767;
    private const int FaceLowBits = 63;
    private const int BuildingKinds = 5;
    /// <summary>
    /// DeleteClue reads one entry past this index, so the clue list needs LastClue + 1 entries.
    /// </summary>
    private const int LastClue = 79;
    private const short DateKnown = 1;
    private const short PartyNameKnown = 2;
    private const short PartyOrgKnown = 4;
    private const short PartyCityKnown = 8;
    private const int EventPartnerBits = 4095;
    private const short MinutesPerDay = 1440;
    private const int MoneyHundreds = 5;
    private const int MoneyThousands = 6;

    public static void AppendPersonName(
        TextBuffer text,
        IReadOnlyList<Person> persons,
        IReadOnlyList<Org> orgs,
        PersonNameTexts names,
        int person)
    {
        if ((persons[person].Clues & NameKnown) != 0)
        {
            AppendRealName(text, persons, orgs, names, person);
            return;
        }
        // The placeholder's last character is replaced by a letter taken from the index: person 29
        // gives 29 % 26 = 3, so 'D'.
        text.Text += names.AgentPlaceholder;
        text[^1] = (char)(person % Letters + 'A');
    }

    public static void AppendRealName(
        TextBuffer text,
        IReadOnlyList<Person> persons,
        IReadOnlyList<Org> orgs,
        PersonNameTexts names,
        int person)
    {
        // Bit 0 of Face picks the first-name list, bits 1-4 pick the first name and bits 5-8 the
        // surname, each offset by twice the organisation's race. Face 71 with race 1 gives
        // FirstNames[1][5] and Surnames[4].
        int face = persons[person].Face;
        int offset = 2 * orgs[persons[person].Org].Race;
        text.Text += names.FirstNames[face & 1][offset + (face >> 1 & 15)];
        text.Text += names.Space;
        text.Text += names.Surnames[offset + (face >> 5 & 15)];
    }

    public static int AppendBuildingType(
        TextBuffer text,
        IReadOnlyList<string> kinds,
        Func<int, int, int> buildingLevel,
        int city,
        int org)
    {
        int level = buildingLevel(city, org);
        if (level >= 1 && level <= BuildingKinds)
        {
            text.Text += kinds[level - 1];
        }
        return level;
    }

    public static int FindOrCreatePerson(
        IReadOnlyList<Person> persons,
        int personCount,
        Plot plot,
        IRandomSource random,
        int org,
        int city,
        int bits,
        bool show,
        Action<int, int> revealPersonFacts,
        OriginalBehaviour? behaviour = null)
    {
        int Reveal(int found, int knownBefore)
        {
            if (show)
            {
                revealPersonFacts(found, knownBefore);
            }

            return found;
        }

        // An existing person with the same org and city absorbs the new bits. The result is -1 if
        // that person's Clues are still zero afterwards.
        for (int person = 0; person < personCount; person++)
        {
            Person current = persons[person];
            if (current.Org == org && current.Loc == city)
            {
                int knownBefore = current.Clues;
                current.Clues |= (short)bits;
                return current.Clues is 0 ? -1 : Reveal(person, knownBefore);
            }
        }

        // Keeps drawing until it finds a slot with Face 0; ClearUnusedPerson frees slots by
        // setting Face to 0.
        int newPerson;
        do
        {
            newPerson = GameLibrary.RandomBelow(random, OtherPersons) + 1;
        }
        while (persons[newPerson].Face != 0);

        // The plot's BigOrg in BigLoc always uses slot 0 and adds the plot's Clues. The slot draw
        // above has still advanced the random sequence, just as it has when -1 is returned below.
        if (org == plot.BigOrg && city == plot.BigLoc)
        {
            newPerson = 0;
            bits = C16.Int(bits) | plot.Clues;
        }
        if (C16.Int(bits) == 0)
        {
            return -1;
        }

        Person created = persons[newPerson];
        int knownClues = created.Clues;
        created.Org = (short)org;
        created.Loc = (short)city;
        created.Clues = (short)bits;
        created.Role = 0;
        created.Rknown = 0;
        bool fixFace = behaviour?.FixNewPersonFaceAndState == true;
        if (fixFace)
        {
            created.Alert = 0;
            created.Intel = 0;
        }

        bool faceDistinct;
        do
        {
            faceDistinct = true;
            created.Face = (short)GameLibrary.RandomBelow(random, Faces);
            for (int other = 0; other < personCount; other++)
            {
                // With FixNewPersonFaceAndState, a draw clashes when another used face shares its
                // low six bits. Otherwise it clashes only when another face is exactly 63 and the
                // new face is odd. The new slot itself never counts as a clash.
                bool clash = fixFace
                    ? persons[other].Face != 0
                      && (persons[other].Face & FaceLowBits) == (created.Face & FaceLowBits)
                    : ((persons[other].Face == 63 ? 1 : 0) & created.Face & 63) != 0;
                if (clash && newPerson != other)
                {
                    faceDistinct = false;
                }
            }
        }
        while (!faceDistinct);

        return Reveal(newPerson, knownClues);
    }

    public static int ClueKindIndex(int subject, int item)
    {
        // The row is item bits 8-10 times 5. The column is how many halvings bring the subject's
        // code, from bit 8 up, down to 1. Code 8 halves three times (8, 4, 2), so item 0x200 gives
        // 10 + 3 = 13.
        int index = (item >> 8 & 7) * BuildingKinds;
        for (short code = C16.Sar(C16.Int(subject), 8); code > 1; code >>= 1)
        {
            index++;
        }
        return index;
    }

    public static void ActivityClueText(
        IReadOnlyList<Clue> clues,
        int clue,
        Action<int, int, int> expandClueText)
        => expandClueText(clues[clue].Info1, clues[clue].Key1, clue);

    public static void DeleteClue(IReadOnlyList<Clue> clues, int clue)
    {
        // Entries move down one slot until the copied entry has Act -1, which ends the list. That
        // moved end entry also gets Sorg and Sloc set to -1.
        for (int h = clue; h < LastClue; h++)
        {
            clues[h].CopyFrom(clues[h + 1]);
            if (clues[h].Act == -1)
            {
                clues[h].Sorg = -1;
                clues[h].Sloc = -1;
                break;
            }
        }
    }

    public static void ClearUnusedPerson(IReadOnlyList<Person> persons, int person)
    {
        Person cp = persons[person];
        if ((cp.Role & CastMembers) != 0)
        {
            return;
        }
        cp.Face = 0;
        cp.Org = -1;
        cp.Loc = -1;
        cp.Clues = 0;
    }

    public static int AddLink(
        IReadOnlyList<Location> buildings,
        IReadOnlyList<City> cities,
        int buildingCount,
        int org,
        int city,
        int flags,
        out int newCount)
    {
        newCount = buildingCount;
        if (flags != 0)
        {
            cities[city].OrgClues |= C16.Shl((short)1, org);
        }

        for (int building = 0; building < buildingCount; building++)
        {
            Location cb = buildings[building];
            if (cb.Org == org && cb.Loc == city)
            {
                cb.Clues |= (short)flags;
                return cb.Clues is 0 ? -1 : building;
            }
        }

        if (flags is 0)
        {
            return -1;
        }

        // Appends at index buildingCount, so the list needs a spare entry there. Callers must keep
        // newCount, which changes only on this path.
        Location created = buildings[buildingCount];
        created.Org = (short)org;
        created.Loc = (short)city;
        created.Clues = (short)flags;
        created.Tapped = 0;
        created.Seen = 0;
        newCount = buildingCount + 1;
        return buildingCount;
    }

    public static void AppendMsgLogEntry(
        TextBuffer text,
        ICampaignTables campaign,
        PersonNameTexts names,
        MessageLogTexts words,
        TextBuffer numberText,
        int msg)
    {
        Synopsis sn = campaign.Sn[msg];
        // Non-negative Data indexes an event whose name heads the line. For negative Data, bit 0
        // picks received over sent.
        int data = sn.Data;
        text.Text += data >= 0 ? campaign.Ev[data].Name
            : (data & 1) != 0 ? words.Received
            : words.Sent;
        if (data < 0 || (campaign.Ev[data].Status & EventPartnerBits) != 0)
        {
            Person sender = campaign.Ps[sn.Who];
            int partner = sn.Who2;
            Person recipient = campaign.Ps[partner];
            // A neighbour with the same Time becomes the pair; the previous message wins when both
            // match, and MessageBeforeFirst is used when neither does. Sn[msg + 1] must exist.
            Synopsis pair = campaign.MessageBeforeFirst;
            if (MessageAt(campaign, msg + 1).Time == sn.Time)
            {
                pair = campaign.Sn[msg + 1];
            }
            if (MessageAt(campaign, msg - 1).Time == sn.Time)
            {
                pair = MessageAt(campaign, msg - 1);
            }

            // The name needs the message's name bit. Even then, AppendPersonName shows the
            // placeholder letter unless the partner's own name bit is set.
            if ((sn.Clues & NameKnown) != 0)
            {
                text.Text += words.Space;
                AppendPersonName(text, campaign.Ps, campaign.Orgs, names, partner);
            }
            else
            {
                text.Text += words.Someone;
            }
            if ((sn.Clues & PartyOrgKnown) != 0)
            {
                text.Text += words.OfThe;
                text.Text += campaign.Orgs[recipient.Org].Sname;
            }
            if ((sn.Clues & PartyCityKnown) != 0)
            {
                text.Text += words.In;
                text.Text += campaign.Ct[sn.Loc2].Name;
            }
            // Showing the entry also merges known bits in both directions. The second call sees
            // what the first one added.
            ShareKnowledge(sn, recipient, pair, sender);
            ShareKnowledge(pair, sender, sn, recipient);
        }

        if ((sn.Clues & DateKnown) != 0)
        {
            text.Text += words.On;
            // The month comes from Ncase, not from Time. The day is whole days of Time plus one:
            // Time 2000 gives 2000 / 1440 = 1, so day 2.
            text.Text += words.MonthNames[campaign.Pl.Ncase % words.MonthNames.Length];
            text.Text += words.Space;
            CStr.Itoa(C16.Int(C16.Div(sn.Time, MinutesPerDay) + 1), numberText.Bytes, 10);
            text.Text += numberText.Text;
        }
        text.Text += words.End;
    }

    private static void ShareKnowledge(
        Synopsis message,
        Person party,
        Synopsis pair,
        Person pairParty)
    {
        // Sharing needs both sides to know the name, or both to know organisation and city. Name
        // and organisation bits then merge; the city bit merges only when Loc2 equals the party's
        // Loc. With message Clues 14 and party Clues 2, the party gains 14 & 6 to become 6, then 8
        // more if the cities match.
        bool shareName = (message.Clues & PartyNameKnown) != 0
            && (party.Clues & PartyNameKnown) != 0;
        bool shareOrgCity = (message.Clues & PartyOrgKnown) != 0
            && (message.Clues & PartyCityKnown) != 0
            && (party.Clues & PartyOrgKnown) != 0
            && (party.Clues & PartyCityKnown) != 0;
        if (!shareName && !shareOrgCity)
        {
            return;
        }

        message.Clues |= (short)(party.Clues & (PartyNameKnown | PartyOrgKnown));
        pair.Clues |= (short)(pairParty.Clues & (PartyNameKnown | PartyOrgKnown));
        party.Clues |= (short)(message.Clues & (PartyNameKnown | PartyOrgKnown));
        if (message.Loc2 == party.Loc)
        {
            message.Clues |= (short)(party.Clues & PartyCityKnown);
            party.Clues |= (short)(message.Clues & PartyCityKnown);
        }
    }

    private static Synopsis MessageAt(ICampaignTables campaign, int msg)
        => msg == -1 ? campaign.MessageBeforeFirst : campaign.Sn[msg];

    public static void RemoveLink(
        IReadOnlyList<Location> buildings,
        int buildingCount,
        IReadOnlyList<City> cities,
        int org,
        int city)
    {
        // Only the first match is cleared, and it stays in the list, so a later AddLink for the
        // same pair reuses it. With no match, the city's bit stays set.
        for (int building = 0; building < buildingCount; building++)
        {
            Location cb = buildings[building];
            if (cb.Org == org && cb.Loc == city)
            {
                cb.Clues = cb.Tapped = 0;
                cb.Seen = 0;
                cities[city].OrgClues &= (short)~C16.Shl((short)1, org);
                break;
            }
        }
    }

    public static void AppendActivityText(
        TextBuffer text,
        IReadOnlyList<Clue> clues,
        IReadOnlyList<string> phrases,
        string period,
        int clue,
        Action<int> appendClueLabel,
        Action<int, int> appendClueSubject)
    {
        Clue cl = clues[clue];
        if (cl.Key1 != -1)
        {
            appendClueLabel(cl.Key1);
            text.Text += phrases[ClueKindIndex(cl.Info1, cl.Key1)];
        }
        if (cl.Info1 != -1)
        {
            appendClueSubject(clue, cl.Info1);
            text.Text += period;
        }
    }

    public static void AppendKeyText(
        TextBuffer text,
        IReadOnlyList<IReadOnlyList<string>> labels,
        TextBuffer numberText,
        string hundreds,
        string thousands,
        int key)
    {
        if (key == -1)
        {
            return;
        }
        // Bits 8-11 pick the label row, bits 4-6 pick the label, and bits 0-5 plus one give the
        // number. Key 0x523 gives labels[5][2], then 36, then the hundreds text.
        int kind = key >> 8 & 15;
        text.Text += labels[kind][key >> 4 & 7];
        CStr.Itoa(unchecked((short)((key & 63) + 1)), numberText.Bytes, 10);
        text.Text += numberText.Text;
        if (kind == MoneyHundreds)
        {
            text.Text += hundreds;
        }
        if (kind == MoneyThousands)
        {
            text.Text += thousands;
        }
    }

    public static int ClueTargetCode(
        TextBuffer text,
        ICampaignTables campaign,
        int clue,
        int kind)
    {
        // The result packs the kind above bit 8 with an index, so kind 4 with org 3 gives 1027.
        // Kinds 8 and 4 raise a counter on every call. Kind 4 also sets bit 1 of the
        // organisation's Clues and writes its name. An unlisted kind returns 0.
        int who = campaign.Ac[campaign.Cl[clue].Act].Who;
        Person whoPerson = campaign.Ps[who];
        switch (kind)
        {
            case 8:
                campaign.Active[whoPerson.Loc]++;
                return (kind << 8) + whoPerson.Loc;
            case 4:
                campaign.OrgCounters[whoPerson.Org]++;
                campaign.Orgs[whoPerson.Org].Clues |= 1;
                text.Text += campaign.Orgs[whoPerson.Org].Name;
                return (kind << 8) + whoPerson.Org;
            case 1:
            case 2:
                return (kind << 8) + who;
            case 16:
                return campaign.Cl[clue].Act + (kind << 8);
        }
        return 0;
    }
}
