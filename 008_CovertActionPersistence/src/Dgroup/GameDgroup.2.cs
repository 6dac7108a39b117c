namespace CovertAction.Persistence.Dgroup;

public static partial class GameDgroup
{
    private static void AddPlaces(Layout.StateLayout<Core.Campaign.CampaignState> layout) => layout
        .Int16(data_seg: 0xa3e8, "DS:a3e8 Begun",
            s => s.Begun, (s, v) => s.Begun = v)
        .Int16(data_seg: 0x9686, "DS:9686 missions played",
            s => s.MissionsPlayed, (s, v) => s.MissionsPlayed = v)
        .Int16(data_seg: 0x8ed6, "DS:8ed6 picture_extent_x",
            s => s.PictureExtentX, (s, v) => s.PictureExtentX = v)
        .Int16(data_seg: 0x8eda, "DS:8eda picture_extent_y",
            s => s.PictureExtentY, (s, v) => s.PictureExtentY = v)
        .Int16(data_seg: 0x5510, "DS:5510 cached_picture_width",
            s => s.CachedPictureWidth, (s, v) => s.CachedPictureWidth = v)
        .Int16(data_seg: 0x5512, "DS:5512 cached_picture_height",
            s => s.CachedPictureHeight, (s, v) => s.CachedPictureHeight = v)
        .Bytes(data_seg: 0x169e, length: 0x0010, "DS:169e colour map of the break-out scene", s => s.BustOutColorMap)
        .Bytes(data_seg: 0x163e, length: 0x0010, "DS:163e colour map of the wounded agent", s => s.WoundedColorMap)
        .Text(data_seg: 0x0076, max_length: 8, "DS:0076 CityWords.HandOffLoad",
            s => s.CityWords.HandOffLoad, (s, v) => s.CityWords.HandOffLoad = v)
        .Text(data_seg: 0x206e, max_length: 12, "DS:206e CityWords.WarningScene",
            s => s.CityWords.WarningScene, (s, v) => s.CityWords.WarningScene = v)
        .Text(data_seg: 0x207a, max_length: 14, "DS:207a CityWords.JailBreakIn",
            s => s.CityWords.JailBreakIn, (s, v) => s.CityWords.JailBreakIn = v)
        .Text(data_seg: 0x2088, max_length: 3, "DS:2088 CityWords.JailBreakCityEnd",
            s => s.CityWords.JailBreakCityEnd, (s, v) => s.CityWords.JailBreakCityEnd = v)
        .Text(data_seg: 0x208b, max_length: 28, "DS:208b CityWords.JailBreakAgentsFree",
            s => s.CityWords.JailBreakAgentsFree, (s, v) => s.CityWords.JailBreakAgentsFree = v)
        .Text(data_seg: 0x20a7, max_length: 3, "DS:20a7 CityWords.JailBreakEnd",
            s => s.CityWords.JailBreakEnd, (s, v) => s.CityWords.JailBreakEnd = v)
        .Text(data_seg: 0x20aa, max_length: 12, "DS:20aa CityWords.BustOutScene",
            s => s.CityWords.BustOutScene, (s, v) => s.CityWords.BustOutScene = v)
        .Text(data_seg: 0x20b6, max_length: 11, "DS:20b6 CityWords.Escapes",
            s => s.CityWords.Escapes, (s, v) => s.CityWords.Escapes = v)
        .Text(data_seg: 0x20c1, max_length: 24, "DS:20c1 CityWords.EscapeFoiled",
            s => s.CityWords.EscapeFoiled, (s, v) => s.CityWords.EscapeFoiled = v)
        .Text(data_seg: 0x20d9, max_length: 46, "DS:20d9 CityWords.CarTracerBuilding",
            s => s.CityWords.CarTracerBuilding, (s, v) => s.CityWords.CarTracerBuilding = v)
        .Text(data_seg: 0x210f, max_length: 12, "DS:210f CityWords.WoundedScene",
            s => s.CityWords.WoundedScene, (s, v) => s.CityWords.WoundedScene = v)
        .Text(data_seg: 0x211b, max_length: 43, "DS:211b CityWords.RecoverFromWounds",
            s => s.CityWords.RecoverFromWounds, (s, v) => s.CityWords.RecoverFromWounds = v)
        .Text(data_seg: 0x215c, max_length: 12, "DS:215c CityWords.YouAreIn",
            s => s.CityWords.YouAreIn, (s, v) => s.CityWords.YouAreIn = v)
        .Text(data_seg: 0x2168, max_length: 19, "DS:2168 CityWords.DoYouGoTo",
            s => s.CityWords.DoYouGoTo, (s, v) => s.CityWords.DoYouGoTo = v)
        .Text(data_seg: 0x217b, max_length: 15, "DS:217b CityWords.TheAirport",
            s => s.CityWords.TheAirport, (s, v) => s.CityWords.TheAirport = v)
        .Text(data_seg: 0x218a, max_length: 15, "DS:218a CityWords.YourHotel",
            s => s.CityWords.YourHotel, (s, v) => s.CityWords.YourHotel = v)
        .Text(data_seg: 0x2199, max_length: 17, "DS:2199 CityWords.UnknownBuilding",
            s => s.CityWords.UnknownBuilding, (s, v) => s.CityWords.UnknownBuilding = v)
        .Text(data_seg: 0x21aa, max_length: 3, "DS:21aa CityWords.BuildingLineEnd",
            s => s.CityWords.BuildingLineEnd, (s, v) => s.CityWords.BuildingLineEnd = v)
        .Text(data_seg: 0x21ad, max_length: 3, "DS:21ad CityWords.ContactLineEnd",
            s => s.CityWords.ContactLineEnd, (s, v) => s.CityWords.ContactLineEnd = v)
        .Text(data_seg: 0x21b0, max_length: 12, "DS:21b0 CityWords.CheckData",
            s => s.CityWords.CheckData, (s, v) => s.CityWords.CheckData = v)
        .Text(data_seg: 0x26ee, max_length: 11, "DS:26ee CityWords.EuropeMap",
            s => s.CityWords.EuropeMap, (s, v) => s.CityWords.EuropeMap = v)
        .Text(data_seg: 0x26f9, max_length: 11, "DS:26f9 CityWords.AfricaMap",
            s => s.CityWords.AfricaMap, (s, v) => s.CityWords.AfricaMap = v)
        .Text(data_seg: 0x2704, max_length: 12, "DS:2704 CityWords.CentralAmericaMap",
            s => s.CityWords.CentralAmericaMap, (s, v) => s.CityWords.CentralAmericaMap = v)
        .Text(data_seg: 0x2710, max_length: 11, "DS:2710 CityWords.YoureIn",
            s => s.CityWords.YoureIn, (s, v) => s.CityWords.YoureIn = v)
        .Text(data_seg: 0x271b, max_length: 23, "DS:271b CityWords.DoYouTravelTo",
            s => s.CityWords.DoYouTravelTo, (s, v) => s.CityWords.DoYouTravelTo = v)
        .Text(data_seg: 0x2732, max_length: 12, "DS:2732 CityWords.StayHere",
            s => s.CityWords.StayHere, (s, v) => s.CityWords.StayHere = v)
        .Text(data_seg: 0x273e, max_length: 2, "DS:273e CityWords.CityIndent",
            s => s.CityWords.CityIndent, (s, v) => s.CityWords.CityIndent = v)
        .Text(data_seg: 0x2740, max_length: 2, "DS:2740 CityWords.CityLineEnd",
            s => s.CityWords.CityLineEnd, (s, v) => s.CityWords.CityLineEnd = v)
        .Text(data_seg: 0x2742, max_length: 13, "DS:2742 CityWords.TravelCheckData",
            s => s.CityWords.TravelCheckData, (s, v) => s.CityWords.TravelCheckData = v)
        .Text(data_seg: 0x2854, max_length: 5, "DS:2854 CityWords.PictureExtension",
            s => s.CityWords.PictureExtension, (s, v) => s.CityWords.PictureExtension = v)
        .Text(data_seg: 0x2859, max_length: 3, "DS:2859 CityWords.CountrySeparator",
            s => s.CityWords.CountrySeparator, (s, v) => s.CityWords.CountrySeparator = v)
        .Text(data_seg: 0x285c, max_length: 11, "DS:285c CityWords.CityArchive",
            s => s.CityWords.CityArchive, (s, v) => s.CityWords.CityArchive = v)
        .Text(data_seg: 0x32ea, max_length: 10, "DS:32ea CityWords.HotelPicture",
            s => s.CityWords.HotelPicture, (s, v) => s.CityWords.HotelPicture = v)
        .Text(data_seg: 0x32f4, max_length: 115, "DS:32f4 CityWords.HotelMenu",
            s => s.CityWords.HotelMenu, (s, v) => s.CityWords.HotelMenu = v)
        .Text(data_seg: 0x336f, max_length: 68, "DS:336f CityWords.DataFilesMenuStart",
            s => s.CityWords.DataFilesMenuStart, (s, v) => s.CityWords.DataFilesMenuStart = v)
        .Text(data_seg: 0x33b3, max_length: 59, "DS:33b3 CityWords.DataFilesMenuEnd",
            s => s.CityWords.DataFilesMenuEnd, (s, v) => s.CityWords.DataFilesMenuEnd = v)
        .Text(data_seg: 0x41a8, max_length: 8, "DS:41a8 CityWords.HandOffName",
            s => s.CityWords.HandOffName, (s, v) => s.CityWords.HandOffName = v)
        .Text(data_seg: 0x41b0, max_length: 13, "DS:41b0 CityWords.FileError",
            s => s.CityWords.FileError, (s, v) => s.CityWords.FileError = v)
        .Text(data_seg: 0x41bd, max_length: 2, "DS:41bd CityWords.FileErrorEnd",
            s => s.CityWords.FileErrorEnd, (s, v) => s.CityWords.FileErrorEnd = v)
        .Bytes(data_seg: 0x2107, length: 0x0008, "DS:2107 CityWords.CarCaptureProseKey",
            s => s.CityWords.CarCaptureProseKey.Bytes)
        .Bytes(data_seg: 0x2146, length: 0x000b, "DS:2146 CityWords.AmbushLostProseKey",
            s => s.CityWords.AmbushLostProseKey.Bytes)
        .Bytes(data_seg: 0x2151, length: 0x000b, "DS:2151 CityWords.AmbushWonProseKey",
            s => s.CityWords.AmbushWonProseKey.Bytes)
        .Bytes(data_seg: 0x21bc, length: 0x000a, "DS:21bc CityWords.AmbushProseKey",
            s => s.CityWords.AmbushProseKey.Bytes)
        .Bytes(data_seg: 0x3367, length: 0x0008, "DS:3367 CityWords.LoungeProseKey",
            s => s.CityWords.LoungeProseKey.Bytes)
        .Text(data_seg: 0x27a6, max_length: 13, "DS:27a6 Briefing.BriefingScene",
            s => s.Briefing.BriefingScene, (s, v) => s.Briefing.BriefingScene = v)
        .Text(data_seg: 0x27b3, max_length: 24, "DS:27b3 Briefing.RestIsUpToYou",
            s => s.Briefing.RestIsUpToYou, (s, v) => s.Briefing.RestIsUpToYou = v)
        .Text(data_seg: 0x27cb, max_length: 81, "DS:27cb Briefing.ResearchAssistant",
            s => s.Briefing.ResearchAssistant, (s, v) => s.Briefing.ResearchAssistant = v)
        .Text(data_seg: 0x281c, max_length: 56, "DS:281c Briefing.PresidentMessage",
            s => s.Briefing.PresidentMessage, (s, v) => s.Briefing.PresidentMessage = v);
}
