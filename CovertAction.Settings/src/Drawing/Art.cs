using System.Collections.Generic;
using System.IO;

namespace CovertAction.Settings.Drawing;

/// <summary>The pictures shipped inside the assembly, read once and kept. A picture that is
/// missing or cannot be read is remembered as null.</summary>
internal static class Art
{
    public static Image? Get(string name)
    {
        // The lock makes the check and the load one step, so each picture is read at most once
        // even with concurrent callers.
        lock (Cache)
        {
            if (!Cache.TryGetValue(name, out var image))
            {
                using (var stream = typeof(Art).Assembly.GetManifestResourceStream("CovertAction.Settings.art." + name + ".png"))
                {
                    if (stream is not null)
                    {
                        using var buffer = new MemoryStream();
                        stream.CopyTo(buffer);
                        // Only InvalidDataException is cached as null. Any other failure escapes
                        // uncached, so the next call tries again.
                        try { image = Png.Read(buffer.ToArray()); }
                        catch (InvalidDataException) { image = null; }
                    }
                }
                Cache[name] = image;
            }
            return image;
        }
    }

    static readonly Dictionary<string, Image?> Cache = new();
}
