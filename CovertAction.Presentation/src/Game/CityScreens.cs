/*
 * City screens: the screens reached from the city and the end-of-mission
 * handling -- prose text from the script data, the airport and the hotel, the
 * hotel's save/load/quit menu, the city picture, and the world map with its cities.
 */
using System;
using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;


namespace CovertAction.Presentation.Game;

/// The airport, the hotel, prose, the city picture and the world map.
public sealed class CityScreens
{
    /// The lead campaign state.
    private CampaignState State;
    /// The shared game state (held back in the original).
    private readonly SharedState Shared;
    /// Everything the presentation draws the game with.
    private readonly Boundaries World;
    /// The screen orchestration that draws pictures and animations.
    private readonly CampaignScreens Screens;
    /// The plot engine: time, messages, alerts and the rest.
    private readonly PlotEngine Plot;
    /// The data-files menu and the screen paths built on it.
    private readonly DataFilesMenus DataFiles;
    /// The save-and-load screens, used by the hotel menu.
    private readonly Library.LibrarySaves SaveScreens;

    /// The building screens the mission can step into.
    public BuildingScreens Buildings { get; }

    /// The modes and mission verbs the city screen reads and leaves behind.
    private const int Walking = 0, BreakIn = 1, DecodeMessage = 2, FollowCar = 3,
                      Wiretap = 4, Followed = 6, EscapeRaid = 7, JailBreakRaid = 8,
                      AmbushRaid = 10, CarTracer = 12, NewCase = 99;

    /// No side, and the stop state that ends the game.
    private const int NoOrganisation = 0, QuitTheGame = -1, NoOne = -1;

    /// The numbers the original stored into shared state.
    private const int PlayerAgency = 1, NotPlayed = 2, Freed = 0x40, GotAway = 99;

    /// The transport flags the screen tells the building and link searches.
    private const int BuildingIdentified = 4, FoundByTracer = 8, FoundInFight = 12;

    /// The queued random events: an arrival anywhere, or jail break at your own location.
    private const int MessageJailBreak = 10, MessageArrival = 4;

    /// The clue flags a building extra announces and the calling card pairs with an agent.
    private const int ContactKey = 2, ContactInfo = 8;

    /// The first places on the walking menu: the airport, then your hotel.
    private const int Airport = 0, Hotel = 1, FirstBuilding = 2;

    /// The loop bounds: the clue records, the organisations, and the visit lengths.
    private const int ClueRecords = 80, Organisations = 16, VisitTime = Hour * 2,  Hour = 60, HoursPerWound = 6;

    /// The display panel colour.
    private const int PanelColour = 5;

    /// Colour 15 of the 16 (White): the picture's drawing colour in this build.
    private const int White = 15;

    /// Colour 7 of the 16 (Light Gray): the travel menu's text colour.
    private const int Light = 7;

    /// Colour 0 of the 16 (Black): the background here.
    private const int Black = 0;

    /// Colour 11 of the 16 (Light Cyan): the map screen's emphasis colour.
    private const int Highlight = 11;

    /// The line the status bar sits at.
    private const short StatusBarBottom = 174;

    /// The value the other menu screens exit with; here it moves to no place.
    private const int BackOut = -1;

    /// The letters of the travel maps: the first city name's third character
    /// (European / African / Central American) picks which one opens.
    private const char EuropeLetter = 's', AfricaLetter = 'm',
                       CentralAmericaLetter = 'g';

    /// The travel menu's stay-here answer; the calling screen has nowhere to stay.
    private const int StayHere = -1;

    /// The cities the world map lists.
    private const int Cities = 16;

    /// Sets up the city screens against the campaign state and the play fixtures.
    public CityScreens(CampaignState state, SharedState shared, Boundaries world,
                       CampaignScreens screens, PlotEngine plot,
                       DataFilesMenus dataFiles, Library.LibrarySaves saveScreens)
    {
        State = state;
        Shared = shared;
        World = world;
        Screens = screens;
        Plot = plot;
        DataFiles = dataFiles;
        SaveScreens = saveScreens;

        Buildings = new BuildingScreens(State, Shared, World, Screens, Plot, DataFiles);
    }

