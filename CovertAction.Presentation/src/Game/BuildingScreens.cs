/*
 * Runs the player's turn inside one building. BuildingMenu loops, re-reading the current city and
 * organization on each pass, and dispatches to break-in, wiretap, stakeout, data files, leaving or
 * the agency's own headquarters until a handler sets LeavingBuilding or Quit. Most handlers work
 * in two halves keyed on state.EntryMode. When the player is walking they set the scene and put a
 * mission code in state.Quit, which ends this loop and hands control on. When entered again with
 * the matching mode they settle the outcome and reset EntryMode to walking. Results travel through
 * shared state: the watched building in shared.Value, the followed person in shared.Person, and
 * AtLoc switched to the organization being tailed.
 */
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Game;

/// <summary>
/// Everything the player does inside a building: the building menu (break in, place a tap, watch,
/// check the data, leave), the arrival at the player's own agency and the stakeout that hands over
/// a person or a departing car.
/// </summary>
public sealed class BuildingScreens
{
    /// <summary>
    /// state.EntryMode and state.Quit share this numbering; BreakIn, FollowCar, Wiretap, Followed
    /// and CarTracer are the Quit codes these handlers set to end the building and campaign loops.
    /// </summary>
    private const int Walking = 0;
    private const int BreakIn = 1;
    private const int FollowCar = 3;
    private const int Wiretap = 4;
    private const int Followed = 6;
    private const int CarTracer = 12;
    private const int NewCase = 99;
    /// <summary>
    /// Organization 1 is the player's agency: BuildingMenu sends any visit there to
    /// ArriveAtCiaBuilding instead of the building menu.
    /// </summary>
    private const int PlayerAgency = 1;
    private const int NoOrganization = 0;
    /// <summary>
    /// BackOut is what the popup returns when backed out of, and HeadquartersVisit is a choice no
    /// menu returns, so both stay clear of the 0-based BuildingChoice and WatchChoice values.
    /// </summary>
    private const int BackOut = -1;
    private const int HeadquartersVisit = -2;
    /// <summary>
    /// The alert level is read in steps of 16: alert / 16 picks the guard wording and the guard
    /// count of the building animation.
    /// </summary>
    private const int AlertPerHint = 16;
    private const int MostHints = 3;
    private const int FollowedAbove = 50;
    private const int CiaArrivalSuspicion = 20;
    private const int DoubleAgentSuspicion = 40;
    /// <summary>
    /// Suspicion added per unit of shared.Value after a wiretap mission, so a value of 3 adds 150.
    /// </summary>
    private const int WiretapSuspicionPerStep = 50;
    private const int Hour = 60;
    private const int LongestTap = 10;
    private const int ShortestTap = 2;
    private const int MenuX = 2;
    private const int MenuY = 33;
    /// <summary>
    /// Flag passed when looking up a building link for a tap. BuildingIdentified tests bit 4 of a
    /// link's clues, and SeenInTheStreet is the clue level a stakeout person is found or created
    /// with; the person is released after the round if still at that level.
    /// </summary>
    private const int TappedBuilding = 4;
    private readonly CampaignState state;
    private readonly SharedState shared;
    private readonly Boundaries world;
    private readonly CampaignScreens screens;
    private readonly PlotEngine plot;
    private readonly DataFilesMenus dataFiles;
    private const int BuildingScenes = 4;
    private const int BuildingIdentified = 4;
    private const int SeenInTheStreet = 9;

    public BuildingScreens(CampaignState state, SharedState shared, Boundaries world, CampaignScreens screens,
        PlotEngine plot, DataFilesMenus dataFiles)
    {
        this.state = state;
        this.shared = shared;
        this.world = world;
        this.screens = screens;
        this.plot = plot;
        this.dataFiles = dataFiles;
        Investigation = new Investigation(state, screens, plot);
        Headquarters = new HeadquartersScreens(state, shared, world, screens, plot, dataFiles, Investigation);
    }

    public HeadquartersScreens Headquarters { get; }

    public Investigation Investigation { get; }

