using System;
using System.Collections.Generic;
using System.Diagnostics;
using CovertAction.Launcher;
using CovertAction.Platform;
using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>
/// IHost over an SDL 3 window: the 320×200 picture and the 720×400 text screen, placed and
/// scaled by SDL's renderer, with the keyboard, the mouse, a joystick, the sound and the clock.
/// </summary>
internal sealed class SdlHost : IHost, IVideo, IInput, IClock, IDisposable
{
    private const int ScreenWidth = 320;
    private const int ScreenHeight = 200;
    private const int TextWidth = 720;
    private const int TextHeight = 400;
    private readonly nint _window;
    private readonly nint _renderer;
    private readonly nint _texture;
    // The text mode's image, 720×400, in its own texture because it is scaled its own way.
    private readonly nint _textTexture;
    private readonly SdlJoystick? _joystick;
    private readonly KeyRemap _remap;
    /// <summary>
    /// The keyboard's buffer in the BIOS's own terms: fifteen keys; a key arriving while it is
    /// full is dropped.
    /// </summary>
    private const int BiosBufferKeys = 15;
    private const double TypematicDelay = 500d; // first repeat, after the key has been held this long
    /// <summary>
    /// 1000 / 10.9 ms.
    /// </summary>
    private const double TypematicInterval = 91.74311926605505; // then 10.9 a second
    private const double RaidTypematicDelay = 250d;
    /// <summary>
    /// 1000 / 15 ms.
    /// </summary>
    private const double RaidTypematicInterval = 66.66666666666667; // 15 a second

    /// <summary>
    /// The rate in force: the BIOS default until the game asks for the raid's faster one.
    /// </summary>
    private double _typematicDelay = TypematicDelay;
    private double _typematicInterval = TypematicInterval;

    // A window of the given scale in the original 4:3 proportions, with the default options.
    public SdlHost(string title, int scale)
        : this(title, new SdlWindowOptions(ScreenWidth * scale, ScreenWidth * scale * 3 / 4, false, PictureScaling.PixelArt, false, false, null))
    {
    }
    private readonly bool _systemRepeat;
    private readonly PointerLatch? _pointer;
    private readonly bool _software;
    private readonly uint[] _argb = new uint[ScreenWidth * ScreenHeight];
    private readonly uint[] _textArgb = new uint[TextWidth * TextHeight];
    private readonly Queue<int> _keys = [];
    /// <summary>
    /// The key the keyboard is holding, the game key it types and when it next repeats.
    /// </summary>
    private int _heldScancode = -1;
    private int _heldKey;
    private double _nextRepeat;
    /// <summary>The host's clock, started with it.</summary>
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly FrameTrace? _trace = FrameTrace.FromEnvironment();
    private readonly ScriptedInput? _script = ScriptedInput.FromEnvironment();

    /// <summary>The raid's faster typematic rate, or the BIOS default.</summary>
    public void SetTypematic(bool raidRate)
    {
        _typematicDelay = raidRate ? RaidTypematicDelay : TypematicDelay;
        _typematicInterval = raidRate ? RaidTypematicInterval : TypematicInterval;
    }

