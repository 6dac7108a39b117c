/*
 * Runs the headquarters visit. A floor menu sends the player to the Intelligence, Data and Crypto
 * sections. Each section is a loop of popup menus that redraws its scene and exits on BackOut.
 * Scans and accusations call the investigation searches and pass game time, and a failed
 * accusation returns true up the chain, which ends the visit. In Crypto, picking a message sets
 * Quit to DecodeMessage, which stops both loops; a later call made with EntryMode equal to
 * DecodeMessage shows the decode and charges for it before the floor menu. Chief advice builds
 * state.Txt in stages: busy organizations and cities, then a hinted building, an undecoded message
 * or the best-scoring suspect.
 */
using System.Linq;
using CovertAction.Core;
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Game;

/// <summary>
/// The headquarters screen and its three sections - Intelligence, Data
/// Files and Crypto - together with the chief's advice.
/// </summary>
public sealed class HeadquartersScreens
{
    // A person's clues (the Clues bits PlotEngine announces), the face's male bit, the decoded bit
    // of a message's clues, and the flag a building is identified by.
    private const int PhotoKnown = 1;
    private const int OrgKnown = 4;
    private const int Participant = 16;
    private const int MaleBit = 1;
    private const int MessageDecoded = 0x8000;
    private const int BuildingIdentified = 4;
    /// <summary>
    /// Serves both as the EntryMode value that makes CiaBuildingMenu open with a decode and as the
    /// Quit value that CryptoBranch sets after a message is picked.
    /// </summary>
    private const int DecodeMessage = 2;
    private const int PlayerAgency = 1;
    /// <summary>
    /// The value PopupMenuOnCleanScreen gives back when the menu is backed out of; every section
    /// loop ends on it.
    /// </summary>
    private const int BackOut = -1;
    private const int LocalScanStrength = 100;
    private const int InternationalScanStrength = 50;
    private const int InternationalSearches = 4;
    /// <summary>
    /// A local scan costs 240 time units, the same as the four international searches at 60 each.
    /// </summary>
    private const int LocalScanTime = 4 * 60;
    private const int InternationalSearchTime = 60;
    private const int HalfHour = 30;
    private const int FilesSearches = 3;
    private const int FloorBoxX = 8;
    private const int SectionBoxX = 20;
    private const int BoxY = 21;
    private const int NoInformationBoxY = 41;
    private const int ConfessionBoxY = 20;
    /// <summary>
    /// Results of the advice search: person indices are never negative, so any pick above NoPerson
    /// is a real person, and UndecodedMessage means state.Txt already holds the message advice.
    /// </summary>
    private const int NoPerson = -1;
    private const int UndecodedMessage = -2;
    private const int NamedShare = 4;
    /// <summary>
    /// Floor for the busiest count, so that with little activity a place still needs at least 3 to
    /// be named.
    /// </summary>
    private const int LeastBusiest = 3;
    /// <summary>
    /// Number of organization and city slots scanned by the advice lists, and the range of the
    /// random international search place.
    /// </summary>
    private const int Places = 16;

    /// <summary>
    /// Shared by every section; state.Txt is the single text buffer each menu builds and then
    /// shows, so each step overwrites or appends to what came before.
    /// </summary>
    private CampaignState state;
    /// <summary>
    /// Carries the picked message (Person), a flag (Value) and a count (Result) between the coded
    /// messages menu and the decode visit.
    /// </summary>
    private SharedState shared;
    private Boundaries world;
    private CampaignScreens screens;
    private PlotEngine plot;
    private DataFilesMenus dataFiles;
    private Investigation investigation;

    public HeadquartersScreens(
        CampaignState state,
        SharedState shared,
        Boundaries world,
        CampaignScreens screens,
        PlotEngine plot,
        DataFilesMenus dataFiles,
        Investigation investigation)
    {
        this.state = state;
        this.shared = shared;
        this.world = world;
        this.screens = screens;
        this.plot = plot;
        this.dataFiles = dataFiles;
        this.investigation = investigation;
    }