    /// <summary>
    /// Loops until a handler sets LeavingBuilding or Quit. level carries the building's type across
    /// passes so ShowBuildingScene can pick the scene. Follow, trace and new-case modes are reset
    /// to walking first, so only break-in and wiretap returns skip the menu.
    /// </summary>
    public void BuildingMenu()
    {
        state.LeavingBuilding = Walking;
        var level = 0;
        do
        {
            if (state.EntryMode is FollowCar or CarTracer or NewCase)
                state.EntryMode = Walking;
            var city = state.InCity;
            var org = state.AtLoc;
            // Closeness falls by 6 per step of climate distance from the player's agency: distance
            // 5 gives 99 - 30 = 69, and distance 17 gives -3, clamped to 0.
            state.ClosenessPercent = (short)GameLibrary.Clamp(-(WorldRules.MapDistance(state.Orgs[PlayerAgency].Climate, state.Orgs[org].Climate) * 6 - 99), 0, 99);
            var choice = org == PlayerAgency ? HeadquartersVisit : ChooseWhatToDo(city, org, ref level);
            switch (choice)
            {
                case HeadquartersVisit:
                    ArriveAtCiaBuilding(org, city);
                    state.LeavingBuilding = 1;
                    break;
                case (int)BuildingChoice.WatchBuilding:
                    WatchBuildingExit(org, city);
                    // WatchBuildingExit can reassign AtLoc; when it becomes the player's agency,
                    // LeavingBuilding is set so the loop ends.
                    if (state.AtLoc == PlayerAgency) state.LeavingBuilding = 1;
                    break;
                case (int)BuildingChoice.BreakIn:
                    BreakInto(org, city);
                    break;
                case (int)BuildingChoice.PlaceWiretap:
                    PlaceWiretap(org, city);
                    break;
                case (int)BuildingChoice.CheckData:
                    dataFiles.DataFilesMenu();
                    break;
                case BackOut or (int)BuildingChoice.Leave:
                    Leave();
                    break;
            }
        } while (state.LeavingBuilding == Walking && state.Quit == 0);
        // On leaving the agency's building, a double agent marked for this city by its bit in
        // Doubles raises TheOrg1's suspicion there by 40.
        if (state.AtLoc == PlayerAgency && (state.Doubles & C16.Shl((short)1, state.InCity)) != 0)
            WorldRules.RaiseSuspicion(state, state.TheOrg1, state.InCity, DoubleAgentSuspicion);
    }

    /// <summary>
    /// Builds the building's description in state.Txt and returns a BuildingChoice index; level is
    /// updated only when the building is identified.
    /// </summary>
    private int ChooseWhatToDo(int city, int org, ref int level)
    {
        var words = state.BuildingWords;
        state.Txt.Text = words.YouAreAt;
        // Link for this organization in this city. Bit 4 of its clues means the building is
        // identified, so its name and type are shown and level takes the type.
        var link = BuildingGlue.FindOrAddLink(state, org, city, 0);
        if ((BuildingGlue.LinkClues(state, link) & BuildingIdentified) != 0)
        {
            state.Txt.Text += state.Orgs[org].Name;
            level = BuildingGlue.AppendBuildingType(state, city, org);
        }
        else state.Txt.Text += words.UnknownBuilding;
        // AppendAlertLevel writes text as well as returning the alert. Cutting Txt back to its
        // earlier length keeps only the number, which becomes a guard line: alert 40 gives 40 / 16
        // = 2, extra guards, and 48 or more gives swarming guards.
        var textOnScreen = state.Txt.Length;
        var alert = plot.AppendAlertLevel(org, city);
        state.Txt.Text = state.Txt.Text[..textOnScreen];
        state.Txt.Text += (alert / AlertPerHint) switch
        {
            0 => "",
            1 => words.FewGuards,
            2 => words.ExtraGuards,
            _ => words.SwarmingGuards,
        };
        state.Txt.Text += words.DoYouPlaceWiretap;
        state.Txt.Text += words.BreakIntoBuilding;
        state.Txt.Text += words.WatchCheckLeave;
        state.Rp1.BPen = 5;
        // Only walking shows the menu. A return from a break-in or wiretap picks its choice
        // directly, so the matching handler settles the result.
        switch (state.EntryMode)
        {
            case Walking:
                ShowBuildingScene(ref level, alert);
                return plot.PopupMenuOnCleanScreen(state.Txt.Text, MenuX, MenuY);
            case BreakIn:
                return (int)BuildingChoice.BreakIn;
            case FollowCar:
            case Wiretap:
                return (int)BuildingChoice.PlaceWiretap;
            default:
                throw new UninitialisedReadException($"the building menu entered with the mode {state.EntryMode}: the original reads a choice it never set");
        }
    }

