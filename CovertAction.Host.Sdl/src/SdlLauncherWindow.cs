/*
 * Shows the launcher's canvas in an SDL window and turns SDL's events into launcher inputs. The
 * constructor starts SDL's video and events, opens a window of 1280 by 720 or smaller to fit the
 * display, and makes a renderer. Present uploads each frame to a streaming texture and draws it
 * centred on black, keeping the frame's size in _width and _height. Wait turns events into inputs,
 * mapping pointer positions back through the same placement Present draws with, so they are in the
 * coordinates of the last frame shown.
 */
using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>
/// The launcher's window: shows the launcher's canvas scaled to fit, with bars, and turns SDL's
/// events into the launcher's inputs, in the canvas's own coordinates.
/// </summary>
internal sealed class SdlLauncherWindow : ILauncherSurface, IDisposable
{
    private const int CanvasWidth = 1280;
    private const int CanvasHeight = 720;
    private readonly nint _window;
    private readonly nint _renderer;
    private nint _texture;
    // The canvas last shown, which the pointer's coordinates are given in.
    private int _width = CanvasWidth, _height = CanvasHeight;

    public SdlLauncherWindow(string title)
    {
        if (!SdlNative.SDL_Init(SdlNative.InitVideo | SdlNative.InitEvents))
            throw new SdlHostException("SDL_Init failed: " + SdlNative.GetErrorText());
        // The canvas's size, or the largest of its shape the display holds.
        int width = CanvasWidth, height = CanvasHeight;
        if (SdlNative.SDL_GetDisplayUsableBounds(SdlNative.SDL_GetPrimaryDisplay(), out SdlNative.SdlRect usable)
            && usable.Width > 0 && usable.Height > 0 && (usable.Width < width || usable.Height < height))
        {
            // The smaller ratio keeps the 16:9 shape: a usable area of 1024 by 700 gives min(0.8,
            // 0.97) = 0.8, so the window opens at 1024 by 576.
            double shrink = Math.Min((double)usable.Width / width, (double)usable.Height / height);
            width = (int)(width * shrink);
            height = (int)(height * shrink);
        }
        _window = SdlNative.CreateCentredWindow(title, width, height, SdlNative.WindowResizable | SdlNative.WindowHighPixelDensity);
        if (_window == 0) throw new SdlHostException("SDL_CreateWindow failed: " + SdlNative.GetErrorText());
        _renderer = SdlNative.SDL_CreateRenderer(_window, null);
        // Where SDL's default renderer cannot be made, the software renderer is tried before
        // giving up.
        if (_renderer == 0) _renderer = SdlNative.SDL_CreateRenderer(_window, "software");
        if (_renderer == 0) throw new SdlHostException("SDL_CreateRenderer failed: " + SdlNative.GetErrorText());
    }

    /// <summary>The size of the display the window is on, or null where SDL does not say.</summary>
    public (int Width, int Height)? DisplaySize =>
        SdlNative.SDL_GetDisplayBounds(SdlNative.SDL_GetDisplayForWindow(_window), out SdlNative.SdlRect bounds) && bounds.Width > 0
            ? (bounds.Width, bounds.Height) : null;

    public void Present(ReadOnlySpan<uint> pixels, int width, int height)
    {
        // A new frame size needs a new texture; the stored size also changes what Place and
        // ToCanvas compute.
        if (_texture == 0 || width != _width || height != _height)
        {
            if (_texture != 0) SdlNative.SDL_DestroyTexture(_texture);
            _texture = SdlNative.SDL_CreateTexture(_renderer, SdlNative.PixelFormatArgb8888, SdlNative.TextureAccessStreaming, width, height);
            SdlNative.SDL_SetTextureScaleMode(_texture, SdlNative.ScaleModeLinear);
            SdlNative.SDL_SetTextureBlendMode(_texture, SdlNative.BlendModeNone);
            (_width, _height) = (width, height);
        }
        unsafe
        {
            // The span is pinned while SDL reads it; the pitch is width * 4 bytes because each
            // ARGB8888 pixel is one 32-bit uint, so pixels is expected to hold width * height
            // values.
            fixed (uint* start = pixels)
                SdlNative.SDL_UpdateTextureFrom(_texture, 0, (nint)start, width * 4);
        }
        // Clearing to black first makes the bars outside the placed canvas black.
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        SdlNative.SDL_RenderClear(_renderer);
        SdlNative.RenderCopy(_renderer, _texture, Place());
        SdlNative.SDL_RenderPresent(_renderer);
    }

    /// <summary>
    /// Waits for SDL's events, at most the timeout where one is given, and returns what they
    /// mean to the launcher; a timeout that passes with no event is TimePassed.
    /// </summary>
    public IReadOnlyList<LauncherInput> Wait(TimeSpan? timeout)
    {
        var inputs = new List<LauncherInput>();
        // The timeout is rounded up to whole milliseconds, so 0.4 ms waits 1 ms rather than
        // returning at once.
        bool any = timeout is { } wait
            ? SdlNative.SDL_WaitEventTimeout(out SdlNative.SdlEvent e, (int)Math.Ceiling(wait.TotalMilliseconds))
            : SdlNative.SDL_WaitEvent(out e);
        if (!any)
        {
            inputs.Add(new TimePassed());
            return inputs;
        }
        // After the first event, the rest of the queue is drained without blocking; events
        // Translate ignores add nothing.
        do
        {
            if (Translate(e) is { } input) inputs.Add(input);
        }
        while (SdlNative.SDL_PollEvent(out e));
        return inputs;
    }

