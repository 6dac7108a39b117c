namespace CovertAction.Audio.Amiga;

using CovertAction.Content;

/// <summary>
/// The game's three tunes.
/// </summary>
/// <remarks>
/// All three are read at once, as one set, and each is a small loose file rather than part of the
/// sound bank.
/// </remarks>
public sealed record AmigaTunes(GmcTune Theme, GmcTune Final, GmcTune Spy)
{
    /// <summary>
    /// The file holding <see cref="Theme"/>.
    /// </summary>
    public const string ThemeFile = "thememusic.dat";

    /// <summary>
    /// The file holding <see cref="Final"/>.
    /// </summary>
    public const string FinalFile = "finalmusic.dat";

    /// <summary>
    /// The file holding <see cref="Spy"/>.
    /// </summary>
    public const string SpyFile = "spy6music.dat";

    /// <summary>
    /// Reads the three tunes from a folder of loose files.
    /// </summary>
    /// <param name="folder">
    /// A folder holding <see cref="ThemeFile"/>, <see cref="FinalFile"/> and <see cref="SpyFile"/>.
    /// </param>
    /// <exception cref="InvalidDataException">One of the files is not a tune; the message names it.</exception>
    public static AmigaTunes Read(string folder)
    {
        // Only a parse failure is rewrapped, to put the file's name in front of its message and
        // keep the original as the inner exception; anything else thrown passes through as it is.
        GmcTune Load(string name)
        {
            try
            {
                return GmcTune.Parse(HostFiles.ReadAllBytes(folder, name));
            }
            catch (InvalidDataException error)
            {
                throw new InvalidDataException(name + ": " + error.Message, error);
            }
        }

        // The files are read in the order written, theme first, and the first one that fails stops
        // the rest from being read.
        return new
        (
            Theme: Load(ThemeFile),
            Final: Load(FinalFile),
            Spy: Load(SpyFile)
        );
    }
}