    /// <summary>
    /// level - 2, clamped to 0..3, picks one of four scenes and is written back through ref. The
    /// scene goes into byte 7 of the pan name as an ASCII digit, '1' for scene 0 through '4' for
    /// scene 3. The guard-count script variable is alert / 16 + 1 in 1..4, so alert 40 gives 3.
    /// </summary>
    private void ShowBuildingScene(ref int level, int alert)
    {
        var words = state.BuildingWords;
        level = GameLibrary.Clamp(level - 2, 0, MostHints);
        var scene = level;
        state.BuildingPanName.Text = words.BuildingScene;
        state.BuildingPanName.Bytes[7] = (byte)(0x31 + scene);
        state.StatusBarY = 4;
        world.Graphics.SetColorMaps(state.BuildingColorMaps[scene], state.BuildingColorMaps[scene]);
        screens.Menus.StartAnimation(state.BuildingPanName.Text, 0, 0);
        screens.Animation.SetScriptVar(10, GameLibrary.Clamp(alert / AlertPerHint + 1, 1, 4));
    }

    /// <summary>
    /// When walking, spends an hour, sets Quit to BreakIn so the loops end and the break-in mission
    /// follows, and shows its picture; WaitVsync(Hour) is skipped when CurrentDrive is 2 or more.
    /// On the return pass, with EntryMode BreakIn, the infiltration is resolved and the mode reset.
    /// </summary>
    private void BreakInto(int org, int city)
    {
        if (state.EntryMode == Walking && state.MissionsPlayed != 0)
        {
            state.StatusBarY = 4;
            plot.PassTime(Hour);
            state.Quit = BreakIn;
            screens.Pictures.LoadPictureSwapped(state.BuildingWords.BreakInPicture, 1);
            world.Graphics.DissolvePageOntoScreen(1);
            if (state.Animation.CurrentDrive >= 2) return;
            screens.Output.WaitVsync(Hour);
        }
        else
        {
            plot.ResolveInfiltration(org, city);
            state.EntryMode = Walking;
        }
    }

    /// <summary>
    /// The first pass offers the tap with minutes = 10 - alert / 5, clamped to 2..10: alert 25
    /// gives 5 minutes, and alert 40 or more gives 2. Here AppendAlertLevel's text stays after
    /// GuardsAre. Setting Quit to Wiretap hands over to the wiretap mission.
    /// </summary>
    private void PlaceWiretap(int org, int city)
    {
        var words = state.BuildingWords;
        if (state.EntryMode == Walking && state.MissionsPlayed != 0)
        {
            screens.Pictures.LoadPictureSwapped(words.WiretapPicture, 0);
            state.Txt.Text = words.GuardsAre;
            var minutes = GameLibrary.Clamp(-(plot.AppendAlertLevel(org, city) / 5 - LongestTap), ShortestTap, LongestTap);
            state.Txt.Text += words.YouWillHave;
            state.BuildingPanName.Text = minutes.ToString();
            state.Txt.Text += state.BuildingPanName.Text;
            state.Txt.Text += words.MinutesEnd;
            state.Menu.MenuPauseMode = true;
            plot.PopupMenuOnCleanScreen(state.Txt.Text, 20, 20);
            state.Quit = Wiretap;
            return;
        }
        // Return pass: suspicion rises by 50 per unit of shared.Value. A nonzero shared.Person is
        // added to the Tapped field of the building link, looked up with the tapped flag. An hour
        // then passes.
        state.EntryMode = Walking;
        if (state.MissionsPlayed == 0) throw new UninitialisedReadException("the number of bugs of a wiretap when the part does not play its missions (the part's start sets the flag)");
        var person = shared.Person;
        WorldRules.RaiseSuspicion(state, state.AtLoc, state.InCity, WiretapSuspicionPerStep * shared.Value);
        if (person != 0)
        {
            var link = BuildingGlue.FindOrAddLink(state, org, city, TappedBuilding);
            state.Lc[link].Tapped += person;
        }
        plot.PassTime(Hour);
    }

