// A STAND-IN for the original game's files, which can't be had here: the four sound drivers, each its name
// where 005's driver file looks for it and a data segment of silence.
namespace CovertAction.StandIn;

/// <summary>The sound drivers of the stand-in folder.</summary>
public static class Sound
{
    /// <summary>Where the Roland driver's set-up messages lie, each ended by 0xFF; the stand-in's are all empty.</summary>
    const int RolandMessages = 0x1889, RolandMessagesEnd = 0x2d9f;

    public static IEnumerable<(string Name, byte[] Contents)> Drivers()
    {
        // Zeros are silence: sounds of no notes, tunes of rests.
        var silence = new byte[Segments.Size];
        var roland = new byte[Segments.Size];
        roland.AsSpan(RolandMessages..RolandMessagesEnd).Fill(0xff);
        yield return ("ASOUND.CA", Formats.Driver("Covert Adlib10-18-90", silence));
        yield return ("RSOUND.CA", Formats.Driver("RolandMT-32g15-10-90", roland));
        yield return ("ISOUND.CA", Formats.Driver("CovertActIBM10-12-90", silence));
        yield return ("TSOUND.CA", Formats.Driver("Tandy Covert10-09-90", silence));
    }
}
