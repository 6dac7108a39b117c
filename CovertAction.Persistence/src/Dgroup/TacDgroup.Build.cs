/*
 * Builds the byte map of the TAC data group for RaidState. A single private static method creates
 * a StateLayout named "TAC DGROUP" and binds raid fields, arrays, texts, record tables, raster
 * ports and port pointers to fixed byte offsets. Each entry is labelled "DS:" plus its offset as
 * four hex digits and a name. Helpers on this partial class (Records, TextTable, AddDossierTexts)
 * and on LibraryLayout and CampaignCopyLayout add more entries to the same layout object, and
 * CampaignCopyLayout.AddTac supplies the value returned. Entries are grouped by topic rather than
 * sorted by offset, so byte neighbours are often registered far apart.
 */
using CovertAction.Core.Graphics;
using CovertAction.Core.Raid;
using CovertAction.Core.Records;
using CovertAction.Persistence.Layout;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// The TAC save image: binds each member of <see cref="RaidState"/> to its byte
/// offset in the data group, so the layout can read and write the raid's state.
/// </summary>
public static partial class TacDgroup
{
    /// <summary>
    /// Every call below passes a literal absolute offset instead of one computed from the previous
    /// entry. Changing a record size or count therefore moves nothing else, and any neighbour it
    /// would now overlap has to be edited by hand. The label prefix is the hex form of the offset:
    /// 1638 gives 0x0666, matching "DS:0666 MoveX".
    /// </summary>
    private static StateLayout<RaidState> Build()
    {
        // All registrations go to this one object. The chained statements depend on each Int16,
        // Text, Part, Pointer and similar call returning the layout so the next call can continue
        // the chain.
        var layout = new StateLayout<RaidState>("TAC DGROUP");

        /* ── room and object types, movement tables ── */
        Records<RoomType>(layout, 178, RoomTypeSize, 10, "rms",
            RoomTypeLayout, s => s.Rms);
        // The object-type table starts at 398, which leaves 220 bytes after the ten room-type
        // records that start at 178. Its 62 records are followed by the movement tables at 1638,
        // so changing ObjectTypeSize or the count must keep the table below that offset.
        Records<ObjectType>(layout, 398, ObjectTypeSize, 62, "ob",
            ObjectTypeLayout, s => s.Ob);

        // The six movement tables are packed back to back as 16-bit arrays. The four 9-entry
        // tables take 18 bytes each: 1638 + 18 = 1656, 1656 + 18 = 1674, and so on up to 1710. The
        // two 5-entry tables take 10 bytes each, 1710 + 10 = 1720 and 1720 + 10 = 1730, which is
        // exactly where the first raster port begins. Each port below then spans 18 bytes and is
        // followed by its 2-byte pointer: 1730 → 1748 → 1750, and the last pointer ends at 1790,
        // where the person records start.
        layout.Int16Array(1638, 9, "DS:0666 MoveX", s => s.MoveX)
            .Int16Array(1656, 9, "DS:0678 MoveY", s => s.MoveY)
            .Int16Array(1674, 9, "DS:068a Move8X", s => s.Move8X)
            .Int16Array(1692, 9, "DS:069c Move8Y", s => s.Move8Y)
            .Int16Array(1710, 5, "DS:06ae Mve4X", s => s.Mve4X)
            .Int16Array(1720, 5, "DS:06b8 Mve4Y", s => s.Mve4Y);

        /* The raster ports and the pointers that refer to them. */
        layout.Part(1730, "DS:06c2 tile sheet port", RasterPortLayout.Layout, s => s.RpSpriteX)
            .Pointer(1748, "DS:06d4 RpSprite", s => s.RpSprite,
                (s, v) => s.RpSprite = v,
                [(1730, s => s.RpSpriteX)])
            .Part(1750, "DS:06d6 people picture port", RasterPortLayout.Layout, s => s.RpGuysX)
            .Pointer(1768, "DS:06e8 RpGuys", s => s.RpGuys,
                (s, v) => s.RpGuys = v,
                [(1750, s => s.RpGuysX)])
            .Part(1770, "DS:06ea saved screen port", RasterPortLayout.Layout, s => s.SavedScreenX)
            .Pointer(1788, "DS:06fc saved_screen", s => s.SavedScreen,
                (s, v) => s.SavedScreen = v,
                [(1770, s => s.SavedScreenX)]);

        /* ── the person records ── */
        Records<Core.Records.Person>(layout, 1790, CampaignLayouts.PersonSize, 64, "ps",
            CampaignLayouts.Person, s => s.Ps);

        /* ── back buffer port and raid texts ── */
        layout.Part(6868, "DS:1ad4 RpBackX", RasterPortLayout.Layout, s => s.RpBackX)
            .Pointer(6886, "DS:1ae6 RpBack", s => s.RpBack,
                (s, v) => s.RpBack = v,
                [(6868, s => s.RpBackX), (14238, s => s.Rp1X)])
            .Text(7559, 4, "DS:1d87 \"GAS\"", s => s.StrGas, (s, v) => s.StrGas = v)
            .Text(7563, 9, "DS:1d8b \"Disguise\"", s => s.StrDisguise, (s, v) => s.StrDisguise = v)
            .Int16(7114, "DS:1bca building_kind_mask", s => s.BuildingKindMask, (s, v) => s.BuildingKindMask = v)
            .Int16(7234, "DS:1c42 player_facing", s => s.PlayerFacing, (s, v) => s.PlayerFacing = v)
            .Bytes(8176, 16, "DS:1ff0 wall_tile_table", s => s.WallTileTable)
            .Int16(8242, "DS:2032 alert_cached_room", s => s.AlertCachedRoom,
                (s, v) => s.AlertCachedRoom = v)
            .Chars(13900, 8, "DS:364c clock_text", s => s.ClockText);

        /* ── second raster port and guard state ── */
        layout.Part(14238, "DS:379e Rp1X", RasterPortLayout.Layout, s => s.Rp1X)
            .Pointer(14256, "DS:37b0 Rp1", s => s.Rp1,
                (s, v) => s.Rp1 = v,
                [
                    (14238, s => s.Rp1X),
                    (6868, s => s.RpBackX)
                ])
            .UInt32(16422, "DS:4026 holdrand", s => s.Random.State, (s, v) => s.Random.State = v)
            .Int16(17162, "DS:430a bodies_here", s => s.BodiesHere, (s, v) => s.BodiesHere = v)
            .Int16Array(17236, 24, "DS:4354 room_door_count", s => s.RoomDoorCount);

        /* path distance grids -- nine 1280-byte grids */
        for (int i = 0; i < 9; i++)
        {
            // A C# for loop keeps one shared variable for all passes, so the lambda below needs
            // its own copy of the index. Without it, every grid accessor would read PathDist[9]
            // once the loop had finished.
            int n = i;
            // The grids are laid out end to end, 1280 bytes apart. For example, n = 2 gives 17294
            // + 2560 = 19854, which formats as "DS:4d8e path_dist[2]". The ninth grid, n = 8,
            // starts at 27534 and ends at 28814, the offset of last_search_frame.
            int o = 17294 + 1280 * n;
            // This binds the raw bytes of each grid to the matching PathDist slot. Only a getter
            // is given, so the loader fills the array that PathDist[n] returns rather than
            // assigning a new one. The same 1280-byte size is used for cell_map, room_at_cell and
            // wall_flags.
            layout.Bytes(o, 1280, $"DS:{o:x4} path_dist[{n}]",
                s => s.PathDist[n]);
        }
        // Txt fills 36314 up to 37337, so it ends just before alarm_guards_prev at 37338.
        layout.Int16(36304, "DS:8dd0 shared_alert", s => s.SharedAlert, (s, v) => s.SharedAlert = v)
            .Bytes(36314, 1024, "DS:8dda Txt", s => s.MessageText.Bytes)
            .Flag(37340, "DS:91dc Disguised", s => s.Disguised, (s, v) => s.Disguised = v)
            .Flag(37342, "DS:91de Night", s => s.Night, (s, v) => s.Night = v)
            .Int16(37344, "DS:91e0 Diff", s => s.Diff, (s, v) => s.Diff = v)
            .Int16(37352, "DS:91e8 Gtime", s => s.Gtime, (s, v) => s.Gtime = v)
            .Int16(37354, "DS:91ea Eseen", s => s.Eseen, (s, v) => s.Eseen = v)
            .Bytes(37358, 1280, "DS:91ee cell_map", s => s.CellMap)
            .Int16(38638, "DS:96ee Guard", s => s.Guard, (s, v) => s.Guard = v)
            .Int16(38644, "DS:96f4 fire_timer", s => s.FireTimer, (s, v) => s.FireTimer = v)
            .Int16(39782, "DS:9b66 random_seed", s => s.RandomSeed, (s, v) => s.RandomSeed = v);

        /* ── the 5-byte door record (Door type = DoorLayout) ── */
        Records<Door>(layout, 38648, DoorSize, 96, "dr", DoorLayout, s => s.Dr);

        // The two alert-cell coordinates sit 34 bytes apart. PhotosTaken at 41016 comes just
        // before alert_cell_x, and the 15-entry item_icons image array at 41020 lies between the
        // two coordinates, but both of those are registered in other groups.
        layout.Int16(41018, "DS:a03a alert_cell_x", s => s.AlertCellX, (s, v) => s.AlertCellX = v)
            .Int16(41052, "DS:a05c alert_cell_y", s => s.AlertCellY, (s, v) => s.AlertCellY = v);

        /* ── the 24 room records (Room type = RoomLayout) ── */
        Records<Core.Raid.Room>(layout, 41054, RoomSize, 24,
            "rm", RoomLayout, s => s.Rm);

        // This group mixes offsets from 41016 to 51310 in no sorted order. room_last_visit and
        // exit_dist each have 24 entries, the same count as the room records registered just above
        // and as room_door_count, so changing the room count affects all of these arrays. Cx, Cy,
        // front_cell_x and front_cell_y are interleaved with the 1280-byte room_at_cell grid at
        // 46090, which ends at 47370, two bytes before front_cell_y.
        layout.Int16(41016, "DS:a038 PhotosTaken", s => s.PhotosTaken, (s, v) => s.PhotosTaken = v)
            .Int16Array(41390, 24, "DS:a1ae room_last_visit", s => s.RoomLastVisit)
            .Int16(41444, "DS:a1e4 GameMode", s => s.GameMode, (s, v) => s.GameMode = v)
            .Int16(43244, "DS:a8ec Rtime", s => s.Rtime, (s, v) => s.Rtime = v)
            .Int16(46072, "DS:b3f8 guard_sees", s => s.GuardSees, (s, v) => s.GuardSees = v)
            .Int16(46074, "DS:b3fa nroom", s => s.Nroom, (s, v) => s.Nroom = v)
            .Int16(46076, "DS:b3fc Cx", s => s.Cx, (s, v) => s.Cx = v)
            .Int16(46086, "DS:b406 front_cell_x", s => s.FrontCellX, (s, v) => s.FrontCellX = v)
            .Int16(46088, "DS:b408 Cy", s => s.Cy, (s, v) => s.Cy = v)
            .Bytes(46090, 1280, "DS:b40a room_at_cell", s => s.RoomAtCell)
            .Int16(47372, "DS:b90c front_cell_y", s => s.FrontCellY, (s, v) => s.FrontCellY = v)
            .Int16(47378, "DS:b912 MacGuff", s => s.MacGuff, (s, v) => s.MacGuff = v)
            .Int16Array(47386, 24, "DS:b91a exit_dist", s => s.ExitDist)
            .Flag(47968, "DS:bb60 running", s => s.Running, (s, v) => s.Running = v)
            .Flag(47978, "DS:bb6a MacHere", s => s.MacHere, (s, v) => s.MacHere = v)
            .Int16(47984, "DS:bb70 cover_bits", s => s.CoverBits, (s, v) => s.CoverBits = v)
            .Int16(47986, "DS:bb72 Px", s => s.Px, (s, v) => s.Px = v)
            .Int16(47996, "DS:bb7c Py", s => s.Py, (s, v) => s.Py = v)
            .Int16(48604, "DS:bddc Who", s => s.Who, (s, v) => s.Who = v)
            .Int16(48606, "DS:bdde InRoom", s => s.InRoom, (s, v) => s.InRoom = v)
            .Int16(51310, "DS:c86e ToRoom", s => s.ToRoom, (s, v) => s.ToRoom = v);

        /* ── the nine guard records (BadGuy type = BadGuyLayout) ── */
        Records<BadGuy>(layout, 51312, BadGuySize, 9, "bg", BadGuyLayout, s => s.Bg);

        /* the four MacGuffin records */
        Records<Core.Records.MacGuffins>(layout, 51614, CampaignLayouts.MacGuffinsSize, 4,
            "mc", CampaignLayouts.MacGuffins, s => s.Mc);

        /* ── palette sets ── */
        for (int i = 0; i < 5; i++)
        {
            // Per-pass copy of the loop index. Without it, each palette accessor would capture the
            // shared loop variable and read PaletteSets[5] after the loop ends.
            int n = i;
            // The five 17-byte palette sets are contiguous: n = 0 through 4 gives 7118, 7135,
            // 7152, 7169 and 7186. The last set ends at 7118 + 5 × 17 = 7203, just before page
            // buffer at 7204. The first start lies two bytes past the end of building_kind_mask at
            // 7114.
            int o = 7118 + 17 * n;
            // Each set is a getter-only byte range on PaletteSets[n], labelled with its own hex
            // offset. For example, n = 4 gives "DS:1c12 palette_sets[4]".
            layout.Bytes(o, 17, $"DS:{o:x4} palette_sets[{n}]",
                s => s.PaletteSets[n]);
        }

        /* ── item/icon grids ── */
        Records<Core.Raid.EquipNeighbour>(layout, 8448, NeighbourSize, 12,
            "equip_neighbour", NeighbourLayout, s => s.EquipNeighbours);
        // The equipment point and area tables are interleaved in memory differently from how they
        // are registered here. Icon positions start at 8544, the ammo bar at 8576, round icons at
        // 8588 and source areas at 8596, while the ammo bar and round icon tables are registered
        // last. The 32 bytes between 8544 and 8576 hold the eight icon positions.
        Records<ScreenPoint>(layout, 8544, PointSize, 8, "equip_icon_pos",
            PointLayout, s => s.EquipIconPos);
        // The fifteen source areas run from 8596 to 8716, where the twelve equip_rect areas begin;
        // that is 120 bytes for fifteen records. Keep AreaSize consistent with that span when
        // editing either table.
        Records<ScreenArea>(layout, 8596, AreaSize, 15, "equip_src_rect",
            AreaLayout, s => s.EquipSourceAreas);
        // The equipment areas use the same AreaLayout as the source areas above and are read into
        // their own EquipAreas array.
        Records<ScreenArea>(layout, 8716, AreaSize, 12, "equip_rect",
            AreaLayout, s => s.EquipAreas);
        // The three ammo bar points, 8576 to 8588, are followed directly by the two round icon
        // points, 8588 to 8596. Those ranges close the gap between the icon positions and the
        // source areas.
        Records<ScreenPoint>(layout, 8576, PointSize, 3, "ammo_bar_pos",
            PointLayout, s => s.AmmoBarPos);
        // The round icon table ends at the start of equip_src_rect. Growing it past two points
        // would overlap the first source area unless that offset is moved too.
        Records<ScreenPoint>(layout, 8588, PointSize, 2, "round_icon_pos",
            PointLayout, s => s.RoundIconPos);

        /* ── thrown-grenade table (Grenade type = GrenadeLayout) ── */
        Records<Grenade>(layout, 40312, GrenadeSize, 16, "gr", GrenadeLayout,
            s => s.Gr);

        /* ── inventory ── */
        layout.Int16(36310, "DS:8dd6 Clips", s => s.Clips, (s, v) => s.Clips = v)
            .Flag(36312, "DS:8dd8 palette_dirty", s => s.PaletteDirty, (s, v) => s.PaletteDirty = v)
            .Int16(38646, "DS:96f6 Bullets", s => s.Bullets, (s, v) => s.Bullets = v)
            .Int16(39794, "DS:9b72 Equip", s => s.Equip, (s, v) => s.Equip = v)
            .Int16(40310, "DS:9d76 Gtype", s => s.Gtype, (s, v) => s.Gtype = v)
            .ImageArray(41020, 15, "DS:a03c item_icons", s => s.ItemIcons,
                s => s.Images);

        /* ── grenades, bugs and image handles ── */
        layout.Int16(43240, "DS:a8e8 throw_timer", s => s.ThrowTimer, (s, v) => s.ThrowTimer = v)
            .Int16Array(47436, 3, "DS:b94c Grenades", s => s.Grenades)
            .ImageArray(48012, 120, "DS:bb8c icon_handles", s => s.IconHandles,
                s => s.Images)
            .Int16(47982, "DS:bb6e Bugs", s => s.Bugs, (s, v) => s.Bugs = v)
            .ImageArray(48252, 176, "DS:bc7c sprite_handles", s => s.SpriteHandles,
                s => s.Images);

        /* ── player world position and password ── */
        layout.Int16(50682, "DS:c5fa BaseX", s => s.BaseX, (s, v) => s.BaseX = v)
            .Int16(50690, "DS:c602 BaseY", s => s.BaseY, (s, v) => s.BaseY = v)
            .Text(51270, 38, "DS:c846 password_word", s => s.PasswordWord, (s, v) => s.PasswordWord = v)
            .Chars(51596, 12, "DS:c98c password_mask", s => s.PasswordMask);

        /* ── sheet names and menu texts ── */
        layout.Text(8009, 9, "DS:1f49 text_dta_name", s => s.TextDtaName, (s, v) => s.TextDtaName = v)
            .Int16(7204, "DS:1c24 page buffer", s => s.PageBuffer, (s, v) => s.PageBuffer = v)
            .Int16(47970, "DS:bb62 hour", s => s.Hour, (s, v) => s.Hour = v)
            .Text(116, 11, "DS:0074 balloon sheet name", s => s.BalloonSheetName, (s, v) => s.BalloonSheetName = v)
            .Text(127, 10, "DS:007f status bar name", s => s.GuardSheetName, (s, v) => s.GuardSheetName = v)
            .Text(137, 10, "DS:0089 ambush status bar name", s => s.AmbushGuardSheetName, (s, v) => s.AmbushGuardSheetName = v)
            .Text(147, 11, "DS:0093 raid screen name (female)", s => s.RaidScreenFemaleName, (s, v) => s.RaidScreenFemaleName = v)
            .Text(158, 12, "DS:009e raid screen name (male)", s => s.RaidScreenMaleName, (s, v) => s.RaidScreenMaleName = v)
            .Text(12044, 11, "DS:2f0c women's faces sheet name", s => s.FacesWomenName, (s, v) => s.FacesWomenName = v)
            .Text(12055, 10, "DS:2f17 men's faces sheet name", s => s.FacesMenName, (s, v) => s.FacesMenName = v)
            .Text(8199, 13, "DS:2007 sprites sheet name (female)", s => s.SpritesFemaleName, (s, v) => s.SpritesFemaleName = v)
            .Text(8212, 12, "DS:2014 sprites sheet name (male)", s => s.SpritesMaleName, (s, v) => s.SpritesMaleName = v)
            .Text(8405, 11, "DS:20d5 equipment sheet name", s => s.EquipmentSheetName, (s, v) => s.EquipmentSheetName = v)
            .Text(7207, 16, "DS:1c27 \"Which door?\" menu title", s => s.StrWhichDoor, (s, v) => s.StrWhichDoor = v)
            .Text(7223, 7, "DS:1c37 \"Door #\"", s => s.StrDoorNumber, (s, v) => s.StrDoorNumber = v)
            .Text(7230, 3, "DS:1c3e door line end", s => s.StrDoorLineEnd, (s, v) => s.StrDoorLineEnd = v)
            .Text(8028, 11, "DS:1f5c password dots", s => s.PasswordDots, (s, v) => s.PasswordDots = v)
            .Int16(52140, "DS:cbac Wounds", s => s.Wounds, (s, v) => s.Wounds = v)
            .Int16(52146, "DS:cbb2 sound_mode", s => s.SoundMode, (s, v) => s.SoundMode = v)
            .Int16(52150, "DS:cbb6 sound_variant", s => s.SoundVariant, (s, v) => s.SoundVariant = v);

        /* ── runtime library images ── */
        LibraryLayout.AddTac(layout);

        /* ── campaign records ── */
        Records<City>(layout, 40472, CampaignLayouts.CitySize, 16, "ct",
            CampaignLayouts.City, s => s.Ct);
        // The sixteen org records begin at 50692, directly after the two-byte BaseY at 50690. The
        // city table at 40472 uses the same count of 16 but a separate CampaignLayouts record
        // layout.
        Records<Org>(layout, 50692, CampaignLayouts.OrgSize, 16, "org",
            CampaignLayouts.Org, s => s.Org);

        /* ── message / result text regions ── */
        layout.Text(7313, 46, "DS:1c91 trap menu", s => s.StrSetTrap, (s, v) => s.StrSetTrap = v)
            .Text(7513, 9, "DS:1d59 \" bugged.\"", s => s.StrBugged, (s, v) => s.StrBugged = v)
            .Text(7522, 21, "DS:1d62 \"Room already bugged.\"", s => s.StrRoomAlreadyBugged, (s, v) => s.StrRoomAlreadyBugged = v)
            .Text(7543, 16, "DS:1d77 \"Nothing to bug.\"", s => s.StrNothingToBug, (s, v) => s.StrNothingToBug = v)
            .Text(7572, 39, "DS:1d94 gas end text", s => s.StrOvercomeByGas, (s, v) => s.StrOvercomeByGas = v)
            .Text(7611, 51, "DS:1dbb wounds end text", s => s.StrOvercomeByWounds, (s, v) => s.StrOvercomeByWounds = v)
            .Text(7662, 57, "DS:1dee prisoner end text", s => s.StrPrisonerReleased, (s, v) => s.StrPrisonerReleased = v)
            .Text(7719, 42, "DS:1e27 enemies end text", s => s.StrEnemiesEliminated, (s, v) => s.StrEnemiesEliminated = v)
            .Text(7761, 39, "DS:1e51 slip-out end text", s => s.StrSlipOut, (s, v) => s.StrSlipOut = v)
            .Int16(51686, "DS:c9e6 result_value", s => s.ResultValue, (s, v) => s.ResultValue = v)
            .Int16(43242, "DS:a8ea BugsPlanted", s => s.BugsPlanted, (s, v) => s.BugsPlanted = v)
            .Int16(47960, "DS:bb58 BugVal", s => s.BugVal, (s, v) => s.BugVal = v)
            .Int16Array(8224, 9, "DS:2020 dir_from_signs", s => s.DirFromSigns);

        /* ── guard movement state ── */
        layout.Int16(17204, "DS:4334 willy", s => s.Willy, (s, v) => s.Willy = v)
            .Int16(17206, "DS:4336 willyW", s => s.WillyW, (s, v) => s.WillyW = v)
            .Int16(17208, "DS:4338 willyX", s => s.WillyX, (s, v) => s.WillyX = v)
            .Int16(28814, "DS:708e last_search_frame", s => s.LastSearchFrame, (s, v) => s.LastSearchFrame = v)
            .Int16(37338, "DS:91da alarm_guards_prev", s => s.AlarmGuardsPrev, (s, v) => s.AlarmGuardsPrev = v)
            .Int16(38640, "DS:96f0 alarm_guards", s => s.AlarmGuards, (s, v) => s.AlarmGuards = v)
            .Int16(41438, "DS:a1de open_door_count", s => s.OpenDoorCount, (s, v) => s.OpenDoorCount = v)
            .Int16(46068, "DS:b3f4 max_seen", s => s.MaxSeen, (s, v) => s.MaxSeen = v)
            .Flag(46082, "DS:b402 guard_in_room", s => s.GuardInRoom, (s, v) => s.GuardInRoom = v)
            .Int16(48002, "DS:bb82 disguise_stare", s => s.DisguiseStare, (s, v) => s.DisguiseStare = v)
            .Int16(52138, "DS:cbaa guards_not_gone", s => s.GuardsNotGone, (s, v) => s.GuardsNotGone = v)
            .Int16Array(52156, 16, "DS:cbbc active", s => s.Active)
            .Int16(53058, "DS:cf42 diff", s => s.CampaignDiff, (s, v) => s.CampaignDiff = v)
            .Flag(53060, "DS:cf44 player_acted", s => s.PlayerActed, (s, v) => s.PlayerActed = v);

        // The 1280-byte wall_flags grid runs from 53130 to 54410, ending exactly where AtLoc is
        // stored. guards_left sits in the two bytes just before the grid.
        layout.Int16(52152, "DS:cbb8 Alarm", s => s.Alarm, (s, v) => s.Alarm = v)
            .Int16(53062, "DS:cf46 ndoor", s => s.Ndoor, (s, v) => s.Ndoor = v)
            .Int16(53128, "DS:cf88 guards_left", s => s.GuardsLeft, (s, v) => s.GuardsLeft = v)
            .Bytes(53130, 1280, "DS:cf8a wall_flags", s => s.WallFlags)
            .Int16(54410, "DS:d48a AtLoc", s => s.AtLoc, (s, v) => s.AtLoc = v);

        /* ── message buffers and balloon state ── */
        layout.Bytes(51690, 256, "DS:c9ea token_tail_buf", s => s.TokenTail.Bytes)
            .Text(11846, 47, "DS:2e46 clearance notice", s => s.ClearanceNotice, (s, v) => s.ClearanceNotice = v)
            .Text(11837, 2, "DS:2e3d line separator", s => s.LineSeparator, (s, v) => s.LineSeparator = v)
            .Bytes(7048, 16, "DS:1b88 photo colour map", s => s.PhotoColorMap)
            .Int16(37346, "DS:91e2 balloon_x", s => s.BalloonX, (s, v) => s.BalloonX = v)
            .Int16(37350, "DS:91e6 balloon_y", s => s.BalloonY, (s, v) => s.BalloonY = v)
            .Bytes(29364, 10, "DS:72b4 itoa_buf", s => s.Dossier.NumberText.Bytes)
            .Bytes(29396, 9, "DS:72d4 msg_tag_buf", s => s.Dossier.MessageTag.Bytes)
            .Int16(47990, "DS:bb76 clue_method", s => s.Dossier.ClueMethod, (s, v) => s.Dossier.ClueMethod = v)
            .Int16(43246, "DS:a8ee announce_flag", s => s.Dossier.CodedFlag, (s, v) => s.Dossier.CodedFlag = v)
            .ImageArray(39790, 2, "DS:9b6e balloon_bg, balloon_pic", s => s.BalloonImages,
                s => s.Images);

        /* message variable tables */
        TextTable(layout, 11792, "DS:2e10 message variable names",
            VariableNameTexts, s => s.VariableNameTexts);
        // This is the same table helper used for item_names further down, here given the
        // value-text entries. Its table offset, 11806, is 14 bytes after the variable-name table
        // at 11792.
        TextTable(layout, 11806, "DS:2e1e message variable values",
            VariableValueTexts, s => s.VariableValueTexts);

        // Passes the same layout on for further registrations. Like LibraryLayout.AddTac above,
        // its return value is not used here, so anything it adds must be made on this object.
        AddDossierTexts(layout);

        /* ── lit text regions ── */
        layout.Bytes(9634, 32, "DS:25a2 popcount4", s => s.PopCount)
            .Text(9404, 23, "DS:24bc coded message heading", s => s.StrCodedMessage, (s, v) => s.StrCodedMessage = v)
            .Text(9427, 23, "DS:24d3 meeting notes heading", s => s.StrMeetingNotes, (s, v) => s.StrMeetingNotes = v)
            .Text(9450, 24, "DS:24ea \"NEW INFORMATION\"", s => s.StrNewInformation, (s, v) => s.StrNewInformation = v)
            .Text(9474, 28, "DS:2502 \"ADDITIONAL INFORMATION\"", s => s.StrAdditionalInformation, (s, v) => s.StrAdditionalInformation = v)
            .Text(9502, 2, "DS:251e \" \"", s => s.StrNotesSpace, (s, v) => s.StrNotesSpace = v)
            .Text(9504, 6, "DS:2520 \"\\n... \"", s => s.StrNotesEllipsis, (s, v) => s.StrNotesEllipsis = v)
            .Text(9510, 4, "DS:2526 \"on \"", s => s.StrOn, (s, v) => s.StrOn = v)
            .Text(9514, 2, "DS:252a \" \"", s => s.StrDateSpace, (s, v) => s.StrDateSpace = v)
            .Text(9516, 8, "DS:252c \"of the \"", s => s.StrOfThe, (s, v) => s.StrOfThe = v)
            .Text(9524, 4, "DS:2534 \"in \"", s => s.StrIn, (s, v) => s.StrIn = v)
            .Text(9528, 2, "DS:2538 \"\\n\"", s => s.StrNotesEnd, (s, v) => s.StrNotesEnd = v)
            .Text(9530, 1, "DS:253a \"\"", s => s.StrHintEmpty, (s, v) => s.StrHintEmpty = v)
            .Text(9531, 2, "DS:253b \" \"", s => s.StrHintFace, (s, v) => s.StrHintFace = v)
            .Text(9533, 5, "DS:253d \" in \"", s => s.StrHintIn, (s, v) => s.StrHintIn = v)
            .Char(47994, "DS:bb7a result_bits", s => (sbyte)s.ResultBits, (s, v) => s.ResultBits = (RaidResults)v)
            .Int16Array(7990, 8, "DS:1f36 item_pick", s => s.ItemPick)
            .Text(7800, 18, "DS:1e78 \"The CIA agent in\"", s => s.StrCiaAgentIn, (s, v) => s.StrCiaAgentIn = v)
            .Text(7818, 22, "DS:1e8a \" is a double agent!!\"", s => s.StrIsDoubleAgent, (s, v) => s.StrIsDoubleAgent = v)
            .Text(7840, 9, "DS:1ea0 \" now in \"", s => s.StrNowIn, (s, v) => s.StrNowIn = v)
            .Text(7849, 3, "DS:1ea9 \"!\"", s => s.StrObjectEnd, (s, v) => s.StrObjectEnd = v)
            .Text(7852, 10, "DS:1eac \"You find\"", s => s.StrYouFind, (s, v) => s.StrYouFind = v)
            .Text(7862, 3, "DS:1eb6 \"!\"", s => s.StrItemEnd, (s, v) => s.StrItemEnd = v)
            .Text(7865, 1, "DS:1eb9 \"\"", s => s.StrEvidenceEmpty, (s, v) => s.StrEvidenceEmpty = v)
            .Text(7866, 52, "DS:1eba participant text", s => s.StrParticipant, (s, v) => s.StrParticipant = v)
            .Text(7918, 49, "DS:1eee incriminating evidence text", s => s.StrIncriminating, (s, v) => s.StrIncriminating = v)
            .Text(7967, 23, "DS:1f1f \"into a double agent!\"", s => s.StrIntoDoubleAgent, (s, v) => s.StrIntoDoubleAgent = v)
            .Bytes(7080, 16, "DS:1ba8 cga_map_game", s => s.CgaMapGame)
            .Flag(47974, "DS:bb66 faces_on", s => s.FacesOn, (s, v) => s.FacesOn = v)
            .Int16(36306, "DS:8dd2 PhotoVal", s => s.PhotoVal, (s, v) => s.PhotoVal = v)
            .Text(7360, 1, "DS:1cc0 \"\"", s => s.StrUseEmpty, (s, v) => s.StrUseEmpty = v)
            .Text(7361, 23, "DS:1cc1 \"Do you want to arrest \"", s => s.StrArrestQuestion, (s, v) => s.StrArrestQuestion = v)
            .Text(7384, 12, "DS:1cd8 \"? Yes No\"", s => s.StrArrestChoices, (s, v) => s.StrArrestChoices = v)
            .Text(7396, 9, "DS:1ce4 \" ... bug\"", s => s.StrCanBug, (s, v) => s.StrCanBug = v)
            .Text(7405, 11, "DS:1ced \" ... photo\"", s => s.StrCanPhoto, (s, v) => s.StrCanPhoto = v)
            .Text(7416, 9, "DS:1cf8 \" closed.\"", s => s.StrClosed, (s, v) => s.StrClosed = v)
            .Text(7425, 23, "DS:1d01 \"Nothing to photograph.\"", s => s.StrNothingToPhotograph, (s, v) => s.StrNothingToPhotograph = v)
            .Text(7448, 22, "DS:1d18 \"Already photographed.\"", s => s.StrAlreadyPhotographed, (s, v) => s.StrAlreadyPhotographed = v)
            .Text(7470, 15, "DS:1d2e \" photographed.\"", s => s.StrPhotographed, (s, v) => s.StrPhotographed = v)
            .Text(7485, 6, "DS:1d3d \"Open \"", s => s.StrOpen, (s, v) => s.StrOpen = v)
            .Text(7491, 8, "DS:1d43 \" first.\"", s => s.StrFirst, (s, v) => s.StrFirst = v)
            .Text(7499, 13, "DS:1d4b \"Out of film.\"", s => s.StrOutOfFilm, (s, v) => s.StrOutOfFilm = v)
            .Int16Array(17126, 9, "DS:42e6 actor_sprite_x", s => s.ActorSpriteX)
            .Int16Array(17144, 9, "DS:42f8 actor_sprite_y", s => s.ActorSpriteY)
            .Int16Array(17090, 9, "DS:42c2 actor_radar_x", s => s.ActorRadarX)
            .Int16Array(17108, 9, "DS:42d4 actor_radar_y", s => s.ActorRadarY)
            .Flag(7306, "DS:1c8a muzzle_on", s => s.MuzzleOn, (s, v) => s.MuzzleOn = v)
            .Int16(17172, "DS:4314 muzzle_actor", s => s.MuzzleActor, (s, v) => s.MuzzleActor = v)
            .Int16(17174, "DS:4316 muzzle_x", s => s.MuzzleX, (s, v) => s.MuzzleX = v)
            .Int16(17176, "DS:4318 muzzle_y", s => s.MuzzleY, (s, v) => s.MuzzleY = v)
            .Int16(37356, "DS:91ec lunge_timer", s => s.LungeTimer, (s, v) => s.LungeTimer = v)
            .Int16(38642, "DS:96f2 sneak_steps", s => s.SneakSteps, (s, v) => s.SneakSteps = v)
            .Flag(47958, "DS:bb56 player_moving", s => s.PlayerMoving, (s, v) => s.PlayerMoving = v)
            .Int16(51608, "DS:c998 building_color", s => s.BuildingColor, (s, v) => s.BuildingColor = v)
            .Int16(47374, "DS:b90e player_state", s => s.PlayerState, (s, v) => s.PlayerState = v)
            .Int16(7236, "DS:1c44 wanted_facing", s => s.WantedFacing, (s, v) => s.WantedFacing = v)
            .Int16(7112, "DS:1bc8 game_speed", s => s.GameSpeed, (s, v) => s.GameSpeed = v)
            .Bytes(7238, 8, "DS:1c46 pause_text", s => s.PauseText.Bytes)
            .Bytes(7246, 41, "DS:1c4e quit_text", s => s.QuitText.Bytes)
            .Int16Array(7288, 9, "DS:1c78 joy_scancode", s => s.JoyScancode)
            .Int16(17168, "DS:4310 walk_hold", s => s.WalkHold, (s, v) => s.WalkHold = v)
            .Int16(17170, "DS:4312 last_key", s => s.LastKey, (s, v) => s.LastKey = v)
            .Int16(47972, "DS:bb64 player_pose", s => s.PlayerPose, (s, v) => s.PlayerPose = v)
            .Flag(17164, "DS:430c disguise_shown", s => s.DisguiseShown, (s, v) => s.DisguiseShown = v)
            .Int16(17166, "DS:430e gas_shown", s => s.GasShown, (s, v) => s.GasShown = v)
            .Flag(47980, "DS:bb6c siren_sounded", s => s.SirenSounded, (s, v) => s.SirenSounded = v)
            .Bytes(7308, 5, "DS:1c8c aim_chance_colour", s => s.AimChanceColour)
            .Int16(47376, "DS:b910 room_left", s => s.RoomLeft, (s, v) => s.RoomLeft = v)
            .Int16(47382, "DS:b916 room_top", s => s.RoomTop, (s, v) => s.RoomTop = v)
            .Int16(39786, "DS:9b6a room_right", s => s.RoomRight, (s, v) => s.RoomRight = v)
            .Int16(39796, "DS:9b74 room_bottom", s => s.RoomBottom, (s, v) => s.RoomBottom = v)
            .Text(8192, 7, "DS:2000 \"Street\"", s => s.StrStreet, (s, v) => s.StrStreet = v)
            .Bytes(7064, 16, "DS:1b98 cga_map_input_box", s => s.CgaMapInputBox)
            .Text(8039, 16, "DS:1f67 \"Enter PassWord:\"", s => s.StrEnterPassword, (s, v) => s.StrEnterPassword = v)
            .Text(8055, 1, "DS:1f77 \"\"", s => s.StrPasswordEmpty, (s, v) => s.StrPasswordEmpty = v)
            .Text(8056, 17, "DS:1f78 \"Access CONFIRMED\"", s => s.StrAccessConfirmed, (s, v) => s.StrAccessConfirmed = v)
            .Text(8073, 14, "DS:1f89 \"Access DENIED\"", s => s.StrAccessDenied, (s, v) => s.StrAccessDenied = v)
            .Text(8087, 12, "DS:1f97 \"Search for:\"", s => s.StrSearchFor, (s, v) => s.StrSearchFor = v)
            .Text(8099, 6, "DS:1fa3 \" has\"", s => s.StrSearchHas, (s, v) => s.StrSearchHas = v)
            .Text(8105, 2, "DS:1fa9 \"a\"", s => s.StrSearchA, (s, v) => s.StrSearchA = v)
            .Text(8107, 14, "DS:1fab \"no operatives\"", s => s.StrNoOperatives, (s, v) => s.StrNoOperatives = v)
            .Text(8121, 5, "DS:1fb9 \"in \"", s => s.StrSearchCityIn, (s, v) => s.StrSearchCityIn = v)
            .Text(8126, 2, "DS:1fbe line end", s => s.StrSearchCityEnd, (s, v) => s.StrSearchCityEnd = v)
            .Text(8128, 19, "DS:1fc0 \" has no operatives\"", s => s.StrHasNoOperatives, (s, v) => s.StrHasNoOperatives = v)
            .Text(8147, 5, "DS:1fd3 \"in \"", s => s.StrSearchOrgIn, (s, v) => s.StrSearchOrgIn = v)
            .Text(8152, 2, "DS:1fd8 line end", s => s.StrSearchOrgEnd, (s, v) => s.StrSearchOrgEnd = v)
            .Text(8154, 9, "DS:1fda \" now in \"", s => s.StrSearchNowIn, (s, v) => s.StrSearchNowIn = v)
            .Text(8163, 3, "DS:1fe3 \"!\"", s => s.StrSearchObjectEnd, (s, v) => s.StrSearchObjectEnd = v)
            .Text(8166, 1, "DS:1fe6 \"\"", s => s.StrSearchEmpty, (s, v) => s.StrSearchEmpty = v)
            .Text(8167, 8, "DS:1fe7 \"No Data\"", s => s.StrNoData, (s, v) => s.StrNoData = v);

        /* ── item names and building sheet names ── */
        var itemTable = new[]
        {
            (8244, 7), (8251, 4), (8255, 7), (8262, 5), (8267, 19), (8286, 9),
            (8295, 12), (8307, 16), (8323, 23), (8346, 13), (8359, 14), (8373, 18),
            (8391, 1), (8392, 1), (8393, 1), (8394, 11)
        };
        // Each (offset, length) entry starts where the previous one ends, for example 8244 + 7 =
        // 8251 and 8346 + 13 = 8359. The run ends at 8394 + 11 = 8405, the equipment sheet name.
        TextTable(layout, 8416, "DS:20e0 item_names", itemTable, s => s.ItemNames);
        // The five (offset, length) pairs are contiguous: 12074 + 9 = 12083, 12083 + 7 = 12090,
        // 12090 + 11 = 12101, 12101 + 12 = 12113, and the run ends at 12113 + 8 = 12121. They
        // follow the men's faces sheet name, which ends at 12065.
        var buildingSheetTable = new[] { (12074, 9), (12083, 7), (12090, 11), (12101, 12), (12113, 8) };
        // Unlike item_names, each building sheet name is registered as its own Text entry with a
        // getter and setter on one BuildingKinds slot. Label numbers therefore run from 1 to 5,
        // while the array index runs from 0 to 4.
        for (int i = 0; i < buildingSheetTable.Length; i++)
        {
            // This is a per-pass copy, so each getter and setter stays bound to its own slot
            // rather than to i after the loop ends.
            int kind = i;
            // Item1 is the byte offset and Item2 is the text length.
            var sheet = buildingSheetTable[kind];
            // For example, kind = 2 takes (12090, 11), giving the label "DS:2f3a building kind 3",
            // and reads and writes BuildingKinds[2].
            layout.Text(sheet.Item1, sheet.Item2,
                $"DS:{sheet.Item1:x4} building kind {kind + 1}",
                s => s.BuildingKinds[kind],
                (s, v) => s.BuildingKinds[kind] = v);
        }

        /* ── campaign copy members ── */
        return CampaignCopyLayout.AddTac(layout);
    }
}
