using CovertAction.Content;
using CovertAction.Drivers;
using CovertAction.Platform;
using CovertAction.Presentation;

namespace CovertAction.Launcher;

/// Replaces the game's pictures and animations with the Amiga's art (D-533, after
/// D-515): for each named picture the program shows, the same picture coloured as
/// the Amiga drew it; anything else stays the game's own, a file that is missing is
/// reported, and one of the wrong size never replaces anything.  The pixels are the
/// Amiga's exactly (nothing is drawn), through the same palette the banks use.
public sealed class AmigaPictureSource : IPictureReplacements, IAnimationReplacements
{
    private readonly PictureColours _colours;
    private readonly Func<string, byte[]?> _read;
    private readonly Action<string> _report;
    /// <summary>
    /// One result per file, keyed without regard to case. A null value records a file that was
    /// absent or unreadable, so it is neither read nor reported again.
    /// </summary>
    private readonly Dictionary<string, AmigaPictureFile?> _loaded = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AmigaPanFile?> _animations = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised with the entry's name on every replacement handed out, not just the first, and never
    /// when the game's own is kept.
    /// </summary>
    public event Action<string>? Replaced;

    public AmigaPictureSource(PictureColours colours, Func<string, byte[]?> read,
        Action<string> report)
    {
        _colours = colours;
        _read = read;
        _report = report;
    }

    /// The source for a folder holding the Amiga's picture files: the chosen folder
    /// when one is given (the Options menu's choice, remembered per game), otherwise
    /// the automatic search (D-597).  null when none was given and no folder holds
    /// the pictures: the game's own pictures show.
    public static AmigaPictureSource? Open(PictureColours colours,
        string? chosenFolder, string? gameFolder, Action<string>? report = null)
    {
        // Without a report target the warnings go to standard error.
        report ??= Console.Error.WriteLine;
        string? folder = chosenFolder is { Length: > 0 }
            ? AmigaFolderSearch.ResolvePictures(chosenFolder)
            : AmigaFolderSearch.AutomaticPictures(gameFolder)?.Folder;
        var missing = AmigaFolderSearch.MissingPictures(folder);
        // A folder lacking every listed file counts as no folder, so the warning and the null
        // result are those of a failed search.
        if (folder is null || missing.Count == AmigaPictureList.Entries.Count)
        {
            report(chosenFolder is { Length: > 0 }
                // An explicitly given folder that does not hold the files is named
                // back, without the automatic list's second sentence.
                ? $"warning: the Amiga pictures need your Amiga files, but faces.pix "
                  + $"is not in {chosenFolder}; the game's own pictures show instead."
                : "warning: the Amiga pictures need your Amiga files, but faces.pix "
                  + "is not beside the program or the game; the game's own pictures "
                  + "show instead.");
            return null;
        }
        // Only the first four missing names are listed: with six missing the text reads "a, b, c,
        // d, ...".
        if (missing.Count > 0)
            report($"warning: the Amiga pictures: {missing.Count} of the "
                + $"{AmigaPictureList.Entries.Count} picture files are not around "
                + $"{folder} ({string.Join(", ", missing.Take(4))}"
                + $"{(missing.Count > 4 ? ", ..." : "")}); those pictures stay the "
                + "game's own.");
        // A name not found in the folder reads as null. A failure of ReadAllBytes is caught and
        // reported by Load or LoadAnimation.
        return new AmigaPictureSource(colours,
            name => AmigaFolderSearch.FindFile(folder, name) is { } path
                ? File.ReadAllBytes(path) : null,
            report);
    }

