using System;
using CovertAction.Msc;
using CovertAction.Platform;

namespace CovertAction.Drivers;

/// <summary>
/// Everything the game's own drivers share at runtime: the graphics device, and the link to
/// the host. Created once with the graphics device it was given.
/// </summary>
public sealed class HostLink
{
    private McgaGraphicsDriver graphics;

    /// <summary>
    /// The 70.086 Hz refresh of the original adapter, used to pace the wait for the next frame.
    /// </summary>
    public const double FramesPerSecond = 70.086;

    private readonly uint[] _colours;

    // When the next frame is due. Frames that take too long never make up the
    // lost time.
    private double _nextFrame;

    // What the host was last shown, so that it is redrawn only when the picture has changed.
    private readonly byte[] _shownPixels;
    private readonly uint[] _shownColours;
    private readonly TextScreen _shownText;
    private bool _shownPicture;
    private bool _shownTextPage;

    // When the host is next shown the picture even if nothing has changed.
    private double _nextPresent;

    public HostLink(McgaGraphicsDriver graphics, IHost host)
    {
        this.graphics = graphics;
        _colours = new uint[256];
        // One byte per pixel for the 320 by 200 picture, with 256 palette entries beside it.
        _shownPixels = new byte[McgaGraphicsDriver.Width * McgaGraphicsDriver.Height];
        _shownColours = new uint[256];
        _shownText = new TextScreen();
        Host = host;
    }

    /// <summary>The host: pacing, input and the two surfaces.</summary>
    public IHost Host { get; }

    /// <summary>
    /// The text page being shown, or null when the picture is shown instead.
    /// </summary>
    public TextScreen? TextPage { get; set; }

    // ================================================================
    //
    // Presenting and pacing.
    //
    // ================================================================

    public void Present()
    {
        // A text page, when one is set, is shown in place of the picture.
        if (TextPage is { } textPage)
        {
            Host.Video.PresentText(textPage);
            textPage.CopyTo(_shownText);
            _shownTextPage = true;
            _shownPicture = false;
        }
        else
        {
            // The colours are fetched every time, since a palette change alone changes the
            // picture.
            graphics.CopyColours(_colours);
            Host.Video.Present(graphics.Screen, _colours);
            graphics.Screen.CopyTo(_shownPixels);
            _colours.CopyTo(_shownColours, 0);
            _shownTextPage = false;
            _shownPicture = true;
        }
    }

    /// <summary>Presents once the interval since the last present is up.</summary>
    public void PresentIfDue()
    {
        long now = Host.Clock.Milliseconds;
        if (now >= _nextPresent)
        {
            Present();
            // This is counted from now rather than from the last due time, so a late call pushes
            // every later present back.
            _nextPresent = now + 1000.0 / FramesPerSecond;
        }
    }

    /// <summary>Presents at once if something is new, else once the interval is due.</summary>
    public void PresentIfChangedOrDue()
    {
        if (Changed())
        {
            Present();
            _nextPresent = Host.Clock.Milliseconds + 1000.0 / FramesPerSecond;
        }
        else
        {
            PresentIfDue();
        }
    }

    /// <summary>True if the surface in view is not what the host was last shown.</summary>
    private bool Changed()
    {
        if (TextPage is { } textPage)
        {
            // Coming from the picture, any text page counts as new.
            return !_shownTextPage ||
                   textPage.CursorRow != _shownText.CursorRow ||
                   textPage.CursorColumn != _shownText.CursorColumn ||
                   textPage.CursorVisible != _shownText.CursorVisible ||
                   !textPage.Characters.AsSpan().SequenceEqual(_shownText.Characters) ||
                   !textPage.Attributes.AsSpan().SequenceEqual(_shownText.Attributes);
        }

        if (!_shownPicture || !graphics.Screen.SequenceEqual(_shownPixels))
        {
            return true;
        }

        // This is reached only with identical pixels. A palette change with the same pixels, such
        // as a fade, still counts as new.
        graphics.CopyColours(_colours);
        return !_colours.AsSpan().SequenceEqual(_shownColours);
    }

    public void Pump()
    {
        Host.Input.Pump();

        if (Host.Input.QuitRequested)
        {
            // A quit request throws out of whichever caller pumped input.
            throw new ProgramExitException(0);
        }
    }

    /// <summary>Presents, pumps input and waits for the next 70.086 Hz frame.</summary>
    public void WaitForFrame()
    {
        Present();
        Pump();

        double now = Host.Clock.PreciseMilliseconds;
        // The period is about 14.27 ms. If the frame was due at 100 and it is now 150, the next
        // one is due at 150, not 114.27.
        _nextFrame = Math.Max(_nextFrame + 1000.0 / FramesPerSecond, now);
        Host.Clock.WaitUntil(_nextFrame);
    }
}
