using CovertAction.Core.Shared;
using CovertAction.Persistence;

namespace CovertAction.Tests;

/// <summary>The campaign's city, travel and hotel, driven the way a player drives them from a new agent's case.</summary>
public class CityJobsTests
{
    // The hotel's lines: leave, lounge, sleep, save, load, stay, quit; then the goodbye picture's key.
    const string Quit = "Down Down Down Down Down Down Enter Enter";

    static readonly Lazy<(Start.Played Run, SharedState Shared)> Travelled = new(() => CampaignRun.Play(CampaignRun.AtHeadquarters +
        // Headquarters left with Esc, the city's first line (the airport), the map's first town (the agent is in the
        // second) and the flight; the new town's second line, its hotel.
        " Escape Enter Down Enter w3000 Down Enter" +
        // Saved in the first slot (the drive with Return, the slot, the box saying so), loaded from it again; quit.
        " Down Down Down Enter Enter Enter Enter Down Down Down Down Enter Enter Enter " + Quit));

    [Fact]
    public void TheAgentFliesToAnotherTownAndSavesLoadsAndQuitsInItsHotel()
    {
        var (run, shared) = Travelled.Value;
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "0"], run.Parts);
        // The campaign went on in the first town, where the game was saved.
        Assert.Equal(0, shared.City);
        var saved = new SharedState();
        SaveFileCodec.LoadHeader(File.ReadAllBytes(Assert.Single(Directory.GetFiles(run.Saves, "*.SV")))[..SaveFileCodec.HeaderSize], saved);
        Assert.Equal(0, saved.City);
    }

    [Fact]
    public void AGameSavedInTheHotelLoadsFromTheMainMenuAndSleepingThereEndsTheCase()
    {
        // The main menu's load: the drive (Return), the first slot; the campaign goes on in the town saved, where the
        // agent sleeps in the hotel. Time passes until a bulletin waits for a key, three times; then the case ends
        // (the plot has run out) and the menus' debrief begins with its first box.
        Start.Played run = Start.Play("Down Enter w2000 Enter w2000 Enter w3000 Down Enter Down Down Enter w3000 Enter w1000 Enter w1000 Enter part Enter w1000",
            Travelled.Value.Run.Saves);
        Assert.Equal(0, run.Code);
        Assert.Equal(["11", "0", "9"], run.Parts);
    }

    const short FoundByTracer = 8;

    // The buildings of the agent's town that a followed or traced car led to.
    static int Traced(SharedState shared) =>
        shared.Campaign.Locations.Count(building => building.Loc == shared.City && (building.Clues & FoundByTracer) != 0);

    [Fact]
    public void WatchingABuildingsExitTheAgentFollowsOneCarAndTracesAnotherToTheirBuildings()
    {
        int followed = -1, tracedBefore = -1;
        // Headquarters left with Esc; the city's eighth line, a building; its watch (who leaves, then wait, follow,
        // trace, files): a car followed, handed to the chase. Back at the building the car led to, its watch again:
        // a car traced, handed to the tracer; back, the box saying where it led, then quit.
        var (run, shared) = CampaignRun.Play(CampaignRun.AtHeadquarters +
            " Escape Down Down Down Down Down Down Down Enter Down Down Enter Down Enter part Down Down Enter Down Down Enter part Enter " +
            "AltQ Down Enter Enter", (shared, code) =>
        {
            if (code == 3)
            {
                followed = shared.Campaign.Persons[shared.Person].Org;
                // The chase as it leaves the car followed to its building, the driver none the wiser.
                (shared.Value, shared.Result, shared.NextModule) = (1, 0, 0);
            }
            if (code != 12) return;
            tracedBefore = Traced(shared);
            // The tracer as it leaves a trail strong enough (25 and up) to find the car's building.
            (shared.Person, shared.Value, shared.NextModule) = (30, 1, 0);
        });
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "0", "0", "0"], run.Parts);
        // The building the followed car led to is recorded, and so is the one the traced car led to.
        Assert.NotEqual(0, shared.Campaign.Locations.Single(building => building.Org == followed && building.Loc == shared.City).Clues & FoundByTracer);
        Assert.Equal(tracedBefore + 1, Traced(shared));
    }

    [Fact]
    public void LeavingAnAlertedBuildingTheAgentIsFollowedAndCaughtWhichBeginsAnAmbush()
    {
        int left = -1, ambushedAt = -1;
        // A new agent at the second level (the first has nobody follow), at headquarters: the briefing has fewer boxes.
        // Headquarters left with Esc; the city's eighth line, a building; a car leaving it followed (the watch's second
        // line) to its own building, whose wires are tapped; leaving it, the agent is followed (the box saying so),
        // handed to the chase. Caught, the box saying so; the ambush begins, where the agent quits.
        var (run, _) = CampaignRun.Play("Enter Enter b o n d Enter Down Enter Enter Escape Enter Enter Enter Enter Up Enter Enter w8000" +
            string.Concat(Enumerable.Repeat(" Enter", 13)) + " w2000 Enter Enter Enter Enter w2000 Escape Down Down Down Down Down Down Down Enter" +
            " Down Down Enter Down Enter part w1000 Enter part w2000 Down Down Down Down Enter w2000 Enter part w2000 Enter w2000 Enter w2000 Enter" +
            " w3000 AltQ Down Enter Enter", (shared, code) =>
        {
            // The chase as it leaves the car followed to its building.
            if (code == 3) (shared.Value, shared.Result, shared.NextModule) = (1, 0, 0);
            // The wiretap as it leaves the building's guards alerted, two steps.
            if (code == 4) (shared.Person, shared.Value, shared.NextModule) = (1, 2, 0);
            if (code == 6)
            {
                left = shared.Value;
                // The chase as it leaves the agent caught by the building's organisation.
                (shared.Value, shared.NextModule) = ((sbyte)left, 0);
            }
            if (code == 10) ambushedAt = shared.Target;
        });
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "0", "0", "0", "0", "10"], run.Parts);
        // The ambush is set at the building the agent was followed from.
        Assert.NotEqual(-1, left);
        Assert.Equal(left, ambushedAt);
    }
}