    /// <summary>
    /// Ends the building loop. At a nonzero difficulty with the alert above 50 the player is
    /// followed: the scene and prose play, the building is kept in shared.Value and Quit becomes
    /// Followed.
    /// </summary>
    private void Leave()
    {
        var words = state.BuildingWords;
        state.LeavingBuilding = 1;
        if (state.Diff == 0 || plot.AppendAlertLevel(state.AtLoc, state.InCity) <= FollowedAbove) return;
        screens.Menus.StartAnimation(words.FollowedScene, 0, 0);
        state.Txt.Text = "";
        screens.LoadProseText(words.FollowedProseKey, 32, "", 0);
        plot.PopupMenuOnCleanScreen(state.Txt.Text, 24, 145);
        world.Graphics.SetColorMaps(state.FollowedColorMap, state.FollowedColorMap);
        shared.Value = (sbyte)state.AtLoc;
        state.Quit = Followed;
    }

    /// <summary>
    /// Only a walking arrival raises suspicion by 20 and sets the organization's bit in the city's
    /// Clued mask. The intro scene plays only at the player's agency, and at difficulty 0 it adds
    /// the arrival text and the chief's advice. The headquarters menu follows every arrival there,
    /// after which the mode is reset to walking.
    /// </summary>
    public void ArriveAtCiaBuilding(int org, int city)
    {
        var words = state.BuildingWords;
        if (state.EntryMode == Walking)
        {
            WorldRules.RaiseSuspicion(state, org, city, CiaArrivalSuspicion);
            var bit = C16.Shl((short)1, state.AtLoc);
            if ((state.Ct[state.InCity].Clued & bit) == 0)
                state.Ct[state.InCity].Clued |= bit;
            if (state.AtLoc == PlayerAgency)
            {
                screens.ClearScreen();
                world.Graphics.SetColorMaps(state.HeadquartersColorMap, state.HeadquartersColorMap);
                // A failed start of the headquarters animation switches the Animation option off.
                if (!screens.Menus.StartAnimation(words.HeadquartersScene, 168, 0))
                    state.Status &= ~Options.Animation;
                if (state.Diff == 0)
                {
                    state.Txt.Text = words.ArriveAtCia;
                    plot.PopupMenuOnCleanScreen(state.Txt.Text, 16, 17);
                    Headquarters.ChiefAdvice();
                }
            }
        }
        if (state.AtLoc == PlayerAgency) Headquarters.CiaBuildingMenu();
        state.EntryMode = Walking;
    }

    /// <summary>
    /// Values are the popup indexes, in the order the menu lines are appended in ChooseWhatToDo.
    /// </summary>
    private enum BuildingChoice
    {
        PlaceWiretap,
        BreakIn,
        WatchBuilding,
        CheckData,
        Leave,
    }

    /// <summary>
    /// Popup indexes of the stakeout menu: Wait and CheckData keep watching, and the two car
    /// choices end it.
    /// </summary>
    private enum WatchChoice
    {
        Wait,
        FollowCar,
        TraceCar,
        CheckData,
    }

    /// <summary>
    /// Each round fills the screen, passes 60 or 120 minutes, shows someone leaving and asks what
    /// to do. Waiting or checking data goes round again, first releasing the person if their clues
    /// are still at the street-sighting level. Following hands the car over. Tracing sets Quit to
    /// CarTracer and moves AtLoc to the opposing organization picked.
    /// </summary>
    public void WatchBuildingExit(int org, int city)
    {
        var words = state.BuildingWords;
        while (true)
        {
            world.Graphics.FillRect(state.Rp1, 0, 0, 320, 200, 5);
            plot.PassTime(GameLibrary.RandomBelow(state.Random, 2) * Hour + Hour);
            var (person, opposition) = PickPersonLeaving(org, city);
            var who = state.Ps[person];
            ShowPersonLeaving(who);
            state.Txt.Text = words.YouNotice;
            state.Txt.Text += words.LeavingTheBuilding;
            state.Txt.Text += words.WatchMenu;
            var choice = plot.PopupMenuOnCleanScreen(state.Txt.Text, 2, 20);
            if (choice == BackOut) return;
            switch ((WatchChoice)choice)
            {
                case WatchChoice.Wait:
                case WatchChoice.CheckData:
                    break;
                case WatchChoice.FollowCar:
                    HandOverTheCar(person, opposition);
                    return;
                case WatchChoice.TraceCar:
                    world.Graphics.SetColorMaps(state.TraceColorMap, state.TraceColorMap);
                    screens.PlayPanPicture(words.TraceScene, 0, 0);
                    state.Quit = CarTracer;
                    state.AtLoc = (short)opposition;
                    return;
                default:
                    return;
            }
            if (who.Clues == SeenInTheStreet) CastRules.ReleasePerson(state, person);
            if ((WatchChoice)choice == WatchChoice.CheckData) dataFiles.DataFilesMenu();
        }
    }