    public ReplacementPicture? Find(string name, int width, int height)
    {
        var entry = AmigaPictureList.Find(name);
        var picture = entry is null ? null : Load(entry);
        if (picture is null) return null;
        // A picture whose pixels need moving first (some of the Amiga's cells are at
        // other places than the PC's, Amiga.md): the game still gets the PC's size.
        if (entry!.Arrange is not null && picture.Width >= width && picture.Height >= height)
            picture = entry.Arrange(picture);
        // A different size is refused unless the entry allows cropping and the picture covers the
        // request on both axes.
        if (picture.Width != width || picture.Height != height)
        {
            if (!entry.Crop || picture.Width < width || picture.Height < height) return null;
            picture = picture.Crop(width, height);
        }
        int windowX = 0;
        if (entry.WindowWidth > 0)
        {
            // The picture of a city drawn on the canvas that was its own screen
            // before the PC stretched it (D-681): the game measures, frames and
            // cuts the PC's window of it and nothing of the rest.
            if (picture.Width < entry.WindowWidth || picture.Height < entry.WindowHeight)
                return null;
            picture = picture.OnCanvas(entry.WindowWidth, entry.WindowHeight,
                width, height, out windowX);
        }
        // Raised only once every check has passed; the result always has the requested size.
        Replaced?.Invoke(entry.Name);
        return new ReplacementPicture(width, height, DisplayPixels(picture));
    }

    public byte[] DisplayPixels(AmigaPictureFile picture)
    {
        // colour 0 is the see-through colour in every picture the game shows the
        // Amiga's way (the cell sheets, the icons, the maps' anchors; Amiga.md)
        var cache = new int[picture.Colours.Length];
        // -1 marks an index not yet converted, so each palette colour is looked up once. Slot 0 is
        // preset to 0 so colour 0 stays see-through whatever the Amiga's palette holds there.
        Array.Fill(cache, -1);
        cache[0] = 0;
        var pixels = new byte[picture.Pixels.Length];
        for (int p = 0; p < pixels.Length; p++)
        {
            // An index beyond the palette throws IndexOutOfRangeException. The byte cast keeps
            // only the low 8 bits of the displayed colour.
            byte index = picture.Pixels[p];
            if (cache[index] < 0) cache[index] = _colours.Entry(picture.Colours[index]);
            pixels[p] = (byte)cache[index];
        }
        return pixels;
    }

    public PanFile? Find(string fileName, PanFile own)
    {
        var entry = AmigaAnimationList.Find(fileName);
        var amiga = entry is null ? null : LoadAnimation(entry);
        if (amiga is null) return null;
        // DC-363: the Amiga's PAN draws the same pictures on the same steps; a
        // difference gets the PC's own animation and a warning that names it.
        var error = Mismatch(entry!, amiga, own, out var program);
        if (error is not null)
        {
            _report.Invoke($"warning: the Amiga animation {entry!.File} is not the "
                + $"same animation as the game's {entry.Name} ({error}); the game's "
                + "own plays instead.");
            return null;
        }
        // 250 cells, the count Mismatch checks; both files' image lists must hold at least that
        // many.
        var images = new PictureFile?[PanFile.ImagePlaces];
        for (int i = 0; i < images.Length; i++)
        {
            var image = amiga.Images[i];
            if (image is null) continue;
            // A cell the own animation never shows stays empty on the PC's file
            // (the Amiga also keeps such cells, e.g. the training coach), unless
            // the file is a program of its own (pantrain, which keeps cells of
            // the other files' layouts).
            if (own.Images[i] is null && !entry!.AmigaProgram) continue;
            images[i] = PictureFile.FromPixels(image.Width, image.Height,
                DisplayPixels(image.Pixels, amiga.Colours));
        }
        var background = amiga.Background;
        PictureFile? backgroundPicture = background is null ? null
            : PictureFile.FromPixels(background.Width, background.Height,
                DisplayPixels(background.Pixels, amiga.Colours));
        // Only a kind 2 background has a colour; any other kind passes 0.
        int backgroundColour = amiga.BackgroundKind == 2
            ? DisplayColour(amiga.BackgroundColour, amiga.Colours) : 0;
        Replaced?.Invoke(entry!.Name);
        // program is null unless the entry is an Amiga program, when it holds the translated one.
        return own.With(backgroundPicture, backgroundColour, images, program);
    }