    /// <summary>
    ///     Your travels through the city: this loops the city's menu until a
    ///     mission or the case ends it.  Each pass settles what the last action
    ///     began, puts a fresh picture and the menu up, and visits the chosen place.
    /// </summary>
    public void CityScreen(int city)
    {
        int choice;
        // The loop ends when the chosen place is the airport (0) or below it, or when anything
        // sets State.Quit; a hotel visit or a building brings the menu back.
        do
        {
            State.StatusBarY = StatusBarBottom;
            if (!SettleTheMission(city)) return;
            int? chosen;
            while ((chosen = ChoosePlace(city)) != null)
            {
                choice = chosen.Value;
                // State.Mindex is the check-data line, so any other choice leaves this loop, and
                // the data files reopen the menu after they close.
                if (choice != State.Mindex) break;
                DataFiles.DataFilesMenu();
            }
            // Null means an ambush ended the turn, with State.Quit already set to AmbushRaid.
            if (chosen == null) return;
            choice = chosen.Value;
            Visit(choice);
        } while (choice > 0 && State.Quit == 0);
    }

    /// Settles what the last action began: a jail break, a building the car
    /// tracer turned up, a car followed or followed you, an escape, the wounds
    /// left behind, or an ambush.
    /// Returns false when the case ends.
    private bool SettleTheMission(int city)
    {
        // A sprung prisoner seen while walking ends the case at once; nothing else is settled this
        // pass.
        if (State.EntryMode == Walking && State.Sprung != NoOne)
        {
            AnnounceJailBreak();
            return false;
        }
        if (State.EntryMode == JailBreakRaid)
        {
            EndJailBreak();
        }
        if (State.EntryMode == CarTracer)
        {
            // The suspicion grows by 25 for each point of Shared.Value; a value of 2 adds 50.
            WorldRules.RaiseSuspicion(State, State.AtLoc, State.InCity, 25 * Shared.Value);
            // Below 25 no building is recorded, and the mode drops back to walking so the menu is
            // shown instead of a mission place.
            if (Shared.Person >= 25)
            {
                AddBuilding(State.AtLoc, city, FoundByTracer);
                State.Txt.Text = State.CityWords.CarTracerBuilding;
                Plot.PopupMenuOnCleanScreen(State.Txt.Text, 16, 120);
            }
            else State.EntryMode = Walking;
        }
        if (State.EntryMode == FollowCar)
        {
            EndTailing(city);
        }
        // This check comes after the FollowCar one, so a car that followed you only sets up the
        // tail; EndTailing does not run on this pass.
        if (State.EntryMode == Followed)
        {
            if (Shared.Value != NoOrganisation)
            {
                CapturedAfterChase();
                return false;
            }
            // Switching to FollowCar with AtLoc set makes ChoosePlace take Shared.OrgOut as the
            // place, without the menu.
            State.AtLoc = (short)Shared.OrgOut;
            State.Alerted = 0;
            State.EntryMode = FollowCar;
        }
        if (State.EntryMode == EscapeRaid)
        {
            if (Shared.Person == NoOne) Plot.SurrenderScene();
            // The surrender scene can end the case, so State.Quit is checked before the mode is
            // reset.
            if (State.Quit != 0) return false;
            RecoverFromWounds();
            State.EntryMode = Walking;
        }
        // This reads the entry mode, so it runs before EndAmbush resets an ambush to walking.
        RecoverFromWounds();
        // EndAmbush runs only after an ambush; otherwise the settling always goes on.
        return State.EntryMode != AmbushRaid || EndAmbush(city);
    }

    /// The jail break against your own location: the scene, the notice of who
    /// went free, and the end of the mission.
    private void AnnounceJailBreak()
    {
        CityScreenWords words = State.CityWords;
        Person agent        = State.Ps[State.Sprung];
        World.Graphics.SetColorMaps(State.WarningColorMap, State.WarningColorMap);
        Screens.Menus.StartAnimation(words.WarningScene, 168, 0);
        State.Txt.Text  = words.JailBreakIn;
        State.Txt.Text += State.Ct[agent.Loc].Name;
        State.Txt.Text += words.JailBreakCityEnd;
        State.Txt.Text += State.Orgs[agent.Org].Name;
        State.Txt.Text += words.JailBreakAgentsFree;
        CampaignTexts.AppendPersonName(State, State.Sprung);
        State.Txt.Text += words.JailBreakEnd;
        Plot.PopupMenuOnCleanScreen(State.Txt.Text, 16, 21);
        // The Freed flag and Shared.Target are set from the index while State.Sprung still holds
        // it.
        agent.Clues |= Freed;
        Shared.Target  = C16.Char(State.Sprung);
        // Sprung becomes NoOne, so the jail-break check at the top of the settling cannot fire
        // again.
        State.Sprung   = NoOne;
        State.Quit     = JailBreakRaid;
        // AtLoc becomes 1, the hotel's menu slot.
        State.AtLoc    = Hotel;
    }

