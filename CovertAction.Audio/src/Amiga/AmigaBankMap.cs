/*
 * Maps each sound command, per Amiga bank, to the cue that bank plays for it: the effect's index
 * within the bank, a volume and a screen x. `Rows` is one fixed table built once; `Find` scans it
 * for a bank and command pair. Rows marked `AmigaMatch.None` stay in the table as a record of
 * commands the Amiga leaves silent, but `Find` never returns them. So a caller sees the same null
 * for those commands as for commands with no row at all. The same command number can mean
 * different cues in different banks: command 46 is index 1 in Code and index 2 in Bug.
 */
namespace CovertAction.Audio.Amiga;

/// <summary>
/// One cue as the Amiga plays it: which bank, the index into that bank, how loud,
/// and where across the screen it sits. <see cref="Match"/> is
/// <see cref="AmigaMatch.None"/> where the Amiga plays nothing for an id.
/// </summary>
public sealed record AmigaEffectRow(AmigaBank Bank, int Command, string Name,
    AmigaMatch Match, int Index, int Volume, int PanX, string Evidence);

/// <summary>
/// Which effect of which bank accompanies event <c>effectID</c>, on the Amiga.
///
/// <para>
/// The addresses each cue was found at are kept in each row.
/// </para>
///
/// <para>
/// An Amiga id that appears in no row, or in a row that matches nothing, plays nothing.
/// </para>
///
/// <para>
/// <c>PanX</c> is the screen x (0 to 319) the cue sits at; the middle of the
/// screen is 160.
/// </para>
/// </summary>
public static class AmigaEffectMap
{
    /// <summary>
    /// Every row's PanX is this value except "the player is missed" (Tac 33), which sits at x 100,
    /// left of centre.
    /// </summary>
    private const int Middle = 160;

    /// <summary>
    /// A null bank returns null at once, without scanning. Otherwise this is a linear scan in table
    /// order, and the first row with the same bank and command wins, provided its Match is not
    /// None. Probable rows count as found just like Matched ones. Worked cases: Find(Tac, 3) gives
    /// the row with index 3, volume 63 and x 160. Find(Tac, 11) gives null, because its one row is
    /// None. Find(Chase, 3) also gives null, because Chase has no row for 3. Find(Code, 46) and
    /// Find(Bug, 46) give index 1 and index 2 respectively.
    /// </summary>
    public static AmigaEffectRow? Find(AmigaBank? bank, int command) =>
        bank is null ? null
        : Rows.FirstOrDefault(r => r.Bank == bank && r.Command == command && r.Match != AmigaMatch.None);

