namespace CovertAction.Launcher;

/// Which of the Amiga's picture files the game can use in place of its own, and
/// what has to be done to the picture before it replaces it.  The files are under
/// the game's install artefacts (not redistributable, so never read from the repo);
/// the launcher reads them off the player's original media, as it does the picture
/// banks (D-516, D-501).
public static class AmigaPictureList
{
    /// <summary>
    /// Each text below is an entry's note on how the Amiga's file matches the PC's. Several entries
    /// share one text, so changing it changes the note of each.
    /// </summary>
    private const string Sheet =
        "the same sheet as the PC's, cell for cell (score 1.00); cut into the parts "
        + "the game draws, index 0 is the see-through colour in both";
    private const string Icons =
        "the same icons on the same grid (score 0.96); index 0 is the see-through "
        + "colour in both";
    private const string Map =
        "the same map, the cities' dots and menu drawn over it (score 1.00)";
    private const string City =
        "the city's picture on the same layout (score at least 0.95): the picture at "
        + "the top left of the canvas, colour 0 outside it, and the game's measure of "
        + "its width and height (along the first row and the first column up to the "
        + "first colour 0) gives the same numbers as for the PC's picture";
    private const string Windowed =
        "the same picture of the city as the PC's (the same composition, the Amiga's "
        + "own dithering and colours) on the same canvas: the game measures the PC's "
        + "picture along its first row and column, and the Amiga's is used up to that "
        + "size, the pixels of those two lines that are colour 0 taking the colour of "
        + "their neighbour on the line (D-681), so the game measures, frames and cuts "
        + "it as it does the PC's";
    private const string Thumbnail =
        "the PC's thumbnail is the top left of the Amiga's full-screen canvas, the "
        + "same picture (score at least 0.98 when cut to the PC's size)";

    /// The city pictures, each the top left of its canvas.
    private static readonly string[] CityNames =
    {
        "vienna", "athens", "telaviv", "madrid", "belgrade", "budapest", "prague",
        "cairo", "amman", "beirut", "tripoli", "damascus", "tehran", "bogota", "nassau",
    };

    /// The picture windows, each the top left of a canvas (the Amiga's screen before
    /// the PC stretches and dithers; D-681): the window's size.
    private static readonly (string name, int width, int height)[] WindowedCities =
    {
        ("paris", 82, 89), ("moscow", 88, 84), ("berlin", 80, 64), ("amsterda", 112, 56),
        ("baghdad", 112, 64), ("riyadh", 96, 48), ("london", 54, 96), ("miami", 104, 64),
        ("rome", 80, 52), ("washingt", 130, 48),
    };

    /// The thumbnails, one full-screen canvas each, the PC's the top left.
    private static readonly string[] ThumbnailNames =
    {
        "caracas", "losangel", "managua", "medellin", "mexicoci", "panama", "rio", "sanjuan",
    };