    /// Settles the jail raid the mission began: the escape scene when the
    /// prisoner got away (the organisation's site in the prisoner's city is
    /// struck from the record), or the foiled-escape prose.
    private void EndJailBreak()
    {
        CityScreenWords words = State.CityWords;
        // Shared.Target holds a person index here, the one the jail raid was against.
        int prisoner          = Shared.Target;
        Person agent          = State.Ps[prisoner];
        // NoOne in Shared.Person means the prisoner got away.
        if (Shared.Person == NoOne)
        {
            World.Graphics.SetColorMaps(State.BustOutColorMap, State.BustOutColorMap);
            Screens.Menus.StartAnimation(words.BustOutScene, 168, 0);
            // An odd Face sets script variable 0 to -1 and an even one to 1.
            Screens.Animation.SetScriptVar(0, (agent.Face & 1) != 0 ? -1 : 1);
            CampaignTexts.AppendPersonName(State, prisoner);
            State.Txt.Text += words.Escapes;
            agent.Alert = GotAway;
            agent.Clues |= Freed;
            CampaignLibrary.RemoveLink(State.Lc, State.Nloc, State.Ct, agent.Org, agent.Loc);
            Plot.QueueMessage(MessageJailBreak, prisoner);
        }
        else
        {
            Screens.Menus.ClearAnimationArea();
            State.Txt.Text += words.EscapeFoiled;
        }
        Plot.PopupMenuOnCleanScreen(State.Txt.Text, 20, 21);
        State.EntryMode = Walking;
    }

    /// Settles the tailing the mission began: a building the car is followed
    /// to, a suspect to question, and the suspicion the chase raised.
    private void EndTailing(int city)
    {
        // Only a value of 1 records the building; any other value goes back to walking, and a
        // value of 2 also questions the suspect.
        if (Shared.Value == 1) AddBuilding(State.AtLoc, city, FoundByTracer);
        else State.EntryMode = Walking;
        if (Shared.Value == 2) Plot.InterrogateSuspect(Shared.Person);
        // The chase raises suspicion by Shared.Result whatever its outcome.
        WorldRules.RaiseSuspicion(State, State.AtLoc, city, Shared.Result);
    }

    /// Captured at the end of a chase: a screen of prose.
    private void CapturedAfterChase()
    {
        Screens.ClearScreen();
        State.Txt.Text = "";
        Screens.LoadProseText(State.CityWords.CarCaptureProseKey, 32, "", 0);
        Plot.PopupMenuOnCleanScreen(State.Txt.Text, 20, 32);
        Shared.Target = C16.Char(State.AtLoc);
        // A nonzero State.Quit ends the case, with the place kept in Shared.Target.
        State.Quit = AmbushRaid;
    }

    /// Recovers from the wounds a mission left behind.
    private void RecoverFromWounds()
    {
        bool recover = ((Shared.Result & 2) == 0 && Shared.Person != NoOne
                        && State.EntryMode == BreakIn)
                       || State.EntryMode == EscapeRaid
                       || (State.EntryMode == AmbushRaid && Shared.Person != NoOne);
        // Nothing is shown and no time passes without wounds.
        if (!recover || Shared.Wounds == 0) return;
        World.Graphics.SetColorMaps(State.WoundedColorMap, State.WoundedColorMap);
        Screens.Menus.StartAnimation(State.CityWords.WoundedScene, 224, 0);
        State.Txt.Text = State.CityWords.RecoverFromWounds;
        Plot.PopupMenuOnCleanScreen(State.Txt.Text, 20, 21);
        // Each wound costs six hours, passed one hour at a time; three wounds make 18 steps of 60.
        for (int w = 0; w < Shared.Wounds; w++)
            for (int h = 0; h < HoursPerWound; h++) Plot.PassTime(Hour);
        // An ambush keeps its mode so that EndAmbush still runs after this.
        if (State.EntryMode != AmbushRaid) State.EntryMode = Walking;
    }

