using System.Text.RegularExpressions;
using CovertAction.Host.Sdl;
using CovertAction.StandIn;

namespace CovertAction.Tests;

public class CampaignJobsTests
{
    /// <summary>
    /// The player's way into a case, as the menus' tests take it (MenuJobsTests.NewAgent): a new agent at the
    /// first level, the briefing's boxes, the face check at the script's time, the box after it; each key
    /// waits for its screen. The menus then hand the case to the campaign (part 0).
    /// </summary>
    static readonly string[] NewAgent = ["part", "wait 3000", .. "Enter Enter b o n d Enter Enter Enter Escape Enter Enter Enter Enter Up Enter Enter"
        .Split(' ').SelectMany(key => new[] { "wait 2000", key })];

    /// <summary>Runs the program from its start on a stand-in folder with the script; returns its exit code
    /// and the parts the frame trace names.</summary>
    static (int Code, string[] Parts) Run(string root, IEnumerable<string> steps)
    {
        string folder = Path.Combine(root, "game"), script = Path.Combine(root, "script"), trace = Path.Combine(root, "trace");
        if (!Directory.Exists(folder)) StandInGameFolder.Write(folder);
        File.WriteAllLines(script, steps);
        var variables = new Dictionary<string, string> { ["COVERT_SCRIPT"] = script, ["COVERT_FRAME_TRACE"] = trace };
        SdlNative.ConfigureLibrary(null);
        SdlNative.SDL_SetHint("SDL_VIDEO_DRIVER", "offscreen");
        SdlNative.SDL_SetHint("SDL_AUDIO_DRIVER", "dummy");
        foreach ((string name, string value) in variables) Environment.SetEnvironmentVariable(name, value);
        int code;
        try
        {
            code = Program.Main([folder, "--no-launcher", "--saves", Path.Combine(root, "saves")]);
        }
        finally
        {
            foreach (string name in variables.Keys) Environment.SetEnvironmentVariable(name, null);
        }
        return (code, [.. File.ReadAllLines(trace).Select(line => Regex.Match(line, @"^# [\d.]+ part (\d+)$"))
            .Where(m => m.Success).Select(m => m.Groups[1].Value)]);
    }

    /// <summary>
    /// A case begun in the menus runs in the campaign: its briefing passes time until the plot has moved and
    /// the agency has found its facts (each found clue shown), the chief's advice at headquarters, then the
    /// headquarters' data files and their clues, until the script ends the run; the case does not end at once.
    /// </summary>
    [Fact]
    public void ACaseBegunInTheMenusRunsInTheCampaign()
    {
        string root = Directory.CreateTempSubdirectory("campaign").FullName;
        (int code, string[] parts) = Run(root, [.. NewAgent, "wait 8000", .. Enumerable.Repeat(new[] { "Enter", "wait 1500" }, 20).SelectMany(step => step)]);
        Assert.Equal(0, code);
        Assert.Equal(["11", "0"], parts);
        Directory.Delete(root, true);
    }
}