    /// <summary>
    /// Time charged for a decode visit: 0 when FixDecodeVisitLeftoverCharge is set, otherwise 30
    /// per unit of result, so a result of 3 costs 90.
    /// </summary>
    public static int DecodeVisitCharge(OriginalBehaviour behaviour, int result)
    {
        return behaviour.FixDecodeVisitLeftoverCharge ? 0 : HalfHour * result;
    }

    /// <summary>
    /// The order of members matches the order of entries in FloorMenu, because the popup's chosen
    /// index is cast straight to this enum.
    /// </summary>
    private enum Floor
    {
        Data,
        Intelligence,
        Crypto,
        Leave
    }

    public void CiaBuildingMenu()
    {
        // A visit that comes back for a decode first shows it, but only if shared.Value is
        // nonzero; it passes the charged time in every case and clears EntryMode, so the next
        // visit opens normally.
        if (state.EntryMode == DecodeMessage)
        {
            if (shared.Value != 0)
            {
                dataFiles.CodedMessagesMenu();
                screens.Messages.ShowMessageDecode(shared.Person);
            }
            plot.PassTime(DecodeVisitCharge(state.Behaviour, shared.Result));
            state.EntryMode = 0;
        }
        do
        {
            screens.ClearScreen();
            state.Txt.Text = state.HeadquartersWords.FloorMenu;
            // The BackOut result casts to an undefined Floor value and is handled along with
            // Leave.
            switch ((Floor)plot.PopupMenuOnCleanScreen(state.Txt.Text, FloorBoxX, BoxY))
            {
                case (Floor)BackOut:
                case Floor.Leave:
                    return;
                case Floor.Intelligence:
                    // A true result means the office was lost during an accusation, so the
                    // building is left at once.
                    if (IntelligenceSection())
                    {
                        return;
                    }
                    break;
                case Floor.Data:
                    DataSection();
                    break;
                case Floor.Crypto:
                    CryptoBranch();
                    break;
            }
        }
        while (state.Quit == 0);
    }

    // --- Intelligence --- //

    private enum IntelligenceChoice
    {
        LocalScan,
        InternationalScan,
        WireTaps,
        AccuseDoubleAgent,
        CheckWithSam
    }

    /// <summary>
    /// Returns true only when an accusation turned out wrong; every other choice loops until
    /// BackOut.
    /// </summary>
    private bool IntelligenceSection()
    {
        HeadquartersWords w;
        int choice;
        w = state.HeadquartersWords;
        do
        {
            world.Graphics.SetColorMaps(state.IntelligenceColorMap, state.IntelligenceColorMap);
            // The scene is restarted on each pass because the chosen screens may have replaced the
            // display.
            screens.Menus.StartAnimation(w.IntelligenceScene, 168, 0);
            state.Txt.Text = w.IntelligenceMenu;
            choice = plot.PopupMenuOnCleanScreen(state.Txt.Text, SectionBoxX, BoxY);
            switch ((IntelligenceChoice)choice)
            {
                case IntelligenceChoice.LocalScan:
                    LocalScan();
                    break;
                case IntelligenceChoice.InternationalScan:
                    InternationalScan();
                    break;
                case IntelligenceChoice.WireTaps:
                    dataFiles.ShowWiretaps();
                    break;
                case IntelligenceChoice.AccuseDoubleAgent:
                    // Accusing an innocent agent loses the office here.
                    if (!AccuseDoubleAgent())
                    {
                        return true;
                    }
                    break;
                case IntelligenceChoice.CheckWithSam:
                    ChiefAdvice();
                    break;
            }
        }
        while (choice != BackOut);
        return false;
    }

    private void LocalScan()
    {
        // Gives the popup only when the search in the current city finds nothing; time passes
        // either way.
        if (investigation.SearchYield(PlayerAgency, state.InCity, LocalScanStrength, 0) == 0)
        {
            screens.Menus.ClearAnimationArea();
            plot.PopupMenuOnCleanScreen(state.HeadquartersWords.NoNewInformationLocal, SectionBoxX, NoInformationBoxY);
        }
        plot.PassTime(LocalScanTime);
    }

