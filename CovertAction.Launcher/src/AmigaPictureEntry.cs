using CovertAction.Content;

namespace CovertAction.Launcher;

/// <summary>
/// One picture the game may take from the Amiga's files (<see cref="AmigaPictureList"/>): the
/// game's name for it, the Amiga's file read in its place, and what is done to the Amiga's picture
/// before it replaces the game's.
/// </summary>
public sealed class AmigaPictureEntry
{
    /// <param name="name">The game's picture (.pic).</param>
    /// <param name="file">The Amiga's picture (.pix) read in its place.</param>
    /// <param name="match">How the two match, for the reader of the list.</param>
    /// <param name="fitWindow">The Amiga's picture is larger and is cut to the game's size.</param>
    /// <param name="shownWhole">The game shows the picture whole and reads none of its pixels back,
    /// for the reader of the list.</param>
    /// <param name="windowWidth">The width of the window of the city's picture on its canvas; 0 for none.</param>
    /// <param name="windowHeight">That window's height.</param>
    /// <param name="arrange">What moves the Amiga's pixels to the game's places first, if anything.</param>
    /// <param name="crop">A sheet larger than the game's may be cut down to the game's size.</param>
    public AmigaPictureEntry(string name, string file, string match, bool fitWindow, bool shownWhole = false,
        int windowWidth = 0, int windowHeight = 0,
        Func<AmigaPictureFile, AmigaPictureFile>? arrange = null, bool crop = false)
    {
        Name = name;
        File = file;
        WindowWidth = windowWidth;
        WindowHeight = windowHeight;
        Arrange = arrange;
        Crop = fitWindow || crop;
    }

    /// <summary>The game's picture.</summary>
    public string Name { get; }

    /// <summary>The Amiga's file.</summary>
    public string File { get; }

    /// <summary>The window's width on the canvas; 0 when the picture has none.</summary>
    public int WindowWidth { get; }

    /// <summary>The window's height on the canvas.</summary>
    public int WindowHeight { get; }

    /// <summary>What rearranges the Amiga's picture before it is used, or null.</summary>
    public Func<AmigaPictureFile, AmigaPictureFile>? Arrange { get; }

    /// <summary>Whether an Amiga picture larger than the game's is cut to the game's size.</summary>
    public bool Crop { get; }
}
