/*
 * Maps parts of the campaign state onto fixed offsets of a data segment by registering entries on
 * a layout for `Core.Campaign.CampaignState`. The registered entries are two-byte integers for
 * campaign counters and picture extents, fixed-size byte blocks for two colour maps and several
 * prose keys, and fixed-length text slots for city, hotel and briefing strings. Integer and text
 * entries come with a getter and a setter. Byte entries come with only a getter, so they are read
 * and written through the array that the state exposes.
 */
namespace CovertAction.Persistence.Dgroup;

public static partial class GameDgroup
{
    /// <summary>
    /// Each call gives an offset, a length for bytes and text, and a label that repeats that offset
    /// in hex. Registration order is not address order: the prose-key blocks are listed after the
    /// text but fill the gaps between text slots. For example, CarTracerBuilding at 0x20d9 plus 46
    /// bytes ends at 0x2107, where CarCaptureProseKey's 8 bytes run up to WoundedScene at 0x210f.
    /// Likewise, HotelMenu at 0x32f4 plus 115 reaches LoungeProseKey at 0x3367, and that key's 8
    /// bytes end at 0x336f. Changing a length therefore shifts the entry into its neighbour.
    /// </summary>
    private static void AddPlaces(Layout.StateLayout<Core.Campaign.CampaignState> layout) => layout
        .Int16(0xa3e8, "DS:a3e8 Begun",
            s => s.Begun, (s, v) => s.Begun = v)
        .Int16(0x9686, "DS:9686 missions played",
            s => s.MissionsPlayed, (s, v) => s.MissionsPlayed = v)
        .Int16(0x8ed6, "DS:8ed6 picture_extent_x",
            s => s.PictureExtentX, (s, v) => s.PictureExtentX = v)
        .Int16(0x8eda, "DS:8eda picture_extent_y",
            s => s.PictureExtentY, (s, v) => s.PictureExtentY = v)
        .Int16(0x5510, "DS:5510 cached_picture_width",
            s => s.CachedPictureWidth, (s, v) => s.CachedPictureWidth = v)
        .Int16(0x5512, "DS:5512 cached_picture_height",
            s => s.CachedPictureHeight, (s, v) => s.CachedPictureHeight = v)
        .Bytes(0x169e, 0x0010, "DS:169e colour map of the break-out scene", s => s.BustOutColorMap)
        .Bytes(0x163e, 0x0010, "DS:163e colour map of the wounded agent", s => s.WoundedColorMap)
        .Text(0x0076, 8, "DS:0076 CityWords.HandOffLoad",
            s => s.CityWords.HandOffLoad, (s, v) => s.CityWords.HandOffLoad = v)
        .Text(0x206e, 12, "DS:206e CityWords.WarningScene",
            s => s.CityWords.WarningScene, (s, v) => s.CityWords.WarningScene = v)
        .Text(0x207a, 14, "DS:207a CityWords.JailBreakIn",
            s => s.CityWords.JailBreakIn, (s, v) => s.CityWords.JailBreakIn = v)
        .Text(0x2088, 3, "DS:2088 CityWords.JailBreakCityEnd",
            s => s.CityWords.JailBreakCityEnd, (s, v) => s.CityWords.JailBreakCityEnd = v)
        .Text(0x208b, 28, "DS:208b CityWords.JailBreakAgentsFree",
            s => s.CityWords.JailBreakAgentsFree, (s, v) => s.CityWords.JailBreakAgentsFree = v)
        .Text(0x20a7, 3, "DS:20a7 CityWords.JailBreakEnd",
            s => s.CityWords.JailBreakEnd, (s, v) => s.CityWords.JailBreakEnd = v)
        .Text(0x20aa, 12, "DS:20aa CityWords.BustOutScene",
            s => s.CityWords.BustOutScene, (s, v) => s.CityWords.BustOutScene = v)
        .Text(0x20b6, 11, "DS:20b6 CityWords.Escapes",
            s => s.CityWords.Escapes, (s, v) => s.CityWords.Escapes = v)
        .Text(0x20c1, 24, "DS:20c1 CityWords.EscapeFoiled",
            s => s.CityWords.EscapeFoiled, (s, v) => s.CityWords.EscapeFoiled = v)
        .Text(0x20d9, 46, "DS:20d9 CityWords.CarTracerBuilding",
            s => s.CityWords.CarTracerBuilding, (s, v) => s.CityWords.CarTracerBuilding = v)
        .Text(0x210f, 12, "DS:210f CityWords.WoundedScene",
            s => s.CityWords.WoundedScene, (s, v) => s.CityWords.WoundedScene = v)
        .Text(0x211b, 43, "DS:211b CityWords.RecoverFromWounds",
            s => s.CityWords.RecoverFromWounds, (s, v) => s.CityWords.RecoverFromWounds = v)
        .Text(0x215c, 12, "DS:215c CityWords.YouAreIn",
            s => s.CityWords.YouAreIn, (s, v) => s.CityWords.YouAreIn = v)
        .Text(0x2168, 19, "DS:2168 CityWords.DoYouGoTo",
            s => s.CityWords.DoYouGoTo, (s, v) => s.CityWords.DoYouGoTo = v)
        .Text(0x217b, 15, "DS:217b CityWords.TheAirport",
            s => s.CityWords.TheAirport, (s, v) => s.CityWords.TheAirport = v)
        .Text(0x218a, 15, "DS:218a CityWords.YourHotel",
            s => s.CityWords.YourHotel, (s, v) => s.CityWords.YourHotel = v)
        .Text(0x2199, 17, "DS:2199 CityWords.UnknownBuilding",
            s => s.CityWords.UnknownBuilding, (s, v) => s.CityWords.UnknownBuilding = v)
        .Text(0x21aa, 3, "DS:21aa CityWords.BuildingLineEnd",
            s => s.CityWords.BuildingLineEnd, (s, v) => s.CityWords.BuildingLineEnd = v)
        .Text(0x21ad, 3, "DS:21ad CityWords.ContactLineEnd",
            s => s.CityWords.ContactLineEnd, (s, v) => s.CityWords.ContactLineEnd = v)
        .Text(0x21b0, 12, "DS:21b0 CityWords.CheckData",
            s => s.CityWords.CheckData, (s, v) => s.CityWords.CheckData = v)
        .Text(0x26ee, 11, "DS:26ee CityWords.EuropeMap",
            s => s.CityWords.EuropeMap, (s, v) => s.CityWords.EuropeMap = v)
        .Text(0x26f9, 11, "DS:26f9 CityWords.AfricaMap",
            s => s.CityWords.AfricaMap, (s, v) => s.CityWords.AfricaMap = v)
        .Text(0x2704, 12, "DS:2704 CityWords.CentralAmericaMap",
            s => s.CityWords.CentralAmericaMap, (s, v) => s.CityWords.CentralAmericaMap = v)
        .Text(0x2710, 11, "DS:2710 CityWords.YoureIn",
            s => s.CityWords.YoureIn, (s, v) => s.CityWords.YoureIn = v)
        .Text(0x271b, 23, "DS:271b CityWords.DoYouTravelTo",
            s => s.CityWords.DoYouTravelTo, (s, v) => s.CityWords.DoYouTravelTo = v)
        .Text(0x2732, 12, "DS:2732 CityWords.StayHere",
            s => s.CityWords.StayHere, (s, v) => s.CityWords.StayHere = v)
        .Text(0x273e, 2, "DS:273e CityWords.CityIndent",
            s => s.CityWords.CityIndent, (s, v) => s.CityWords.CityIndent = v)
        .Text(0x2740, 2, "DS:2740 CityWords.CityLineEnd",
            s => s.CityWords.CityLineEnd, (s, v) => s.CityWords.CityLineEnd = v)
        .Text(0x2742, 13, "DS:2742 CityWords.TravelCheckData",
            s => s.CityWords.TravelCheckData, (s, v) => s.CityWords.TravelCheckData = v)
        .Text(0x2854, 5, "DS:2854 CityWords.PictureExtension",
            s => s.CityWords.PictureExtension, (s, v) => s.CityWords.PictureExtension = v)
        .Text(0x2859, 3, "DS:2859 CityWords.CountrySeparator",
            s => s.CityWords.CountrySeparator, (s, v) => s.CityWords.CountrySeparator = v)
        .Text(0x285c, 11, "DS:285c CityWords.CityArchive",
            s => s.CityWords.CityArchive, (s, v) => s.CityWords.CityArchive = v)
        .Text(0x32ea, 10, "DS:32ea CityWords.HotelPicture",
            s => s.CityWords.HotelPicture, (s, v) => s.CityWords.HotelPicture = v)
        .Text(0x32f4, 115, "DS:32f4 CityWords.HotelMenu",
            s => s.CityWords.HotelMenu, (s, v) => s.CityWords.HotelMenu = v)
        .Text(0x336f, 68, "DS:336f CityWords.DataFilesMenuStart",
            s => s.CityWords.DataFilesMenuStart, (s, v) => s.CityWords.DataFilesMenuStart = v)
        .Text(0x33b3, 59, "DS:33b3 CityWords.DataFilesMenuEnd",
            s => s.CityWords.DataFilesMenuEnd, (s, v) => s.CityWords.DataFilesMenuEnd = v)
        .Text(0x41a8, 8, "DS:41a8 CityWords.HandOffName",
            s => s.CityWords.HandOffName, (s, v) => s.CityWords.HandOffName = v)
        .Text(0x41b0, 13, "DS:41b0 CityWords.FileError",
            s => s.CityWords.FileError, (s, v) => s.CityWords.FileError = v)
        .Text(0x41bd, 2, "DS:41bd CityWords.FileErrorEnd",
            s => s.CityWords.FileErrorEnd, (s, v) => s.CityWords.FileErrorEnd = v)
        .Bytes(0x2107, 0x0008, "DS:2107 CityWords.CarCaptureProseKey",
            s => s.CityWords.CarCaptureProseKey.Bytes)
        .Bytes(0x2146, 0x000b, "DS:2146 CityWords.AmbushLostProseKey",
            s => s.CityWords.AmbushLostProseKey.Bytes)
        .Bytes(0x2151, 0x000b, "DS:2151 CityWords.AmbushWonProseKey",
            s => s.CityWords.AmbushWonProseKey.Bytes)
        .Bytes(0x21bc, 0x000a, "DS:21bc CityWords.AmbushProseKey",
            s => s.CityWords.AmbushProseKey.Bytes)
        .Bytes(0x3367, 0x0008, "DS:3367 CityWords.LoungeProseKey",
            s => s.CityWords.LoungeProseKey.Bytes)
        .Text(0x27a6, 13, "DS:27a6 Briefing.BriefingScene",
            s => s.Briefing.BriefingScene, (s, v) => s.Briefing.BriefingScene = v)
        .Text(0x27b3, 24, "DS:27b3 Briefing.RestIsUpToYou",
            s => s.Briefing.RestIsUpToYou, (s, v) => s.Briefing.RestIsUpToYou = v)
        .Text(0x27cb, 81, "DS:27cb Briefing.ResearchAssistant",
            s => s.Briefing.ResearchAssistant, (s, v) => s.Briefing.ResearchAssistant = v)
        .Text(0x281c, 56, "DS:281c Briefing.PresidentMessage",
            s => s.Briefing.PresidentMessage, (s, v) => s.Briefing.PresidentMessage = v);
}
