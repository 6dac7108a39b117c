/*
 * Finds a control ROM and a PCM ROM for the chosen Roland module. It searches subfolders named
 * after that module first and the given folder itself last, stopping at the first folder that
 * holds both files. Find returns the pair with an empty message, or null with a reason; IsFor
 * decides which file names belong to which module.
 */
namespace CovertAction.Audio.Mt32;

/// <summary>
/// Discovery of MT-32 / CM-32L ROM files in a local folder.
/// </summary>
public static class Mt32Roms
{
    public static string[]? Find(string folder, RolandModule module, out string? message)
    {
        if (!Directory.Exists(folder))
        {
            message = "MT-32 ROM folder not found: " + folder;
            return null;
        }

        var candidates = new List<string>();
        // Subfolder names are matched case-insensitively and in list order, so for Cm32l a
        // subfolder "cm-32l" is searched before "LAPC" and before the root folder.
        foreach (var name in module == RolandModule.Cm32l ? new[] { "CM32L", "CM-32L", "CM32L-D", "LAPC" } : new[] { "MT32", "MT-32" })
            candidates.AddRange(Directory.EnumerateDirectories(folder)
                .Where(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase)));
        // The root folder goes last, so it is used only when no matching subfolder holds a full
        // pair.
        candidates.Add(folder);
        foreach (var dir in candidates)
        {
            var roms = Directory.EnumerateFiles(dir, "*.rom", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive })
                .Where(f => IsFor(Path.GetFileName(f), module)).ToArray();
            var control = roms.FirstOrDefault(f => Path.GetFileName(f)!.Contains("ctrl", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(f)!.Contains("control", StringComparison.OrdinalIgnoreCase));
            var pcm = roms.FirstOrDefault(f => Path.GetFileName(f)!.Contains("pcm", StringComparison.OrdinalIgnoreCase));
            // Both ROMs must come from the same directory; a pair is never mixed across folders.
            if (control is not null && pcm is not null)
            {
                message = "";
                return [control, pcm]; // control first, then PCM
            }
        }

        message = "no " + (module == RolandModule.Cm32l ? "CM-32L" : "MT-32") + " control and PCM ROM files under " + folder;
        return null;
    }

    static bool IsFor(string name, RolandModule module)
    {
        var cm32l = name.Contains("cm32l", StringComparison.OrdinalIgnoreCase) || name.Contains("cm-32l", StringComparison.OrdinalIgnoreCase);
        // Compares two booleans: Cm32l accepts only names containing "cm32l" or "cm-32l", and Mt32
        // accepts only names without them. For example, "CM32L_CONTROL.ROM" gives true == true for
        // Cm32l and false == true for Mt32, so only Cm32l accepts it.
        return module == RolandModule.Cm32l == cm32l;
    }
}