    public SdlHost(string title, SdlWindowOptions options)
    {
        _systemRepeat = options.SystemKeyRepeat;
        _remap = options.Remap ?? KeyRemap.None;
        _pointer = options.Mouse ? new PointerLatch() : null;
        if (!SdlNative.SDL_Init(SdlNative.InitVideo | SdlNative.InitEvents))
            throw new SdlHostException("SDL_Init failed: " + SdlNative.GetErrorText());
        // Keycodes as the keys are, without SDL's keycode options — HOST § 2.
        SdlNative.SDL_SetHint("SDL_KEYCODE_OPTIONS", "none");
        ulong flags = SdlNative.WindowResizable | SdlNative.WindowHighPixelDensity | (options.Fullscreen != false ? SdlNative.WindowFullscreen : 0ul);
        _window = SdlNative.CreateCentredWindow(title, options.Width, options.Height, flags, 0);
        if (_window == IntPtr.Zero) throw new SdlHostException("SDL_CreateWindow failed: " + SdlNative.GetErrorText());
        _renderer = SdlNative.SDL_CreateRenderer(_window, null);
        // When the default renderer cannot be created, the software one is tried before giving up.
        if (_renderer == IntPtr.Zero) _renderer = SdlNative.SDL_CreateRenderer(_window, "software");
        if (_renderer == IntPtr.Zero) throw new SdlHostException("SDL_CreateRenderer failed: " + SdlNative.GetErrorText());
        // The mouse mapping in MovePointer differs for the software renderer.
        _software = SdlNative.Text(SdlNative.SDL_GetRendererName(_renderer)) == "software";
        // The system cursor shows only where the game takes the mouse.
        if (_pointer is null) SdlNative.SDL_HideCursor(); else SdlNative.SDL_ShowCursor();
        _texture = SdlNative.SDL_CreateTexture(_renderer, SdlNative.PixelFormatArgb8888, SdlNative.TextureAccessStreaming, ScreenWidth, ScreenHeight);
        Scale(_texture, options.Scaling, fallback: SdlNative.ScaleModeNearest);
        // No blending, so the copy replaces what is under it and the palette's alpha plays no
        // part.
        SdlNative.SDL_SetTextureBlendMode(_texture, SdlNative.BlendModeNone);
        // The text mode's image is 720×400.
        _textTexture = SdlNative.SDL_CreateTexture(_renderer, SdlNative.PixelFormatArgb8888, SdlNative.TextureAccessStreaming,
            TextWidth, TextHeight);
        Scale(_textTexture, options.Scaling, fallback: SdlNative.ScaleModeLinear);
        SdlNative.SDL_SetTextureBlendMode(_textTexture, SdlNative.BlendModeNone);
        // The sound, or silence where SDL cannot open it; docs/SOUND.adoc § 5.
        SdlAudioOutput? sound = SdlAudioOutput.TryOpen(out _);
        Audio = (IPcmOutput?)sound ?? new SilentPcmOutput();
        // A scripted run reads no joystick.
        _joystick = _script is null ? new() : null;
        if (_trace is not null)
        {
            if (sound is not null) sound.Trace = _trace;
            _trace.Mark($"renderer {SdlNative.Text(SdlNative.SDL_GetRendererName(_renderer))}; sound {sound?.Description ?? "none"}; " +
                $"joystick {_joystick?.Description ?? "none"}; script {(_script is null ? "none" : "yes")}");
        }
    }

    public void PartStarting(int code) // docs/PLAYBACK.md "The diagnostics"
    {
        _script?.PartStarting();
        _trace?.Mark($"part {code}");
    }

    public IVideo Video => this;
    public IInput Input => this;
    public IPcmOutput Audio { get; }
    public IClock Clock => this;
    public bool QuitRequested { get; private set; }
    /// <summary>Until the window first has the keyboard, whether Shift held then closes it for the launcher; and whether it did.</summary>
    public bool ShiftOpensLauncher { get; set; }
    public bool LauncherAsked { get; private set; }
    public IPointer? Pointer => _pointer;
    public long Milliseconds => _watch.ElapsedMilliseconds;
    /// <summary>
    /// Wall-clock seconds, or the script's where COVERT_SCRIPT drives the run, so a scripted
    /// run reads the same time every time.
    /// </summary>
    public long UnixSeconds => _script?.UnixSeconds ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>Milliseconds at the stopwatch's own resolution.</summary>
    public double PreciseMilliseconds => _watch.Elapsed.TotalMilliseconds;
    /// <remarks>
    /// What was asked for and when it began, recorded when there is a trace file and not
    /// otherwise; FrameTrace.Slept.
    /// </remarks>
    public void Sleep(int milliseconds)
    {
        long tick = Stopwatch.GetTimestamp();
        if (milliseconds > 0) SdlNative.SDL_DelayNS((ulong)milliseconds * 1_000_000UL);
        _trace?.Slept(milliseconds, tick, frame: false);
    }
    public void WaitUntil(double deadline)
    {
        long tick = Stopwatch.GetTimestamp();
        double remaining = deadline - PreciseMilliseconds;
        // A deadline already passed returns at once. 4.5 ms remaining becomes 4,500,000 ns.
        if (remaining > 0) SdlNative.SDL_DelayPrecise((ulong)(remaining * 1e6));
        // What one frame pauses for is the difference between the number written here and
        // the time measured — the pairs carry both, if a file was asked for.
        _trace?.Slept(Math.Max(0d, remaining), tick, frame: true);
    }