    private LauncherInput? Translate(SdlNative.SdlEvent e)
    {
        switch (e.Type)
        {
            case SdlNative.EventQuit:
                return new CloseRequested();
            case SdlNative.EventKeyDown:
                bool shift = (e.Keyboard.Mod & (SdlNative.KeyModLeftShift | SdlNative.KeyModRightShift)) != 0;
                bool control = (e.Keyboard.Mod & SdlNative.KeyModCtrl) != 0;
                LauncherKey key = e.Keyboard.Key switch
                {
                    SdlNative.KeyUp => LauncherKey.Up,
                    SdlNative.KeyDown => LauncherKey.Down,
                    SdlNative.KeyLeft => LauncherKey.Left,
                    SdlNative.KeyRight => LauncherKey.Right,
                    SdlNative.KeyTab => LauncherKey.Tab,
                    SdlNative.KeyReturn or SdlNative.KeyKeypadEnter => LauncherKey.Enter,
                    SdlNative.KeySpace => LauncherKey.Space,
                    SdlNative.KeyEscape => LauncherKey.Escape,
                    SdlNative.KeyV when control => LauncherKey.Paste,
                    _ => LauncherKey.Other,
                };
                // The raw scancode goes with every key press, including those mapped to Other.
                return new KeyPressed(key, shift, control, e.Keyboard.Scancode);
            case SdlNative.EventMouseMotion:
                var (mx, my) = ToCanvas(e.Motion.X, e.Motion.Y);
                return new PointerMoved(mx, my);
            // The guard covers both press and release, so only the left button counts; other
            // buttons fall through to null.
            case SdlNative.EventMouseButtonDown or SdlNative.EventMouseButtonUp when e.Button.Button == SdlNative.MouseButtonLeft:
                var (bx, by) = ToCanvas(e.Button.X, e.Button.Y);
                return e.Type == SdlNative.EventMouseButtonDown ? new PointerPressed(bx, by) : new PointerReleased(bx, by);
            case SdlNative.EventDropFile:
                return e.DroppedPath() is { } path ? new PathDropped(path) : null;
            // No size is carried; Place reads the output's size again at the next Present.
            case SdlNative.EventWindowResized or SdlNative.EventWindowPixelSizeChanged:
                return new SurfaceResized();
        }
        return null;
    }

    public string? Clipboard() => SdlNative.TakeString(SdlNative.SDL_GetClipboardText());

    public Func<string, string, string?>? PickFolder => (title, start) => SdlDialogs.PickFolder(_window, title, start);

    /// <summary>The canvas's place in the renderer's output: as large as its shape allows, centred.</summary>
    private SdlNative.SdlRect Place()
    {
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int width, out int height);
        // Output 1920 by 1200 with a 1280 by 720 canvas gives scale min(1.5, 1.67) = 1.5: 1920 by
        // 1080 placed at Y = 60.
        double scale = Math.Min((double)width / _width, (double)height / _height);
        int w = (int)(_width * scale), h = (int)(_height * scale);
        return new SdlNative.SdlRect { X = (width - w) / 2, Y = (height - h) / 2, Width = w, Height = h };
    }

    /// <summary>A point of the window in the canvas's coordinates, through the output's pixels.</summary>
    private (int X, int Y) ToCanvas(float x, float y)
    {
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int outputWidth, out int outputHeight);
        SdlNative.SDL_GetWindowSize(_window, out int windowWidth, out int windowHeight);
        // Mouse positions come in window points, while Place works in output pixels; with high
        // pixel density a window of 960 points over 1920 pixels turns x = 480 into 960, which maps
        // to canvas x 640.
        double px = windowWidth > 0 ? x * (double)outputWidth / windowWidth : x;
        double py = windowHeight > 0 ? y * (double)outputHeight / windowHeight : y;
        SdlNative.SdlRect place = Place();
        // An empty placement would divide by zero, so no point on the canvas is reported; Floor
        // keeps points in the left or top bar negative instead of rounding them to 0.
        if (place.Width <= 0 || place.Height <= 0) return (-1, -1);
        return ((int)Math.Floor((px - place.X) * _width / place.Width), (int)Math.Floor((py - place.Y) * _height / place.Height));
    }

    /// <summary>
    /// The texture goes before the renderer that made it, and the renderer before its window.
    /// </summary>
    public void Dispose()
    {
        if (_texture != 0) SdlNative.SDL_DestroyTexture(_texture);
        SdlNative.SDL_DestroyRenderer(_renderer);
        SdlNative.SDL_DestroyWindow(_window);
        SdlNative.SDL_QuitSubSystem(SdlNative.InitVideo | SdlNative.InitEvents);
    }
}
