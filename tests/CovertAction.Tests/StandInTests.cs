using System.Text.RegularExpressions;
using CovertAction.Host.Sdl;
using CovertAction.StandIn;

namespace CovertAction.Tests;

public class StandInTests
{
    /// <summary>
    /// From the program's start on a stand-in folder, with SDL's offscreen video and a script: the intro's
    /// text screen, then the menus (part 11), whose main menu, level menu and skills menu take the keys
    /// that choose the practice of codes (part 15).
    /// </summary>
    [Fact]
    public void TheProgramStartsOnAStandInFolder()
    {
        string root = Directory.CreateTempSubdirectory("standin").FullName;
        string folder = Path.Combine(root, "game"), script = Path.Combine(root, "script"), trace = Path.Combine(root, "trace");
        StandInGameFolder.Write(folder);
        // Each menu drops the keys pressed before it shows, so the keys wait for it.
        File.WriteAllLines(script, ["part", "wait 5000", "Down", "Down", "Enter", "wait 3000", "Enter", "wait 3000",
            "Down", "Down", "Enter", "part"]);
        var variables = new Dictionary<string, string> { ["COVERT_SCRIPT"] = script, ["COVERT_FRAME_TRACE"] = trace };
        // SDL reads the process's own environment, which .NET's doesn't reach: its hints say the same.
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

        string[] lines = File.ReadAllLines(trace);
        Assert.Equal(0, code);
        Assert.Matches(@"^# frames \d+ \(text [1-9]\d*\)", lines.Single(line => line.StartsWith("# frames ")));
        string[] parts = [.. lines.Select(line => Regex.Match(line, @"^# [\d.]+ part (\d+)$")).Where(m => m.Success).Select(m => m.Groups[1].Value)];
        Assert.Equal(["11", "15"], parts);
        Directory.Delete(root, true);
    }
}
