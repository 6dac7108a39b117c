using System.Text.Json;
using System.Text.RegularExpressions;

namespace CovertAction.Settings;

/// <summary>
/// Where Covert Action is installed, when the folder the user gave us does not hold it itself.
///
/// GOG installs each game into its own folder; Steam puts every game in the same
/// place. Either way a player who reaches for this screen is either inside the
/// install folder already, or one step above it. So we look at both places, and at
/// a few funnier ones after that - walking them once, when the user asks.
/// </summary>
internal static partial class GameFolderSearch
{
    // What GOG and Steam call the install folder, in every spelling they
    // have shipped it under (GOG names the folder after the title - which it
    // has as two titles over the years).
    private static readonly string[] InstallFolderNames =
    [
        "Sid Meiers Covert Action",
        "Sid Meier's Covert Action",
        "Sid Meier's Covert Action (Classic)",
        "Sid Meiers Covert Action Classic",
        "Covert Action",
    ];

    /// <summary>GOG's product id for the game - its registration key carries it.</summary>
    public const string GogId = "1207660463";

    /// <summary>Steam's id for the game.</summary>
    public const string SteamAppId = "327390";

    /// <summary>
    /// The folder that holds the game inside <paramref name="folder"/>:
    /// <paramref name="folder"/> itself, one of the usual game subfolders underneath it,
    /// or a folder directly in it named like the game (or that folder's own
    /// <c>Covert</c> subfolder). <c>null</c> when there is no game there at all.
    /// </summary>
    public static string? GameFolderIn(string folder)
    {
        // Checked first because GetFullPath throws on an empty or blank path.
        if (string.IsNullOrWhiteSpace(folder)) return null;

        try
        {
            // Surrounding spaces and quote-marks are stripped, so a path pasted with quotes still
            // works. GetFullPath resolves a relative path against the process's current directory.
            var given = Path.GetFullPath(folder.Trim().Trim('"'));
            if (HoldsGame(given)) return given;

            // The game itself: one folder named like it under the one we were given.
            var inside = Subfolders.Select(s => Path.Combine(given, s)).FirstOrDefault(HoldsGame);
            if (inside is not null) return inside;

            // Or named for something we have not thought of - a folder directly
            // inside whose name carries the game's own, or that folder's own
            // game folder.
            return SubfolderNamedLikeGame(given);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            // A path the file system will not hold: a name with a character it
            // refuses, somebody else's idea of Windows path form. Not being
            // able to use it is just more of the same answer.
            return null;
        }
    }

    /// <summary>
    /// A folder directly in <paramref name="folder"/> whose name contains "covert"
    /// and holds the game, or that folder's own <c>Covert</c> subfolder when it
    /// holds the game.
    /// </summary>
    private static string? SubfolderNamedLikeGame(string folder)
    {
        if (!Directory.Exists(folder)) return null;

        // The match on "covert" ignores case. Each match is checked itself before its own Covert
        // child.
        foreach (var sub in Directory.EnumerateDirectories(folder).Where(d => Path.GetFileName(d).Contains("covert", StringComparison.OrdinalIgnoreCase)))
        {
            if (HoldsGame(sub)) return sub;
            // Any exception from enumerating here reaches GameFolderIn's catch, since that is the
            // only caller. So a folder that cannot be read ends the search in that folder with
            // null.
            var named = Directory.EnumerateDirectories(sub).FirstOrDefault(d => string.Equals(Path.GetFileName(d), "Covert", StringComparison.OrdinalIgnoreCase) && HoldsGame(d));
            if (named is not null) return named;
        }

        return null;
    }

    /// <summary>
    /// The game's files a player could be missing: the start-up screens, the
    /// loader and the game itself, the graphics runtime, and the fonts - and
    /// they all sit side by side.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredFiles = ["INTRO.EXE", "FINAL.EXE", "GAME.EXE", "MGRAPHIC.EXE", "FONTS.CV"];

    /// <summary>
    /// The required files that <paramref name="folder"/> does not hold; all of
    /// them when the folder does not exist.
    /// </summary>
    public static IReadOnlyList<string> Missing(string folder)
    {
        // An absent folder answers with RequiredFiles itself, so its Count is never zero.
        // Candidates that do not exist fall out through HoldsGame without any special case.
        if (!Directory.Exists(folder)) return RequiredFiles;

        var missing = new List<string>();
        missing.AddRange(RequiredFiles.Where(f => !CovertAction.Content.HostFiles.Exists(folder, f)));
        return [.. missing];
    }