    /// <summary>
    /// The popup shows only when all four searches yield nothing; any single find suppresses it.
    /// </summary>
    private void InternationalScan()
    {
        int total = 0;

        // The search is made in 4 random places around the world.
        for (int index = 0; index < InternationalSearches; index++)
        {
            plot.PassTime(InternationalSearchTime);
            // Each search uses a random slot from 0 to 15, and slots may repeat across the four
            // searches.
            total += investigation.SearchYield(PlayerAgency, GameLibrary.RandomBelow(state.Random, Places), InternationalScanStrength, 0);
        }
        if (total == 0)
        {
            screens.Menus.ClearAnimationArea();
            plot.PopupMenuOnCleanScreen(state.HeadquartersWords.NoNewInformationWorld, SectionBoxX, NoInformationBoxY);
        }
    }

    /// <summary>
    /// Doubles is a bitmask with one bit per city, so city 3 tests bit 8; returns false when the
    /// agent in the current city is innocent.
    /// </summary>
    private bool AccuseDoubleAgent()
    {
        HeadquartersWords w;
        short cityBit;
        w = state.HeadquartersWords;
        cityBit = C16.Shl((short)1, state.InCity);
        if ((state.Doubles & cityBit) == 0)
        {
            state.Txt.Text = w.AgentInnocent;
            plot.PopupMenuOnCleanScreen(state.Txt.Text, SectionBoxX, ConfessionBoxY);
            // The innocent case removes the player's agency link in this city, and the false
            // return ends the building visit.
            CampaignLibrary.RemoveLink(state.Lc, state.Nloc, state.Ct, PlayerAgency, state.InCity);
            return false;
        }
        state.Txt.Text = w.AgentConfesses;
        state.Txt.Text += w.SearchHisFiles;
        plot.PopupMenuOnCleanScreen(state.Txt.Text, SectionBoxX, ConfessionBoxY);
        // Subtracting cityBit clears exactly that bit, because the check above proved it was set.
        state.Doubles = C16.Int(state.Doubles - cityBit);
        // Searches the agent's files up to three times and stops at the first search that yields
        // anything.
        for (int index = 0; index < FilesSearches; index++)
        {
            if (investigation.SearchYield(PlayerAgency, state.InCity, LocalScanStrength, 0) != 0)
            {
                break;
            }
        }
        return true;
    }

    // --- Data Files --- //

    private enum DataChoice
    {
        Clues,
        Suspects,
        InsideInformation,
        News,
        OrganizationSummary,
        CitySummary,
        ActivityReports
    }

    private void DataSection()
    {
        HeadquartersWords w;
        int choice;
        w = state.HeadquartersWords;
        do
        {
            world.Graphics.SetColorMaps(state.DataSectionColorMap, state.DataSectionColorMap);
            screens.Menus.StartAnimation(w.DataScene, 168, 0);
            state.Txt.Text = w.DataMenu;
            state.Txt.Text += w.DataMenuEnd;
            choice = plot.PopupMenuOnCleanScreen(state.Txt.Text, SectionBoxX, BoxY);
            switch ((DataChoice)choice)
            {
                case DataChoice.Clues:
                    screens.ClueLists.ShowClues(BackOut);
                    break;
                case DataChoice.Suspects:
                    dataFiles.SuspectsMenu();
                    break;
                case DataChoice.InsideInformation:
                    dataFiles.DocumentsMenu();
                    break;
                case DataChoice.News:
                    screens.ShowChronology(false);
                    break;
                case DataChoice.OrganizationSummary:
                    dataFiles.OrganizationSummary();
                    break;
                case DataChoice.CitySummary:
                    dataFiles.CityFilesMenu();
                    break;
                case DataChoice.ActivityReports:
                    screens.ShowActivityReport();
                    break;
            }
        }
        while (choice != BackOut);
    }

    // --- Crypto --- //

    private enum CryptoChoice
    {
        CodedMessages,
        CrimeChronology
    }

