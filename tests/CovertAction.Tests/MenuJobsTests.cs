using CovertAction.Content;
using CovertAction.Core.Shared;
using CovertAction.Host.Sdl;
using CovertAction.Launcher;

namespace CovertAction.Tests;

/// <summary>The menus' jobs, each driven the way a player drives them on a fresh stand-in folder.</summary>
public class MenuJobsTests
{
    /// <summary>
    /// Runs Game as the program joins it, with the keys given as <see cref="Start.Play"/> takes them: where the
    /// campaign is about to take a new agent's case over, the shared state is handed to the menus as a
    /// finished case leaves it (code 9); the next hand-off to the campaign ends the run.
    /// </summary>
    static Start.Played AfterCase(string keys) => Start.Play(NewAgent + " " + keys, run: (folder, saves) =>
    {
        using var host = new SdlHost("test", 1);
        var game = new Game(new GameFolder(folder), host, saves);
        var shared = new SharedState();
        int cases = 0;
        game.PartStarting += code =>
        {
            if (code == 0 && cases++ == 0) shared.NextModule = 9;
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

    // The main menu's practice, the first level, the skill's line (driving 1, cryptography 2), the practice
    // given up with Esc: the part runs, then the menus again (17).
    [Theory]
    [InlineData("Down", "14")]
    [InlineData("Down Down", "15")]
    public void APracticeRunsAndGoesBackToTheMenus(string skill, string part)
    {
        Start.Played run = Start.Play($"Down Down Enter Enter {skill} Enter part w3000 Escape part");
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
    public void TheEndOfCaseMenuSavesBetweenCases()
    {
        // Save: the drive (Return), the first slot, then quit.
        Start.Played run = AfterCase(Debrief + " Down Enter w2000 Enter w2000 Enter w3000 Down Enter");
        Assert.Equal(-1, run.Code);
        Assert.NotEmpty(Directory.GetFiles(run.Saves, "*.SV"));
    }

    [Fact]
    public void TheEndOfCaseMenuGoesOnToTheNextCase()
    {
        // Go on: the next case's briefing (no face check once cleared), the apartment, the campaign.
        Start.Played run = AfterCase(Debrief + " Enter w3000 Enter Enter Enter Enter Enter Enter Enter part");
        Assert.Equal(["11", "9", "0"], run.Parts);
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