    /// Settles the ambush the mission began: won means the organisation's
    /// building is found, lost means the city's punishment, and
    /// surrendering during it ends the case. Returns false when the case ends.
    private bool EndAmbush(int city)
    {
        CityScreenWords words = State.CityWords;
        int organisation      = Shared.Target;
        State.Alerted         = 0;
        int agent = Plot.FindOrCreatePerson(organisation, city, 0, false);
        // Only a positive alert is cleared.
        if (agent != NoOne && State.Ps[agent].Alert > 0) State.Ps[agent].Alert = 0;
        if (Shared.Person == NoOne)
        {
            // On difficulty 0 a lost ambush costs only the prose; on any other level it brings the
            // surrender scene, which can end the case.
            if (State.Diff == 0) ShowProse(words.AmbushLostProseKey, State.Orgs[organisation].Name);
            else
            {
                State.AtLoc = (short)organisation;
                Plot.SurrenderScene();
                if (State.Quit != 0) return false;
            }
        }
        else
        {
            ShowProse(words.AmbushWonProseKey, State.Orgs[organisation].Name);
            // The building is recorded in the current city with the found-in-fight flag.
            AddBuilding(organisation, State.InCity, FoundInFight);
        }
        State.EntryMode = Walking;
        return true;
    }

    /// Shows a run of prose, one page, over the city screen.
    private void ShowProse(TextBuffer key, string organisation)
    {
        State.Txt.Text = "";
        Screens.LoadProseText(key, 32, organisation, 0);
        Plot.PopupMenuOnCleanScreen(State.Txt.Text, 20, 32);
    }

    /// Puts the city picture and the walking menu up and returns the chosen
    /// place; when a mission brought the turn back, its place is chosen without
    /// the menu. Null when an ambush ends the turn.
    private int? ChoosePlace(int city)
    {
        Screens.ClearScreen();
        State.Pic = -1;
        if (State.EntryMode == Walking)
            DrawCityPicture(State.InCity, 240, 140);
        State.Rp1.BPen = PanelColour;
        // Zero minutes, so this passes no time.
        Plot.PassTime(0);
        ListPlaces(city);
        if (State.EntryMode != Walking) return PlaceOfTheMission();
        int choose = Plot.PopupMenuOnCleanScreen(State.Txt.Text, 16, 9);
        int organisation = State.Ps[State.Ac[
            GameLibrary.RandomBelow(State.Random, State.NACTIVITY)].Who].Org;
        // The city's bit in State.Doubles lowers the ambush threshold from 50 to 20; city 3 tests
        // the bit worth 8.
        int risk = (State.Doubles & C16.Shl(1, State.InCity)) != 0 ? 20 : 50;
        // Ambushes happen only above difficulty 0, only for items after the first menu building
        // and before the check-data line, and only when the alert level passes the threshold.
        if (State.Diff != 0 && choose > FirstBuilding && choose < State.Mindex
            && risk < Plot.AppendAlertLevel(organisation, State.InCity))
        {
            Shared.Target = C16.Char(organisation);
            State.Quit = AmbushRaid;
            State.Alerted = 0;
            Screens.ClearScreen();
            State.Txt.Text = "";
            Screens.LoadProseText(State.CityWords.AmbushProseKey, 16, "", 0);
            Plot.PopupMenuOnCleanScreen(State.Txt.Text, 24, 31);
            return null;
        }
        return choose;
    }