    private void CryptoBranch()
    {
        HeadquartersWords w;
        int choice;
        w = state.HeadquartersWords;
        do
        {
            world.Graphics.SetColorMaps(state.CryptoColorMap, state.CryptoColorMap);
            screens.Menus.StartAnimation(w.CryptoScene, 168, 0);
            state.Txt.Text = w.CryptoMenu;
            choice = plot.PopupMenuOnCleanScreen(state.Txt.Text, SectionBoxX, BoxY);
            switch ((CryptoChoice)choice)
            {
                case CryptoChoice.CodedMessages:
                    // Messages can be picked only on a normal visit; during a decode visit
                    // (EntryMode nonzero) this choice does nothing.
                    if (state.EntryMode == 0)
                    {
                        // NoPerson acts as a sentinel, so a changed value shows that the menu
                        // picked a message's person.
                        shared.Person = NoPerson;
                        dataFiles.CodedMessagesMenu();
                        if (shared.Person != NoPerson)
                        {
                            // This ends the Crypto loop and then the floor loop; the decode
                            // happens on the next visit with EntryMode set.
                            state.Quit = DecodeMessage;
                        }
                    }
                    break;
                case CryptoChoice.CrimeChronology:
                    screens.ShowChronology(true);
                    break;
            }
        }
        while (choice != BackOut && state.Quit == 0);
    }

    // --- Chief advice --- //

    public void ChiefAdvice()
    {
        HeadquartersWords w;
        int pick;
        int score;
        int hinted;
        w = state.HeadquartersWords;
        world.Graphics.SetColorMaps(state.ChiefColorMap, state.ChiefColorMap);
        bool femaleAgent = (state.Status & Options.Female) != 0;
        screens.Menus.StartAnimation(femaleAgent ? w.OfficeSceneOfFemaleAgent : w.OfficeSceneOfMaleAgent, 168, 0);
        // The animation script is told the agent's sex: -1 for a female agent, 1 for a male one.
        screens.Animation.SetScriptVar(0, femaleAgent ? -1 : 1);
        state.Txt.Text = w.GoingOver;
        plot.PopupMenuOnCleanScreen(state.Txt.Text, 16, 17);

        // The lists are built into state.Txt first and shown later; the hinted path and the
        // NoPerson case show them, but the message and person paths overwrite them.
        hinted = HintedPerson();
        ListBusiestOrganizations(hinted);
        ListBusiestCities(hinted);
        // With a hint active, the chief points to the organization's building unless that building
        // is already tapped.
        if (hinted != NoPerson && !HintedBuildingIsTapped(hinted))
        {
            SendToTheHintedBuilding(hinted);
            return;
        }

        (pick, score) = FindUndecodedMessage();
        pick = FindBestPerson(pick, score);

        state.Menu.NoHi = true;
        if (pick > NoPerson)
        {
            AdviseOnPerson(pick);
        }
        // The text is already in state.Txt from FindUndecodedMessage and only needs wrapping.
        if (pick == UndecodedMessage)
        {
            LibraryTexts.WrapTextBuffer(state.Txt, 16, state.LineEnd);
            plot.PopupMenuOnCleanScreen(state.Txt.Text, 16, 81);
        }
        // Nothing better was found, so the organization and city lists, or NotMuchToGo, are shown.
        if (pick == NoPerson)
        {
            plot.PopupMenuOnCleanScreen(state.Txt.Text, 16, 81);
        }
    }

    // The hint is given only on the lowest difficulty, in city 1, about the
    // first activity's person while still free.
    private int HintedPerson()
    {
        int who = state.Ac[0].Who;
        // Any nonzero difficulty, a negative Alert or a current city other than 1 turns the hint
        // off.
        if (state.Diff != 0 || state.Ps[who].Alert < 0 || state.InCity != 1)
        {
            return NoPerson;
        }
        return who;
    }

