/*
 * Runs the settings launcher before the game and turns its outcome into settings to play with, or
 * null for a stop. Run builds a LauncherContext from the current settings, the font, the version,
 * the release notes and a set of describing methods passed in as delegates. It then shows the
 * launcher in an SDL window and saves whatever it changed. The describing methods turn the file
 * errors they list into "missing", "absent" or null results instead of letting those exceptions
 * escape.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using CovertAction.Content;
using CovertAction.Launcher;
using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>
/// Shows the launcher before the game starts.
/// </summary>
/// <remarks>
/// What it gives back is what the caller either carries on with or stops at:
/// the game's own settings, edited, or nothing at all for a stop.
/// </remarks>
internal static class LauncherHost
{
    /// <summary>The picture shown behind the launcher.</summary>
    private const string BackgroundPicture = "HOTEL.PIC";

    /// <summary>Runs the launcher, saves what it changed, and returns the settings to play with, or null.</summary>
    public static GameSettings Run(LauncherReason reason, string problem,
                                   GameSettings settings, StartSettings start,
                                   string settingsPath)
    {
        // The `using var` spans the whole method, so the sound test outlives the window and is
        // disposed only after the changes are saved.
        using var soundTest = new SdlSoundTest();
        var context = Context(reason, problem, settings, start, settingsPath, soundTest);
        LauncherResult result;
        // The window is disposed as soon as the launcher returns, so it closes before anything is
        // written to disk.
        using (var window = new SdlLauncherWindow("Covert Action - settings"))
            result = new CovertAction.Settings.Launcher().Run(context, window);
        // Runs for every choice, so edits made before a stop are kept too; an empty change set
        // writes nothing.
        Save(settingsPath, result.Changes);
        return result.Choice == LauncherChoice.Play ? result.Settings : null;
    }

    /// <summary>
    /// The folder search is wrapped in a lambda, so it runs only when the launcher calls it, not
    /// while the context is built.
    /// </summary>
    internal static LauncherContext Context(LauncherReason reason, string problem,
                                             GameSettings settings, StartSettings start,
                                             string settingsPath, ISoundTest         soundTest)
    => new(settings, start, Version, reason, problem, FontBytes(),
                                   GameFolderSearch.GameFolderIn,
                                   () => GameFolderSearch.Found(AppContext.BaseDirectory,
                                           Environment.CurrentDirectory, null),
                                   DescribeRoms, SavesFolder.Default, soundTest,
                                   ReleaseNotes(), settingsPath, Picture,
                                   AutomaticRoms, DescribeAmiga);

    internal static AmigaStatus DescribeAmiga(string chosen, string gameFolder)
    {
        string folder, source = null, banks, pictures, picturesSource = null;
        // A blank choice means searching beside the game. The sources are filled in only by that
        // search, because a folder the user named has no source to report.
        if (string.IsNullOrWhiteSpace(chosen))
        {
            if (AmigaFolderSearch.Automatic(gameFolder) is { } automatic)
            {
                folder = automatic.Item1;
                source = automatic.Item2;
            }
            else
                folder = AmigaFolderSearch.DefaultFolder;
            banks    = AmigaFolderSearch.AutomaticBanks(gameFolder)?.Item1;
            var automaticPictures = AmigaFolderSearch.AutomaticPictures(gameFolder);
            pictures       = automaticPictures?.Item1;
            picturesSource = automaticPictures?.Item2;
        }
        else
        {
            // A chosen path that does not resolve is still checked as typed, so its missing files
            // get listed.
            folder = AmigaFolderSearch.Resolve(chosen) ?? chosen;
            banks    = AmigaFolderSearch.ResolveBanks(chosen);
            pictures = AmigaFolderSearch.ResolvePictures(chosen);
        }

        // Each readiness flag passed below is true exactly when its missing list is empty.
        var missing         = AmigaFolderSearch.Missing(folder);
        var missingBanks    = AmigaFolderSearch.MissingBanks(banks);
        var missingPictures = AmigaFolderSearch.MissingPictures(pictures);
        return new AmigaStatus(
            folder,
            missing.Count         == 0,
            source,
            missing,
            missingBanks.Count    == 0,
            missingBanks,
            missingPictures.Count == 0,
            missingPictures,
            AmigaPictureList.Entries.Count, picturesSource);
    }

    /// <summary>The release's number, taken from the program rather than written twice.</summary>
    internal static string                                                    Version
        => typeof(LauncherHost).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit:false)
                               .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
               .Split('+')[0] ?? "0.0.0";

    /// <summary>The built-in font, sixteen rows for each of the 256 characters.</summary>
    internal static byte[]                                                     FontBytes()
    {
        var font = TextFont.Builtin;
        var bytes = new byte[TextFont.ByteLength];

        // Glyph i's rows sit one after another; with sixteen rows, character 65's row 3 lands at
        // 65 × 16 + 3 = 1043.
        for (var i = 0; i < 256; i++)
        {
            for (var row = 0; row < TextFont.GlyphHeight; row++)
                bytes[i * TextFont.GlyphHeight + row] = font.Row((byte)i, row);
        }

        return bytes;
    }

    /// <summary>Which sound ROMs the chosen folder, or the default one, holds.</summary>
    internal static RomStatus DescribeRoms(string chosen)
    {
        // A blank choice falls back to the default ROM folder.
        var folder = string.IsNullOrWhiteSpace(chosen) ? SoundCheck.DefaultRomFolder : chosen;
        try
        {
            var (va, mk3) = SoundCheck.Roms(folder);
            return new RomStatus(folder, va, mk3, null);
        }
        catch (Exception     exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new RomStatus(folder, false, false, null);
        }
    }

    /// <summary>Which sound ROMs the folder found beside the game holds, and where it was found.</summary>
    internal static RomStatus AutomaticRoms(string gameFolder)
    {
        var (automatic, found) = RomFolderSearch.Automatic(gameFolder);
        var status = DescribeRoms(automatic);
        // Source is set only when the search reports where it found the folder; otherwise the
        // status keeps the null from DescribeRoms.
        return found is null ? status : status with { Source = found };
    }

    /// <summary>The background picture in the game's own colours, or null when it cannot be read.</summary>
    internal static uint[] Picture(string gameFolder)
    {
        // Turns a 6-bit palette value into 8 bits by shifting it left two places and copying its
        // top two bits into the bottom two, so 63 becomes 255, 32 becomes 130 and 0 stays 0.
        uint Widen(byte six) => ((uint)(six & 63) << 2) | (uint)((six & 63) >> 4);
        try
        {
            var folder  = new GameFolder(gameFolder);
            var colours  = McgaDriverFile.Read(folder.Read("MGRAPHIC.EXE")).DefaultColours;
            var picture  = PictureFile.Read(folder.Read(BackgroundPicture));
            // Only a 320 × 200 picture is accepted; any other size gives null, like an unreadable
            // file.
            if (picture.Width != 320 || picture.Height != 200) return null;
            var pixels = new uint[320 * 200];
            for (var i = 0; i < pixels.Length; i++)
            {
                // Only the first 128 palette entries are used, three bytes each: pixel value 130
                // wraps to entry 2 and reads bytes 6, 7 and 8.
                var colourAt = picture.Pixels[i] % 128 * 3;
                // Packs red, green and blue into the low three bytes, leaving the top byte zero.
                pixels[i] = (Widen(colours[colourAt]) << 16) | (Widen(colours[colourAt + 1]) << 8) | Widen(colours[colourAt + 2]);
            }
            return pixels;
        }
        catch (Exception     error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Writes the launcher's changes into the settings file, making it from the template first if need be.</summary>
    internal static void  Save(string settingsPath, IReadOnlyDictionary<string, JsonNode> changes)
    {
        if (changes.Count == 0)
            return;
        if (settingsPath is null)
        {
            Console.Error.WriteLine("Settings: no settings file could be written; the changes last until the program ends.");
            return;
        }
        // A missing file is first made from the template; if that fails, its message goes to
        // standard error and nothing is edited.
        if (!File.Exists(settingsPath)
         && !SettingsFile.TryWriteTemplate(settingsPath, out var made))
        {
            Console.Error.WriteLine($"Settings: {made}");
            return;
        }
        var edited = SettingsFileEdits.TrySet(settingsPath, changes, out var message);
        (edited ? Console.Out : Console.Error).WriteLine($"Settings: {message}");
    }

    private static string ReleaseNotes()
    {
        // The notes are read from beside the program, and a missing or unreadable file gives an
        // empty string rather than an error.
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "RELEASE_NOTES.md");
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (Exception     error) when (error is IOException or UnauthorizedAccessException) { return ""; }
    }
}