    /// The urban and suburban walking menu: the airport and your hotel, then the
    /// buildings among each organisation's sites, then the people with a visible
    /// contact at this place, closed with the menu's check-data line.
    private void ListPlaces(int city)
    {
        CityScreenWords words = State.CityWords;
        State.Txt.Text  = words.YouAreIn;
        State.Txt.Text += State.Ct[State.InCity].Name;
        State.Txt.Text += words.DoYouGoTo;
        State.Txt.Text += words.TheAirport;
        State.Txt.Text += words.YourHotel;
        // State.Mitem runs parallel to the menu lines: 0 the airport, 1 the hotel, then one
        // organisation per building line or contact line.
        State.Mindex = FirstBuilding;
        // The loop starts at 1, so organisation 0, which stands for no side, never gets a line.
        for (int organisation = 1; organisation < Organisations; organisation++)
        {
            // Flags of 0 only look the site up; NoOne means the organisation has no site in this
            // city.
            int site = CampaignLibrary.AddLink(State.Lc, State.Ct, State.Nloc,
                                       organisation, city, 0, out _);
            if (site == NoOne) continue;
            State.Mitem[State.Mindex++] = (short)organisation;
            // Without the identified flag the building appears under the unknown-building text.
            if ((State.Lc[site].Clues & BuildingIdentified) != 0)
            {
                State.Txt.Text += State.Orgs[organisation].Name;
                CampaignLibrary.AppendBuildingType(State.Txt, State.BuildingKinds, 
                    (c, o) => CovertAction.Core.Campaign.WorldRules.OrgPresence(State, c, o),
                    city, organisation);
            }
            else State.Txt.Text += words.UnknownBuilding;
            State.Txt.Text += words.BuildingLineEnd;
        }
        for (int clueRecord = 0; clueRecord < ClueRecords; clueRecord++)
        {
            Clue clue = State.Cl[clueRecord];
            if (clue.Act == NoOne) continue;
            Person contact = State.Ps[State.Ac[clue.Act].Who];
            // A clue lists its contact only when the high byte of Key1 is ContactKey, the high
            // byte of Info1 is ContactInfo, and the contact is in this city.
            if ((clue.Key1 >> 8) != ContactKey || (clue.Info1 >> 8) != ContactInfo
                || contact.Loc != State.InCity) continue;
            CampaignTexts.AppendClueLabel(State, clue.Key1);
            State.Txt.Text += words.ContactLineEnd;
            State.Mitem[State.Mindex++] = contact.Org;
        }
        State.Txt.Text += words.CheckData;
        // State.Mindex is left on the check-data line, and its slot holds QuitTheGame.
        State.Mitem[State.Mindex] = QuitTheGame;
    }

    /// The place of a mission the menu did not offer: the mission's own
    /// place, or the hotel after a decoded message.
    private int PlaceOfTheMission()
    {
        switch (State.EntryMode)
        {
            case BreakIn: case FollowCar: case Wiretap: case CarTracer: case NewCase:
                State.Mitem[FirstBuilding] = State.AtLoc;
                return FirstBuilding;
            case DecodeMessage:
                State.Mitem[FirstBuilding] = Hotel;
                return FirstBuilding;
        }
        // Any mode not listed above reaches this throw.
        throw new UninitialisedReadException(
            $"the city screen entered with the mode {State.EntryMode}: the original reads a choice it never set");
    }

    /// Visits the city airport, hotel, or a building in it.
    private void Visit(int choice)
    {
        // The hotel passes its own time; other places take two hours, except a break-in whose
        // Result has bit 2 set.
        if (choice == Hotel) HotelMenu();
        else if (State.EntryMode != BreakIn || (Shared.Result & 2) == 0)
            Plot.PassTime(VisitTime);
        if (choice > Hotel)
        {
            State.AtLoc = State.Mitem[choice];
            // A slot holding 0 opens no building menu.
            if (State.AtLoc != 0)
            {
                Buildings.BuildingMenu();
            }
        }
    }

    /// The hotel's menu (lounge and its save/load/quit): a picture of the
    /// city's hotel with the menu drawn over it, until the player leaves or quits.
    public void HotelMenu()
    {
        CityScreenWords words = State.CityWords;
        do
        {
            Screens.Pictures.LoadPictureSwapped(words.HotelPicture, 0);
            State.Txt.Text = words.HotelMenu;
            var choice = (HotelChoice)Plot.PopupMenuOnCleanScreen(State.Txt.Text, 16, 40);
            switch (choice)
            {
                // BackOut leaves just as Leave does; value 5 matches no case and only redraws the
                // menu.
                case HotelChoice.Leave: case (HotelChoice)BackOut: return;
                case HotelChoice.Sleep:
                    Plot.WaitInHotel();
                    break;
                case HotelChoice.Lounge:
                    State.Txt.Text = "";
                    Screens.LoadProseText(words.LoungeProseKey, 32, "", 0);
                    Plot.PopupMenuOnCleanScreen(State.Txt.Text, 20, 80);
                    // A random clue is added for each activity whose person is in this city and
                    // whose status bit 0x0100 is clear; then suspicion rises by 20.
                    for (int activity = 0; activity < State.NACTIVITY; activity++)
                    {
                        Activity act = State.Ac[activity];
                        if (State.Ps[act.Who].Loc == State.InCity && (act.Status & 0x0100) == 0)
                            Screens.AddRandomClue(activity, NoOrganisation, State.InCity);
                    }
                    WorldRules.RaiseSuspicion(State, NoOrganisation, State.InCity, 20);
                    break;
                case HotelChoice.Save:
                    // The ask-to-save flag is cleared before the save screen runs.
                    State.Status &= ~Options.SavedInFinal;
                    Shared.LevelCopy = State.Diff;
                    SaveScreens.SelectSaveFile();
                    break;
                case HotelChoice.Load:
                   {
                        Options options  = State.Status;
                        SaveScreens.SelectLoadFile();
                        // The music bit keeps its value from before the load, and every other
                        // status bit comes from the loaded game.
                        State.Status     = (options & Options.Joystick) | (State.Status & ~Options.Joystick);
                        Plot.PassTime(0);
                    }
                    break;
                case HotelChoice.Quit:
                    // QuitTheGame is nonzero, so both this loop and the city loop end.
                    State.Quit = QuitTheGame;
                    break;
            }
        } while (State.Quit == 0);
    }

