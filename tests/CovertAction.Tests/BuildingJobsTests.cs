using CovertAction.Content;
using CovertAction.Core.Shared;
using CovertAction.Host.Sdl;
using CovertAction.Launcher;
using CovertAction.StandIn;

namespace CovertAction.Tests;

public class BuildingJobsTests
{
    /// <summary>
    /// Runs the part the shared state names through Game, as the program joins it, on a stand-in folder
    /// with SDL's offscreen video and the script's keys; returns what the part left behind.
    /// </summary>
    static SharedState Run(SharedState shared, params string[] script)
    {
        string root = Directory.CreateTempSubdirectory("building").FullName;
        string folder = Path.Combine(root, "game"), keys = Path.Combine(root, "script");
        StandInGameFolder.Write(folder);
        File.WriteAllLines(keys, script);
        SdlNative.ConfigureLibrary(null);
        SdlNative.SDL_SetHint("SDL_VIDEO_DRIVER", "offscreen");
        SdlNative.SDL_SetHint("SDL_AUDIO_DRIVER", "dummy");
        Environment.SetEnvironmentVariable("COVERT_SCRIPT", keys);
        try
        {
            using var host = new SdlHost("test", 1);
            new Game(new GameFolder(folder), host, Path.Combine(root, "saves")).RunPart(shared);
            // The part ended by itself, not at the script's end.
            Assert.False(host.QuitRequested);
        }
        finally
        {
            Environment.SetEnvironmentVariable("COVERT_SCRIPT", null);
            Directory.Delete(root, true);
        }
        return shared;
    }

    /// <summary>The state the campaign hands a part over in: its code, the MCGA driver, no sound.</summary>
    static SharedState From(int code) => new() { NextModule = (sbyte)code, GfxDriver = (sbyte)'M', SndDriver = (sbyte)'N' };

    [Fact]
    public void AMessageWorkedOnIsHandedBackWithTheTimeItTook()
    {
        var shared = From(2);
        // The message the headquarters' coded messages hand over.
        shared.Text.Text = "BRIGHT MOUNTAINS FLOW.";
        // A hint, the guesses reset (the hint stays), sound off and on, a pause, quitting declined, then
        // giving up.
        Run(shared, "wait 1500", "F1", "F10", "AltS", "AltS", "AltP", "wait 300", "Space", "AltQ", "wait 300", "Enter",
            "Escape", "wait 500", "Enter");
        // Not decoded, and the hint cost an hour.
        Assert.Equal((0, 0), (shared.Value, shared.NextModule));
        Assert.InRange(shared.Elapsed, 60, 62);
    }

    [Theory]
    [InlineData(4)]
    [InlineData(12)]
    public void AWiretapOrCarTracerGivenUpHandsBackToTheCampaign(int code)
    {
        var shared = Run(From(code), "wait 1500", "Escape", "wait 500", "Enter", "wait 500", "Enter");
        // No phone tapped, no alarm: the building's suspicion stays, and the campaign goes on.
        Assert.Equal((0, 0, 0), (shared.NextModule, shared.Person, shared.Value));
    }

    [Fact]
    public void BeingFollowedFromTheBuildingAndGivingUpHandsBackTheBuildingLeft()
    {
        var shared = From(6);
        // The building left.
        shared.Value = 2;
        Run(shared, "wait 1500", "Escape", "wait 500", "Enter");
        // Not caught: the campaign takes the car back to the building it left.
        Assert.Equal((0, 0, 2), (shared.NextModule, shared.Value, shared.OrgOut));
    }

    [Fact]
    public void ABreakInLeftByTheDoorItCameInByHandsBackToTheCampaign()
    {
        // The stand-in's building at the campaign's first seed is entered from the east: past the opening
        // box, the agent walks back out.
        var shared = Run(From(1), ["wait 2500", "Escape", "wait 500", .. Enumerable.Repeat<string[]>(["6", "wait 40"], 30).SelectMany(step => step), "wait 1500", "Enter",
            "wait 1000", "Enter"]);
        // Back to the campaign, with no alarm raised, unhurt and not incriminated.
        Assert.Equal((0, 0, 0, 1), (shared.NextModule, shared.Value, shared.Wounds, shared.NotHurt));
    }

    [Theory]
    [InlineData(7)]
    [InlineData(8)]
    [InlineData(10)]
    public void AnEscapeJailbreakOrAmbushIsPlayedUntilQuitting(int code)
    {
        // Past the opening box the raid is played; quitting is confirmed with the second choice.
        var shared = Run(From(code), "wait 2500", "Escape", "wait 1000", "AltQ", "wait 300", "Down", "Enter", "wait 3000");
        // The game is left, without a result handed back.
        Assert.Equal(-1, shared.NextModule);
    }
}