    /// <summary>
    /// Picks the present rival with the lowest score. The score is climate distance plus 0..15, or
    /// only the random part when the building has no organization. It gains 0..23 more if the rival
    /// has no person or one with role 0, and 0..15 if the city already has clues to it. The
    /// building's own organization never wins but stays the result when no other is present. Two
    /// times in three, and always with no organization, the person comes from the rival, else from
    /// the building's organization. A person with negative alert or index 0 causes a new pick.
    /// </summary>
    private (int, int) PickPersonLeaving(int org, int city)
    {
        int person, opposition;
        do
        {
            var lowestScore = 999;
            opposition = org;
            for (var other = 1; other < 16; other++)
                if (WorldRules.OrgPresence(state, city, other) != 0)
                {
                    var score = WorldRules.MapDistance(state.Orgs[org].Climate, state.Orgs[other].Climate) + GameLibrary.RandomBelow(state.Random, 16);
                    if (org == NoOrganization) score = GameLibrary.RandomBelow(state.Random, 16);
                    var person2 = plot.FindOrCreatePerson(other, city, 0, false);
                    if (person2 == -1 || state.Ps[person2].Role == 0) score += GameLibrary.RandomBelow(state.Random, 24);
                    if ((state.Ct[city].OrgClues & C16.Shl((short)1, other)) != 0) score += GameLibrary.RandomBelow(state.Random, 16);
                    if (score < lowestScore && other != org)
                    {
                        lowestScore = score;
                        opposition = other;
                    }
                }
            person = GameLibrary.RandomBelow(state.Random, 3) != 0 || org == NoOrganization ? plot.FindOrCreatePerson(opposition, city, SeenInTheStreet, false) : plot.FindOrCreatePerson(org, city, SeenInTheStreet, false);
            if (person == -1)
                throw new UninitialisedReadException("the person picked for the stakeout is -1 (the library gave none although one was to be made)");
        } while (state.Ps[person].Alert < 0 || person == 0);
        return (person, opposition);
    }

    /// <summary>
    /// Face parity sets the animation's facing, -1 for an odd face. Without the animation, a
    /// rectangle, the face and one of four sprites chosen by the face's low two bits are drawn
    /// instead.
    /// </summary>
    private void ShowPersonLeaving(Person who)
    {
        state.FaceX = 26;
        state.FaceY = 45;
        state.Picface = who.Face;
        world.Graphics.SetColorMaps(state.BinocularsColorMap, state.BinocularsColorMap);
        if (screens.Menus.StartAnimation(state.BuildingWords.BinocularsScene, 150, 2))
            screens.Animation.SetScriptVar(0, (who.Face & 1) != 0 ? -1 : 1);
        else
        {
            world.Graphics.FillRect(state.Rp1, 168, 8, 144, 96, 1);
            screens.Screens.DrawFace(state.Picface, 224, 32);
            screens.Output.DrawImage(state.Sprite, (state.Picface & 3) + 104, 214, 57);
        }
    }

    /// <summary>
    /// Odd faces get the 'he' wording, and that same bit is passed on as shared.Result.
    /// shared.Person and shared.Value carry the person and the watched building, and AtLoc switches
    /// to the organization followed before Quit ends the loops with FollowCar.
    /// </summary>
    private void HandOverTheCar(int person, int organization)
    {
        var words = state.BuildingWords;
        var who = state.Ps[person];
        state.Txt.Text = (who.Face & 1) != 0 ? words.HeLooks : words.SheLooks;
        plot.AppendAlertLevel(who.Org, who.Loc);
        state.Txt.Text += words.PeriodLine;
        state.Menu.MenuPauseMode = true;
        plot.PopupMenuOnCleanScreen(state.Txt.Text, 20, 100);
        shared.Person = (sbyte)person;
        shared.Value = (sbyte)state.AtLoc;
        shared.Result = (sbyte)(who.Face & 1);
        state.Quit = FollowCar;
        state.AtLoc = (short)organization;
    }
}
