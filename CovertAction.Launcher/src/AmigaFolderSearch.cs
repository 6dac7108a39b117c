using CovertAction.Audio.Amiga;
using CovertAction.Content;

namespace CovertAction.Launcher;

/// <summary>
/// Where the player's Amiga files are: the music (disk 1), the sound effects' banks (disks 2 and 3)
/// and the pictures (all three). A folder holds them loose or in its disk1, disk2 and disk3
/// folders. Without a chosen folder, amiga/files beside the program is tried, then beside the game.
/// </summary>
public static class AmigaFolderSearch
{
    /// <summary>The disks' folders a folder of Amiga files may hold them in.</summary>
    private static readonly string[] Disks = ["disk1", "disk2", "disk3"];

    /// <summary>The music's files, all three from disk 1.</summary>
    private static readonly string[] Tunes = [AmigaTunes.ThemeFile, AmigaTunes.FinalFile, AmigaTunes.SpyFile];

    /// <summary>amiga/files beside the program.</summary>
    public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, "amiga", "files");

    /// <summary>The folder found holding the music, and where it was found; null when none is.</summary>
    public static (string Folder, string Source)? Automatic(string? gameFolder) => Search(gameFolder, Tunes);

    /// <summary>The folder found holding the sound effects' banks, and where it was found.</summary>
    public static (string Folder, string Source)? AutomaticBanks(string? gameFolder)
        => Search(gameFolder, AmigaSoundBanks.FileNames);

    /// <summary>The folder found holding the pictures, and where it was found.</summary>
    public static (string Folder, string Source)? AutomaticPictures(string? gameFolder)
        => Search(gameFolder, PictureFiles);

    /// <summary>The chosen folder when it holds any of the music; null otherwise.</summary>
    public static string? Resolve(string chosen) => Holding(chosen, Tunes);

    /// <summary>The chosen folder when it holds any of the banks; null otherwise.</summary>
    public static string? ResolveBanks(string chosen) => Holding(chosen, AmigaSoundBanks.FileNames);

    /// <summary>The chosen folder when it holds any of the pictures; null otherwise.</summary>
    public static string? ResolvePictures(string chosen) => Holding(chosen, PictureFiles);

    /// <summary>The music's files the folder lacks; all of them for no folder.</summary>
    public static IReadOnlyList<string> Missing(string? folder) => Lacking(folder, Tunes);

    /// <summary>The banks the folder lacks; all of them for no folder.</summary>
    public static IReadOnlyList<string> MissingBanks(string? folder) => Lacking(folder, AmigaSoundBanks.FileNames);

    /// <summary>The picture files the folder lacks; all of them for no folder.</summary>
    public static IReadOnlyList<string> MissingPictures(string? folder) => Lacking(folder, PictureFiles);

    /// <summary>Where the named file is in the folder, loose or in a disk's folder, whatever its
    /// case; null when it is in neither or there is no folder.</summary>
    public static string? FindFile(string? folder, string name)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // Loose files win over the disks' folders, and the disks are tried in order.
        return HostFiles.Find(folder, name) ?? Disks
            .Select(disk => HostFiles.FindDirectory(folder, disk))
            .Select(disk => disk is null ? null : HostFiles.Find(disk, name))
            .FirstOrDefault(found => found is not null);
    }

    private static IEnumerable<string> PictureFiles => AmigaPictureList.Entries.Select(entry => entry.File);

    private static string? Holding(string folder, IEnumerable<string> files)
        => files.Any(name => FindFile(folder, name) is not null) ? folder : null;

    private static IReadOnlyList<string> Lacking(string? folder, IEnumerable<string> files)
        => files.Where(name => FindFile(folder, name) is null).ToArray();

    private static (string Folder, string Source)? Search(string? gameFolder, IEnumerable<string> files)
    {
        var candidates = new List<(string Folder, string Source)> { (DefaultFolder, "beside the program") };
        if (!string.IsNullOrWhiteSpace(gameFolder))
            candidates.Add((Path.Combine(gameFolder, "amiga", "files"), "beside the game"));
        foreach (var candidate in candidates)
            if (Holding(candidate.Folder, files) is not null)
                return candidate;
        return null;
    }
}