    /// Draws the city picture from its picture archive: the file is read once to
    /// find its extent, the screen is cleared and the picture drawn in its frame,
    /// with the city's name and country centred above it.
    public void DrawCityPicture(int city, int x, int y)
    {
        CityScreenWords words = State.CityWords;
        // The measured picture is cached per city in State.RpPic, so the archive is read only when
        // the city changes.
        if (city != State.CachedCity)
        {
            State.Txt.Text = State.Ct[city].Name;
            CampaignTexts.StripSpaces(State.Txt);
            // The file name is the city name without spaces, cut to 8 characters; a 10-letter name
            // keeps its first 8.
            if (State.Txt.Length > 8) State.Txt.Truncate(8);
            State.Txt.Text += words.PictureExtension;
            LoadPictureMeasure(State.Txt.Text);
            World.Graphics.CopyRect(State.RpBack, 0, 0, State.PictureExtentX, State.PictureExtentY,
                                   State.RpPic, 0, 0);
            State.CachedCity = (short)city;
            State.CachedPictureWidth  = State.PictureExtentX;
            State.CachedPictureHeight = State.PictureExtentY;
        }
        // The picture is centred on (x, y) with the title 10 lines above its top; a height of 100
        // at y 140 puts the top at 90 and the title at 80.
        y -= State.CachedPictureHeight / 2;
        State.Txt.Text  = State.Ct[city].Name;
        State.Txt.Text += words.CountrySeparator;
        State.Txt.Text += State.Ct[city].Name2;
        Screens.Text.DrawTextCentered(State.Txt.Text, x, y - 10, White);
        x -= State.CachedPictureWidth / 2;
        if (State.PictureExtentX != 0)
        {
            // The outline sits one pixel outside the picture on every side.
            Screens.Output.DrawRectOutline(x - 1, y - 1, State.CachedPictureWidth + 1, State.CachedPictureHeight + 1, White);
            World.Graphics.CopyRect(State.RpPic, 0, 0, State.CachedPictureWidth, State.CachedPictureHeight,
                                   State.Rp1, x, y);
        }
        State.Rp1.BPen = PanelColour;
    }

    /// Opens the city picture archive and measures a picture's extent while
    /// drawing it off-screen; closes the archive.
    public void LoadPictureMeasure(string name)
    {
        // A zero from the disk check leaves both extents at 0.
        if (Screens.Menus.CheckForDisk(3, 0) == 0)
        {
            State.PictureExtentX = State.PictureExtentY = 0;
            // Every path ends with the check for disk 2.
            Screens.Menus.CheckForDisk(2, 1);
            return;
        }
        World.Graphics.FillRect(State.RpBack, 0, 0, 320, 200, Black);
        OpenDataFile(State.CityWords.CityArchive);
        Screens.Pictures.LoadPictureSwapped(name, 1);
        CloseDataFile();
        Screens.Menus.CheckForDisk(2, 1);
        if (State.CGA)
        {
            // The extent is measured along row 0 and column 0 of page 1, up to 160 by 100; on CGA
            // it is the last nonzero pixel, otherwise the run of nonzero pixels from the corner.
            for (int x = 0; x < 160; x++)
                if (World.Graphics.GetPixel(1, x, 0) != 0) State.PictureExtentX = (short)x;
            for (int y = 0; y < 100; y++)
                if (World.Graphics.GetPixel(1, 0, y) != 0) State.PictureExtentY = (short)y;
        }
        else
        {
            State.PictureExtentX = 0;
            while (World.Graphics.GetPixel(1, State.PictureExtentX, 0) != 0
                   && State.PictureExtentX < 160) State.PictureExtentX++;
            State.PictureExtentY = 0;
            while (World.Graphics.GetPixel(1, 0, State.PictureExtentY) != 0
                   && State.PictureExtentY < 100) State.PictureExtentY++;
        }
    }

