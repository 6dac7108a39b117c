using CovertAction.Core.Shared;

namespace CovertAction.Tests;

/// <summary>The headquarters' jobs in a new agent's case, driven the way a player drives them.</summary>
[Collection(nameof(ProgramStart))]
public class HeadquartersJobsTests
{
    // Quitting from a menu, confirmed, hands the campaign on; then the goodbye picture.
    const string Quit = "AltQ Down Enter Enter";

    static int CluesRecorded(SharedState shared) => shared.Campaign.Clues.Count(clue => clue.Act != -1);

    [Fact]
    public void HeadquartersSectionsFilesCluesABuildingTappedAndASuspectArrestedAndInterrogated()
    {
        int message = -1, cluesAtStart = -1, office = -1;
        bool tapped = false;
        string text = "";
        var (clock, messages) = ((short)-1, (short)-1);
        var (moved, reported) = ((short)-1, (short)-1);
        // Data: the clues (the first one's page), the suspects' files (the first one's). Intelligence: the
        // chief's advice (his summary, the building he sends the agent to). Cryptography: the coded messages,
        // the first one, handed to the cryptography part; back, the message decoded is shown. Intelligence's
        // accusing the city's agent, who is no double, sends the agent out to the city: to the building the
        // chief named (its eighth line), tapping its wires, breaking in. Questioned, the suspect is accused,
        // arrested, asked about each of the three messages (each decoded then) and jailed, where the agent quits.
        var (run, shared) = CampaignRun.Play(CampaignRun.AtHeadquarters +
            " Enter Enter Enter Enter Escape Down Enter Enter Enter Escape Escape Down Enter Down Down Down Down Enter Enter Enter Enter Escape Down Down Enter Enter Enter part " +
            "Enter Down Enter Down Down Down Enter Enter Down Down Down Down Down Down Down Enter Enter part w3000 Down Enter part " +
            "Enter Enter Enter Enter Enter Enter Enter Enter " + Quit, (shared, code) =>
        {
            if (code == 0 && clock == -1) (clock, messages, cluesAtStart) = (shared.Clock, shared.NMsgs, CluesRecorded(shared));
            if (code == 2)
            {
                (message, text) = (shared.Person, shared.Text.Text);
                // The cryptography part as it leaves the message decoded in half an hour.
                (shared.Value, shared.Elapsed, shared.NextModule) = (1, 30, 0);
            }
            // The wiretap as it leaves a person tapped, at no risk.
            if (code == 4) (shared.Person, shared.Value, shared.NextModule) = (1, 0, 0);
            if (code != 1) return;
            tapped = shared.Campaign.Locations.Any(building => building.Tapped != 0);
            (moved, reported) = (shared.Clock, shared.NMsgs);
            office = shared.Campaign.Locations.First(building => building.Org == 1 && building.Loc == shared.City).Clues;
            // The break-in hands back a suspect caught, to be questioned, unhurt, after an hour.
            (shared.Person, shared.Result, shared.Value, shared.NotHurt, shared.Wounds, shared.Elapsed, shared.NextModule) = (1, 2, 0, 1, 0, 60, 0);
        });
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "0", "0", "0", "0"], run.Parts);
        // The case's briefing recorded the clues the agency found.
        Assert.Equal(0, cluesAtStart);
        Assert.NotEqual(0, CluesRecorded(shared));
        // The message was handed over and, read back, is marked decoded.
        Assert.NotEmpty(text);
        Assert.NotEqual(0, shared.Campaign.Synopses[message].Clues & 0x8000);
        // The building's wires are tapped.
        Assert.True(tapped);
        // The wrong accusation cost the agency its office in the city.
        Assert.Equal(0, office);
        // From the case's start to the break-in, time passed and the plot moved: its events were reported.
        Assert.True(moved > clock && reported > messages);
        // The suspect is arrested with everything about them known, and the arrest is reported.
        var suspect = Assert.Single(shared.Campaign.Persons, person => person.Alert == -1);
        Assert.Equal(1823, suspect.Clues & 1823);
        Assert.True(shared.NMsgs > reported);
    }

    static int CluesFrom(SharedState shared, int source, int city = -1) =>
        shared.Campaign.Clues.Count(clue => clue.Act != -1 && clue.Sorg == source && (city == -1 || clue.Sloc == city));

    // The case as the agent leaves it at headquarters' floor menu, against which the runs below are read.
    static readonly Lazy<SharedState> AtTheFloorMenu = new(() => CampaignRun.Play(CampaignRun.AtHeadquarters + " " + Quit).Shared);

    // Intelligence: the local scan (a clue found, parts of messages learned, what is newly known of a suspect), the
    // world scan (a clue found), the wiretaps' list (none placed). Headquarters left with Esc twice; the hotel's
    // lounge, where a clue is heard; the hotel quit.
    static readonly Lazy<(Start.Played Run, SharedState Shared)> Scanned = new(() => CampaignRun.Play(CampaignRun.AtHeadquarters +
        " Down Enter Enter" + string.Concat(Enumerable.Repeat(" Enter", 9)) + " w4000 Down Enter Enter w4000 Down Down Enter Enter" +
        " w3000 Escape Escape Down Enter w2000 Down Enter Enter w2000 Enter w2000 Down Down Down Down Down Down Enter Enter"));

    [Fact]
    public void HeadquartersLocalAndWorldScansFindCluesAndTakeTheirHours()
    {
        var (run, shared) = Scanned.Value;
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "0"], run.Parts);
        // The agency's scans found clues beyond those of the case's briefing, in the four hours of the local scan
        // and the four of the world's.
        Assert.True(CluesFrom(shared, source: 1) > CluesFrom(AtTheFloorMenu.Value, source: 1));
        Assert.True(shared.Clock - AtTheFloorMenu.Value.Clock >= 8 * 60);
    }

    [Fact]
    public void TheHotelsLoungeGivesAClueAboutWhoIsInTown()
    {
        var (_, shared) = Scanned.Value;
        // The lounge's clue has no organisation as its source, and the town it was heard in.
        Assert.Equal(0, CluesFrom(AtTheFloorMenu.Value, source: 0, city: shared.City));
        Assert.NotEqual(0, CluesFrom(shared, source: 0, city: shared.City));
    }
}
