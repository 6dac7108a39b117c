using System.Text.RegularExpressions;
using CovertAction.Content;
using CovertAction.Core.Shared;
using CovertAction.Host.Sdl;
using CovertAction.Launcher;
using CovertAction.StandIn;

namespace CovertAction.Tests;

/// <summary>The menus' jobs, each driven the way a player drives them on a fresh stand-in folder.</summary>
public class MenuJobsTests
{
    /// <summary>What a run left: the program's exit code, the parts started in order, the saves folder.</summary>
    sealed record Run(int Code, string[] Parts, string Saves);

    /// <summary>
    /// Runs the program from its start on a fresh stand-in folder with the keys given: one key a word, each
    /// after a pause (the menus drop the keys pressed before they show); <c>wN</c> waits N ms more,
    /// <c>part</c> waits for the next part; the script's end ends the run.
    /// </summary>
    static Run Play(string keys, string[]? arguments = null) =>
        InRun(keys, (folder, saves) => Program.Main([folder, "--no-launcher", "--saves", saves, .. arguments ?? []]));

    /// <summary>
    /// Runs Game as the program joins it, with the keys given as <see cref="Play"/> takes them: where the
    /// campaign is about to take a new agent's case over, the shared state is handed to the menus as a
    /// finished case leaves it (code 9); the next hand-off to the campaign ends the run.
    /// </summary>
    static Run AfterCase(string keys) => InRun(NewAgent + " " + keys, (folder, saves) =>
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

    static Run InRun(string keys, Func<string, string, int> run)
    {
        string root = Directory.CreateTempSubdirectory("menujobs").FullName;
        string folder = Path.Combine(root, "game"), script = Path.Combine(root, "script"), trace = Path.Combine(root, "trace");
        string saves = Path.Combine(root, "saves");
        StandInGameFolder.Write(folder);
        var lines = new List<string> { "part", "wait 3000" };
        foreach (string key in keys.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            lines.AddRange(key == "part" ? ["part"] : key[0] == 'w' && key.Length > 1 ? [$"wait {key[1..]}"] : ["wait 2000", key]);
        File.WriteAllLines(script, lines);
        var variables = new Dictionary<string, string> { ["COVERT_SCRIPT"] = script, ["COVERT_FRAME_TRACE"] = trace };
        SdlNative.ConfigureLibrary(null);
        SdlNative.SDL_SetHint("SDL_VIDEO_DRIVER", "offscreen");
        SdlNative.SDL_SetHint("SDL_AUDIO_DRIVER", "dummy");
        foreach ((string name, string value) in variables) Environment.SetEnvironmentVariable(name, value);
        int code;
        try
        {
            code = run(folder, saves);
        }
        finally
        {
            foreach (string name in variables.Keys) Environment.SetEnvironmentVariable(name, null);
        }
        string[] parts = File.Exists(trace) ? [.. File.ReadAllLines(trace).Select(line => Regex.Match(line, @"^# [\d.]+ part (\d+)$"))
            .Where(m => m.Success).Select(m => m.Groups[1].Value)] : [];
        return new Run(code, parts, saves);
    }

    // A new agent at the first level: gender, code name, one training point spent and the rest left to be
    // spread, the briefing's box, the apartment's, the case's two, the face check (at the script's time the
    // named mastermind's face is in the cell above the middle one), the box after it.
    const string NewAgent = "Enter Enter b o n d Enter Enter Enter Escape Enter Enter Enter Enter Up Enter Enter";

    [Fact]
    public void ANewAgentIsHandedToTheCampaign()
    {
        Run run = Play(NewAgent + " part");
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
        Run run = Play($"Down Down Enter Enter {skill} Enter part w3000 Escape part");
        Assert.Equal(0, run.Code);
        Assert.Equal(["11", part, "17"], run.Parts);
    }

    [Fact]
    public void TheHallOfFameShowsAndGoesBackToTheMainMenu()
    {
        // The hall of fame, left with a key; then the main menu takes the practice of codes.
        Run run = Play("Down Down Down Enter w3000 Enter Down Down Enter Enter Down Down Enter part");
        Assert.Equal(0, run.Code);
        Assert.Equal(["11", "15"], run.Parts);
    }
}