    /// <summary>
    /// Whether <paramref name="folder"/> holds all of them: a folder with
    /// only some of them must not be mistaken for one with the game in it.
    /// </summary>
    private static bool HoldsGame(string folder) => Missing(folder).Count == 0;

    /// <summary>
    /// Where the game might be installed, in the order to look - the program's own
    /// folder first: it is the one the player vouched for by putting the program there.
    /// </summary>
    public static IEnumerable<(string Path, string Label)> Candidates(string programFolder, string currentFolder, IMachineLookup lookup)
    {
        // The order here is the order FindFirst prefers, and the order of Found's results and of
        // which label survives de-duplication.
        yield return (programFolder, "the program's folder");

        // One above it: GOG installs inside a folder named for the game, so the
        // program's own folder can be the game's folder - worth looking at there too.
        var above = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(programFolder));
        if (above is not null) yield return (above, "the folder above the program");

        yield return (currentFolder, "the current folder");
        foreach (var folder in GogFolders(lookup)) yield return (folder, "GOG's registration");
        foreach (var folder in SteamFolders(lookup)) yield return (folder, "Steam's library");

        // The launchers' records, on Linux: there is no registry there, so look
        // at the files themselves — and at every Wine prefix below.
        if (OperatingSystem.IsLinux())
        {
            var home = lookup.Environment("HOME");
            if (home is { Length: > 0 })
                foreach (var folder in LinuxCandidates(home, lookup.Environment))
                    yield return folder;
        }

