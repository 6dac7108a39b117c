/*
 * Sets up the campaign half of the game and runs it. The constructor builds the screens, saves and
 * plot engine and wires the data files, city screens and case briefing onto them. GameMain loads
 * the game and either starts a new case or resumes from the mode handed back in the shared state.
 * It then alternates city screens and travel until something sets Quit. The Quit code decides
 * which disk is asked for before the game is saved and handed off.
 */
using CovertAction.Core;
using CovertAction.Core.Campaign;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Persistence;
using CovertAction.Presentation.Library;

namespace CovertAction.Presentation.Game;

public sealed class CampaignPart
{
    private const int BreakIn = 1;
    private const int FollowCar = 3;
    private const int EscapeRaid = 7;
    private const int JailBreakRaid = 8;
    private const int Debriefing = 9;
    private const int AmbushRaid = 10;
    private const int DebriefingToo = 11;
    private const int PracticeRaid = 13;
    private const short NewCase = 99;
    private const short AgentsOrg = 1;
    private const int QuarryCaught = 2;
    private const int RaidNotPlayed = 2;
    private const int MissionsDisk = 3;
    private const int MenusDisk = 1;
    private const int AskUntilThere = 1;
    private const int MenuFont = 1;
    private const int White = 15;
    private readonly CampaignState state;
    private readonly SharedState shared;
    private readonly Boundaries world;
    private readonly CampaignScreens screens;
    private readonly CampaignSaves saves;
    private readonly PlotEngine plot;

    public PlotEngine Plot => plot;

    public CaseBriefing Briefing { get; }

    public CityScreens Cities { get; }

    public DataFilesMenus DataFiles { get; }

    public LibraryPictures Pictures => screens.Pictures;

    public CampaignPart(CampaignState state, SharedState shared, Boundaries world, OriginalBehaviour behaviour)
    {
        this.state = state;
        this.shared = shared;
        this.world = world;
        screens = new CampaignScreens(state, world, shared, behaviour);
        saves = new CampaignSaves(state, shared, world);
        plot = new PlotEngine(state, shared, world, screens, saves, behaviour);
        // Lets the menus leave the game through the same save-and-hand-off that ends GameMain.
        screens.Menus.LeaveTheGame = plot.SaveAndHandOff;
        DataFiles = new DataFilesMenus(state, screens, plot, shared);
        var library = saves.SaveScreens(screens.Input, screens.Menus, plot.PopupMenuOnCleanScreen);
        Cities = new CityScreens(state, shared, world, screens, plot, DataFiles, library);
        // Briefing takes the Investigation owned by the city screens' building screens, so Cities
        // has to be built first.
        Briefing = new CaseBriefing(state, world, screens, plot, Cities.Buildings.Investigation);
    }

    public void GameMain()
    {
        state.Rp1.FontNr = MenuFont;
        state.Rp1.BPen = White;
        screens.InitSpriteSheets();
        world.Graphics.SetPalette(state.EgaPalette);
        world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
        saves.LoadGame(state.CityWords.HandOffLoad, plot.PopupMenuOnCleanScreen);
        LibraryRandom.SeedRandom(state.Random, world.Timer);
        screens.ClearScreen();
        state.Pic = -1;
        state.MissionsPlayed = 1;
        // shared.Entered 0 means a fresh start: the briefing runs, then the player begins at the
        // agency with EntryMode NewCase, which the building menu resets to walking.
        if (shared.Entered == 0)
        {
            state.Sprung = -1;
            Briefing.StartCaseBriefing();
            shared.Entered = 1;
            state.EntryMode = NewCase;
            state.AtLoc = AgentsOrg;
            state.Status |= Options.Sound | Options.Animation;
        }
        else
        {
            // Resuming: difficulty and entry mode come back from the shared state.
            state.Diff = shared.LevelCopy;
            state.EntryMode = shared.GameMode;
            screens.DrawPlaceClock();
            // Elapsed time, read as an unsigned 16-bit value, is rounded up to a multiple of 30:
            // 31 gives 60 / 30 * 30 = 60, 30 stays 30, and 0 stays 0. The step is skipped after a
            // follow with shared.Value 2 or a break-in with bit 2 of shared.Result set.
            if (!(state.EntryMode == FollowCar && shared.Value == 2
                || state.EntryMode == BreakIn && (shared.Result & 2) != 0))
                plot.PassTime(C16.Int(C16.UDiv(C16.Unsigned(shared.Elapsed + 29), (ushort)30) * 30));
            state.Begun = 1;
        }
        shared.NextModule = -1;
        screens.Input.FlushInput();
        // Each pass shows the current city and, unless Quit was set there, the travel menu; a
        // nonzero Quit ends the campaign loop.
        do
        {
            Cities.CityScreen(state.InCity);
            if (state.Quit == 0)
                Cities.TravelMenu();
        } while (state.Quit == 0);
        AskForTheNextDisk();
        state.Menu.MenuPauseMode = true;
        plot.PopupMenuOnCleanScreen(state.TextBeforePersons, 100, 2);
        plot.SaveAndHandOff();
    }

    /// <summary>
    /// Break-ins and raids ask for the missions disk, and debriefings for the menus disk with
    /// AskUntilThere; the other codes need no disk.
    /// </summary>
    private void AskForTheNextDisk()
    {
        switch (state.Quit)
        {
            default:
                return;
            case BreakIn or EscapeRaid or JailBreakRaid or AmbushRaid or PracticeRaid:
                screens.Menus.CheckForDisk(MissionsDisk, MenusDisk);
                return;
            case Debriefing:
            case DebriefingToo:
                screens.Menus.CheckForDisk(MenusDisk, AskUntilThere);
                return;
            case QuarryCaught or FollowCar or 4 or 5 or 6 or 12:
                return;
        }
    }
}
