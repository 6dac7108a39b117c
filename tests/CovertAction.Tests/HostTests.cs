using System.Runtime.InteropServices;
using CovertAction.Host.Sdl;
using CovertAction.Platform;
using CovertAction.Settings;

namespace CovertAction.Tests;

public class HostTests
{
    [Fact]
    public void KeyMapTypesTheBiosKeys()
    {
        KeyRemap none = KeyRemap.None;
        int shift = SdlNative.KeyModLeftShift, ctrl = SdlNative.KeyModLeftCtrl;
        Assert.Equal(0x1E61, SdlKeyMap.ToGameKey(none, 4, 'a', 0));
        Assert.Equal(0x1E41, SdlKeyMap.ToGameKey(none, 4, 'a', shift));
        Assert.Equal(0x1E61, SdlKeyMap.ToGameKey(none, 4, 'a', shift | SdlNative.KeyModCaps));
        Assert.Equal(0x1E01, SdlKeyMap.ToGameKey(none, 4, 'a', ctrl));
        Assert.Equal(HostKeys.AltQ, SdlKeyMap.ToGameKey(none, 20, 'q', 0x0100));
        Assert.Equal(0x0221, SdlKeyMap.ToGameKey(none, 30, '1', shift));
        Assert.Equal(HostKeys.Enter, SdlKeyMap.ToGameKey(none, 40, '\r', 0));
        Assert.Equal(HostKeys.CtrlF1, SdlKeyMap.ToGameKey(none, 58, SdlNative.KeyF1, ctrl));
        Assert.Equal(HostKeys.Up | HostKeys.GreyArrow | HostKeys.ShiftHeld, SdlKeyMap.ToGameKey(none, 82, SdlNative.KeyUp, shift));
        Assert.Equal(HostKeys.Home | HostKeys.Keypad, SdlKeyMap.ToGameKey(none, 95, 0, 0));
        Assert.Equal(HostKeys.Center | HostKeys.Keypad, SdlKeyMap.ToGameKey(none, 93, 0, 0));
        // A modifier alone, Caps Lock and a key the PC lacks are not the game's.
        Assert.Equal(0, SdlKeyMap.ToGameKey(none, 225, SdlNative.KeyLeftShift, shift));
        Assert.Equal(0, SdlKeyMap.ToGameKey(none, 57, 0, 0));
        Assert.Equal(0, SdlKeyMap.ToGameKey(none, 70, 0, 0));
        // The remap turns W into the grey Up and the pad's Start into Enter.
        var remap = new KeyRemap(["W=Up"], ["Start=Enter"]);
        Assert.Equal(HostKeys.Up | HostKeys.GreyArrow, SdlKeyMap.ToGameKey(remap, 26, 'w', 0));
        Assert.Equal(HostKeys.Enter, SdlKeyMap.PadGameKey(remap.PadKey(6)!.Value));
    }

    [Fact]
    public void PictureLayoutKeepsFourToThreeAndFindsThePointer()
    {
        Assert.Equal((240, 0, 1440, 1080), PictureLayout.Place(1920, 1080));
        Assert.Equal((0, 100, 800, 600), PictureLayout.Place(800, 800));
        var place = PictureLayout.Place(1920, 1080);
        // A high-density window: 960×540 points over 1920×1080 pixels.
        Assert.Equal((160, 100, true), PictureLayout.ToGame(place, (1920, 1080), (960, 540), 480, 270, false));
        Assert.Equal((319, 199, true), PictureLayout.ToGame(place, (1920, 1080), (960, 540), 839.9f, 539.9f, false));
        Assert.False(PictureLayout.ToGame(place, (1920, 1080), (960, 540), 100, 270, false).Inside);
        // The software renderer's points are taken as they are.
        Assert.Equal((0, 0, true), PictureLayout.ToGame(place, (1920, 1080), (960, 540), 240, 0, true));
    }

    [Fact]
    public void ScriptPlaysKeysWaitsForPartsAndEnds()
    {
        var script = ScriptedInput.Parse(["# a comment", "time 5", "x", "part", "Enter"], "test");
        Assert.Equal(5, script.UnixSeconds);
        Assert.True(script.Next(out int key));
        Assert.Equal(HostKeys.ForCharacter('x'), key);
        Assert.False(script.Next(out _));
        script.PartStarting();
        Assert.True(script.Next(out key));
        Assert.Equal(HostKeys.Enter, key);
        Assert.Null(script.Next(out _));
        var error = Assert.Throws<InvalidDataException>(() => ScriptedInput.Parse(["wait", "Nothing"], "s.txt"));
        Assert.Contains("s.txt line 1", error.Message);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public void PlayStartsTheGameAndAFailedStartComesBackToTheLauncher()
    {
        // The game's names only: PLAY starts the game, which can't read them; the launcher comes
        // back, and Esc there ends the program.
        string game = Start.NamesOnlyGame(), settings = Path.Combine(Start.Temp("settings"), "none.json");
        bool running = true;
        // The game's SDL_Quit clears SDL's hints: the second launcher reads the process's own
        // environment, as the program run from a shell does. SDL is first met on this thread.
        setenv("SDL_VIDEODRIVER", "offscreen", 1);
        setenv("SDL_AUDIO_DRIVER", "dummy", 1);
        SdlNative.ConfigureLibrary(null);
        SdlNative.SDL_SetHint("SDL_VIDEO_DRIVER", "offscreen");
        Start.Keys(Start.Enter);
        new Thread(() =>
        {
            Thread.Sleep(1000);
            while (Volatile.Read(ref running))
            {
                var escape = Start.Escape;
                // Not while SDL is down between the launcher and the game.
                if (Start.SDL_WasInit(SdlNative.InitEvents) != 0) SdlNative.SDL_PushEvent(ref escape);
                Thread.Sleep(250);
            }
        }) { IsBackground = true }.Start();
        var (code, _, error) = Start.Run(game, "--settings", settings, "--setup", "--saves", Start.Temp("saves"));
        Volatile.Write(ref running, false);
        Assert.Equal(0, code);
        Assert.Contains("CovertAction: the game could not start: ", error);
    }
}
