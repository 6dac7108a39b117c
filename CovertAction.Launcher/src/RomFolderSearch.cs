namespace CovertAction.Launcher;

/// <summary>
/// Where the MT-32's ROM files are when no folder is chosen: MT32_ROMS beside the program, then
/// beside the game, then the folders DOSBox keeps them in.
/// </summary>
public static class RomFolderSearch
{
    /// <summary>The first folder holding MT-32 or CM-32L ROMs and where it was found; the default
    /// folder beside the program with no source when none does.</summary>
    public static (string Folder, string? Source) Automatic(string gameFolder)
    {
        foreach (var (folder, source) in Candidates(gameFolder))
        {
            try
            {
                var (mt32, cm32l) = SoundCheck.Roms(folder);
                if (mt32 || cm32l) return (folder, source);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A folder that cannot be read holds no ROMs.
            }
        }
        return (SoundCheck.DefaultRomFolder, null);
    }

    private static IEnumerable<(string Folder, string Source)> Candidates(string gameFolder)
    {
        yield return (SoundCheck.DefaultRomFolder, "the program's");
        if (!string.IsNullOrWhiteSpace(gameFolder))
            yield return (Path.Combine(gameFolder, "MT32_ROMS"), "the game's");
        // DOSBox's own places for them.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (OperatingSystem.IsWindows())
            yield return (Path.Combine(local, "DOSBox", "mt32-roms"), "DOSBox's");
        else if (OperatingSystem.IsMacOS())
            yield return (Path.Combine(home, "Library", "Preferences", "DOSBox", "mt32-roms"), "DOSBox's");
        else
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
                ? xdg : Path.Combine(home, ".config");
            yield return (Path.Combine(config, "dosbox", "mt32-roms"), "DOSBox's");
        }
    }
}