    /// Opens a data archive for the picture loader; false when it cannot be opened.
    public bool OpenDataFile(string name)
    {
        // A nonzero result from DosOpen is a failure and leaves the archive handle unchanged.
        if (World.Files.DosOpen(name, 0x8000, out int handle) != 0) return false;
        Screens.Pictures.ArchiveHandle = handle;
        return true;
    }

    public void CloseDataFile()
    {
        Library.LibraryPictures pictures = Screens.Pictures;
        // A closed archive is skipped, and the handle is reset to NoOne after closing, so a second
        // call does nothing.
        if (pictures.ArchiveHandle == NoOne) return;
        if (World.Files.DosClose(pictures.ArchiveHandle) != 0) pictures.FatalError("");
        pictures.ArchiveHandle = NoOne;
    }

    /// Travels to another city: list them and travel to the chosen one (a time
    /// and a queued arrival message), the data files, or stay put.
    public void TravelMenu()
    {
        for (; ; )
        {
            int dest = ChooseDestination();
            // Choosing the current city counts as staying.
            if (dest == State.InCity) dest = StayHere;
            if (dest >= 0 && dest < Cities)
            {
                // Integer division truncates: a travel result of 100 gives 12 * 30 + 60 = 420
                // minutes.
                int time = Screens.AnimateTravel(State.InCity, dest) / 8 * 30 + Hour;
                // The city changes before the arrival is queued and time passes, so both apply to
                // the new city.
                State.InCity = (short)dest;
                Plot.QueueMessage(MessageArrival, dest);
                Plot.PassTime(time);
                // Travel cuts the alert to a third, rounded down: 7 becomes 2.
                State.Alerted = (short)(State.Alerted / 3);
                return;
            }
            // Only row 16, the check-data line, opens the data files and shows the map again;
            // stay-here and escape leave.
            if (dest != Cities) break;
            DataFiles.DataFilesMenu();
        }
    }

    /// The world map with its cities, the player's own, and a menu of them.
    private int ChooseDestination()
    {
        LoadWorldMap();
        World.Graphics.CopyRect(State.RpBack, 0, 0, 320, 200, State.Rp1, 0, 0);
        ListCities();
        State.Rp1.BPen = Black;
        Screens.Text.DrawWrappedText(40, 194, 9, Light);
        World.Graphics.RecolorRect(State.Rp1, 192, 9, 128, 16, Light, White);
        World.Graphics.CopyRect(State.Rp1, 0, 0, 320, 200, State.RpBack, 0, 0);
        // Highlighted is a menu row: -1 stay here, 0 to 15 the cities, 16 check data; row r sits
        // at y = r * 8 + 33, so -1 sits at 25.
        int highlighted = BackOut;
        var keyNotPress = false;
        bool chose = false;
        Screens.Input.BeginPointer();
        do
        {
            Screens.DrawMapCity(State.InCity, State.CGA ? White : Light);
            if (highlighted >= 0 && highlighted < Cities) Screens.DrawMapCity(highlighted, White);
            World.Graphics.RecolorRect(State.Rp1, 192, (highlighted << 3) + 33, 128, 8, Light, Highlight);
            // When nothing was waiting, the next pass waits 10 frames before going on.
            if (keyNotPress) Screens.Output.WaitVsync(10);
            int moved = highlighted, keypress;
            var pointer = Library.PointerEvent.Nothing;
            do
            {
                keypress = Screens.Input.PollJoystickKey();
                if (keypress == NoOne) pointer = Screens.Input.ReadPointer(DestinationAt);
            } while (keypress == NoOne && pointer.Action == Library.PointerAction.None && World.Input.NoKeyWaiting());
            keyNotPress = pointer.Action == Library.PointerAction.None && World.Input.NoKeyWaiting();
            if (!keyNotPress && pointer.Action == Library.PointerAction.None) keypress = Screens.Input.ReadKey();
            switch (pointer.Action)
            {
                case Library.PointerAction.Point:
                    // DestinationAt counts from 1, so a city with index i comes back as i + 1 and
                    // is highlighted as i.
                    highlighted = pointer.Choice - 1;
                    break;
                case Library.PointerAction.Accept:
                    if (pointer.Choice >= 0) { highlighted = pointer.Choice - 1; chose = true; }
                    break;
                case Library.PointerAction.Cancel:
                    keypress = (int)ConsoleKey.Escape;
                    break;
            }
            switch (keypress)
            {
                // 0x5000 moves the highlight one row down and 0x4800 one row up.
                case 0x5000: highlighted++; break;
                case 0x4800: highlighted--; break;
                case (int)ConsoleKey.Escape:
                    highlighted = BackOut; chose = true; break;
                case (int)ConsoleKey.Enter: case (int)ConsoleKey.Spacebar:
                    chose = true; break;
            }
            // Clamping keeps the highlight between stay-here and check-data.
            highlighted = GameLibrary.Clamp(highlighted, BackOut, Cities);
            if (!chose)
            {
                // Restoring the left 192 columns clears the city markers drawn on this pass, and
                // the old row goes back to the plain colour.
                World.Graphics.CopyRect(State.RpBack, 0, 0, 192, 200, State.Rp1, 0, 0);
                World.Graphics.RecolorRect(State.Rp1, 192, (moved << 3) + 33, 128, 8, Highlight, Light);
            }
        } while (!chose);
        Screens.Input.FlushInput();
        State.Rp1.BPen = Light;
        return highlighted;
    }