        foreach (var folder in InstalledProgramFolders(lookup)) yield return (folder, "Windows' installed programs");
        foreach (var folder in UsualFolders(lookup)) yield return (folder, "a usual install folder");
    }

    /// <summary>
    /// Every folder that holds the game, along the candidates above - one is all
    /// we need to find, but a player with two copies should have a choice of which
    /// one the program uses, Steam's library and the native one say.
    /// </summary>
    /// <remarks>The lookup is the machine, in production; a test hands in a fake.</remarks>
    public static IReadOnlyList<(string Path, string Label)> Found(string programFolder, string currentFolder, IMachineLookup? lookup = null)
    {
        var found = new List<(string, string)>();
        // Duplicates are judged by path with any trailing separator removed, ignoring case, and
        // the first one wins. So `C:\Games\COVERT\` found through the program's folder and
        // `c:\games\covert` found through the registry become one entry, keeping the earlier
        // label.
        found.AddRange(Holding(Candidates(programFolder, currentFolder, lookup ?? SystemLookup.Instance)).DistinctBy(c => Path.TrimEndingDirectorySeparator(c.Path), StringComparer.OrdinalIgnoreCase));
        return [.. found];
    }

    /// <summary>
    /// The first folder that holds the game, in the order to try them; or <c>null</c>
    /// when none of the places looked at has it - walking all of them once is work
    /// enough.
    /// </summary>
    public static (string Path, string Label)? FindFirst(string programFolder, string currentFolder, IMachineLookup? lookup = null)
    {
        // Holding and Candidates are both lazy, so returning here stops the walk: once an early
        // candidate holds the game, the later registry, drive and Wine lookups are never made.
        foreach (var candidate in Holding(Candidates(programFolder, currentFolder, lookup ?? SystemLookup.Instance)))
        {
            return candidate;
        }

        return null;
    }

    private static IEnumerable<(string Path, string Label)> Holding(IEnumerable<(string Path, string Label)> candidates)
    {
        foreach (var (folder, label) in candidates)
        {
            // The folder yielded is the one GameFolderIn settled on, which can be a subfolder of
            // the candidate. The label still names where the candidate came from.
            var holder = GameFolderIn(folder);
            if (holder is not null) yield return (holder, label);
        }
    }

    /// <summary>
    /// Where GOG registered the install, in either of its registry views:
    /// Windows asks about a 32-bit program through the 32-bit side of the
    /// registry, which is where GOG's installer (a 32-bit program, like the
    /// game) puts it.
    /// </summary>
    private static IEnumerable<string> GogFolders(IMachineLookup lookup)
    {
        // Both views are always read. The 32-bit one comes first, so its path comes first when
        // both are set.
        foreach (var key in new[] { $@"SOFTWARE\WOW6432Node\GOG.com\Games\{GogId}", $@"SOFTWARE\GOG.com\Games\{GogId}" })
        {
            var path = lookup.RegistryValue(RegistryRoot.LocalMachine, key, "path");
            // A missing or empty value is not a candidate.
            if (path is { Length: > 0 }) yield return path;
        }
    }

    /// <summary>
    /// Where Steam puts the game, per libraryfolders.vdf: the library folders are
    /// <c>steamapps</c>' neighbours, and a library's <c>steamapps/common</c> holds
    /// one folder per game of it.
    /// </summary>
    private static IEnumerable<string> SteamFolders(IMachineLookup lookup)
    {
        foreach (var library in SteamLibraryFolders(lookup))
        {
            var common = Path.Combine(library, "steamapps", "common");
            // Every spelling is yielded whether or not it exists; HoldsGame filters out the ones
            // that do not.
            foreach (var name in InstallFolderNames) yield return Path.Combine(common, name);

            // Or something we have not thought of: any folder in there named for
            // the game is a folder named Steam chose.
            foreach (var folder in FoldersNamedLikeGame(common)) yield return folder;
        }
    }

    private static IEnumerable<string> SteamLibraryFolders(IMachineLookup lookup)
    {
        // Steam keeps its own idea of the folder under the user's key, and its
        // installer's path under the machine's; its libraryfolders.vdf lists the
        // other libraries.
        var steam = lookup.RegistryValue(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath")
            ?? lookup.RegistryValue(RegistryRoot.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        // HOME is tried only when neither registry value is present and non-empty. Where Steam is
        // registered, the Linux and macOS folders are not looked at here.
        IEnumerable<string?> roots = steam is { Length: > 0 } ? [steam]
            : linux(lookup.Environment("HOME"));

        static IEnumerable<string?> linux(string? home) =>
            string.IsNullOrEmpty(home) ? [] : [Path.Combine(home, ".local", "share", "Steam"), Path.Combine(home, ".steam", "steam"), Path.Combine(home, "Library", "Application Support", "Steam")];

        var folders = new List<string>();
        // OfType drops the nulls, so only real roots are read.
        foreach (var root in roots.OfType<string>())
        {
            folders.Add(root);
            var vdf = lookup.ReadText(Path.Combine(root, "steamapps", "libraryfolders.vdf"));
            if (vdf is not null) folders.AddRange(SteamLibraries(vdf));
        }

        // A library listed both as a root and inside its own libraryfolders.vdf is kept once,
        // ignoring case.
        return folders.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folders a libraryfolders.vdf file says the libraries are in: every
    /// "path" entry in it, with its doubled backslashes made single.
    /// </summary>
    public static IEnumerable<string> SteamLibraries(string vdf) =>
        SteamPath().Matches(vdf).Select(m => m.Groups[1].Value.Replace("\\\\", "\\"));

    /// <summary>
    /// Matches a quoted "path" key, whitespace, then a quoted value containing no quote-mark, which
    /// is captured as group 1.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    private static partial Regex SteamPath();

    /// <summary>
    /// The folders in a directory that someone has named like the game:
    /// <c>GOG Games</c>, Steam's library, and the like keep an install folder
    /// per game, spelled however the game is from time to time.
    /// </summary>
    private static IEnumerable<string> FoldersNamedLikeGame(string parent)
    {
        try
        {
            if (!Directory.Exists(parent)) return [];
            // The names are copied into a list inside the try, so any IOException or
            // UnauthorizedAccessException from reading the folder is raised here and caught.
            // Returning the lazy query would let it escape to whoever enumerates it.
            var named = new List<string>();
            named.AddRange(Directory.EnumerateDirectories(parent).Where(d => Path.GetFileName(d).Contains(NamePart, StringComparison.OrdinalIgnoreCase)));
            return [.. named];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Laid partly over profiles the player shares with others: not
            // everything in there is theirs to read.
            return [];
        }
    }

    private const string NamePart = "Covert Action";

    /// <summary>
    /// Windows's own record of each installed program, wherever a setup program
    /// put it - for where the game was given a different folder than one of the
    /// ones above. InstallLocation where the setup program gave one, else the
    /// folder the uninstaller is in.
    /// </summary>
    private static IEnumerable<string> InstalledProgramFolders(IMachineLookup lookup)
    {
        (RegistryRoot Hive, string Key)[] views =
        [
            (RegistryRoot.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryRoot.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        ];

        foreach (var (root, key) in views)
            foreach (var name in lookup.RegistrySubKeys(root, key))
            {
                var entry = $@"{key}\{name}";
                var display = lookup.RegistryValue(root, entry, "DisplayName");
                // Entries without a DisplayName, or whose name does not contain "Covert Action" in
                // any case, are skipped.
                if (display is null || !display.Contains(NamePart, StringComparison.OrdinalIgnoreCase)) continue;

                var location = lookup.RegistryValue(root, entry, "InstallLocation");
                if (location is { Length: > 0 })
                {
                    // InstallLocation takes precedence. The uninstaller's folder is used only when
                    // InstallLocation is missing or empty.
                    yield return location.Trim('"');
                    continue;
                }

                var uninstaller = lookup.RegistryValue(root, entry, "UninstallString");
                if (uninstaller is { Length: > 0 })
                {
                    var folder = UninstallerFolder(uninstaller);
                    if (folder is not null) yield return folder;
                }
            }
    }

    /// <summary>
    /// The folder a setup program's uninstall command points at: its path, then
    /// the folder that holds it - which, for a setup program, is the folder it
    /// installed into. <c>null</c> when there is no path to speak of: a command
    /// can be a URL, or a bare program name on the search path - neither is
    /// somewhere to go looking for the game.
    /// </summary>
    internal static string? UninstallerFolder(string command)
    {
        var trimmed = command.Trim();

        // Quoted: "C:\Games\Covert Action\unins000.exe" /S - between two quote-marks the
        // path keeps its spaces, which is the point of quoting it at all.
        string? path;
        if (trimmed.StartsWith('"'))
        {
            path = trimmed.Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
        else
        {
            // Unquoted: everything up to ".exe" is the program, when a program
            // is what it is. A command that is not a path (a bare name on the
            // search path) has no ".exe" - and is not somewhere to go looking
            // for the game.
            var exeAt = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            path = exeAt < 0 ? null : trimmed[..(exeAt + ".exe".Length)];
        }

        // Path.GetDirectoryName gives null for a root path as well, so that also counts as no
        // folder.
        return path is null ? null : Path.GetDirectoryName(path);
    }

    /// <summary>
    /// The usual places a game is installed on Windows: under the Program Files
    /// folders, and on each fixed drive.
    /// </summary>
    private static IEnumerable<string> UsualFolders(IMachineLookup lookup)
    {
        // The usual places a game is put, each also with the install folder
        // GOG and Steam name it for: a [...\GOG Galaxy\Games][name] install,
        // a [...\Steam\steamapps\common][name] one, and both again with an
        // x86 folder where Windows names one.
        foreach (var programs in new[] { lookup.Environment("ProgramFiles(x86)"), lookup.Environment("ProgramFiles") })
        {
            // An unset or empty variable is skipped; ProgramFiles(x86) is not defined everywhere.
            if (programs is not { Length: > 0 }) continue;
            foreach (var name in InstallFolderNames)
            {
                yield return Path.Combine(programs, "GOG Galaxy", "Games", name);
                yield return Path.Combine(programs, "Steam", "steamapps", "common", name);
            }
        }
        foreach (var drive in lookup.FixedDrives())
        {
            foreach (var name in InstallFolderNames)
            {
                yield return Path.Combine(drive, "GOG Games", name);
                yield return Path.Combine(drive, "Games", name);
                yield return Path.Combine(drive, "SteamLibrary", "steamapps", "common", name);
                yield return Path.Combine(drive, "Program Files (x86)", "GOG Galaxy", "Games", name);
                yield return Path.Combine(drive, "Program Files (x86)", "Steam", "steamapps", "common", name);
            }

            // No install folder at all: the game right at the root of the
            // drive, or in its Games folder.
            yield return Path.Combine(drive, "COVERT");
            yield return Path.Combine(drive, "Games", "COVERT");
        }
    }

    /// <summary>
    /// The places a Linux launcher's records are made of: Steam's libraries,
    /// Heroic's installed.json (which lists the game's own install folder by its
    /// GOG id) and the usual install folders, in the usual native layouts and
    /// across every Wine prefix.
    /// </summary>
    public static IEnumerable<(string Path, string Label)> LinuxCandidates(string home, Func<string, string?> environment, IReadOnlyList<string>? mountRoots = null)
    {
        // Tests can hand in their own mount roots; otherwise the usual Linux ones are used.
        mountRoots ??= ["/run/media", "/media", "/mnt"];

        // A blank XDG variable counts as unset, so the default under HOME is used.
        var data = Given(environment("XDG_DATA_HOME")) ?? Path.Combine(home, ".local", "share");
        var config = Given(environment("XDG_CONFIG_HOME")) ?? Path.Combine(home, ".config");
        var flatpak = Path.Combine(home, ".var", "app");

        string[] steamRoots = [Path.Combine(home, ".steam", "steam"), Path.Combine(home, ".steam", "root"), Path.Combine(data, "Steam"), Path.Combine(flatpak, "com.valvesoftware.Steam", ".local", "share", "Steam"), Path.Combine(flatpak, "com.valvesoftware.Steam", "data", "Steam"), Path.Combine(home, "snap", "steam", "common", ".local", "share", "Steam")];

        var libraries = new List<string>();
        foreach (var root in steamRoots.Where(Directory.Exists))
        {
            libraries.Add(root);
            foreach (var file in new[] { Path.Combine(root, "steamapps", "libraryfolders.vdf"), Path.Combine(root, "config", "libraryfolders.vdf") })
            {
                var text = TryRead(file);
                if (text is not null) libraries.AddRange(SteamLibraries(text));
            }
        }

        // A library's parent on an external drive, and the containers people put
        // their whole library in - their folder, and anything one level deeper.
        foreach (var mount in mountRoots)
            libraries.AddRange(SubFolders(mount).SelectMany(c => SubFolders(c).Prepend(c)));

        // Kept as a list because it is walked again below for Proton prefixes. Distinct here
        // compares exactly, so paths differing only in case stay separate.
        var libraryList = libraries.Distinct().ToList();
        foreach (var library in libraryList)
        {
            var common = Path.Combine(library, "steamapps", "common");
            foreach (var name in InstallFolderNames) yield return (Path.Combine(common, name), "Steam's library");
            foreach (var folder in FoldersNamedLikeGame(common)) yield return (folder, "Steam's library");
        }

        // Heroic's GOG library, from its own record of installed games.
        string[] heroicFiles =
        [
            Path.Combine(config, "heroic", "gog_store", "installed.json"),
            Path.Combine(flatpak, "com.heroicgameslauncher.hgl", "config", "heroic", "gog_store", "installed.json"),
        ];
        foreach (var file in heroicFiles)
        {
            var text = TryRead(file);
            if (text is null) continue;
            var path = HeroicInstallPath(text, GogId);
            if (path is not null) yield return (path, "Heroic's installed games");
        }

        // And the folders people put games in themselves, under Heroic, Lutris and
        // GOG's own installer - each install folder name tried in each.
        foreach (var folder in new[] { Path.Combine(home, "GOG Games"), Path.Combine(home, "Games"), Path.Combine(home, "Games", "GOG"), Path.Combine(home, "Games", "Heroic") })
            foreach (var name in InstallFolderNames)
                yield return (Path.Combine(folder, name), "a GOG / Heroic / Lutris folder");

        // Then the Wine prefixes: somewhere a Windows copy installed under Wine is
        // more likely to be than not when Steam's library does not have it.
        var prefixes = new List<string>();
        // An explicit WINEPREFIX is tried first, ahead of the default ~/.wine.
        if (Given(environment("WINEPREFIX")) is { } envPrefix) prefixes.Add(envPrefix);
        prefixes.Add(Path.Combine(home, ".wine"));
        foreach (var container in new[]
        {
            Path.Combine(home, "Games"),
            Path.Combine(home, "Games", "Heroic", "Prefixes"),
            Path.Combine(home, "Games", "Heroic", "Prefixes", "default"),
            Path.Combine(data, "bottles", "bottles"),
            Path.Combine(flatpak, "com.usebottles.bottles", "data", "bottles", "bottles"),
        })
            prefixes.AddRange(SubFolders(container));
        foreach (var library in libraryList)
            prefixes.AddRange(SubFolders(Path.Combine(library, "steamapps", "compatdata")).Select(p => Path.Combine(p, "pfx")));

        foreach (var prefix in prefixes.Distinct())
        {
            var driveC = Path.Combine(prefix, "drive_c");
            // The containers above hold other things besides prefixes. Only a folder with drive_c
            // counts as one.
            if (!Directory.Exists(driveC)) continue;

            foreach (var folder in WineInstallFolders)
                yield return (Path.Combine(driveC, folder.Replace('/', Path.DirectorySeparatorChar)), $"a Wine prefix ({prefix})");
        }

        // A folder that somebody's instructions have pointed at often enough
        // to be worth walking - and, failing those, mounted media.
        string[] plainFolders =
        [
            Path.Combine(home, "COVERT"), Path.Combine(home, "Covert"),
            Path.Combine(home, "Games", "COVERT"), Path.Combine(home, "games", "COVERT"), Path.Combine(home, "games", NamePart),
            "/opt/covert", "/opt/COVERT", "/opt/Covert Action",
        ];
        foreach (var folder in plainFolders) yield return (folder, "a usual folder");

        foreach (var mount in mountRoots)
            foreach (var drive in SubFolders(mount).SelectMany(m => SubFolders(m).Prepend(m)))
                foreach (var folder in new[] { "COVERT", NamePart, "Games/COVERT", "Games/Sid Meiers Covert Action", "GOG Games/Sid Meiers Covert Action" })
                    yield return (Path.Combine(drive, folder.Replace('/', Path.DirectorySeparatorChar)), "a usual folder");
    }

    /// <summary>
    /// The install folder a Heroic <c>installed.json</c> records for the game with
    /// the given GOG id - element by element, so shapes we were not expecting cost
    /// a null answer rather than an error.
    /// </summary>
    public static string? HeroicInstallPath(string json, string gogId)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Both layouts are accepted: an object with an "installed" array, or a bare array.
            var entries = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("installed", out var list) ? list : doc.RootElement;
            if (entries.ValueKind != JsonValueKind.Array) return null;

            foreach (var entry in entries.EnumerateArray())
            {
                // appName must equal the id exactly, and an empty install_path is passed over in
                // favour of later entries.
                if (entry.ValueKind == JsonValueKind.Object
                    && entry.TryGetProperty("appName", out var id) && id.GetString() == gogId
                    && entry.TryGetProperty("install_path", out var path) && path.GetString() is { Length: > 0 } value)
                    return value;
            }
        }
        catch (JsonException)
        {
            // A half-written file, the record of somebody's earlier life - no
            // answer from it is an answer.
        }

        return null;
    }

    private static string? Given(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static IEnumerable<string> SubFolders(string folder)
    {
        // GetDirectories reads the whole folder at once, inside the try, so a folder that cannot
        // be read is caught here rather than at some later enumeration.
        try { return Directory.Exists(folder) ? Directory.GetDirectories(folder) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A prefix somebody else's account also keeps (Wine's drive_c/users
            // links to the home folders of other people): not everything in there
            // is readable by us, or more to the point is ours to read.
            return [];
        }
    }

    private static string? TryRead(string file)
    {
        // A file that disappears or turns unreadable between the check and the read is caught and
        // treated as absent.
        try { return File.Exists(file) ? File.ReadAllText(file) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // Wine's paths inside a Windows install, relative to drive_c, using the
    // folders Windows calls Program Files and Program Files (x86) - a 32-bit
    // copy often lands by itself in (x86), the setup program deciding.
    private static readonly string[] WineInstallFolders =
    [
        "GOG Games/Sid Meiers Covert Action", "Program Files (x86)/GOG Galaxy/Games/Sid Meiers Covert Action",
        "Program Files/GOG Galaxy/Games/Sid Meiers Covert Action", "Program Files (x86)/Steam/steamapps/common/Sid Meiers Covert Action",
        "Games/Sid Meiers Covert Action", "Games/COVERT", "COVERT", "Covert Action",
    ];

    /// <summary>
    /// Folders inside the one the player chose that may hold the game, in the
    /// order worth checking.
    /// </summary>
    private static readonly string[] Subfolders =
    [
        "Covert",
        "COVERT",
        Path.Combine("Covert Action", "Covert"),
        "Covert Action",
        "CA",
    ];
}
