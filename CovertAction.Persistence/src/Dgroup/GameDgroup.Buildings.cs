/*
 * Registers the building, headquarters and investigation fields of CampaignState on a StateLayout,
 * tying each one to a fixed data-segment offset, a byte width, a label and accessor lambdas. A
 * single chained call adds the scene texts, the colour maps, the key buffers and the closeness
 * percentage. A loop then adds four more colour maps whose offsets it computes. Text and Int16
 * entries supply both a getter and a setter, while Bytes entries supply only a getter.
 * Registration order differs from address order: the 0x54dc entries come first and the
 * investigation texts at 0x2ab8 come last. Each label repeats its own offset in hex after DS:.
 */
using System;
using CovertAction.Core.Campaign;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

public static partial class GameDgroup
{
    /// <summary>
    /// The fields that feed the building and headquarters scenes: the texts
    /// they print, the colours used to draw them, and the live closeness
    /// percentage.
    /// </summary>
    private static void AddBuildings(StateLayout<CampaignState> layout)
    {
        // Each call gives an offset, a width in bytes, a label and the accessors. Within a block,
        // each offset plus its width gives the next offset. For example, YouAreAt at 0x21c6 with
        // width 16 ends where UnknownBuilding starts at 0x21d6, and the building words run this
        // way through the 10-byte FollowedProseKey up to TraceScene, ending at 0x23fd. The
        // headquarters words form two such runs, 0x33ee to 0x369a and 0x3d5e to 0x3f8c. The second
        // run closes with six 9-byte key buffers, registered through the Bytes view of each key
        // object. The colour maps at 0x155e to 0x158e sit back to back, 16 bytes each.
        layout.Bytes(0x54dc, 16,
                "DS:54dc building_pan_name", s => s.BuildingPanName.Bytes)
            .Int16(0x54ee, "DS:54ee closeness_percent",
                s => s.ClosenessPercent, (s, v) => s.ClosenessPercent = v)
            .Bytes(0x155e, 16,
                "DS:155e colour map of the CIA building",
                s => s.HeadquartersColorMap)
            .Bytes(0x156e, 16,
                "DS:156e colour map of the intelligence section",
                s => s.IntelligenceColorMap)
            .Bytes(0x157e, 16,
                "DS:157e colour map of the crypto branch",
                s => s.CryptoColorMap)
            .Bytes(0x158e, 16,
                "DS:158e colour map of the data section",
                s => s.DataSectionColorMap)
            .Bytes(0x15be, 16,
                "DS:15be colour map of the stakeout",
                s => s.BinocularsColorMap)
            .Bytes(0x162e, 16,
                "DS:162e colour map of the chief's office",
                s => s.ChiefColorMap)
            .Bytes(0x164e, 16,
                "DS:164e colour map of being followed",
                s => s.FollowedColorMap)
            .Bytes(0x165e, 16,
                "DS:165e colour map of the car tracer",
                s => s.TraceColorMap)
            .Text(0x21c6, 16, "DS:21c6 BuildingWords.YouAreAt",
                s => s.BuildingWords.YouAreAt, (s, v) => s.BuildingWords.YouAreAt = v)
            .Text(0x21d6, 17, "DS:21d6 BuildingWords.UnknownBuilding",
                s => s.BuildingWords.UnknownBuilding, (s, v) => s.BuildingWords.UnknownBuilding = v)
            .Text(0x21e7, 47, "DS:21e7 BuildingWords.FewGuards",
                s => s.BuildingWords.FewGuards, (s, v) => s.BuildingWords.FewGuards = v)
            .Text(0x2216, 43, "DS:2216 BuildingWords.ExtraGuards",
                s => s.BuildingWords.ExtraGuards, (s, v) => s.BuildingWords.ExtraGuards = v)
            .Text(0x2241, 39, "DS:2241 BuildingWords.SwarmingGuards",
                s => s.BuildingWords.SwarmingGuards, (s, v) => s.BuildingWords.SwarmingGuards = v)
            .Text(0x2268, 28, "DS:2268 BuildingWords.DoYouPlaceWiretap",
                s => s.BuildingWords.DoYouPlaceWiretap, (s, v) => s.BuildingWords.DoYouPlaceWiretap = v)
            .Text(0x2284, 22, "DS:2284 BuildingWords.BreakIntoBuilding",
                s => s.BuildingWords.BreakIntoBuilding, (s, v) => s.BuildingWords.BreakIntoBuilding = v)
            .Text(0x229a, 40, "DS:229a BuildingWords.WatchCheckLeave",
                s => s.BuildingWords.WatchCheckLeave, (s, v) => s.BuildingWords.WatchCheckLeave = v)
            .Text(0x22c2, 13, "DS:22c2 BuildingWords.BuildingScene",
                s => s.BuildingWords.BuildingScene, (s, v) => s.BuildingWords.BuildingScene = v)
            .Text(0x22cf, 12, "DS:22cf BuildingWords.BreakInPicture",
                s => s.BuildingWords.BreakInPicture, (s, v) => s.BuildingWords.BreakInPicture = v)
            .Text(0x22db, 12, "DS:22db BuildingWords.WiretapPicture",
                s => s.BuildingWords.WiretapPicture, (s, v) => s.BuildingWords.WiretapPicture = v)
            .Text(0x22e7, 16, "DS:22e7 BuildingWords.GuardsAre",
                s => s.BuildingWords.GuardsAre, (s, v) => s.BuildingWords.GuardsAre = v)
            .Text(0x22f7, 17, "DS:22f7 BuildingWords.YouWillHave",
                s => s.BuildingWords.YouWillHave, (s, v) => s.BuildingWords.YouWillHave = v)
            .Text(0x2308, 11, "DS:2308 BuildingWords.MinutesEnd",
                s => s.BuildingWords.MinutesEnd, (s, v) => s.BuildingWords.MinutesEnd = v)
            .Text(0x2313, 13, "DS:2313 BuildingWords.FollowedScene",
                s => s.BuildingWords.FollowedScene, (s, v) => s.BuildingWords.FollowedScene = v)
            .Bytes(0x2320, 10,
                "DS:2320 BuildingWords.FollowedProseKey",
                s => s.BuildingWords.FollowedProseKey.Bytes)
            .Text(0x232a, 7, "DS:232a BuildingWords.HeadquartersScene",
                s => s.BuildingWords.HeadquartersScene, (s, v) => s.BuildingWords.HeadquartersScene = v)
            .Text(0x2331, 61, "DS:2331 BuildingWords.ArriveAtCia",
                s => s.BuildingWords.ArriveAtCia, (s, v) => s.BuildingWords.ArriveAtCia = v)
            .Text(0x236e, 11, "DS:236e BuildingWords.BinocularsScene",
                s => s.BuildingWords.BinocularsScene, (s, v) => s.BuildingWords.BinocularsScene = v)
            .Text(0x2379, 19, "DS:2379 BuildingWords.YouNotice",
                s => s.BuildingWords.YouNotice, (s, v) => s.BuildingWords.YouNotice = v)
            .Text(0x238c, 24, "DS:238c BuildingWords.LeavingTheBuilding",
                s => s.BuildingWords.LeavingTheBuilding, (s, v) => s.BuildingWords.LeavingTheBuilding = v)
            .Text(0x23a4, 55, "DS:23a4 BuildingWords.WatchMenu",
                s => s.BuildingWords.WatchMenu, (s, v) => s.BuildingWords.WatchMenu = v)
            .Text(0x23db, 10, "DS:23db BuildingWords.HeLooks",
                s => s.BuildingWords.HeLooks, (s, v) => s.BuildingWords.HeLooks = v)
            .Text(0x23e5, 11, "DS:23e5 BuildingWords.SheLooks",
                s => s.BuildingWords.SheLooks, (s, v) => s.BuildingWords.SheLooks = v)
            .Text(0x23f0, 3, "DS:23f0 BuildingWords.PeriodLine",
                s => s.BuildingWords.PeriodLine, (s, v) => s.BuildingWords.PeriodLine = v)
            .Text(0x23f3, 11, "DS:23f3 BuildingWords.TraceScene",
                s => s.BuildingWords.TraceScene, (s, v) => s.BuildingWords.TraceScene = v)
            .Text(0x33ee, 120, "DS:33ee HeadquartersWords.FloorMenu",
                s => s.HeadquartersWords.FloorMenu, (s, v) => s.HeadquartersWords.FloorMenu = v)
            .Text(0x3466, 9, "DS:3466 HeadquartersWords.IntelligenceScene",
                s => s.HeadquartersWords.IntelligenceScene, (s, v) => s.HeadquartersWords.IntelligenceScene = v)
            .Text(0x346f, 112, "DS:346f HeadquartersWords.IntelligenceMenu",
                s => s.HeadquartersWords.IntelligenceMenu, (s, v) => s.HeadquartersWords.IntelligenceMenu = v)
            .Text(0x34df, 20, "DS:34df HeadquartersWords.NoNewInformationLocal",
                s => s.HeadquartersWords.NoNewInformationLocal, (s, v) => s.HeadquartersWords.NoNewInformationLocal = v)
            .Text(0x34f3, 20, "DS:34f3 HeadquartersWords.NoNewInformationWorld",
                s => s.HeadquartersWords.NoNewInformationWorld, (s, v) => s.HeadquartersWords.NoNewInformationWorld = v)
            .Text(0x3507, 44, "DS:3507 HeadquartersWords.AgentConfesses",
                s => s.HeadquartersWords.AgentConfesses, (s, v) => s.HeadquartersWords.AgentConfesses = v)
            .Text(0x3533, 52, "DS:3533 HeadquartersWords.SearchHisFiles",
                s => s.HeadquartersWords.SearchHisFiles, (s, v) => s.HeadquartersWords.SearchHisFiles = v)
            .Text(0x3567, 93, "DS:3567 HeadquartersWords.AgentInnocent",
                s => s.HeadquartersWords.AgentInnocent, (s, v) => s.HeadquartersWords.AgentInnocent = v)
            .Text(0x35c4, 13, "DS:35c4 HeadquartersWords.DataScene",
                s => s.HeadquartersWords.DataScene, (s, v) => s.HeadquartersWords.DataScene = v)
            .Text(0x35d1, 84, "DS:35d1 HeadquartersWords.DataMenu",
                s => s.HeadquartersWords.DataMenu, (s, v) => s.HeadquartersWords.DataMenu = v)
            .Text(0x3625, 55, "DS:3625 HeadquartersWords.DataMenuEnd",
                s => s.HeadquartersWords.DataMenuEnd, (s, v) => s.HeadquartersWords.DataMenuEnd = v)
            .Text(0x365c, 11, "DS:365c HeadquartersWords.CryptoScene",
                s => s.HeadquartersWords.CryptoScene, (s, v) => s.HeadquartersWords.CryptoScene = v)
            .Text(0x3667, 52, "DS:3667 HeadquartersWords.CryptoMenu",
                s => s.HeadquartersWords.CryptoMenu, (s, v) => s.HeadquartersWords.CryptoMenu = v)
            .Text(0x3d5e, 12, "DS:3d5e HeadquartersWords.OfficeSceneOfFemaleAgent",
                s => s.HeadquartersWords.OfficeSceneOfFemaleAgent, (s, v) => s.HeadquartersWords.OfficeSceneOfFemaleAgent = v)
            .Text(0x3d6a, 12, "DS:3d6a HeadquartersWords.OfficeSceneOfMaleAgent",
                s => s.HeadquartersWords.OfficeSceneOfMaleAgent, (s, v) => s.HeadquartersWords.OfficeSceneOfMaleAgent = v)
            .Text(0x3d76, 57, "DS:3d76 HeadquartersWords.GoingOver",
                s => s.HeadquartersWords.GoingOver, (s, v) => s.HeadquartersWords.GoingOver = v)
            .Text(0x3daf, 36, "DS:3daf HeadquartersWords.LookIntoOrganizations",
                s => s.HeadquartersWords.LookIntoOrganizations, (s, v) => s.HeadquartersWords.LookIntoOrganizations = v)
            .Text(0x3dd3, 2, "DS:3dd3 HeadquartersWords.OrganizationIndent",
                s => s.HeadquartersWords.OrganizationIndent, (s, v) => s.HeadquartersWords.OrganizationIndent = v)
            .Text(0x3dd5, 2, "DS:3dd5 HeadquartersWords.OrganizationEnd",
                s => s.HeadquartersWords.OrganizationEnd, (s, v) => s.HeadquartersWords.OrganizationEnd = v)
            .Text(0x3dd7, 49, "DS:3dd7 HeadquartersWords.ActiveCities",
                s => s.HeadquartersWords.ActiveCities, (s, v) => s.HeadquartersWords.ActiveCities = v)
            .Text(0x3e08, 3, "DS:3e08 HeadquartersWords.CityEnd",
                s => s.HeadquartersWords.CityEnd, (s, v) => s.HeadquartersWords.CityEnd = v)
            .Text(0x3e0b, 39, "DS:3e0b HeadquartersWords.NotMuchToGo",
                s => s.HeadquartersWords.NotMuchToGo, (s, v) => s.HeadquartersWords.NotMuchToGo = v)
            .Text(0x3e32, 5, "DS:3e32 HeadquartersWords.TheOrganization",
                s => s.HeadquartersWords.TheOrganization, (s, v) => s.HeadquartersWords.TheOrganization = v)
            .Text(0x3e37, 7, "DS:3e37 HeadquartersWords.HasA",
                s => s.HeadquartersWords.HasA, (s, v) => s.HeadquartersWords.HasA = v)
            .Text(0x3e3e, 16, "DS:3e3e HeadquartersWords.RightHereIn",
                s => s.HeadquartersWords.RightHereIn, (s, v) => s.HeadquartersWords.RightHereIn = v)
            .Text(0x3e4e, 60, "DS:3e4e HeadquartersWords.SuggestGoThere",
                s => s.HeadquartersWords.SuggestGoThere, (s, v) => s.HeadquartersWords.SuggestGoThere = v)
            .Text(0x3e8a, 46, "DS:3e8a HeadquartersWords.VitalInfo",
                s => s.HeadquartersWords.VitalInfo, (s, v) => s.HeadquartersWords.VitalInfo = v)
            .Text(0x3eb8, 2, "DS:3eb8 HeadquartersWords.NameSpace",
                s => s.HeadquartersWords.NameSpace, (s, v) => s.HeadquartersWords.NameSpace = v)
            .Text(0x3eba, 32, "DS:3eba HeadquartersWords.CheckWithCrypto",
                s => s.HeadquartersWords.CheckWithCrypto, (s, v) => s.HeadquartersWords.CheckWithCrypto = v)
            .Text(0x3eda, 54, "DS:3eda HeadquartersWords.EnoughEvidence",
                s => s.HeadquartersWords.EnoughEvidence, (s, v) => s.HeadquartersWords.EnoughEvidence = v)
            .Text(0x3f10, 43, "DS:3f10 HeadquartersWords.CheckOutPerson",
                s => s.HeadquartersWords.CheckOutPerson, (s, v) => s.HeadquartersWords.CheckOutPerson = v)
            .Text(0x3f3b, 3, "DS:3f3b HeadquartersWords.He",
                s => s.HeadquartersWords.He, (s, v) => s.HeadquartersWords.He = v)
            .Text(0x3f3e, 4, "DS:3f3e HeadquartersWords.She",
                s => s.HeadquartersWords.She, (s, v) => s.HeadquartersWords.She = v)
            .Text(0x3f42, 18, "DS:3f42 HeadquartersWords.RightHereInCity",
                s => s.HeadquartersWords.RightHereInCity, (s, v) => s.HeadquartersWords.RightHereInCity = v)
            .Text(0x3f54, 3, "DS:3f54 HeadquartersWords.FullStop",
                s => s.HeadquartersWords.FullStop, (s, v) => s.HeadquartersWords.FullStop = v)
            .Bytes(0x3f57, 9, "DS:3f57 HeadquartersWords.AdviceKnownKey",
                s => s.HeadquartersWords.AdviceKnownKey.Bytes)
            .Bytes(0x3f60, 9, "DS:3f60 HeadquartersWords.AdviceBuildingKey",
                s => s.HeadquartersWords.AdviceBuildingKey.Bytes)
            .Bytes(0x3f69, 9, "DS:3f69 HeadquartersWords.AdviceNoBuildingKey",
                s => s.HeadquartersWords.AdviceNoBuildingKey.Bytes)
            .Bytes(0x3f72, 9, "DS:3f72 HeadquartersWords.AdviceSeenKey",
                s => s.HeadquartersWords.AdviceSeenKey.Bytes)
            .Bytes(0x3f7b, 9, "DS:3f7b HeadquartersWords.AdviceUnseenKey",
                s => s.HeadquartersWords.AdviceUnseenKey.Bytes)
            .Bytes(0x3f84, 9, "DS:3f84 HeadquartersWords.AdviceElsewhereKey",
                s => s.HeadquartersWords.AdviceElsewhereKey.Bytes)
            .Text(0x2ab8, 23, "DS:2ab8 InvestigationWords.CodedMessageHeading",
                s => s.InvestigationWords.CodedMessageHeading, (s, v) => s.InvestigationWords.CodedMessageHeading = v)
            .Text(0x2acf, 23, "DS:2acf InvestigationWords.MeetingNotesHeading",
                s => s.InvestigationWords.MeetingNotesHeading, (s, v) => s.InvestigationWords.MeetingNotesHeading = v)
            .Text(0x2ae6, 24, "DS:2ae6 InvestigationWords.NewInformation",
                s => s.InvestigationWords.NewInformation, (s, v) => s.InvestigationWords.NewInformation = v)
            .Text(0x2afe, 28, "DS:2afe InvestigationWords.AdditionalInformation",
                s => s.InvestigationWords.AdditionalInformation, (s, v) => s.InvestigationWords.AdditionalInformation = v)
            .Text(0x2b1a, 2, "DS:2b1a InvestigationWords.NameSpace",
                s => s.InvestigationWords.NameSpace, (s, v) => s.InvestigationWords.NameSpace = v)
            .Text(0x2b1c, 6, "DS:2b1c InvestigationWords.DotsLine",
                s => s.InvestigationWords.DotsLine, (s, v) => s.InvestigationWords.DotsLine = v)
            .Text(0x2b22, 4, "DS:2b22 InvestigationWords.On",
                s => s.InvestigationWords.On, (s, v) => s.InvestigationWords.On = v)
            .Text(0x2b26, 2, "DS:2b26 InvestigationWords.DateSpace",
                s => s.InvestigationWords.DateSpace, (s, v) => s.InvestigationWords.DateSpace = v)
            .Text(0x2b28, 8, "DS:2b28 InvestigationWords.OfThe",
                s => s.InvestigationWords.OfThe, (s, v) => s.InvestigationWords.OfThe = v)
            .Text(0x2b30, 4, "DS:2b30 InvestigationWords.In",
                s => s.InvestigationWords.In, (s, v) => s.InvestigationWords.In = v)
            .Text(0x2b34, 2, "DS:2b34 InvestigationWords.LineEnd",
                s => s.InvestigationWords.LineEnd, (s, v) => s.InvestigationWords.LineEnd = v)
            .Text(0x2b37, 2, "DS:2b37 InvestigationWords.LooksHint",
                s => s.InvestigationWords.LooksHint, (s, v) => s.InvestigationWords.LooksHint = v)
            .Text(0x2b39, 5, "DS:2b39 InvestigationWords.BuildingIn",
                s => s.InvestigationWords.BuildingIn, (s, v) => s.InvestigationWords.BuildingIn = v);

        // The four colour maps of the building scenes, 16 bytes each from 15ce.
        for (var i = 0; i < 4; i++)
        {
            // Copies the loop counter into a fresh variable for each iteration. A C# for loop
            // keeps a single i for the whole loop, so lambdas that captured i directly would, if
            // called after the loop, all see its final value 4 and index BuildingColorMaps with 4
            // instead of 0 to 3.
            var index = i;
            // The offset steps by 16, one map width, so the four maps lie back to back from
            // 0x15ce, which is exactly where the 16-byte stakeout map at 0x15be ends. For index 2
            // the offset is 0x15ce + 32 = 0x15ee. The x4 format, which writes lowercase four-digit
            // hex, turns the label into DS:15ee colour map of building scene 2, and the getter
            // returns BuildingColorMaps[2]. The last map, index 3, starts at 0x15fe and ends at
            // 0x160d.
            layout.Bytes(0x15ce + 16 * index,
                16,
                $"DS:{0x15ce + 16 * index:x4} colour map of building scene {index}",
                s => s.BuildingColorMaps[index]);
        }
    }
}
