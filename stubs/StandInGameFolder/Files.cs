// A STAND-IN for the original game's files, which can't be had here: the files that the parts' data segments
// name, each registered under its name with its format.
namespace CovertAction.StandIn;

/// <summary>The files a stand-in folder holds besides the programs, the drivers and the fonts.</summary>
public sealed class Files
{
    readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, byte[]> All => _files;

    /// <summary>A blank full-screen picture.</summary>
    public string Picture(string name) => Add(name, Formats.Picture(320, 200));

    /// <summary>A blank animation that ends at once.</summary>
    public string Animation(string name) => Add(name, Formats.Animation());

    /// <summary>A text file of tagged entries; more entries may join it later.</summary>
    public string Text(string name, params (string Tag, string Text)[] entries)
    {
        _texts.TryAdd(name, []);
        _texts[name].AddRange(entries);
        return Add(name, Formats.Text(_texts[name]));
    }

    readonly Dictionary<string, List<(string, string)>> _texts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>An empty file, such as the one that marks a disk as put in.</summary>
    public string Empty(string name) => Add(name, []);

    public string Add(string name, byte[] contents)
    {
        _files[name] = contents;
        return name;
    }
}
