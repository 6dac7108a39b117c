namespace CovertAction.Content;

/// <summary>
/// The host's side of the game folder: looking for files by name, the way the shipped
/// game looked them up through DOS on FAT12, whatever their case - the original's files
/// are upper-case eight-character names (COVERT.EXE, SNDBLSTR.TD1, ALLCAPS.PRA,
/// MISSION.TXM), but the archives it came on and the floppies both spelled some of
/// them otherwise, and Linux's file system keeps the case it finds.
///
/// We can't just enumerate a folder every time the game asks whether a file is there:
/// the screens check a couple of dozen names between them, and a folder of a few
/// hundred files would be a few thousand round trips to Windows - seconds at a time,
/// and once per menu screen. So the first time a folder is looked at its names are
/// read and remembered, with the folder's last-write time to notice a change; `Exists`
/// after the first look is a dictionary read.
/// </summary>
internal static class HostFiles
{
    /// <summary>
    /// The file named name in folder - exactly, or in any case - or null if there
    /// isn't one, so that whatever finds it can say what it looked for and where.
    /// The path it returns is the listing's, whose casing is the file's as the
    /// system keeps it.
    /// </summary>
    public static string? Find(string folder, string name)
    {
        // A name or folder the system can't take, or won't let us read, counts as not there: the
        // result is null, as for a missing file, and never an exception.
        try
        {
            string exact = Path.Combine(folder, name);
            // The exact name is tried first. Where the file system ignores case, or the name is
            // already right, that is one check and no listing is read.
            return File.Exists(exact) ? exact : FindByListing(folder, name, false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// As Find, but for folders.
    /// </summary>
    public static string? FindDirectory(string folder, string name)
    {
        try
        {
            string exact = Path.Combine(folder, name);
            return Directory.Exists(exact) ? exact : FindByListing(folder, name, true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The folder innermost in the chain below root by name, in any case.
    /// </summary>
    public static string CombineDirectories(
        string root, IEnumerable<string> below)
    {
        string folder = root;
        foreach (string name in below)
        {
            // A step that isn't found is kept as given, so the path still says where it looked.
            // Every step below it then isn't found either, and each is appended as given too.
            folder = FindDirectory(folder, name) ?? Path.Combine(folder, name);
        }
        return folder;
    }

    /// <summary>Whether the named file is in the folder, whatever its case.</summary>
    public static bool Exists(string folder, string name) => Find(folder, name) is not null;

    /// <summary>
    /// Reads the named file in the folder: its own name first, else its name in any
    /// case.
    /// </summary>
    public static byte[] ReadAllBytes(string folder, string name) => File.ReadAllBytes(
        Find(folder, name) ?? throw new FileNotFoundException(
            name + " is not in " + folder, name));

    /// <summary>
    /// The one of the names that is the one named - exactly if there is, else in any
    /// case.
    /// </summary>
    public static string? Match(IEnumerable<string> names, string name)
    {
        string? caseless = null;
        foreach (string candidate in names)
        {
            // An exact match wins even when a match in another case came before it.
            if (string.Equals(candidate, name, StringComparison.Ordinal))
            {
                return candidate;
            }
            if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
            {
                // Of the cases there are of a name, the same one every time there are
                // two, whatever order a file system lists things in.
                if (caseless is null || string.CompareOrdinal(candidate, caseless) < 0)
                {
                    caseless = candidate;
                }
            }
        }
        return caseless;
    }

    /// <summary>Clears the remembered folder listings so they're read again.</summary>
    public static void Forget()
    {
        lock (Cache)
        {
            Cache.Clear();
        }
    }

    // Folder listings, by folder, remembered for as long as the folder's write time is
    // unchanged - the files are read when the screens look, then the game runs;
    // nothing rewrites a folder while it does. Never evicted: at the dump's few hundred
    // files a few dozen folders are single-digit KB, no matter how long a session.
    private static readonly Dictionary<string, Listing> Cache = new(StringComparer.Ordinal);

    public static string? FindByListing(string folder, string name, bool isDirectory)
    {
        // A missing folder isn't remembered, so one made later is listed the first time it's
        // looked at.
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // Files and folders are listed apart, under keys the prefix tells apart. The full path
        // lets a relative and an absolute spelling of one folder share an entry.
        string key = (isDirectory ? "d|" : "f|") + Path.GetFullPath(folder);
        DateTime stamp = Directory.GetLastWriteTimeUtc(folder);
        Listing listing;
        lock (Cache)
        {
            // Any change of the write time, forward or back, reads the folder again. Adding,
            // removing or renaming an entry changes it, and only names are kept.
            if (!Cache.TryGetValue(key, out Listing? cached) || cached.Stamp != stamp)
            {
                IEnumerable<string> entries = isDirectory
                    ? Directory.EnumerateDirectories(folder)
                    : Directory.EnumerateFiles(folder);
                var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Ordinal order first, so that a case collision - impossible on the
                // shipped game's own files' folders, possible in a hand-made mix - is
                // decided the same way every time.
                foreach (string entry in entries.Select(Path.GetFileName)
                    .OfType<string>().Order(StringComparer.Ordinal))
                {
                    // TryAdd keeps the first of the names that differ only in case. Upper-case
                    // letters sort before lower-case ones, so of MISSION.TXM and mission.txm the
                    // first is kept.
                    names.TryAdd(entry, entry);
                }
                cached = new Listing(stamp, names);
                Cache[key] = cached;
            }
            listing = cached;
        }

        // A listing is never changed once it's stored, so it is read outside the lock.
        return listing.Names.TryGetValue(name, out string? entryName)
            ? Path.Combine(folder, entryName) : null;
    }

    private sealed record Listing(DateTime Stamp, Dictionary<string, string> Names);
}
