namespace CovertAction.Host.Sdl;

/// <summary>Where saved games and the Hall of Fame go when the settings name no folder.</summary>
internal static class SavesFolder
{
    private static string? _default;

    /// <summary>
    /// Saves beside the program, or CovertAction\Saves in local application data where the
    /// program's folder cannot be written to.
    /// </summary>
    public static string Default => _default ??= Choose();

    private static string Choose()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "Saves");
        return Directory.Exists(beside) || Writable(AppContext.BaseDirectory) ? beside
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CovertAction", "Saves");
    }

    /// <summary>Whether a file can be made in the folder: one is made and deleted again.</summary>
    private static bool Writable(string folder)
    {
        string probe = Path.Combine(folder, $".write-test-{Environment.ProcessId}");
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
