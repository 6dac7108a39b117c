using CovertAction.Content;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Host.Sdl;
using CovertAction.Launcher;
using CovertAction.Persistence;

namespace CovertAction.Tests;

/// <summary>The menus' jobs, each driven the way a player drives them on a fresh stand-in folder.</summary>
public class MenuJobsTests
{
    /// <summary>
    /// Runs Game as the program joins it, with the keys given as <see cref="Start.Play"/> takes them: where the
    /// campaign is about to take a new agent's case over, the shared state is handed to the menus as a
    /// finished case leaves it (code 9), with what <paramref name="arrange"/> sets in it as the case's doing;
    /// the next hand-off to the campaign ends the run.
    /// </summary>
    static Start.Played AfterCase(string keys, Action<SharedState>? arrange = null) => Start.Play(NewAgent + " " + keys, run: (folder, saves) =>
    {
        using var host = new SdlHost("test", 1);
        var game = new Game(new GameFolder(folder), host, saves);
        var shared = new SharedState();
        int cases = 0;
        game.PartStarting += code =>
        {
            if (code == 0 && cases++ == 0)
            {
                shared.NextModule = 9;
                arrange?.Invoke(shared);
            }
            host.PartStarting(shared.NextModule);
            if (code == 0 && cases > 1) throw new OperationCanceledException();
        };
        try
        {
            game.Main(shared);
        }
        catch (OperationCanceledException)
        {
        }
        return shared.NextModule;
    });

    // A new agent at the first level: gender, code name, one training point spent and the rest left to be
    // spread, the briefing's box, the apartment's, the case's two, the face check (at the script's time the
    // named mastermind's face is in the cell above the middle one), the box after it.
    internal const string NewAgent = "Enter Enter b o n d Enter Enter Enter Escape Enter Enter Enter Enter Up Enter Enter";

    [Fact]
    public void ANewAgentIsHandedToTheCampaign()
    {
        Start.Played run = Start.Play(NewAgent + " part");
        Assert.Equal(0, run.Code);
        // A face check failed would have sent the agent to practice instead of the campaign (part 0).
        Assert.Equal(["11", "0"], run.Parts[..2]);
    }

    // The main menu's practice, the first level, the skill's line (break-in 0, driving 1, cryptography 2,
    // electronics 3), the practice left: given up with Esc (the chase's box then says the quarry's last turn,
    // seen), or in the break-in, past the opening box, by walking back out of the door the agent came in by
    // (north: 8 walks up). The part runs, then the menus again (17).
    [Theory]
    [InlineData("", "13", "Escape 8 8")]
    [InlineData("Down", "14", "Escape Enter")]
    [InlineData("Down Down", "15", "Escape")]
    [InlineData("Down Down Down", "16", "Escape")]
    public void APracticeRunsAndGoesBackToTheMenus(string skill, string part, string leave)
    {
        Start.Played run = Start.Play($"Down Down Enter Enter {skill} Enter part w3000 {leave} part");
        Assert.Equal(0, run.Code);
        Assert.Equal(["11", part, "17"], run.Parts);
    }

    [Fact]
    public void TheHallOfFameShowsAndGoesBackToTheMainMenu()
    {
        // The hall of fame, left with a key; then the main menu takes the practice of codes.
        Start.Played run = Start.Play("Down Down Down Enter w3000 Enter Down Down Enter Enter Down Down Enter part");
        Assert.Equal(0, run.Code);
        Assert.Equal(["11", "15"], run.Parts);
    }

    // After the case: the chief's box, the efficiency report's four cards, the vacation, the hall of fame, the
    // career, the promotion; then the end-of-case menu (go on, save, quit).
    const string Debrief = "Enter w2000 Enter w2000 Enter w2000 Enter w2000 Enter w2000 Enter w2000 Enter w2000 " +
        "Enter w2000 Enter w2000";

    [Fact]
    public void AfterACaseTheDebriefEntersTheHallOfFameAndQuits()
    {
        Start.Played run = AfterCase(Debrief + " Down Down Enter");
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "9"], run.Parts);
        Assert.Contains("bond", File.ReadAllText(Path.Combine(run.Saves, "FAME.DAT")));
    }

    [Fact]
    public void TheEndOfCaseMenuGoesOnToTheNextCase()
    {
        // Go on: the next case's briefing (no face check once cleared), the apartment, the campaign.
        Start.Played run = AfterCase(Debrief + " Enter w3000 Enter Enter Enter Enter Enter Enter Enter part");
        Assert.Equal(["11", "9", "0"], run.Parts);
    }

    [Fact]
    public void AfterTheTenthYearTheAgentRetires()
    {
        // The case closed is the 120th: past the debrief, the retirement's box leaves the game before
        // the end-of-case menu, where the keys after it would have gone on to the next case.
        Start.Played run = AfterCase(Debrief + " Enter w3000 Enter w3000 Enter Enter Enter Enter Enter Enter Enter part",
            shared => shared.Campaign.Plot.Ncase = 119);
        Assert.Equal(-1, run.Code);
        Assert.Equal(["11", "9"], run.Parts);
    }

    [Fact]
    public void AfterAnArrestTheCaseIsReviewedTheLevelRaisedAndTheGameSavedBetweenCases()
    {
        // The mastermind (person 0) arrested, and the case's log holding the arrest (6).
        Start.Played run = AfterCase(
            // The debrief, with the log's page of the arrest and the congratulations; the end-of-case menu's
            // level (the line after go on, save and quit), the third level; then save (the drive: Return, the
            // first slot) and quit.
            Debrief + " Enter w2000 Enter w2000 Enter w2000 Down Down Down Enter w2000 Down Down Enter " +
            "w2000 Down Enter w2000 Enter w2000 Enter w3000 Down Enter",
            shared =>
            {
                shared.Campaign.Persons[0].Alert = -1;
                shared.NMsgs = 1;
                shared.Campaign.Synopses[0].Type = 6;
                shared.Campaign.Synopses[0].Data = 0;
            });
        Assert.Equal(-1, run.Code);
        byte[] file = File.ReadAllBytes(Directory.GetFiles(run.Saves, "*.SV").Single());
        var saved = new SharedState();
        SaveFileCodec.LoadHeader(file, saved);
        var tables = new CampaignTables();
        CampaignTablesCodec.Load(file.AsSpan(SaveFileCodec.HeaderSize), saved.NCast, saved.NEvents, tables);
        Assert.Equal(2, saved.Level);
        // The case review made the case's people wholly known (person 0 keeps what was known of the
        // mastermind); the log's replay left the objects with no holder; the career holds the case with the
        // mastermind arrested (128).
        Assert.Contains(tables.Persons[1..], person => person.Face != 0 && person.Clues == -1);
        Assert.All(tables.MacGuffins, macGuffin => Assert.Equal(-1, macGuffin.Who));
        Assert.Equal(128, tables.Plot.History[1] & 128);
    }

    [Fact]
    public void ASavedGameLoads()
    {
        // A game saved between cases, loaded from the main menu: the drive (Return), the first slot; the
        // next case's briefing, the apartment, the case's boxes, its face check (in the cell above the middle one
        // again), the box after it, the campaign.
        Start.Played saved = AfterCase(Debrief + " Down Enter w2000 Enter w2000 Enter w3000 Down Enter");
        Start.Played run = Start.Play("Down Enter w2000 Enter w2000 Enter w3000 Enter Enter Enter Enter Up Enter Enter part", saved.Saves);
        Assert.Equal(["11", "0"], run.Parts[..2]);
    }
}
