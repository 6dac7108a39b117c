using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CovertAction.Settings.Drawing;

namespace CovertAction.Settings;

/// <summary>
/// Launcher shown before the game: the model holds the choices, the screen draws it and handles input.
/// </summary>
internal sealed class Launcher : ILauncher
{
    public LauncherResult Run(LauncherContext context, ILauncherSurface surface)
    {
        var model  = new LauncherModel(context, surface.DisplaySize);
        var screen = new LauncherScreen(model, context, surface);
        // The canvas is always 1280 by 720, whatever the display size.
        var canvas = new Canvas(LauncherScreen.DesignWidth, LauncherScreen.DesignHeight);
        try
        {
            while (true)
            {
                screen.Render(canvas);
                surface.Present(canvas.Pixels, canvas.Width, canvas.Height);

                // A timeout is passed only while the screen animates, so the picture is redrawn
                // every 250 ms.
                foreach (var input in surface.Wait(screen.Animating ? Refresh : null))
                {
                    if (screen.Handle(input) is { } choice)
                    {
                        // Changes gets true only when the choice is Play.
                        return new LauncherResult(choice, model.Settings(), model.Changes(choice == LauncherChoice.Play));
                    }
                }
            }
        }
        finally
        {
            // Runs on every way out, exceptions included, so a sound test never keeps playing
            // after the launcher.
            context.SoundTest?.Stop();
        }
    }

    /// <summary>Still picture of the launcher. It goes through the same <see cref="LauncherScreen"/>.</summary>
    public static Canvas Picture(
        LauncherContext context, (int Width, int Height)? display = null, bool advanced = false, int tab = 0)
    {
        var surface = new NoSurface(display);
        var screen  = new LauncherScreen(new LauncherModel(context, display), context, surface);
        // With advanced set and tab 0, one Tab press is sent. Otherwise tab presses are sent, for
        // example 3 for tab 3.
        for (var count = advanced && tab == 0 ? 1 : tab; count > 0; count--)
        {
            screen.Handle(new KeyPressed(LauncherKey.Tab, false, true, 0));
        }

        var canvas = new Canvas(LauncherScreen.DesignWidth, LauncherScreen.DesignHeight);
        screen.Render(canvas);

        return canvas;
    }

    /// <summary>Redraw interval while the screen animates.</summary>
    static readonly TimeSpan Refresh = TimeSpan.FromMilliseconds(250);

    sealed class NoSurface((int Width, int Height)? display) : ILauncherSurface
    {
        public (int Width, int Height)? DisplaySize => display;

        /// <summary>
        /// Pixels are discarded, because the picture is read from the returned canvas.
        /// </summary>
        public void Present(ReadOnlySpan<uint> pixels, int width, int height) { }

        /// <summary>
        /// Anything that waits gets a close request at once, so a loop cannot hang without input.
        /// </summary>
        public IReadOnlyList<LauncherInput> Wait(TimeSpan? timeout) => [new CloseRequested()];

        /// <summary>No clipboard while taking pictures.</summary>
        public string? Clipboard() => null;

        /// <summary>While taking pictures no folder choice window opens.</summary>
        public Func<string, string, string?>? PickFolder => null;
    }
}