    private static string? Mismatch(AmigaAnimationEntry entry, AmigaPanFile amiga,
        PanFile own, out byte[]? program)
    {
        program = null;
        // Checked in order; the first difference found is the one reported.
        if (amiga.Width != own.Width || amiga.Height != own.Height
            || amiga.Delay != own.Delay || amiga.BackgroundKind != own.BackgroundKind)
            return $"its size, pace or kind of background differs ({amiga.Width} x "
                + $"{amiga.Height}, pace {amiga.Delay}, background {amiga.BackgroundKind}"
                + $"; the game's {own.Width} x {own.Height}, {own.Delay}, "
                + $"{own.BackgroundKind})";
        // Kind 1 needs a background picture in both files, of the same size.
        if (own.BackgroundKind == 1
            && (amiga.Background is not { } backgroundAmiga || own.BackgroundPicture is not { } backgroundPc
                || backgroundAmiga.Width != backgroundPc.Width
                || backgroundAmiga.Height != backgroundPc.Height))
            return "the size of its background picture differs";
        for (int i = 0; i < PanFile.ImagePlaces; i++)
        {
            var frame = amiga.Images[i];
            var expected = own.Images[i];
            // An empty PC cell accepts an Amiga cell only for an Amiga program. A filled PC cell
            // needs an Amiga cell of the same size.
            if (expected is null
                ? !entry.AmigaProgram && frame is not null
                : frame is null || frame.Width != expected.Width || frame.Height != expected.Height)
                return $"image {i} differs";
        }
        // InvalidDataException from translating or comparing becomes a mismatch message instead of
        // escaping.
        try
        {
            // program is set only here; a failed translation leaves it null.
            if (entry.AmigaProgram)
                program = AmigaPanProgram.ToPcProgram(amiga.Program);
            else
            {
                // For any other file the Amiga's instructions must equal the PC's.
                var difference = AmigaPanProgram.SameInstructions(amiga.Program, own.Program);
                return difference is null ? null : "its program is not the game's: " + difference;
            }
        }
        catch (InvalidDataException error)
        {
            return "its program cannot be translated (" + error.Message + ")";
        }
        return null;
    }

    /// One colour index in displayed form; colour 0 stays the see-through colour.
    private int DisplayColour(int colour, ushort[] colours) =>
        colour == 0 ? 0 : _colours.Entry(colours[colour]);

    private byte[] DisplayPixels(byte[] pixels, ushort[] colours)
    {
        // Same cache as the public overload, but colour 0 maps to 0 through DisplayColour rather
        // than a preset slot.
        var cache = new int[colours.Length];
        Array.Fill(cache, -1);
        var converted = new byte[pixels.Length];
        for (int p = 0; p < pixels.Length; p++)
        {
            byte index = pixels[p];
            if (cache[index] < 0) cache[index] = DisplayColour(index, colours);
            converted[p] = (byte)cache[index];
        }
        return converted;
    }

    private AmigaPanFile? LoadAnimation(AmigaAnimationEntry entry)
    {
        // A cached null returns at once, so a missing or unreadable animation is read and reported
        // once per source.
        if (_animations.TryGetValue(entry.File, out var cached)) return cached;
        AmigaPanFile? animation = null;
        try
        {
            var file = _read.Invoke(entry.File);
            // A null from the reader is cached without a warning here.
            if (file is not null) animation = AmigaPanFile.Read(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidDataException)
        {
            _report.Invoke($"warning: the Amiga animation {entry.File} could not be read "
                + $"({error.Message}); the game's own {entry.Name} plays instead.");
        }
        _animations[entry.File] = animation;
        return animation;
    }

    private AmigaPictureFile? Load(AmigaPictureEntry entry)
    {
        if (_loaded.TryGetValue(entry.File, out var cached)) return cached;
        AmigaPictureFile? picture = null;
        // Only I/O, access and format errors fall back to the game's own picture; any other
        // exception reaches the caller.
        try
        {
            var file = _read.Invoke(entry.File);
            if (file is not null) picture = AmigaPictureFile.Read(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidDataException)
        {
            _report.Invoke($"warning: the Amiga picture {entry.File} could not be read "
                + $"({error.Message}); the game's own {entry.Name} shows instead.");
        }
        // Cached even when null.
        _loaded[entry.File] = picture;
        return picture;
    }
}
