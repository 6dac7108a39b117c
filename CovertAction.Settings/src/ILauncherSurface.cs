namespace CovertAction.Settings;

/// <summary>Where the launcher shows its picture and takes its input from (a window, or nothing while taking pictures).</summary>
internal interface ILauncherSurface
{
    /// <summary>The display's size, or null when it is not known.</summary>
    (int Width, int Height)? DisplaySize { get; }

    /// <summary>Shows the canvas's ARGB pixels.</summary>
    void Present(ReadOnlySpan<uint> pixels, int width, int height);

    /// <summary>The inputs that came, waiting for at least one; with a timeout, at most that long.</summary>
    IReadOnlyList<LauncherInput> Wait(TimeSpan? timeout);

    /// <summary>The clipboard's text, or null.</summary>
    string? Clipboard();

    /// <summary>Opens a folder dialog (title, start folder) giving the folder chosen or null; null when there is no dialog.</summary>
    Func<string, string, string?>? PickFolder { get; }
}
