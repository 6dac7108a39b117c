/*
 * Maps a data segment onto a CampaignState: Build creates one StateLayout, and each entry gives an
 * offset, a "DS:" label whose hex digits match that offset (148 is 0x94, hence "DS:0094 ps"), and
 * a selector into the state, with a setter for scalars and strings. Record arrays go through
 * Records, pointer tables through TextTable and BufferTable, page descriptors through Part with
 * Pointer entries naming them, and the sprite array through ImageArray. The same layout then
 * passes to LibraryLayout, DossierLayout, PanEngineLayout and the AddPlaces, AddBuildings and
 * AddSaveScreens steps before Build returns it. The selectors are lambdas, so they touch the state
 * only when the layout is used.
 */
using CovertAction.Core;
using CovertAction.Core.Animation;
using CovertAction.Core.Campaign;
using CovertAction.Core.Graphics;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// The campaign's game state, laid over the "game Dgroup".
///
/// Each entry names the offset in the data segment at which a global of the
/// original program begins, and where the campaign state keeps it. An entry
/// records where a global is, not how it is held; whoever writes a state file
/// settles that.
/// </summary>
public static partial class GameDgroup
{
    /// <summary>
    /// Creates the layout inside, so each call returns a new, fully populated one. Entries are
    /// registered in groups rather than in address order, so whether two neighbours touch has to be
    /// checked by offset, as the span comments above the Records calls do. Scalar and string
    /// entries take a getter and a setter. Bytes, Int16Array, Part and ImageArray entries take only
    /// a selector, so these calls give no way to replace the selected object and the state has to
    /// supply it. Each Text entry has a fixed byte count: "--SECRET--" takes 11 bytes at 7606, and
    /// the next entry starts at 7617 = 7606 + 11.
    /// </summary>
    private static StateLayout<CampaignState> Build()
    {
        // Everything in Build registers on this one instance. It is handed to Records, TextTable,
        // BufferTable and the AddGame and Add helpers, and every chained call starts from it. The
        // Pointer entries further down name the page descriptors at 5206, 5226 and 17244 by
        // offset, and those descriptors are Part entries of this same layout. Moving a descriptor
        // therefore means changing its Part offset and every Pointer candidate list that names it.
        var layout = new StateLayout<CampaignState>("GAME DGROUP");

        // The parsed database records, each an array of fixed-size entries.
        Records(layout, 148, "DS:0094 ps", CampaignLayouts.PersonSize, 64, CampaignLayouts.Person, s => s.Ps);
        // ps spans 16 × 64 = 1024 bytes from 148 and ends at 1172, where lc begins. lc spans 12 ×
        // 256 = 3072 bytes and reaches cl at 4244.
        Records(layout, 1172, "DS:0494 lc", CampaignLayouts.LocationSize, 256, CampaignLayouts.Location, s => s.Lc);
        // cl spans 12 × 80 = 960 bytes and ends at 5204, the Int16 Sprung. Growing either number
        // would overlap it.
        Records(layout, 4244, "DS:1094 cl", CampaignLayouts.ClueSize, 80, CampaignLayouts.Clue, s => s.Cl);

        // ct spans 34 × 16 = 544 bytes and ends at 31934, short of Nperson at 31936.
        Records(layout, 31390, "DS:7a9e ct", CampaignLayouts.CitySize, 16, CampaignLayouts.City, s => s.Ct);
        // sn spans 14 × 128 = 1792 bytes and ends at 33730, before last_hint at 33732 and ev at
        // 33734.
        Records(layout, 31938, "DS:7cc2 sn", CampaignLayouts.SynopsisSize, 128, CampaignLayouts.Synopsis, s => s.Sn);
        // ev spans 44 × 64 = 2816 bytes and ends at 36550, which is exactly NextSyn.
        Records(layout, 33734, "DS:83c6 ev", CampaignLayouts.EventSize, 64, CampaignLayouts.Event, s => s.Ev);
        // ac spans 48 × 32 = 1536 bytes and ends at 40358. ac2 below uses the same 32.
        Records(layout, 38822, "DS:97a6 ac", CampaignLayouts.ActivitySize, 32, CampaignLayouts.Activity, s => s.Ac);
        // org spans 36 × 16 = 576 bytes and ends at 41460.
        Records(layout, 40884, "DS:9fb4 org", CampaignLayouts.OrgSize, 16, CampaignLayouts.Org, s => s.Orgs);
        // mc spans 18 × 4 = 72 bytes and ends at 42076, two bytes short of the replace_substrings
        // tail at 42078.
        Records(layout, 42004, "DS:a414 mc", CampaignLayouts.MacGuffinsSize, 4, CampaignLayouts.MacGuffins, s => s.Mc);
        // The shapes of the incoming banner.
        Records(layout, 7714, "DS:1e22 incoming_banner_shapes", 12, 49, ShapeLayout, s => s.BannerShapes);
        // ac2 spans 6 × 32 = 192 bytes from 42334, which is exactly where the 256-byte
        // replace_substrings tail ends. It finishes at 42526, the GMode character.
        Records(layout, 42334, "DS:a55e ac2", CampaignLayouts.Activity2Size, 32, CampaignLayouts.Activity2, s => s.Ac2);

        // The plot, and what the campaign has settled, in a sixteen-entry
        // table each.
        layout.Part(30218, "DS:760a pl", CampaignLayouts.Plot, s => s.Pl)
            .Int16Array(42536, 16, "DS:a628 active", s => s.Active)
            .Int16Array(42568, 16, "DS:a648 org_counters", s => s.OrgCounters);

        // The campaign's counters and flags, and the random generator's state.
        layout.Int16(5204, "DS:1454 Sprung", s => s.Sprung, (s, v) => s.Sprung = v)
            .Int16(21886, "DS:557e excluded_person", s => s.ExcludedPerson, (s, v) => s.ExcludedPerson = v)
            .Int16(21888, "DS:5580 flagged_cast_person", s => s.FlaggedCastPerson, (s, v) => s.FlaggedCastPerson = v)
            .Int16(30212, "DS:7604 diff", s => s.Diff, (s, v) => s.Diff = v)
            .Int16(30214, "DS:7606 day", s => s.Day, (s, v) => s.Day = v)
            .Int16(30216, "DS:7608 Gtime", s => s.Gtime, (s, v) => s.Gtime = v)
            .Int16(31936, "DS:7cc0 Nperson", s => s.Nperson, (s, v) => s.Nperson = v)
            .Int16(36550, "DS:8ec6 NextSyn", s => s.NextSyn, (s, v) => s.NextSyn = v)
            .Int16(36558, "DS:8ece Nloc", s => s.Nloc, (s, v) => s.Nloc = v)
            .Int16(36560, "DS:8ed0 ChronTime", s => s.ChronTime, (s, v) => s.ChronTime = v)
            .Int16(37866, "DS:93ea min", s => s.Min, (s, v) => s.Min = v)
            .Int16(38530, "DS:9682 hour", s => s.Hour, (s, v) => s.Hour = v)
            .Int16(38536, "DS:9688 NEVENT", s => s.NEVENT, (s, v) => s.NEVENT = v)
            .Int16(38544, "DS:9690 TheCrime", s => s.TheCrime, (s, v) => s.TheCrime = v)
            .Int16(38796, "DS:978c Alerted", s => s.Alerted, (s, v) => s.Alerted = v)
            .Int16(38816, "DS:97a0 Doubles", s => s.Doubles, (s, v) => s.Doubles = v)
            .Int16(38818, "DS:97a2 NACTIVITY", s => s.NACTIVITY, (s, v) => s.NACTIVITY = v)
            .Int16(42534, "DS:a626 InCity", s => s.InCity, (s, v) => s.InCity = v)
            .Int16(42602, "DS:a66a Sleepy", s => s.Sleepy, (s, v) => s.Sleepy = v)
            .Int16(43608, "DS:aa58 AtLoc", s => s.AtLoc, (s, v) => s.AtLoc = v)
            .UInt32(21044, "DS:5234 holdrand", s => s.Random.State, (s, v) => s.Random.State = v);

        // The text buffers.
        layout.Bytes(29186, 1024, "DS:7202 Txt", s => s.Txt.Bytes)
            .Bytes(15608, 16, "DS:3cf8 clock_text", s => s.ClockText.Bytes)
            .Bytes(21780, 16, "DS:5514 number_text", s => s.NumberText.Bytes)
            .Bytes(42078, 256, "DS:a45e tail of replace_substrings", s => s.ReplaceTail.Bytes);

        // The fixed strings the screens are written with.
        layout.Text(5911, 8, "DS:1717 \"Agent A\"", s => s.StrAgentLetter, (s, v) => s.StrAgentLetter = v)
            .Text(7207, 2, "DS:1c27 \" \"", s => s.StrNameSpace, (s, v) => s.StrNameSpace = v)
            .Text(12740, 11, "DS:31c4 \"this face.\"", s => s.StrThisFace, (s, v) => s.StrThisFace = v)
            .Text(12751, 9, "DS:31cf code name of a participant", s => s.StrCodeNameReal, (s, v) => s.StrCodeNameReal = v)
            .Text(12760, 12, "DS:31d8 code name of a decoy", s => s.StrCodeNameDecoy, (s, v) => s.StrCodeNameDecoy = v)
            .Text(12772, 3, "DS:31e4 clue_suffix_5", s => s.ClueSuffixHundreds, (s, v) => s.ClueSuffixHundreds = v)
            .Text(12775, 4, "DS:31e7 clue_suffix_6", s => s.ClueSuffixThousands, (s, v) => s.ClueSuffixThousands = v)
            // The face sheets.
            .Text(15116, 11, "DS:3b0c \"facesf.pic\"", s => s.FaceSheetName, (s, v) => s.FaceSheetName = v)
            .Text(15127, 10, "DS:3b17 \"faces.pic\"", s => s.FaceSheet2Name, (s, v) => s.FaceSheet2Name = v)
            // The EGA palette.
            .Bytes(5806, 17, "DS:16ae ega_palette", s => s.EgaPalette)
            // The scene name.
            .Bytes(5826, 14, "DS:16c2 scene_name", s => s.SceneName.Bytes)
            // The message tags.
            .Bytes(14966, 8, "DS:3a76 \"*SLOC00\"", s => s.SenderCityTag.Bytes)
            .Bytes(14983, 8, "DS:3a87 \"*RLOC00\"", s => s.ReceiverCityTag.Bytes)
            .Bytes(15000, 8, "DS:3a98 \"*SORG00\"", s => s.SenderOrgTag.Bytes)
            .Bytes(15017, 8, "DS:3aa9 \"*RORG00\"", s => s.ReceiverOrgTag.Bytes)
            .Bytes(15047, 8, "DS:3ac7 \"*FLUF00\"", s => s.FillerTag.Bytes)
            .Bytes(15081, 8, "DS:3ae9 \"*AIDD00\"", s => s.HelperTag.Bytes)
            .Text(15064, 8, "DS:3ad8 \"*ALRT00\"", s => s.AlertTagTemplate, (s, v) => s.AlertTagTemplate = v)
            .Text(15034, 2, "DS:3aba character 0x80", s => s.StrCodedStart, (s, v) => s.StrCodedStart = v)
            .Text(15045, 2, "DS:3ac5 character 0x8f", s => s.StrCodedEnd, (s, v) => s.StrCodedEnd = v)
            .Text(7594, 12, "DS:1daa \"Master Plan\"", s => s.StrMasterPlan, (s, v) => s.StrMasterPlan = v)
            .Text(7606, 11, "DS:1db6 \"--SECRET--\"", s => s.StrSecret, (s, v) => s.StrSecret = v)
            .Text(7617, 9, "DS:1dc1 \"ARRESTED\"", s => s.StrArrested, (s, v) => s.StrArrested = v)
            .Text(7626, 10, "DS:1dca \"IN HIDING\"", s => s.StrInHiding, (s, v) => s.StrInHiding = v)
            .Text(7636, 8, "DS:1dd4 \" TURNED\"", s => s.StrTurned, (s, v) => s.StrTurned = v)
            .Text(7644, 15, "DS:1ddc \"Personnel File\"", s => s.StrPersonnelFile, (s, v) => s.StrPersonnelFile = v)
            .Text(7659, 13, "DS:1deb \" Action Team\"", s => s.StrActionTeam, (s, v) => s.StrActionTeam = v)
            .Text(7672, 3, "DS:1df8 \", \"", s => s.StrNameCitySeparator, (s, v) => s.StrNameCitySeparator = v)
            .Text(7675, 14, "DS:1dfb \"(No activity)\"", s => s.StrNoActivity, (s, v) => s.StrNoActivity = v)
            .Text(5856, 2, "DS:16e0 line end of wrapped texts", s => s.LineEnd, (s, v) => s.LineEnd = v)
            .Text(9740, 10, "DS:260c \"prose.dta\"", s => s.ProseFileName, (s, v) => s.ProseFileName = v)
            .Text(9750, 6, "DS:2616 \"$RPLC\"", s => s.ProseReplacementToken, (s, v) => s.ProseReplacementToken = v)
            .Text(9756, 14, "DS:261c \"Max Remington\"", s => s.HeroName, (s, v) => s.HeroName = v)
            .Text(9770, 6, "DS:262a \"$NAME\"", s => s.ProseNameToken, (s, v) => s.ProseNameToken = v)
            .Text(9776, 6, "DS:2630 \"$CITY\"", s => s.ProseCityToken, (s, v) => s.ProseCityToken = v)
            .Text(9782, 5, "DS:2636 \"$ORG\"", s => s.ProseOrgToken, (s, v) => s.ProseOrgToken = v)
            .Text(9787, 4, "DS:263b \"$US\"", s => s.ProseAgencyToken, (s, v) => s.ProseAgencyToken = v)
            .Text(12710, 7, "DS:31a6 \"*C0000\" (cast_clue_code)", s => s.ClueCodeTagTemplate, (s, v) => s.ClueCodeTagTemplate = v)
            .Text(12717, 10, "DS:31ad \"clues.txt\" (cast_clue_code)", s => s.ClueCodeFileName, (s, v) => s.ClueCodeFileName = v)
            .Text(12779, 5, "DS:31eb \"*C00\"", s => s.ClueTagTemplate, (s, v) => s.ClueTagTemplate = v)
            .Text(12784, 7, "DS:31f0 \"*C0000\" (a participant's role)", s => s.RoleClueTagTemplate, (s, v) => s.RoleClueTagTemplate = v)
            .Text(12791, 7, "DS:31f7 \"*C0000\" (a decoy's role)", s => s.DecoyClueTagTemplate, (s, v) => s.DecoyClueTagTemplate = v)
            .Text(12798, 10, "DS:31fe \"clues.txt\" (append_clue_text)", s => s.ClueFileName, (s, v) => s.ClueFileName = v)
            .Int16(38540, "DS:968c clue_phrase_index", s => s.CluePhraseIndex, (s, v) => s.CluePhraseIndex = v)
            .Text(15604, 4, "DS:3cf4 day digits of the clock text", s => s.ClockDayText, (s, v) => s.ClockDayText = v)
            .Text(14918, 47, "DS:3a46 clearance notice", s => s.ClearanceNotice, (s, v) => s.ClearanceNotice = v)
            .Text(14909, 2, "DS:3a3d line separator", s => s.LineSeparator, (s, v) => s.LineSeparator = v)
            .Char(42526, "DS:a61e GMode", s => s.GMode, (s, v) => s.GMode = v)
            .Bytes(5406, 16, "DS:151e photo colour map", s => s.PhotoColorMap)
            .Bytes(5422, 16, "DS:152e colour map of the place and clock plate", s => s.PlateColorMap)
            .Bytes(5374, 16, "DS:14fe colour map of a bulletin", s => s.BulletinColorMap);

        // The bulletin caption and the message tag.
        layout.Text(7700, 13, "DS:1e14 bulletin caption", s => s.StrBulletinCaption, (s, v) => s.StrBulletinCaption = v)
            .Bytes(21844, 9, "DS:5554 text_key", s => s.MessageTag.Bytes)
            .Text(15107, 9, "DS:3b03 msg_tag_template", s => s.MessageTemplate, (s, v) => s.MessageTemplate = v)
            .Text(15098, 9, "DS:3afa text_dta_name", s => s.TextFileName, (s, v) => s.TextFileName = v);

        // The place separator and the status bar's row.
        layout.Text(15624, 3, "DS:3d08 \", \"", s => s.StrPlaceSeparator, (s, v) => s.StrPlaceSeparator = v)
            .Int16(15628, "DS:3d0c status_bar_y", s => s.StatusBarY, (s, v) => s.StatusBarY = v);

        // The plane's steps and headings.
        layout.Bytes(10064, 8, "DS:2750 plane_step_dx", s => s.PlaneStepX)
            .Bytes(10072, 8, "DS:2758 plane_step_dy", s => s.PlaneStepY)
            .Bytes(10080, 9, "DS:2760 plane_heading_by_sign (from its entry [-1][-1])", s => s.PlaneHeadings)
            // The CGA screen flag.
            .Flag(30876, "DS:789c CGA", s => s.CGA, (s, v) => s.CGA = v);

        // The report and list texts, the dossier card, what is known about a
        // subject, and the campaign's bulletins.
        layout.Text(13979, 24, "DS:369b activity report title", s => s.StrActivityReportTitle, (s, v) => s.StrActivityReportTitle = v)
            .Text(126, 22, "DS:007e text in front of ps", s => s.TextBeforePersons, (s, v) => s.TextBeforePersons = v)
            // The texts the organization list and the list items are drawn
            // between.
            .Text(14124, 2, "DS:372c org_list_prefix", s => s.OrgListPrefix, (s, v) => s.OrgListPrefix = v)
            .Text(14126, 2, "DS:372e org_list_suffix", s => s.OrgListSuffix, (s, v) => s.OrgListSuffix = v)
            .Text(14239, 2, "DS:379f list_item_prefix", s => s.ListItemPrefix, (s, v) => s.ListItemPrefix = v)
            .Text(14241, 2, "DS:37a1 list_item_suffix", s => s.ListItemSuffix, (s, v) => s.ListItemSuffix = v)
            .Text(12809, 7, "DS:3209 Dossier.Name", s => s.Dossier.Name, (s, v) => s.Dossier.Name = v)
            .Text(12816, 7, "DS:3210 Dossier.Rank", s => s.Dossier.Rank, (s, v) => s.Dossier.Rank = v)
            .Text(12823, 7, "DS:3217 Dossier.Org", s => s.Dossier.Org, (s, v) => s.Dossier.Org = v)
            .Text(12830, 8, "DS:321e Dossier.City", s => s.Dossier.City, (s, v) => s.Dossier.City = v)
            .Text(12838, 10, "DS:3226 Dossier.Recruited", s => s.Dossier.Recruited, (s, v) => s.Dossier.Recruited = v)
            .Text(12848, 5, "DS:3230 Dossier.By", s => s.Dossier.By, (s, v) => s.Dossier.By = v)
            .Text(12853, 5, "DS:3235 Dossier.In", s => s.Dossier.In, (s, v) => s.Dossier.In = v)
            .Text(12858, 2, "DS:323a Dossier.FullStop", s => s.Dossier.FullStop, (s, v) => s.Dossier.FullStop = v)
            .Text(12860, 8, "DS:323c Dossier.Role", s => s.Dossier.Role, (s, v) => s.Dossier.Role = v)
            .Text(12868, 20, "DS:3244 Dossier.RoleNotInvolved", s => s.Dossier.RoleNotInvolved, (s, v) => s.Dossier.RoleNotInvolved = v)
            .Text(12888, 15, "DS:3258 Dossier.RoleUnknown", s => s.Dossier.RoleUnknown, (s, v) => s.Dossier.RoleUnknown = v)
            .Text(12903, 15, "DS:3267 Dossier.UnderArrest", s => s.Dossier.UnderArrest, (s, v) => s.Dossier.UnderArrest = v)
            .Text(12918, 12, "DS:3276 Dossier.InHiding", s => s.Dossier.InHiding, (s, v) => s.Dossier.InHiding = v)
            .Text(12930, 9, "DS:3282 Dossier.Turned", s => s.Dossier.Turned, (s, v) => s.Dossier.Turned = v)
            .Text(12944, 22, "DS:3290 Dossier.MessageNotDecoded", s => s.Dossier.MessageNotDecoded, (s, v) => s.Dossier.MessageNotDecoded = v)
            .Text(12966, 8, "DS:32a6 Dossier.More", s => s.Dossier.More, (s, v) => s.Dossier.More = v)
            .Text(12940, 2, "DS:328c Dossier.OpenQuote", s => s.Dossier.OpenQuote, (s, v) => s.Dossier.OpenQuote = v)
            .Text(12942, 2, "DS:328e Dossier.CloseQuote", s => s.Dossier.CloseQuote, (s, v) => s.Dossier.CloseQuote = v)
            .Text(11225, 52, "DS:2bd9 Knowledge.Participant", s => s.Knowledge.Participant, (s, v) => s.Knowledge.Participant = v)
            .Text(11278, 36, "DS:2c0e Knowledge.Identified", s => s.Knowledge.Identified, (s, v) => s.Knowledge.Identified = v)
            .Text(11314, 2, "DS:2c32 Knowledge.LineBreak", s => s.Knowledge.LineBreak, (s, v) => s.Knowledge.LineBreak = v)
            .Text(11316, 34, "DS:2c34 Knowledge.Photograph", s => s.Knowledge.Photograph, (s, v) => s.Knowledge.Photograph = v)
            .Text(11350, 3, "DS:2c56 Knowledge.PhotographEnd", s => s.Knowledge.PhotographEnd, (s, v) => s.Knowledge.PhotographEnd = v)
            .Text(11354, 22, "DS:2c5a Knowledge.Spotted", s => s.Knowledge.Spotted, (s, v) => s.Knowledge.Spotted = v)
            .Text(11379, 41, "DS:2c73 Knowledge.Member", s => s.Knowledge.Member, (s, v) => s.Knowledge.Member = v)
            .Text(11422, 52, "DS:2c9e Knowledge.AdditionalInformation", s => s.Knowledge.AdditionalInformation, (s, v) => s.Knowledge.AdditionalInformation = v)
            .Text(11476, 32, "DS:2cd4 Knowledge.Rank", s => s.Knowledge.Rank, (s, v) => s.Knowledge.Rank = v)
            .Text(11510, 39, "DS:2cf6 Knowledge.RecruitedWhere", s => s.Knowledge.RecruitedWhere, (s, v) => s.Knowledge.RecruitedWhere = v)
            .Text(11551, 39, "DS:2d1f Knowledge.RecruitedByWhom", s => s.Knowledge.RecruitedByWhom, (s, v) => s.Knowledge.RecruitedByWhom = v)
            .Text(10089, 6, "DS:2769 Knowledge.Quiet", s => s.Knowledge.Quiet, (s, v) => s.Knowledge.Quiet = v)
            // The campaign's bulletins
            .Text(14470, 15, "DS:3886 Bulletins.LogFull", s => s.Bulletins.LogFull, (s, v) => s.Bulletins.LogFull = v)
            .Text(15138, 11, "DS:3b22 Bulletins.GoneIntoHidingStart", s => s.Bulletins.GoneIntoHidingStart, (s, v) => s.Bulletins.GoneIntoHidingStart = v)
            .Text(15149, 24, "DS:3b2d Bulletins.GoneIntoHiding", s => s.Bulletins.GoneIntoHiding, (s, v) => s.Bulletins.GoneIntoHiding = v)
            .Text(15173, 18, "DS:3b45 Bulletins.SurveillanceTeam", s => s.Bulletins.SurveillanceTeam, (s, v) => s.Bulletins.SurveillanceTeam = v)
            .Text(15494, 11, "DS:3c86 Bulletins.OutOfHidingStart", s => s.Bulletins.OutOfHidingStart, (s, v) => s.Bulletins.OutOfHidingStart = v)
            .Text(15505, 26, "DS:3c91 Bulletins.OutOfHiding", s => s.Bulletins.OutOfHiding, (s, v) => s.Bulletins.OutOfHiding = v)
            .Text(15191, 8, "DS:3b57 Bulletins.EndOfCaseSave", s => s.Bulletins.EndOfCaseSave, (s, v) => s.Bulletins.EndOfCaseSave = v)
            .Text(15199, 20, "DS:3b5f Bulletins.InterpolStart", s => s.Bulletins.InterpolStart, (s, v) => s.Bulletins.InterpolStart = v)
            .Text(15219, 13, "DS:3b73 Bulletins.SpottedIn", s => s.Bulletins.SpottedIn, (s, v) => s.Bulletins.SpottedIn = v)
            .Text(15232, 3, "DS:3b80 Bulletins.Exclamation", s => s.Bulletins.Exclamation, (s, v) => s.Bulletins.Exclamation = v)
            .Text(15235, 9, "DS:3b83 Bulletins.Interpol", s => s.Bulletins.Interpol, (s, v) => s.Bulletins.Interpol = v)
            .Text(15245, 31, "DS:3b8d Bulletins.MessageTraffic", s => s.Bulletins.MessageTraffic, (s, v) => s.Bulletins.MessageTraffic = v)
            .Text(15276, 7, "DS:3bac Bulletins.From", s => s.Bulletins.From, (s, v) => s.Bulletins.From = v)
            .Text(15283, 5, "DS:3bb3 Bulletins.To", s => s.Bulletins.To, (s, v) => s.Bulletins.To = v)
            .Text(15288, 6, "DS:3bb8 Bulletins.TrafficEnd", s => s.Bulletins.TrafficEnd, (s, v) => s.Bulletins.TrafficEnd = v)
            .Text(15294, 20, "DS:3bbe Bulletins.SatelliteIntercept", s => s.Bulletins.SatelliteIntercept, (s, v) => s.Bulletins.SatelliteIntercept = v)
            .Text(15314, 15, "DS:3bd2 Bulletins.DoubleAgent", s => s.Bulletins.DoubleAgent, (s, v) => s.Bulletins.DoubleAgent = v)
            .Text(15329, 12, "DS:3be1 Bulletins.WiretapAt", s => s.Bulletins.WiretapAt, (s, v) => s.Bulletins.WiretapAt = v)
            .Text(15341, 2, "DS:3bed Bulletins.Slash", s => s.Bulletins.Slash, (s, v) => s.Bulletins.Slash = v)
            .Text(15343, 10, "DS:3bef Bulletins.Reveals", s => s.Bulletins.Reveals, (s, v) => s.Bulletins.Reveals = v)
            .Text(15353, 4, "DS:3bf9 Bulletins.He", s => s.Bulletins.He, (s, v) => s.Bulletins.He = v)
            .Text(15357, 5, "DS:3bfd Bulletins.She", s => s.Bulletins.She, (s, v) => s.Bulletins.She = v)
            .Text(15362, 2, "DS:3c02 Bulletins.Space", s => s.Bulletins.Space, (s, v) => s.Bulletins.Space = v)
            .Text(15364, 2, "DS:3c04 Bulletins.LineBreak", s => s.Bulletins.LineBreak, (s, v) => s.Bulletins.LineBreak = v)
            .Text(15367, 7, "DS:3c07 Bulletins.AirportFrom", s => s.Bulletins.AirportFrom, (s, v) => s.Bulletins.AirportFrom = v)
            .Text(15378, 35, "DS:3c12 Bulletins.ReturnedFrom", s => s.Bulletins.ReturnedFrom, (s, v) => s.Bulletins.ReturnedFrom = v)
            .Text(15413, 3, "DS:3c35 Bulletins.FullStop", s => s.Bulletins.FullStop, (s, v) => s.Bulletins.FullStop = v)
            .Text(15416, 21, "DS:3c38 Bulletins.AirportSurveillance", s => s.Bulletins.AirportSurveillance, (s, v) => s.Bulletins.AirportSurveillance = v)
            .Text(15438, 30, "DS:3c4e Bulletins.DepartedFrom", s => s.Bulletins.DepartedFrom, (s, v) => s.Bulletins.DepartedFrom = v)
            .Text(5840, 8, "DS:16d0 StrHandOffSave", s => s.StrHandOffSave, (s, v) => s.StrHandOffSave = v)
            .Text(5848, 7, "DS:16d8 StrGoodbyePicture", s => s.StrGoodbyePicture, (s, v) => s.StrGoodbyePicture = v)
            .Text(14436, 15, "DS:3864 \"Message Decode\"", s => s.StrMessageDecode, (s, v) => s.StrMessageDecode = v)
            .Text(14451, 6, "DS:3873 \"FROM:\"", s => s.StrDecodeFrom, (s, v) => s.StrDecodeFrom = v)
            .Text(14457, 4, "DS:3879 \"TO:\"", s => s.StrDecodeTo, (s, v) => s.StrDecodeTo = v)
            .Text(14461, 9, "DS:387d \"MESSAGE:\"", s => s.StrDecodeMessage, (s, v) => s.StrDecodeMessage = v)
            // The exchange texts.
            .Text(9878, 42, "DS:2696 StrExchangeChoices", s => s.StrExchangeChoices, (s, v) => s.StrExchangeChoices = v)
            .Text(9920, 23, "DS:26c0 StrExchangedFor", s => s.StrExchangedFor, (s, v) => s.StrExchangedFor = v)
            .Text(9943, 3, "DS:26d7 StrExchangedEnd", s => s.StrExchangedEnd, (s, v) => s.StrExchangedEnd = v)
            .Text(9946, 20, "DS:26da StrTwoDoubleAgents", s => s.StrTwoDoubleAgents, (s, v) => s.StrTwoDoubleAgents = v)
            .Text(14031, 24, "DS:36cf StrWhichOrganization", s => s.StrWhichOrganization, (s, v) => s.StrWhichOrganization = v)
            .Text(14055, 11, "DS:36e7 StrAllies", s => s.StrAllies, (s, v) => s.StrAllies = v)
            .Text(14066, 3, "DS:36f2 StrOrgListLine", s => s.StrOrgListLine, (s, v) => s.StrOrgListLine = v)
            .Text(14069, 5, "DS:36f5 StrNone", s => s.StrNone, (s, v) => s.StrNone = v)
            .Text(14074, 19, "DS:36fa StrKnownLocations", s => s.StrKnownLocations, (s, v) => s.StrKnownLocations = v)
            .Text(14093, 5, "DS:370d StrBuildingIn", s => s.StrBuildingIn, (s, v) => s.StrBuildingIn = v)
            .Text(14098, 3, "DS:3712 StrBuildingLine", s => s.StrBuildingLine, (s, v) => s.StrBuildingLine = v)
            .Text(14101, 15, "DS:3715 StrAssociates", s => s.StrAssociates, (s, v) => s.StrAssociates = v)
            .Text(14243, 10, "DS:37a3 StrDocuments", s => s.StrDocuments, (s, v) => s.StrDocuments = v)
            .Text(14253, 19, "DS:37ad StrSelectDocument", s => s.StrSelectDocument, (s, v) => s.StrSelectDocument = v)
            .Text(14272, 14, "DS:37c0 StrMasterPlanLine", s => s.StrMasterPlanLine, (s, v) => s.StrMasterPlanLine = v)
            .Text(14286, 17, "DS:37ce StrPersonnelFileLine", s => s.StrPersonnelFileLine, (s, v) => s.StrPersonnelFileLine = v)
            .Text(14303, 7, "DS:37df StrNoDocuments", s => s.StrNoDocuments, (s, v) => s.StrNoDocuments = v)
            .Text(5864, 9, "DS:16e8 building kind 0", s => s.BuildingKinds[0], (s, v) => s.BuildingKinds[0] = v)
            .Text(5873, 7, "DS:16f1 building kind 1", s => s.BuildingKinds[1], (s, v) => s.BuildingKinds[1] = v)
            .Text(5880, 11, "DS:16f8 building kind 2", s => s.BuildingKinds[2], (s, v) => s.BuildingKinds[2] = v)
            .Text(5891, 12, "DS:1703 building kind 3", s => s.BuildingKinds[3], (s, v) => s.BuildingKinds[3] = v)
            .Text(5903, 8, "DS:170f building kind 4", s => s.BuildingKinds[4], (s, v) => s.BuildingKinds[4] = v)
            .Text(14310, 14, "DS:37e6 StrSuspectFiles", s => s.StrSuspectFiles, (s, v) => s.StrSuspectFiles = v)
            .Text(14324, 2, "DS:37f4 StrSuspectListStart", s => s.StrSuspectListStart, (s, v) => s.StrSuspectListStart = v)
            .Text(14326, 9, "DS:37f6 StrSuspectOfThe", s => s.StrSuspectOfThe, (s, v) => s.StrSuspectOfThe = v)
            .Text(14335, 5, "DS:37ff StrSuspectIn", s => s.StrSuspectIn, (s, v) => s.StrSuspectIn = v)
            .Text(14340, 4, "DS:3804 StrSuspectLineEnd", s => s.StrSuspectLineEnd, (s, v) => s.StrSuspectLineEnd = v)
            .Text(14344, 3, "DS:3808 StrSuspectRoleStart", s => s.StrSuspectRoleStart, (s, v) => s.StrSuspectRoleStart = v)
            .Text(14347, 2, "DS:380b StrSuspectRoleEnd", s => s.StrSuspectRoleEnd, (s, v) => s.StrSuspectRoleEnd = v)
            .Text(14349, 11, "DS:380d StrSuspectArrested", s => s.StrSuspectArrested, (s, v) => s.StrSuspectArrested = v)
            .Text(14360, 9, "DS:3818 StrSuspectHiding", s => s.StrSuspectHiding, (s, v) => s.StrSuspectHiding = v)
            .Text(14369, 9, "DS:3821 StrSuspectTurned", s => s.StrSuspectTurned, (s, v) => s.StrSuspectTurned = v)
            .Text(14378, 13, "DS:382a StrSuspectInCustody", s => s.StrSuspectInCustody, (s, v) => s.StrSuspectInCustody = v)
            .Text(14391, 3, "DS:3837 StrSuspectNotesEnd", s => s.StrSuspectNotesEnd, (s, v) => s.StrSuspectNotesEnd = v)
            .Text(14394, 7, "DS:383a StrNoSuspects", s => s.StrNoSuspects, (s, v) => s.StrNoSuspects = v)
            .Text(14401, 15, "DS:3841 StrCodedMessages", s => s.StrCodedMessages, (s, v) => s.StrCodedMessages = v)
            .Text(14416, 2, "DS:3850 StrCodedListStart", s => s.StrCodedListStart, (s, v) => s.StrCodedListStart = v)
            .Text(14418, 2, "DS:3852 StrCodedAfterName", s => s.StrCodedAfterName, (s, v) => s.StrCodedAfterName = v)
            .Text(14420, 6, "DS:3854 StrCodedEllipsis", s => s.StrCodedEllipsis, (s, v) => s.StrCodedEllipsis = v)
            .Text(14426, 3, "DS:385a StrCodedLineEnd", s => s.StrCodedLineEnd, (s, v) => s.StrCodedLineEnd = v)
            .Text(14429, 7, "DS:385d StrNoCodedMessages", s => s.StrNoCodedMessages, (s, v) => s.StrNoCodedMessages = v)
            .Int16(42532, "DS:a624 entry_mode", s => s.EntryMode, (s, v) => s.EntryMode = v)
            .Text(14003, 9, "DS:36b3 StrWireTaps", s => s.StrWireTaps, (s, v) => s.StrWireTaps = v)
            .Text(14013, 2, "DS:36bd StrTapSlash", s => s.StrTapSlash, (s, v) => s.StrTapSlash = v)
            .Text(14015, 6, "DS:36bf StrTapDots", s => s.StrTapDots, (s, v) => s.StrTapDots = v)
            .Text(14021, 3, "DS:36c5 StrTapPercent", s => s.StrTapPercent, (s, v) => s.StrTapPercent = v)
            .Text(14024, 7, "DS:36c8 StrNoWireTaps", s => s.StrNoWireTaps, (s, v) => s.StrNoWireTaps = v)
            .Bytes(21796, 16, "DS:5524 percent_text", s => s.PercentText.Bytes)
            // The campaign's own texts, its scenes' colour maps and the
            // bit count table.
            .Text(9791, 13, "DS:263f StrSurrenderScene", s => s.StrSurrenderScene, (s, v) => s.StrSurrenderScene = v)
            .Text(9813, 12, "DS:2655 StrWarningScene", s => s.StrWarningScene, (s, v) => s.StrWarningScene = v)
            .Text(9825, 14, "DS:2661 StrJailBreakIn", s => s.StrJailBreakIn, (s, v) => s.StrJailBreakIn = v)
            .Text(9839, 3, "DS:266f StrJailBreakCityEnd", s => s.StrJailBreakCityEnd, (s, v) => s.StrJailBreakCityEnd = v)
            .Text(9842, 14, "DS:2672 StrJailBreakAgentsFree", s => s.StrJailBreakAgentsFree, (s, v) => s.StrJailBreakAgentsFree = v)
            .Text(9856, 3, "DS:2680 StrJailBreakEnd", s => s.StrJailBreakEnd, (s, v) => s.StrJailBreakEnd = v)
            .Text(9859, 11, "DS:2683 StrEscapeScene", s => s.StrEscapeScene, (s, v) => s.StrEscapeScene = v)
            .Bytes(9804, 9, "DS:264c \"*grilled\"", s => s.GrilledProseKey.Bytes)
            .Bytes(9870, 8, "DS:268e \"*escape\"", s => s.EscapeProseKey.Bytes)
            .Bytes(5550, 16, "DS:15ae colour map of the capture scene", s => s.SurrenderColorMap)
            .Bytes(5758, 16, "DS:167e colour map of the jail-break scene", s => s.WarningColorMap)
            .Bytes(5534, 16, "DS:159e colour map of the escape scene", s => s.EscapeColorMap)
            .Int16(21740, "DS:54ec leaving_building", s => s.LeavingBuilding, (s, v) => s.LeavingBuilding = v)
            .Text(9306, 13, "DS:245a StrInterrogationScene", s => s.StrInterrogationScene, (s, v) => s.StrInterrogationScene = v)
            .Text(9319, 12, "DS:2467 StrYouAccuse", s => s.StrYouAccuse, (s, v) => s.StrYouAccuse = v)
            .Text(9331, 59, "DS:2473 StrAccuseRoles", s => s.StrAccuseRoles, (s, v) => s.StrAccuseRoles = v)
            .Text(9390, 4, "DS:24ae StrAccuseRoleEnd", s => s.StrAccuseRoleEnd, (s, v) => s.StrAccuseRoleEnd = v)
            .Text(9394, 30, "DS:24b2 StrNoEvidence", s => s.StrNoEvidence, (s, v) => s.StrNoEvidence = v)
            .Text(9424, 5, "DS:24d0 StrNoEvidenceHe", s => s.StrNoEvidenceHe, (s, v) => s.StrNoEvidenceHe = v)
            .Text(9429, 6, "DS:24d5 StrNoEvidenceShe", s => s.StrNoEvidenceShe, (s, v) => s.StrNoEvidenceShe = v)
            .Text(9435, 28, "DS:24db StrReleased", s => s.StrReleased, (s, v) => s.StrReleased = v)
            .Text(9488, 13, "DS:2510 StrYouAsk", s => s.StrYouAsk, (s, v) => s.StrYouAsk = v)
            .Text(9501, 50, "DS:251d StrConfesses", s => s.StrConfesses, (s, v) => s.StrConfesses = v)
            .Text(9551, 61, "DS:254f StrDoesNotRemember", s => s.StrDoesNotRemember, (s, v) => s.StrDoesNotRemember = v)
            .Text(9612, 67, "DS:258c StrMastermindBreaks", s => s.StrMastermindBreaks, (s, v) => s.StrMastermindBreaks = v)
            .Text(9679, 11, "DS:25cf StrJailScene", s => s.StrJailScene, (s, v) => s.StrJailScene = v)
            .Text(9690, 30, "DS:25da StrTakenToJail", s => s.StrTakenToJail, (s, v) => s.StrTakenToJail = v)
            .Text(9720, 13, "DS:25f8 StrBriefingScene", s => s.StrBriefingScene, (s, v) => s.StrBriefingScene = v)
            .Bytes(9463, 8, "DS:24f7 \"*inter1\"", s => s.ArrestProseKey.Bytes)
            .Bytes(9471, 9, "DS:24ff \"*doublea\"", s => s.DoubleAgentProseKey.Bytes)
            .Bytes(9480, 8, "DS:2508 \"*inter2\"", s => s.QuestionProseKey.Bytes)
            .Bytes(9733, 7, "DS:2605 \"*nice0\"", s => s.CaptureProseKey.Bytes)
            .Bytes(5662, 16, "DS:161e colour map of the interrogation", s => s.InterrogationColorMap)
            .Bytes(5742, 16, "DS:166e colour map of the jail", s => s.JailColorMap)
            .Bytes(5774, 16, "DS:168e colour map of the chief's scene", s => s.BriefingColorMap)
            .Bytes(11166, 32, "DS:2b9e bit_count_table", s => s.BitCount)
            // The minor strings of the clue pages.
            .Text(5858, 6, "DS:16e2 StrEllipsis", s => s.StrEllipsis, (s, v) => s.StrEllipsis = v)
            .Text(12611, 5, "DS:3143 StrClueTitle", s => s.StrClueTitle, (s, v) => s.StrClueTitle = v)
            .Text(12616, 10, "DS:3148 StrClueSource", s => s.StrClueSource, (s, v) => s.StrClueSource = v)
            .Text(12626, 2, "DS:3152 StrClueSlash", s => s.StrClueSlash, (s, v) => s.StrClueSlash = v)
            .Text(12628, 2, "DS:3154 StrClueSourceEnd", s => s.StrClueSourceEnd, (s, v) => s.StrClueSourceEnd = v)
            .Text(12630, 11, "DS:3156 StrClueMethod", s => s.StrClueMethod, (s, v) => s.StrClueMethod = v)
            .Text(12641, 16, "DS:3161 StrRelatedClues", s => s.StrRelatedClues, (s, v) => s.StrRelatedClues = v)
            .Text(12657, 2, "DS:3171 StrRelatedClueEnd", s => s.StrRelatedClueEnd, (s, v) => s.StrRelatedClueEnd = v)
            .Text(12659, 8, "DS:3173 StrNoRelatedClues", s => s.StrNoRelatedClues, (s, v) => s.StrNoRelatedClues = v)
            .Text(12738, 2, "DS:31c2 StrCluePeriod", s => s.StrCluePeriod, (s, v) => s.StrCluePeriod = v)
            // The mastermind's last hint.
            .Int16(33732, "DS:83c4 last_hint", s => s.LastHint, (s, v) => s.LastHint = v)
            // The city screen and its lists.
            .Text(14128, 16, "DS:3730 StrWhichCity", s => s.StrWhichCity, (s, v) => s.StrWhichCity = v)
            .Text(14144, 19, "DS:3740 StrCityKnownLocations", s => s.StrCityKnownLocations, (s, v) => s.StrCityKnownLocations = v)
            .Text(14163, 18, "DS:3753 StrUnknownBuilding", s => s.StrUnknownBuilding, (s, v) => s.StrUnknownBuilding = v)
            .Text(14181, 3, "DS:3765 StrCityListLine", s => s.StrCityListLine, (s, v) => s.StrCityListLine = v)
            .Text(14184, 6, "DS:3768 StrCityNone", s => s.StrCityNone, (s, v) => s.StrCityNone = v)
            .Text(14190, 12, "DS:376e StrCitySuspects", s => s.StrCitySuspects, (s, v) => s.StrCitySuspects = v)
            .Text(14202, 2, "DS:377a StrCitySuspectSlash", s => s.StrCitySuspectSlash, (s, v) => s.StrCitySuspectSlash = v)
            .Text(14204, 7, "DS:377c StrCitySuspectRole", s => s.StrCitySuspectRole, (s, v) => s.StrCitySuspectRole = v)
            .Text(14211, 4, "DS:3783 StrCitySuspectLineEnd", s => s.StrCitySuspectLineEnd, (s, v) => s.StrCitySuspectLineEnd = v)
            .Text(14221, 8, "DS:378d StrCityClues", s => s.StrCityClues, (s, v) => s.StrCityClues = v)
            .Text(14229, 2, "DS:3795 StrCityClueStart", s => s.StrCityClueStart, (s, v) => s.StrCityClueStart = v)
            .Text(14231, 2, "DS:3797 StrCityClueEnd", s => s.StrCityClueEnd, (s, v) => s.StrCityClueEnd = v)
            .Text(15630, 9, "DS:3d0e StrCluesArrested", s => s.StrCluesArrested, (s, v) => s.StrCluesArrested = v)
            .Text(15639, 7, "DS:3d17 StrCluesTurned", s => s.StrCluesTurned, (s, v) => s.StrCluesTurned = v)
            .Text(15646, 6, "DS:3d1e StrCluesHeading", s => s.StrCluesHeading, (s, v) => s.StrCluesHeading = v)
            .Text(15662, 5, "DS:3d2e StrClueDetailTitle", s => s.StrClueDetailTitle, (s, v) => s.StrClueDetailTitle = v)
            .Text(15667, 10, "DS:3d33 StrClueDetailSource", s => s.StrClueDetailSource, (s, v) => s.StrClueDetailSource = v)
            .Text(15677, 2, "DS:3d3d StrClueDetailSlash", s => s.StrClueDetailSlash, (s, v) => s.StrClueDetailSlash = v)
            .Text(15679, 2, "DS:3d3f StrClueDetailSourceEnd", s => s.StrClueDetailSourceEnd, (s, v) => s.StrClueDetailSourceEnd = v)
            .Text(15681, 2, "DS:3d41 StrClueDetailEnd", s => s.StrClueDetailEnd, (s, v) => s.StrClueDetailEnd = v)
            .Text(15683, 9, "DS:3d43 StrClueDetailArrested", s => s.StrClueDetailArrested, (s, v) => s.StrClueDetailArrested = v)
            .Text(15692, 10, "DS:3d4c StrClueDetailInHiding", s => s.StrClueDetailInHiding, (s, v) => s.StrClueDetailInHiding = v)
            .Text(15702, 8, "DS:3d56 StrClueDetailTurned", s => s.StrClueDetailTurned, (s, v) => s.StrClueDetailTurned = v)
            .Int16Array(15652, 4, "DS:3d24 row_colours", s => s.RowColours)
            .Int16(15660, "DS:3d2c clue_list_selection", s => s.ClueListSelection, (s, v) => s.ClueListSelection = v)
            // The chief's briefing when the object was found.
            .Text(9214, 13, "DS:23fe StrInfiltrationBriefingScene", s => s.StrInfiltrationBriefingScene, (s, v) => s.StrInfiltrationBriefingScene = v)
            .Text(9227, 29, "DS:240b StrFoundObject", s => s.StrFoundObject, (s, v) => s.StrFoundObject = v)
            .Text(9256, 50, "DS:2428 StrFoundObjectEnd", s => s.StrFoundObjectEnd, (s, v) => s.StrFoundObjectEnd = v)
            .Int16(37870, "DS:93ee pic", s => s.Pic, (s, v) => s.Pic = v)
            .Text(12975, 12, "DS:32af received message", s => s.MessageText.ReceivedFrom, (s, v) => s.MessageText.ReceivedFrom = v)
            .Text(12987, 12, "DS:32bb sent message", s => s.MessageText.SentTo, (s, v) => s.MessageText.SentTo = v)
            .Text(12999, 2, "DS:32c7 \" \"", s => s.MessageText.BeforeName, (s, v) => s.MessageText.BeforeName = v)
            .Text(13001, 9, "DS:32c9 \" someone\"", s => s.MessageText.Someone, (s, v) => s.MessageText.Someone = v)
            .Text(13010, 9, "DS:32d2 \" of the \"", s => s.MessageText.OfThe, (s, v) => s.MessageText.OfThe = v)
            .Text(13019, 5, "DS:32db \" in \"", s => s.MessageText.In, (s, v) => s.MessageText.In = v)
            .Text(13024, 5, "DS:32e0 \" on \"", s => s.MessageText.On, (s, v) => s.MessageText.On = v)
            .Text(13029, 2, "DS:32e5 \" \"", s => s.MessageText.BeforeDay, (s, v) => s.MessageText.BeforeDay = v)
            .Text(13031, 2, "DS:32e7 \".\"", s => s.MessageText.End, (s, v) => s.MessageText.End = v)
            // The three page descriptors, and the pointers that each name
            // one of them.
            .Part(5206, "DS:1456 RpPicX", RasterPortLayout.Layout, s => s.RpPicX)
            .Pointer(5224, "DS:1468 RpPic",
                s => s.RpPic,
                (s, v) => s.RpPic = v,
                (5206, s => s.RpPicX),
                (5226, s => s.RpBackX),
                (17244, s => s.Rp1X))
            .Part(5226, "DS:146a RpBackX", RasterPortLayout.Layout, s => s.RpBackX)
            .Pointer(5244, "DS:147c RpBack",
                s => s.RpBack,
                (s, v) => s.RpBack = v,
                (5226, s => s.RpBackX),
                (5206, s => s.RpPicX),
                (17244, s => s.Rp1X))
            .Part(17244, "DS:435c Rp1X", RasterPortLayout.Layout, s => s.Rp1X)
            .Pointer(17262, "DS:436e Rp1",
                s => s.Rp1,
                (s, v) => s.Rp1 = v,
                (17244, s => s.Rp1X),
                (5226, s => s.RpBackX),
                (5206, s => s.RpPicX))
            // The sprite array, held in the image register, and the two
            // integers describing it.
            .ImageArray(38556, 120, "DS:969c sprite", s => s.Sprite, s => s.Images)
            .Int16(38554, "DS:969a Mindex", s => s.Mindex, (s, v) => s.Mindex = v)
            .Int16Array(43440, 32, "DS:a9b0 Mitem", s => s.Mitem);

        // The month names.
        TextTable(layout, 11198, "DS:2bbe month_names", MonthTexts, s => s.MonthNames);

        // The first-name tables, one of 64 names per sex, then the surnames.
        for (int sex = 0; sex < 2; sex++)
        {
            // C# keeps a single `sex` variable for the whole for loop. A lambda that captured it
            // directly would read 2 once the loop had ended, and would then index FirstNames[2].
            // The copy gives each table's selector its own fixed value.
            int table = sex;
            // Each table spans 128 bytes, which is 64 names at 2 bytes each, so sex 0 begins at
            // 7210 and sex 1 at 7338. The slice takes names 0–63 for sex 0 and 64–127 for sex 1,
            // so FirstNameTexts needs at least 128 entries or the range fails.
            TextTable(layout, 7210 + 128 * sex, $"DS:1c2a first_name_table[{sex}]",
                FirstNameTexts[(64 * table)..(64 * (table + 1))], st => st.FirstNames[table]);
        }
        // The surname table begins at 7466 = 7210 + 2 × 128, directly after the second first-name
        // table.
        TextTable(layout, 7466, "DS:1d2a surname_table", SurnameTexts, s => s.Surnames);

        // The text variables' names and the buffers their values are drawn
        // into.
        TextTable(layout, 14864, "DS:3a10 text_var_names",
            new[]{(14574, 8), (14582, 8), (14590, 8), (14598, 8), (14606, 8), (14614, 8), (14622, 8)},
            s => s.VariableNames);
        // The value buffers start at 14630 and follow one another 52, then 26, 26, 26, 26 and 26
        // bytes apart, and the last one runs up to the names table at 14864. A size in
        // VariableValueSizes larger than the gap to the next start would reach into the next
        // buffer. The pointer table itself holds 7 × 2 = 14 bytes from 14878.
        BufferTable(layout, 14878, "DS:3a1e text_var_values",
            new[]{14630, 14682, 14708, 14734, 14760, 14786, 14812},
            CampaignState.VariableValueSizes, s => s.VariableValues);
        // The activity phrases, the clue sources and the clue variables'
        // names.
        TextTable(layout, 11070, "DS:2b3e activity_phrase_table", ActivityPhraseTexts,
            s => s.ActivityPhrases);
        // This table starts 14 bytes below the clue variables' names at 12682, so whatever
        // ClueSourceTexts maps here has to fit in that space.
        TextTable(layout, 12668, "DS:317c clue_phrase_table", ClueSourceTexts, s => s.ClueSources);
        // The five names occupy 5 + 6 + 5 + 6 + 6 = 28 bytes from 12682 and end at 12710, where
        // the clue-code tag template begins. Their table of 5 × 2 bytes from 12728 ends at 12738,
        // StrCluePeriod.
        TextTable(layout, 12728, "DS:31b8 clue_var_names",
            new[]{(12682, 5), (12687, 6), (12693, 5), (12698, 6), (12704, 6)},
            s => s.ClueVariableNames);

        // The rank names.
        TextTable(layout, 12322, "DS:3022 rank_name_table",
            new[]{(11592, 8), (11600, 10), (11610, 11), (11621, 6), (11627, 10), (11637, 14), (11651, 13), (11664, 11)},
            s => s.Dossier.RankNames);
        // The five alertness texts.
        for (int n = 0; n < 5; n++)
        {
            // This is the per-iteration copy again. Every selector reads Alertness[index] only
            // when the state is read or written, which is long after the loop.
            int index = n;
            // AlertTexts must hold at least five (address, size) pairs. The loop reads entries 0–4
            // and fails on a shorter table.
            var (address, size) = AlertTexts[index];
            // The label is built with the x4 format, four lowercase hex digits, so it reads like
            // the hand-written labels. For example, an address of 12345 gives "DS:3039".
            layout.Text(address, size, $"DS:{address:x4} alertness {index}",
                s => s.Knowledge.Alertness[index], (s, v) => s.Knowledge.Alertness[index] = v);
        }
        // The clue labels, eight tables of eight.
        for (int k = 0; k < 8; k++)
        {
            // This is the same per-iteration copy as for the first-name tables. Without it, every
            // selector would read kind as 8 after the loop.
            int kind = k;
            // Each label table is 8 entries × 2 bytes = 16 bytes, so table 7 starts at 12354 + 112
            // = 12466. The slice takes texts 8·kind to 8·kind + 7, so ClueLabelTexts needs at
            // least 64 entries.
            TextTable(layout, 12354 + 16 * kind, $"DS:3042 clue_label_table[{kind}]",
                ClueLabelTexts[(8 * kind)..(8 * kind + 8)], s => s.ClueLabels[kind]);
        }

        // Adds LibraryLayout's game entries to the same layout. It receives no selector that
        // narrows the state, unlike the DossierLayout and PanEngineLayout calls. It runs after
        // every entry registered above and before the save-file group below.
        LibraryLayout.AddGame(layout);
        // Hands DossierLayout the layout together with a selector for s.DossierTexts, so the
        // dossier entries it adds reach the state through that member. This is a different member
        // from s.Dossier, which the Dossier.* strings and RankNames above select directly.
        DossierLayout.AddGame(layout, s => s.DossierTexts);

        // The save file's name and handle, and what the plot has settled.
        layout.Text(16800, 8, "DS:41a0 \"env.sve\"", s => s.StrEnvSve, (s, v) => s.StrEnvSve = v)
            .Int16(21954, "DS:55c2 save_mem_offset", s => s.SaveMemOffset, (s, v) => s.SaveMemOffset = v)
            .Int16(21956, "DS:55c4 save_handle", s => s.SaveHandle, (s, v) => s.SaveHandle = v)
            .Int16(36572, "DS:8edc TheCity1", s => s.TheCity1, (s, v) => s.TheCity1 = v)
            .Int16(36574, "DS:8ede TheCity2", s => s.TheCity2, (s, v) => s.TheCity2 = v)
            .Int16(38538, "DS:968a TheSeed", s => s.TheSeed, (s, v) => s.TheSeed = v)
            .Int16(38548, "DS:9694 TheOrg1", s => s.TheOrg1, (s, v) => s.TheOrg1 = v)
            .Int16(38552, "DS:9698 TheOrg2", s => s.TheOrg2, (s, v) => s.TheOrg2 = v)
            .Int16(40880, "DS:9fb0 skills", s => s.Skills, (s, v) => s.Skills = v)
            .Int16(42600, "DS:a668 InterPol", s => s.InterPol, (s, v) => s.InterPol = v)
            .Int16(43118, "DS:a86e MacGuffin", s => s.MacGuffin, (s, v) => s.MacGuffin = v);

        // PanEngineLayout gets the layout and a selector for s.Pan, so its entries reach the state
        // through that member, just as the dossier entries go through DossierTexts.
        PanEngineLayout.AddGame(layout, s => s.Pan);
        // AddPlaces, AddBuildings and AddSaveScreens each take only the shared layout and add
        // their own groups of entries after the pan engine's, so they see every entry registered
        // so far.
        AddPlaces(layout);
        AddBuildings(layout);
        AddSaveScreens(layout);

        // Returns the instance created at the start of Build, now holding every entry above and
        // those the helper calls added. A second call to Build creates and fills a separate layout
        // rather than extending this one.
        return layout;
    }
}