    public void Present(ReadOnlySpan<byte> pixels, ReadOnlySpan<uint> palette)
    {
        long tick = Stopwatch.GetTimestamp();
        // Forced opaque. pixels must hold at least 320×200 entries, and palette an entry for every
        // index used.
        for (int i = 0; i < _argb.Length; i++) _argb[i] = 0xFF000000u | palette[pixels[i]];
        long converted = Stopwatch.GetTimestamp(); // the conversion is distinguished from the copy to the driver
        // A row is 320 × 4 = 1280 bytes.
        SdlNative.SDL_UpdateTexture(_texture, IntPtr.Zero, _argb, ScreenWidth * 4);
        long submitted = Stopwatch.GetTimestamp();
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        // Clearing first keeps the bars around the placed picture black after a resize.
        SdlNative.SDL_RenderClear(_renderer);
        SdlNative.RenderCopy(_renderer, _texture, PicturePlace());
        SdlNative.SDL_RenderPresent(_renderer);
        _trace?.Frame(text: false, tick, converted, submitted, Stopwatch.GetTimestamp());
    }

    public void PresentText(TextScreen screen)
    {
        long tick = Stopwatch.GetTimestamp();
        TextModeRaster.Render(screen, TextFont.Builtin, Milliseconds, _textArgb);
        long converted = Stopwatch.GetTimestamp();
        SdlNative.SDL_UpdateTexture(_textTexture, IntPtr.Zero, _textArgb, TextWidth * 4);
        long submitted = Stopwatch.GetTimestamp();
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        SdlNative.SDL_RenderClear(_renderer);
        SdlNative.RenderCopy(_renderer, _textTexture, PicturePlace());
        SdlNative.SDL_RenderPresent(_renderer);
        _trace?.Frame(text: true, tick, converted, submitted, Stopwatch.GetTimestamp());
    }

    public void Pump()
    {
        while (SdlNative.SDL_PollEvent(out SdlNative.SdlEvent e))
        {
            switch (e.Type)
            {
                case SdlNative.EventQuit:
                    QuitRequested = true;
                    break;
                case SdlNative.EventKeyDown:
                    // SDL's own repeats are ignored unless asked for: the BIOS's typematic
                    // repeat is reproduced below.
                    if (e.Keyboard.Repeat != 0 && !_systemRepeat) break;
                    // The game's key for it; 0 is a key the game does not see. See
                    // docs/HOST.adoc § 2.
                    int gameKey = SdlKeyMap.ToGameKey(_remap, e.Keyboard.Scancode, e.Keyboard.Key, (int)e.Keyboard.Mod);
                    // Only one key repeats, the last pressed; a key the game does not see stops
                    // any repeat.
                    _heldScancode = gameKey == 0 ? -1 : e.Keyboard.Scancode;
                    _heldKey = gameKey;
                    _nextRepeat = PreciseMilliseconds + _typematicDelay;
                    if (gameKey != 0) Type(gameKey, e.Keyboard.Timestamp);
                    break;
                case SdlNative.EventKeyUp:
                    // Releasing any key other than the held one leaves the repeat going.
                    if (e.Keyboard.Scancode == _heldScancode) _heldScancode = -1;
                    break;
                case SdlNative.EventMouseMotion:
                    if (_pointer is not null) MovePointer(e.Motion.X, e.Motion.Y);
                    break;
                case SdlNative.EventMouseButtonDown or SdlNative.EventMouseButtonUp:
                    if (_pointer is not null && GameButton(e.Button.Button) is { } button)
                    {
                        MovePointer(e.Button.X, e.Button.Y); // wherever the press and release are, not a leftover of the motion
                        if (e.Type == SdlNative.EventMouseButtonDown) _pointer.Press(button); else _pointer.Release(button);
                    }
                    break;
                case SdlNative.EventWindowMouseLeave:
                    // A pointer that leaves the window is out of the game's view.
                    _pointer?.MoveTo(0, 0, inside: false);
                    break;
                case SdlNative.EventWindowFocusGained:
                    // SDL knows the keys held only once a window has the keyboard.
                    if (ShiftOpensLauncher && SdlNative.ShiftHeld()) QuitRequested = LauncherAsked = true;
                    ShiftOpensLauncher = false;
                    break;
                case var t when SdlJoystick.IsDeviceEvent(t):
                    // A stick added or removed: the joystick is looked for again.
                    _joystick?.Refresh();
                    _trace?.Mark("joystick " + (_joystick?.Description ?? "none"));
                    break;
            }
        }
        // Pad buttons the remap names are typed as the keys they mean.
        if (_joystick is not null && !_remap.IsEmpty)
            foreach (int pressed in _remap.PadPresses(_joystick.IsDown))
                Type(SdlKeyMap.PadGameKey(pressed), 0);
        // The held key repeats at the typematic rate; a repeat late by a whole interval is
        // fired once, not twice, so it does not answer a prompt nobody meant twice.
        if (_heldScancode >= 0 && !_systemRepeat && PreciseMilliseconds >= _nextRepeat)
        {
            double now = PreciseMilliseconds;
            _nextRepeat += _typematicInterval;
            // For example, with an interval of 91.74, the next repeat due at 1000 and now 1200,
            // 1091.74 is already past, so the next becomes 1291.74 and one key is typed.
            if (_nextRepeat <= now) _nextRepeat = now + _typematicInterval;
            Type(_heldKey, 0);
        }
    }

