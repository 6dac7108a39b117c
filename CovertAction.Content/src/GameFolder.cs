namespace CovertAction.Content;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>The folder the game is installed in.</summary>
public sealed class GameFolder
{
    /// <summary>The environment variable naming the folder, for running a program someone else installed.</summary>
    public const string EnvironmentVariable = "COVERT_GAME_DIR";

    public GameFolder(string path) => Path = path;

    public string Path { get; }

    public static GameFolder? FromEnvironment()
    {
        var path = Environment.GetEnvironmentVariable(EnvironmentVariable);

        // An empty variable or a missing directory gives null rather than a folder whose reads
        // would fail.
        return string.IsNullOrEmpty(path) || !Directory.Exists(path) ? null : new(path);
    }

    /// <summary>Where a file is, in either its original case or another: a DOS game's data is uppercase but one re-hosted or copied by hand often is not.</summary>
    public string? Find(string dosName) => HostFiles.Find(Path, dosName);

    public byte[] Read(string dosName) =>
        File.ReadAllBytes(Find(dosName) ?? throw new FileNotFoundException($"{dosName} is not in the game folder {Path}", dosName));
}

/// <summary>Finding a game's files whatever case they are written in.</summary>
public static class HostFiles
{
    /// <summary>Where a file is, in either its original case or another.</summary>
    public static string? Find(string folder, string name)
    {
        try
        {
            var plain = System.IO.Path.Combine(folder, name);

            // The written path is tried first; the listing is read only when it misses.
            return File.Exists(plain) ? plain : FindByListing(folder, name, isDirectory: false);
        }
        catch (Exception thrown) when (thrown is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <inheritdoc cref="Find"/>
    public static string? FindDirectory(string folder, string name)
    {
        try
        {
            var plain = System.IO.Path.Combine(folder, name);

            return Directory.Exists(plain) ? plain : FindByListing(folder, name, isDirectory: true);
        }
        catch (Exception thrown) when (thrown is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A path rebuilt one directory at a time, so the folder it names is the one the platform has rather than the one written — and a directory that does not exist yet keeps the name written, so that what was asked for is what gets created.</summary>
    public static string CombineDirectories(string root, IEnumerable<string> below)
    {
        var folder = root;

        foreach (var name in below)
        {
            // A missing directory keeps the written name, and every later name is combined beneath
            // it.
            folder = FindDirectory(folder, name) ?? System.IO.Path.Combine(folder, name);
        }

        return folder;
    }

    public static bool Exists(string folder, string name) => Find(folder, name) is not null;

    public static byte[] ReadAllBytes(string folder, string name) =>
        File.ReadAllBytes(Find(folder, name) ?? throw new FileNotFoundException($"{name} is not in {folder}", name));

    /// <summary>The exact match in <paramref name="names"/> if there is one, otherwise the ordinal-smallest of the case-insensitive matches, so the choice does not depend on the order the names come in.</summary>
    public static string? Match(IEnumerable<string> names, string name)
    {
        var best = (string?)null;

        foreach (var candidate in names)
        {
            // An exact match ends the search at once, whatever follows it.
            if (string.Equals(candidate, name, StringComparison.Ordinal))
            {
                return candidate;
            }

            if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase) &&
                (best is null || string.CompareOrdinal(candidate, best) < 0))
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>The names last listed in each folder, with the folder's write time they were listed at.</summary>
    static readonly Dictionary<string, Listing> Cache = new(StringComparer.Ordinal);

    sealed record Listing(DateTime Stamp, Dictionary<string, string> Names);

    /// <summary>Forgets every folder remembered, for when a folder's write time does not move with its contents.</summary>
    public static void Forget()
    {
        lock (Cache)
        {
            Cache.Clear();
        }
    }

    public static string? FindByListing(string folder, string name, bool isDirectory)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // Files and directories are listed separately, since one kind cannot answer for the other.
        // The full path lets relative and absolute forms share an entry.
        var key   = (isDirectory ? "d|" : "f|") + System.IO.Path.GetFullPath(folder);
        var stamp = Directory.GetLastWriteTimeUtc(folder);

        lock (Cache)
        {
            // A listing is read again once the folder's write time differs from the one it was
            // read at.
            if (!Cache.TryGetValue(key, out var listing) || listing.Stamp != stamp)
            {
                listing = new(stamp, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

                var entries = isDirectory ? Directory.EnumerateDirectories(folder) : Directory.EnumerateFiles(folder);

                // Sorted ordinally so TryAdd keeps the ordinal-smallest of names equal but for
                // case, the same choice Match makes.
                foreach (var entry in entries.Select(System.IO.Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal))
                {
                    listing.Names.TryAdd(entry, entry);
                }

                Cache[key] = listing;
            }

            if (listing.Names.TryGetValue(name, out var chosen))
            {
                return System.IO.Path.Combine(folder, chosen);
            }
        }

        return null;
    }
}