    /// <summary>
    /// Index is a position in that bank's own effect list, not the command number. Rows marked None
    /// carry Index -1 and volume 0, which nothing reads, since Find skips them. Within each bank
    /// every command appears only once here. A second row with the same bank and command would
    /// never be found unless the earlier one were marked None. The Evidence strings are plain text
    /// that Find does not read.
    /// </summary>
    public static IReadOnlyList<AmigaEffectRow> Rows { get; } =
    [
        // --- tac ---
        new(AmigaBank.Tac, 3, "the player is hit", AmigaMatch.Matched, 3, 63, Middle, "h28+0x2712; BuildingRaid.Shoot"),
        new(AmigaBank.Tac, 4, "a guard is hit", AmigaMatch.Matched, 3, 30, Middle, "h28+0x273a; BuildingRaid.Shoot"),
        new(AmigaBank.Tac, 5, "empty pistol", AmigaMatch.Matched, 9, 30, Middle, "h28+0x1e3e; BuildingRaid.ShootingFrame (no bullets left)"),
        new(AmigaBank.Tac, 6, "Uzi shot", AmigaMatch.Matched, 0, 30, Middle, "h28+0x273a, 0x277c; BuildingRaid.Shoot (the Uzi's)"),
        new(AmigaBank.Tac, 7, "blast in the player's room", AmigaMatch.Matched, 11, 63, Middle, "h28+0x2c2c; BuildingRaid.Blast"),
        new(AmigaBank.Tac, 8, "blast in another room", AmigaMatch.Matched, 11, 25, Middle, "h28+0x2c2c; BuildingRaid.Blast"),
        new(AmigaBank.Tac, 9, "camera", AmigaMatch.Matched, 7, 63, Middle, "h31+0x6aa; BuildingRaid.TakePhoto"),
        new(AmigaBank.Tac, 10, "bug planted", AmigaMatch.Matched, 10, 63, Middle, "h31+0x870; BuildingRaid.PlantBug"),
        new(AmigaBank.Tac, 11, "trap laid", AmigaMatch.None, -1, 0, Middle, "the Amiga plays nothing at the trap menu's choice"),
        new(AmigaBank.Tac, 12, "grenade thrown", AmigaMatch.Matched, 5, 63, Middle, "h28+0x2914; BuildingRaid.FireProjectile"),
        new(AmigaBank.Tac, 13, "a door opens", AmigaMatch.Matched, 1, 63, Middle, "h31+0x36c, h37+0x588; BuildingRaid.UsePiece, RedrawCell"),
        new(AmigaBank.Tac, 14, "a door closes", AmigaMatch.Matched, 2, 63, Middle, "h31+0x324, h37+0x588; BuildingRaid.UsePiece, RedrawCell"),
        new(AmigaBank.Tac, 16, "a cupboard or drawer opens", AmigaMatch.Matched, 13, 40, Middle, "h31+0x384; BuildingRaid.UsePiece"),
        new(AmigaBank.Tac, 17, "a cupboard or drawer closes", AmigaMatch.Matched, 12, 40, Middle, "h31+0x33c; BuildingRaid.UsePiece"),
        new(AmigaBank.Tac, 18, "siren", AmigaMatch.Matched, 6, 50, Middle, "h28+0x9a4; BuildingRaid.CountDownAlert"),
        new(AmigaBank.Tac, 33, "the player is missed", AmigaMatch.Matched, 4, 40, 100, "h28+0x2756; BuildingRaid.Shoot"),
        new(AmigaBank.Tac, 34, "a guard is missed", AmigaMatch.Matched, 4, 30, Middle, "h28+0x277c, 0x27cc; BuildingRaid.Shoot, AimAndFire"),

        new(AmigaBank.Tac, 44, "gunfire (every frame, with the raid's mode)", AmigaMatch.None, -1, 0, Middle,
            "the Amiga plays tac[0] and tac[3] at each shot (h28+0x1de8): no per-frame command"),

        // --- chase ---
        new(AmigaBank.Chase, 22, "first gear", AmigaMatch.Matched, 5, 63, Middle, "h22+0x874, 0xa40; CarChase.ChaseTick, GearUp"),
        new(AmigaBank.Chase, 23, "the tyres in a turn", AmigaMatch.Matched, 4, 35, Middle, "h22+0xd18, 0x2d00, 0x2dde; CarChase.AnimateTurn, TakeKey"),
        new(AmigaBank.Chase, 24, "shift up", AmigaMatch.Matched, 7, 20, Middle, "h22+0xa7e; CarChase.GearUp"),
        new(AmigaBank.Chase, 25, "shift down", AmigaMatch.None, -1, 0, Middle, "the Amiga plays nothing when the player shifts down"),
        new(AmigaBank.Chase, 26, "engine, car 1, by gear", AmigaMatch.None, -1, 0, Middle, "the Amiga loops chase[6] from the start (h16+0x1fa) and has no engine call by gear"),
        new(AmigaBank.Chase, 27, "engine, car 2, by gear", AmigaMatch.None, -1, 0, Middle, "as 26"),

        // --- code ---
        new(AmigaBank.Code, 45, "a letter is set", AmigaMatch.Matched, 2, 63, Middle, "h7+0xc72; CryptoWorkstation.GuessLetter"),
        new(AmigaBank.Code, 46, "a hint, or the message is decoded", AmigaMatch.Probable, 1, 40, Middle,
            "h7+0xcd4 plays code[1] when the message is decoded (ShowSolution); the Amiga's hint (h7+0x8e2) plays code[0] at each of 200 blinks, the PC's once before them"),

        // --- bug ---
        new(AmigaBank.Bug, 28, "a chip is swapped", AmigaMatch.Matched, 0, 63, Middle, "h13+0x146a; ElectronicsWorkbench.SwapChip"),
        new(AmigaBank.Bug, 29, "a phone line goes dead", AmigaMatch.Matched, 2, 63, Middle, "h13+0xce4; ElectronicsWorkbench.DrawTerminals"),
        new(AmigaBank.Bug, 30, "alarm", AmigaMatch.Matched, 1, 63, Middle, "h13+0xe98; ElectronicsWorkbench.BugStatusMessage"),
        new(AmigaBank.Bug, 46, "the board is finished", AmigaMatch.Matched, 2, 63, Middle, "h13+0xf60; ElectronicsWorkbench.ShowResult"),

        // --- game ---
        new(AmigaBank.Game, 31, "the teleprinter's tick", AmigaMatch.None, -1, 0, Middle,
            "the Amiga loops game[0] through the whole text and stops it at the end (h73+0x2b6); the PC clicks at each line"),
        new(AmigaBank.Game, 32, "the teleprinter's line end", AmigaMatch.Matched, 1, 63, Middle, "h73+0x3c8; LibraryScreens.ShowBulletin (the teleprinter)"),
        new(AmigaBank.Game, 35, "the aeroplane takes off", AmigaMatch.Matched, 3, 63, Middle, "h79+0x592; CampaignScreens.AnimateTravel"),
        new(AmigaBank.Game, 36, "the aeroplane lands", AmigaMatch.Matched, 2, 63, Middle, "h79+0x664; CampaignScreens.AnimateTravel"),
    ];
}