    private void MovePointer(float x, float y)
    {
        // From window coordinates to the game's, through where the picture is placed in the
        // renderer's output.
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int outputWidth, out int outputHeight);
        SdlNative.SDL_GetWindowSize(_window, out int windowWidth, out int windowHeight);
        var (gameX, gameY, inPicture) = PictureLayout.ToGame(
            PictureLayout.Place(outputWidth, outputHeight),
            (outputWidth, outputHeight), (windowWidth, windowHeight), x, y, _software);
        _pointer!.MoveTo(gameX, gameY, inPicture);
    }

    /// <summary>The game's two buttons, left and right; any other button is not the game's.</summary>
    private static int? GameButton(byte button) => button switch
    {
        SdlNative.MouseButtonLeft => 0,
        SdlNative.MouseButtonRight => 1,
        _ => null,
    };

    private void Type(int key, ulong timestamp)
    {
        // A played back run's keys come off COVERT_SCRIPT, never off the keyboard; see
        // PLAYBACK.md "Scripted playback".
        if (_script is not null) return;
        // A key arriving when the buffer is full is dropped, as a BIOS drops it.
        if (_keys.Count < BiosBufferKeys)
        {
            _keys.Enqueue(key);
            _trace?.KeyArrived(timestamp);
        }
    }

    public bool TryReadKey(out int key)
    {
        // Every poll is counted in the trace; SCHEDULING.md "The poll loop is not the timer".
        _trace?.Polled();
        if (_script is not null)
        {
            // Next yields true for a key, false for none yet, and null at the script's end, which
            // quits.
            switch (_script.Next(out key))
            {
                case true: _trace?.KeyArrived(0); _trace?.KeyTaken(); return true;
                case false: return false;
                case null: QuitRequested = true; return false;
            }
        }
        if (_keys.TryDequeue(out key)) { _trace?.KeyTaken(); return true; }
        return false;
    }


    /// <summary>The stick and its buttons, or none where there is no joystick.</summary>
    public JoystickReading ReadJoystick() => _joystick?.Read() ?? JoystickReading.None;

    public void Dispose()
    {
        _joystick?.Dispose();
        ((IDisposable)Audio).Dispose();
        _trace?.Dispose();
        SdlNative.SDL_DestroyTexture(_textTexture);
        SdlNative.SDL_DestroyTexture(_texture);
        SdlNative.SDL_DestroyRenderer(_renderer);
        SdlNative.SDL_DestroyWindow(_window);
        SdlNative.SDL_Quit();
    }

    /// <summary>
    /// How the picture is stretched to the window: Nearest and Smooth ask for nearest and
    /// linear scaling; the default asks for SDL's pixel-art mode and falls back to the given
    /// mode where the renderer has none.
    /// </summary>
    private static void Scale(nint texture, PictureScaling scaling, int fallback)
    {
        if (scaling == PictureScaling.Nearest) { SdlNative.SDL_SetTextureScaleMode(texture, SdlNative.ScaleModeNearest); return; }
        if (scaling == PictureScaling.Smooth) { SdlNative.SDL_SetTextureScaleMode(texture, SdlNative.ScaleModeLinear); return; }
        // SDL returns false where the renderer has no pixel-art mode.
        if (!SdlNative.SDL_SetTextureScaleMode(texture, SdlNative.ScaleModePixelArt)) SdlNative.SDL_SetTextureScaleMode(texture, fallback);
    }

    private SdlNative.SdlRect PicturePlace()
    {
        // The output is measured in pixels, which can exceed the window size on a high-density
        // display.
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int w, out int h);
        var (sx, sy, sw, sh) = PictureLayout.Place(w, h);
        return new SdlNative.SdlRect { X = sx, Y = sy, Width = sw, Height = sh };
    }
}
