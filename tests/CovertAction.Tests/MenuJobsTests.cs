using System.Text.RegularExpressions;
using CovertAction.Host.Sdl;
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
    static Run Play(string keys, string[]? arguments = null)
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
            code = Program.Main([folder, "--no-launcher", "--saves", saves, .. arguments ?? []]);
        }
        finally
        {
            foreach (string name in variables.Keys) Environment.SetEnvironmentVariable(name, null);
        }
        string[] parts = [.. File.ReadAllLines(trace).Select(line => Regex.Match(line, @"^# [\d.]+ part (\d+)$"))
            .Where(m => m.Success).Select(m => m.Groups[1].Value)];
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
}