    /// <summary>
    /// Every picture the game may replace, one entry each. The name is the game's .pic and the file
    /// is the Amiga's .pix read in its place. Names must not repeat across the fixed entries and
    /// the three lists, because Find returns the first match. AmigaPictureSource.Open compares its
    /// missing count with this list's count: when every file is missing it treats the folder as
    /// holding none, so adding entries moves that line. Only the windowed cities carry a window
    /// size, which AmigaPictureSource.Find uses to put the picture on its canvas. Only gender and
    /// bugs rearrange pixels first. For bugs, MoveRegion(1, 0, 192, 32, 0, 0) takes the 192 x 32
    /// block whose left column is 1, so columns 1 to 192 of rows 0 to 31 land on columns 0 to 191.
    /// Its crop lets a sheet larger than the PC's be cut down to the PC's size.
    /// </summary>
    public static IReadOnlyList<AmigaPictureEntry> Entries { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<AmigaPictureEntry>(new[]
            {
                new AmigaPictureEntry("faces.pic", "faces.pix", Sheet, false),
                new AmigaPictureEntry("facesf.pic", "facesf.pix", Sheet, false),
                new AmigaPictureEntry("icons.pic", "icons.pix", Icons, false),
                new AmigaPictureEntry("europe.pic", "europe.pix", Map, false),
                new AmigaPictureEntry("africa.pic", "africa.pix", Map, false),
                new AmigaPictureEntry("central.pic", "central.pix", Map, false),
                new AmigaPictureEntry("hotel.pic", "hotel.pix",
                    "the hotel's lobby on the same layout (score 0.95), drawn on the "
                    + "screen with the menu over it; the menu's highlight recolours "
                    + "only the menu's own colours", false),
                new AmigaPictureEntry("equip2.pic", "equip2.pix",
                    "the loose item pictures the raid's status panel cuts its icons "
                    + "from (score 0.99); the cells cut have colour 0 as their "
                    + "see-through colour in both pictures (the Amiga's light "
                    + "background lies outside them)", false),
                new AmigaPictureEntry("street.pic", "street.pix",
                    "the car chase's windscreen views (score 0.96): copied to the "
                    + "windscreen as they are, and the game recolours only the "
                    + "dashboard", false),
            }
            .Concat(CityNames.Select(city => new AmigaPictureEntry(city + ".pic", city + ".pix",
                City, false)))
            .Concat(ThumbnailNames.Select(city => new AmigaPictureEntry(
                city + ".pic", city + ".pix", Thumbnail, true)))
            .Concat(new[]
            {
                new AmigaPictureEntry("sneakin.pic", "sneakin.pix",
                    "the picture of the break-in (D-682): loaded on a page and "
                    + "dissolved onto the screen whole, with nothing drawn over it "
                    + "and no pixel read back; the Amiga's composition (the same "
                    + "hands at the door, placed further right) shows as it is",
                    false, true),
                new AmigaPictureEntry("ad.pic", "ad.pix",
                    "the picture shown when the player leaves the game (D-682): "
                    + "loaded on the screen whole while the game waits for a key; "
                    + "the Amiga's own advertisement shows", false, true),
                new AmigaPictureEntry("training.pic", "training.pix",
                    "the training screen's backdrop (D-682): the four skills' cells "
                    + "at the PC's places (the game's menu is drawn at the top over "
                    + "the empty part and its rating boxes over the black strips "
                    + "under the cells); no pixel is read back and the menu recolours "
                    + "only its own colours", false, true),
                // D-685: the Amiga's picture shows the woman on the left and the man
                // on the right (the reverse of the PC's Max and Maxine), so its two
                // halves change place before it is shown.
                new AmigaPictureEntry("gender.pic", "gender.pix",
                    "the choice of agent (D-685): the Amiga's picture shows the woman "
                    + "on the left and the man on the right, the reverse of the game's "
                    + "Max and Maxine; its two halves are exchanged (nothing is drawn: "
                    + "every pixel is the Amiga's, in its colour), and the game puts it "
                    + "on the screen whole and reads no pixel",
                    false, true, 0, 0,
                    picture => picture.SwapHalves()),
                // D-686: the electronics workbench's wire pieces and chips are cut
                // one pixel to the right of the PC's rectangles on the Amiga's sheet,
                // so its strip (1, 0) to (192, 31) is moved one pixel to the left.
                new AmigaPictureEntry("bugs.pic", "bugs.pix",
                    "the electronics workbench's wire pieces and chips (D-686): the "
                    + "game cuts 32 wire pieces of 8 x 8 and 12 chips of 16 x 16 from "
                    + "the top 32 rows and shows nothing else of the sheet; the "
                    + "Amiga's cells lie one pixel to the right of the PC's "
                    + "rectangles, so the strip (1, 0) to (192, 31) is moved one "
                    + "pixel to the left (every pixel the Amiga's, in its colour); "
                    + "the game reads no pixel of it and recolours none (the slot "
                    + "frames it recolours are the board's)",
                    false, false, 0, 0,
                    picture => picture.MoveRegion(1, 0, 192, 32, 0, 0), crop: true),
            })
            .Concat(WindowedCities.Select(city => new AmigaPictureEntry(city.name + ".pic",
                city.name + ".pix", Windowed, fitWindow: false, windowWidth: city.width,
                windowHeight: city.height)))
            .ToArray());

    /// <summary>
    /// Case is ignored, so "FACES.PIC" finds faces.pic. A name not listed gives null, and
    /// AmigaPictureSource.Find then returns null so the game's own picture stays.
    /// </summary>
    public static AmigaPictureEntry? Find(string name) => Entries
        .FirstOrDefault(entry => string.Equals(entry.Name, name,
            StringComparison.OrdinalIgnoreCase));
}
