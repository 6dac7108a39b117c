namespace CovertAction.Audio.Amiga;

/// <summary>
/// The five sound files the Amiga loads: gamesnd.dat, tacsnd.dat, codesnd.dat,
/// bugsnd.dat and chasesnd.dat. Every cue sounds from one of them.
/// </summary>
public sealed record AmigaSoundBanks(AmigaSoundBank Game, AmigaSoundBank Tac, AmigaSoundBank Code, AmigaSoundBank Bug, AmigaSoundBank Chase)
{
    /// <summary>
    /// The order here must stay Game, Tac, Code, Bug, Chase, because Read passes these names
    /// positionally into the constructor.
    /// </summary>
    public static IReadOnlyList<string> FileNames { get; } = ["gamesnd.dat", "tacsnd.dat", "codesnd.dat", "bugsnd.dat", "chasesnd.dat"];

    /// <summary>
    /// Any value outside the four named banks falls through to Chase.
    /// </summary>
    public AmigaSoundBank Of(AmigaBank bank) => bank switch
    {
        AmigaBank.Game => Game,
        AmigaBank.Tac => Tac,
        AmigaBank.Code => Code,
        AmigaBank.Bug => Bug,
        _ => Chase,
    };

    /// <summary>Reads the five files through <paramref name="read"/>.</summary>
    public static AmigaSoundBanks Read(Func<string, byte[]> read)
    {
        AmigaSoundBank Load(string name)
        {
            try
            {
                return AmigaSoundBank.Parse(read(name));
            }
            catch (InvalidDataException invalid)
            {
                // The file name is added to the message and the original exception is kept as the
                // inner one. Exceptions of any other type pass through without the name.
                throw new InvalidDataException($"{name}: {invalid.Message}", invalid);
            }
        }

        return new AmigaSoundBanks(Load(FileNames[0]), Load(FileNames[1]), Load(FileNames[2]), Load(FileNames[3]), Load(FileNames[4]));
    }
}
