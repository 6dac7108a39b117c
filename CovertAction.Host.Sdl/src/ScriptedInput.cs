using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using CovertAction.Platform;

namespace CovertAction.Host.Sdl;

/// <summary>
/// Keys played back from the script COVERT_SCRIPT names, in place of the keyboard. The script has
/// one step a line: a key (one character types it; a longer word is a HostKeys name such as Enter,
/// Escape, Space, Up, F1 or AltQ), <c>wait N</c> (no key for N milliseconds), <c>part</c> (no key
/// until the game starts its next part) or <c>time N</c> (the Unix time the run reads). Blank
/// lines and lines starting with # are skipped. The script's end ends the run.
/// </summary>
internal sealed class ScriptedInput
{
    /// <summary>The time a scripted run reads unless its script names one: 1 January 1990.</summary>
    private const long DefaultUnixSeconds = 631152000;

    private enum Kind { Key, Wait, Part }

    private readonly List<(Kind Kind, int Value)> _steps;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _at;
    private int _parts;
    // The parts started and the time when the step before this one was done.
    private int _partsBefore;
    private long _since;

    private ScriptedInput(List<(Kind, int)> steps, long unixSeconds)
    {
        _steps = steps;
        UnixSeconds = unixSeconds;
    }

    /// <summary>The Unix time the run reads, the same at every run of the script.</summary>
    public long UnixSeconds { get; }

    /// <summary>The script COVERT_SCRIPT names, or null where it names none.</summary>
    public static ScriptedInput? FromEnvironment() =>
        Environment.GetEnvironmentVariable("COVERT_SCRIPT") is { Length: > 0 } path ? Parse(File.ReadAllLines(path), path) : null;

    /// <summary>Reads a script's lines; a line that is none of the steps throws, naming it.</summary>
    internal static ScriptedInput Parse(IEnumerable<string> lines, string name)
    {
        var steps = new List<(Kind, int)>();
        long unixSeconds = DefaultUnixSeconds;
        int number = 0;
        foreach (string raw in lines)
        {
            number++;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (line.Length == 1)
                steps.Add((Kind.Key, HostKeys.ForCharacter(line[0])));
            else if (words is ["wait", var wait] && int.TryParse(wait, NumberStyles.None, CultureInfo.InvariantCulture, out int milliseconds))
                steps.Add((Kind.Wait, milliseconds));
            else if (words is ["part"])
                steps.Add((Kind.Part, 0));
            else if (words is ["time", var time] && long.TryParse(time, NumberStyles.None, CultureInfo.InvariantCulture, out long seconds))
                unixSeconds = seconds;
            else if (words.Length == 1 && KeyNamed(line) is { } key)
                steps.Add((Kind.Key, key));
            else
                throw new InvalidDataException($"{name} line {number}: \"{line}\" is not a key, wait N, part or time N.");
        }
        return new ScriptedInput(steps, unixSeconds);
    }

    /// <summary>A HostKeys key by its name, in any case; the flags and None are no keys.</summary>
    private static int? KeyNamed(string name) =>
        typeof(HostKeys).GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) is { IsLiteral: true } field
        && field.Name is not (nameof(HostKeys.None) or nameof(HostKeys.Keypad) or nameof(HostKeys.GreyArrow) or nameof(HostKeys.ShiftHeld))
            ? (int)field.GetRawConstantValue()! : null;

    /// <summary>The game is starting a part; a <c>part</c> step waits for this.</summary>
    public void PartStarting() => _parts++;

    /// <summary>
    /// The next key: true with a key, false while the script waits, and null at its end, which
    /// ends the run.
    /// </summary>
    public bool? Next(out int key)
    {
        key = 0;
        if (_at >= _steps.Count) return null;
        var (kind, value) = _steps[_at];
        bool done = kind switch
        {
            Kind.Wait => _clock.ElapsedMilliseconds - _since >= value,
            Kind.Part => _parts > _partsBefore,
            _ => true,
        };
        if (!done) return false;
        _at++;
        _partsBefore = _parts;
        _since = _clock.ElapsedMilliseconds;
        if (kind != Kind.Key) return Next(out key);
        key = value;
        return true;
    }
}
