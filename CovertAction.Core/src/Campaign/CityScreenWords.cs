/*
 * Holds the wording for city landing, travel, hotel and data-file scenes as settable strings plus
 * a few text buffers. Every string starts empty, so an unfilled one appends nothing, and can be
 * replaced whole. The buffers are created once with a fixed capacity, so callers change their
 * content rather than replace them.
 */
using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;
/// <summary>The built-in wording of a city's own landing scenes: the
/// hand-off, security alarm, jail break, wounded recovery, ambush, and
/// landing screen. Literal values come from a supplied message catalog.</summary>
public sealed class CityScreenWords
{
    public string HandOffLoad { get; set; } = "";
    public string WarningScene { get; set; } = "";
    public string JailBreakIn { get; set; } = "";
    public string JailBreakCityEnd { get; set; } = "";
    public string JailBreakAgentsFree { get; set; } = "";
    public string JailBreakEnd { get; set; } = "";
    public string BustOutScene { get; set; } = "";
    public string Escapes { get; set; } = "";
    public string EscapeFoiled { get; set; } = "";
    public string CarTracerBuilding { get; set; } = "";
    /// <summary>
    /// Capacity 8 is fixed at construction; only the content changes.
    /// </summary>
    public TextBuffer CarCaptureProseKey { get; } = new(8);
    public string WoundedScene { get; set; } = "";
    public string RecoverFromWounds { get; set; } = "";
    /// <summary>
    /// Both ambush outcome buffers hold 11 characters, and the plain ambush buffer below holds 10.
    /// </summary>
    public TextBuffer AmbushLostProseKey { get; } = new(11);
    public TextBuffer AmbushWonProseKey { get; } = new(11);
    public TextBuffer AmbushProseKey { get; } = new(10);
    public string YouAreIn { get; set; } = "";
    public string DoYouGoTo { get; set; } = "";
    public string TheAirport { get; set; } = "";
    public string YourHotel { get; set; } = "";
    public string UnknownBuilding { get; set; } = "";
    public string BuildingLineEnd { get; set; } = "";
    public string ContactLineEnd { get; set; } = "";
    public string CheckData { get; set; } = "";

    /// <summary>
    /// From here the wording serves the travel screen, the hotel and the data-files menu.
    /// </summary>
    public string EuropeMap { get; set; } = "";
    public string AfricaMap { get; set; } = "";
    public string CentralAmericaMap { get; set; } = "";
    public string YoureIn { get; set; } = "";
    public string DoYouTravelTo { get; set; } = "";
    public string StayHere { get; set; } = "";
    public string CityIndent { get; set; } = "";
    public string CityLineEnd { get; set; } = "";
    public string TravelCheckData { get; set; } = "";
    public string PictureExtension { get; set; } = "";
    public string CountrySeparator { get; set; } = "";
    public string CityArchive { get; set; } = "";
    public string HotelPicture { get; set; } = "";
    public string HotelMenu { get; set; } = "";
    /// <summary>
    /// The lounge buffer has capacity 8, like the car-capture buffer.
    /// </summary>
    public TextBuffer LoungeProseKey { get; } = new(8);
    public string DataFilesMenuStart { get; set; } = "";
    public string DataFilesMenuEnd { get; set; } = "";
    public string HandOffName { get; set; } = "";
    public string FileError { get; set; } = "";
    public string FileErrorEnd { get; set; } = "";
}