    // The organizations within a quarter of the busiest one, and the
    // hinted person's organization.
    private void ListBusiestOrganizations(int hinted)
    {
        HeadquartersWords w = state.HeadquartersWords;
        // The threshold is top minus a quarter with integer division: a top of 10 gives 10-2=8, so
        // counters of 8 or more are listed; a top of 1 is raised to 3, giving 3-0=3.
        int top = System.Math.Max(LeastBusiest, (int)state.OrgCounters.Max());
        bool orgsListed = false;

        state.Txt.Text = w.LookIntoOrganizations;
        for (int i = 0; i < Places; i++)
        {
            if (top - top / NamedShare <= state.OrgCounters[i]
                || (hinted != NoPerson && state.Ps[hinted].Org == i))
            {
                state.Txt.Text += w.OrganizationIndent;
                state.Txt.Text += state.Orgs[i].Name;
                state.Txt.Text += w.OrganizationEnd;
                orgsListed = true;
            }
        }
        if (!orgsListed)
        {
            // With no organization listed, the buffer is emptied, so the city list below becomes
            // the whole text.
            state.Txt.Text = "";
        }
    }

    private void ListBusiestCities(int hinted)
    {
        HeadquartersWords w = state.HeadquartersWords;
        int topCity = System.Math.Max(LeastBusiest, (int)state.Active.Max());
        bool citiesListed = false;
        // Remembers where the organization text ends, so the city heading can be cut off again if
        // no city qualifies.
        int cityEnd = state.Txt.Length;
        state.Txt.Text += w.ActiveCities;
        for (int i = 0; i < Places; i++)
        {
            if (topCity - topCity / NamedShare <= state.Active[i]
                || (hinted != NoPerson && i == 1))
            {
                state.Txt.Text += state.Ct[i].Name;
                state.Txt.Text += w.CityEnd;
                citiesListed = true;
            }
        }
        if (!citiesListed)
        {
            // An empty buffer at this point means both lists were empty, so NotMuchToGo replaces
            // them.
            state.Txt.Text = state.Txt.Text.Substring(0, cityEnd);
            if (cityEnd == 0)
            {
                state.Txt.Text = w.NotMuchToGo;
            }
        }
    }

    private bool HintedBuildingIsTapped(int hinted)
    {
        // Looks up the organization's building in city 1 with the identified flag; -1 means none
        // was found, which counts as not tapped, so the player is still sent there.
        int building = BuildingGlue.FindOrAddLink(state, state.Ps[hinted].Org, 1, BuildingIdentified);
        return building != -1 && state.Lc[building].Tapped != 0;
    }

    private void SendToTheHintedBuilding(int hinted)
    {
        HeadquartersWords w = state.HeadquartersWords;
        state.Menu.NoHi = true;
        // Shows the organization and city lists before the building suggestion replaces the
        // buffer.
        plot.PopupMenuOnCleanScreen(state.Txt.Text, 16, 81);
        screens.Menus.ClearAnimationArea();
        state.Txt.Text = w.TheOrganization;
        state.Txt.Text += state.Orgs[state.Ps[hinted].Org].Name;
        state.Txt.Text += w.HasA;
        BuildingGlue.AppendBuildingType(state, 1, state.Ps[hinted].Org);
        state.Txt.Text += w.RightHereIn;
        state.Txt.Text += state.Ct[state.InCity].Name;
        state.Txt.Text += w.SuggestGoThere;
        LibraryTexts.WrapTextBuffer(state.Txt, 16, state.LineEnd);
        plot.PopupMenuOnCleanScreen(state.Txt.Text, 16, 17);
    }