    /// The city under the pointer: a row of the travel menu's listing or a
    /// city's marker on the world map, 1-based with 0 for none.
    private int DestinationAt(int x, int y)
    {
        int row = Library.PointerHit.Row(x, y, new Library.HitArea(192, 25, 128, 8), 8, 18);
        // A hit in the listing, or any point right of column 192, returns the listing's row.
        if (row >= 0 || x >= 192) return row;
        Library.HitArea[] cities = new Library.HitArea[Cities];
        for (int city = 0; city < Cities; city++)
            cities[city] = new Library.HitArea(State.Ct[city].GeoX - 3,
                                               State.Ct[city].GeoY - 3, 7, 7);
        int hit = Library.PointerHit.Area(x, y, cities);
        // A miss returns -1, which the clamp turns into stay-here when pointing, and which is
        // ignored on accept.
        return hit >= 0 ? hit + 1 : BackOut;
    }

    /// The world map: the map picture picked by the third letter of the
    /// first city's name; no map is loaded for any other letter.
    private void LoadWorldMap()
    {
        CityScreenWords words = State.CityWords;
        // A name shorter than three characters matches no letter, and no map is loaded.
        char code = State.Ct[0].Name.Length > 2 ? State.Ct[0].Name[2] : '\0'; // city name's 3rd char
        switch (code)
        {
            case AfricaLetter:
                Screens.Pictures.LoadPictureSwapped(words.AfricaMap, 1);
                return;
            case CentralAmericaLetter:
                Screens.Pictures.LoadPictureSwapped(words.CentralAmericaMap, 1);
                return;
            case EuropeLetter:
                Screens.Pictures.LoadPictureSwapped(words.EuropeMap, 1);
                return;
        }
    }

    /// The world map's listing: the city you are in, a stay-here line and all
    /// the cities, closed with the menu's check-data line.
    private void ListCities()
    {
        CityScreenWords words = State.CityWords;
        State.Txt.Text  = words.YoureIn;
        State.Txt.Text += State.Ct[State.InCity].Name;
        State.Txt.Text += words.DoYouTravelTo;
        State.Txt.Text += words.StayHere;
        for (int city = 0; city < Cities; city++)
        {
            State.Txt.Text += words.CityIndent;
            State.Txt.Text += State.Ct[city].Name;
            State.Txt.Text += words.CityLineEnd;
        }
        State.Txt.Text += words.TravelCheckData;
    }

    /// Records a building an organisation uses in a city and leaves it reachable.
    private void AddBuilding(int org, int city, int flags)
    {
        CampaignLibrary.AddLink(State.Lc, State.Ct, State.Nloc, org, city, flags, out int linkCount);
        // State.Nloc takes the link count AddLink returns.
        State.Nloc = (short)linkCount;
    }

    /// The hotel menu's choices, in order.
    private enum HotelChoice
    {
        Leave, Lounge, Sleep, Save, Load, Quit = 6
    }
}