    // An undecoded message about a person whose head was seen, but whose
    // disguise was not.
    private (int, int) FindUndecodedMessage()
    {
        HeadquartersWords w;
        int best = NoPerson;
        int score = 0;
        // Scans every synopsis, and each match overwrites state.Txt, so the last qualifying
        // message is the one advised.
        for (int index = 0; index < state.NextSyn; index++)
        {
            Synopsis syn = state.Sn[index];
            int eventIndex = syn.Data;
            if (syn.Type != PlotRules.MessageOfEvent)
            {
                continue;
            }
            if (syn.Clues == 0)
            {
                continue;
            }

            // SeenHead
            if (eventIndex >= 0)
            {
                // Messages tied to an event are kept only when the event's status, masked with
                // 3840, is 512 or 768; messages with a negative event index skip this test.
                int kind = state.Ev[eventIndex].Status & 3840;
                if (kind != 512 && kind != 768)
                {
                    continue;
                }
            }

            // SawHead
            if ((syn.Clues & MessageDecoded) != 0)
            {
                continue;
            }

            // NoDecodedMessages
            int person = syn.Who;
            // A person whose Rknown has any of its low 15 bits set is already identified, so their
            // messages give no advice.
            if ((state.Ps[person].Rknown & 32767) != 0)
            {
                continue;
            }
            w = state.HeadquartersWords;
            state.Txt.Text = w.VitalInfo;
            CampaignTexts.AppendPersonName(state, person);
            state.Txt.Text += w.NameSpace;
            CampaignTexts.AppendMessageText(state, index);
            state.Txt.Text += w.CheckWithCrypto;
            best = UndecodedMessage;
            score = 6;
        }
        return (best, score);
    }

    // The most promising person: accused, with a known role and still free.
    private int FindBestPerson(int pick, int score)
    {
        // The search starts from the message's pick and score and needs a strictly higher score to
        // replace it, so ties keep the earlier choice.
        for (int p = 0; p < state.Nperson; p++)
        {
            Person person = state.Ps[p];
            if ((person.Clues & Participant) == 0)
            {
                continue;
            }
            if ((person.Role & 32767) == 0)
            {
                continue;
            }
            if (person.Alert < 0)
            {
                continue;
            }

            // A person scores at most 1+1+2+5 = 9. To beat a message's 6, the person needs the
            // Rknown 5 plus at least 2 more: 5+2 or 5+1+1 gives 7, but 5+1 gives only 6.
            int points = 0;
            points += (person.Clues & PhotoKnown) != 0 ? 1 : 0;
            points += (person.Clues & OrgKnown) != 0 ? 1 : 0;
            points += person.Loc == state.InCity ? 2 : 0;
            points += (person.Rknown & 32767) != 0 ? 5 : 0;
            if (points > score)
            {
                score = points;
                pick = p;
            }
        }
        return pick;
    }

    private void AdviseOnPerson(int person)
    {
        const int AdviceLineWidth = 24;
        const int AdviceLineY = 104;

        HeadquartersWords w;
        w = state.HeadquartersWords;
        Person head = state.Ps[person];
        // The dossier is drawn at the top left before the advice text is shown below it.
        screens.DataFiles.DrawPersonDossier(person, 0, 0);
        state.Txt.Text = (head.Rknown & 32767) != 0 ? w.EnoughEvidence : w.CheckOutPerson;
        if (head.Loc == state.InCity)
        {
            state.Txt.Text += (head.Face & MaleBit) != 0 ? w.He : w.She;
            state.Txt.Text += w.RightHereInCity;
            state.Txt.Text += state.Ct[state.InCity].Name;
            state.Txt.Text += w.FullStop;
            if ((head.Clues & OrgKnown) != 0)
            {
                // A building link for the organization in the current city chooses between the
                // known and building prose; with no link, the no-building prose is used.
                if (BuildingGlue.FindOrAddLink(state, head.Org, state.InCity, 0) != -1)
                {
                    screens.LoadProseText(head.Rknown != 0 ? w.AdviceKnownKey : w.AdviceBuildingKey, 32, state.Orgs[head.Org].Name, 0);
                }
                else
                {
                    screens.LoadProseText(w.AdviceNoBuildingKey, 32, state.Orgs[head.Org].Name, 0);
                }
            }
            else
            {
                // When the organization is not known, the advice depends only on whether the photo
                // is known.
                screens.LoadProseText((head.Clues & PhotoKnown) != 0 ? w.AdviceSeenKey : w.AdviceUnseenKey, 32, "", 0);
            }
        }
        else
        {
            // A suspect in another city gets the elsewhere prose, given that city's name.
            screens.LoadProseText(w.AdviceElsewhereKey, 32, state.Ct[head.Loc].Name, 0);
        }
        plot.PopupMenuOnCleanScreen(state.Txt.Text, AdviceLineWidth, AdviceLineY);
    }
}
