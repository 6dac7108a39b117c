/*
 * Runs the headquarters screens: the title and main menu, agent creation (gender, code name,
 * level, skill training), picking and briefing a case with a face test, and the debriefing after a
 * case (log replay, efficiency report, vacation, hall of fame, career record, promotion,
 * retirement). Most steps build their text in the shared buffer _state.Txt and show it through
 * MenuChoice, so each step overwrites what the last one left there. Case data sits in _state (Pl,
 * Ps, Ac, Ev, Sn), while _shared.NextModule and Entered tell the next program part where to go.
 * TitleStartup chooses the main menu or DebriefWrapup by entry mode, then RunStart sets up a case
 * and hands it off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CovertAction.Core;
using CovertAction.Core.Final;
using CovertAction.Core.Graphics;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Persistence.Dgroup;
using CovertAction.Platform;
using CovertAction.Presentation.Library;
using static CovertAction.Core.Final.CaseReview;
using static CovertAction.Core.Final.CaseSetup;
using static CovertAction.Core.Shared.CampaignLibrary;
using static CovertAction.Core.Shared.LibraryTexts;
using static CovertAction.Core.Shared.GameLibrary;
using CovertAction.Persistence.Layout;

namespace CovertAction.Presentation.Final
{
    public sealed partial class Headquarters
    {
        /// <summary>
        /// Bits of _state.CaseFlags. An event card worth enough points sets CrimeCarriedOut, and
        /// person 0 being arrested or turned sets MastermindArrested. The low bits are counted up
        /// once for each arrested or turned cast member. The same flags byte is stored in each
        /// career record, where ShowCareerSummary reads these two bits back.
        /// </summary>
        const int CrimeCarriedOut = 64;
        const int MastermindArrested = 128;
        const int SceneChief = 4;
        const int SceneCrimeStopped = 3;
        const int ScenePromotion = 1;
        const int CongratulationColumns = 38;
        const int PromotionColumns = 36;
        const int IconsPage = 2;
        /// <summary>
        /// The vacation row is rating × (level + 1) / 150, clamped to at most 20. For example,
        /// rating 400 on level 2 gives 1200 / 150 = row 8.
        /// </summary>
        const int RatingPerVacationRow = 150;
        const int LastVacationRow = 20;
        const int PicturePage = 1;
        const int BestRating = 3;
        /// <summary>
        /// TrainingPoints is how many points a new agent spends in TrainingMenu. Each of the four
        /// skills is capped at BestRating (3).
        /// </summary>
        const int TrainingPoints = 4;
        /// <summary>
        /// Menu index of the extra Free Chase item, which comes after the four skill names at
        /// indices 0 to 3.
        /// </summary>
        internal const int FreeChaseChoice = 4;
        const string FreeChaseName = "Free Chase";
        /// <summary>
        /// CareerSearchLimit bounds the byte search for the EndOfCareerRecords marker (255) in
        /// EnterIntoCareer.
        /// </summary>
        const int CareerSearchLimit = 508;
        const byte EndOfCareerRecords = 255;
        /// <summary>
        /// These feed PromoteIfDue. Rank is (100 × cases + 10000) / (points + 100), clamped to
        /// LowestRank..HighestRank, and points grow by the weighted rating / 16.
        /// </summary>
        const int PointsDivisor = 16;
        const int RankScale = 100;
        const int RankOffset = 10000;
        const int LowestRank = 1;
        const int HighestRank = 99;
        const int TenYearCareerMonths = 120;
        const int SaveChoice = 1;
        const int EndChoice = 2;
        const int ChangeLevelChoice = 3;
        const int EndAfterSaveChoice = 1;
        const sbyte CgaMode = 67;
        /// <summary>
        /// Bits of a clue mask such as Pl.Clues or a person's Intel, saying what is known about
        /// someone. NextFactOfMrBig hands them out in the order identity, photo, organisation,
        /// city.
        /// </summary>
        const int KnowsPhoto = 1;
        const int KnowsIdentity = 2;
        const int KnowsOrganisation = 4;
        const int KnowsCity = 8;
        const int NoFactLeft = -1;
        /// <summary>
        /// The face test grid has 5 columns × 3 rows of 64 × 60 cells, drawn 24 pixels below the
        /// top. Cell n sits at column n % 5 and row n / 5.
        /// </summary>
        const int FaceColumns = 5;
        const int FaceRows = 3;
        const int FaceCells = 15;
        const int FaceCellWidth = 64;
        const int FaceCellHeight = 60;
        const int FacesTop = 24;
        const int ScreenBlack = 5;
        const int ScreenWidth = 320;
        const int ScreenHeight = 200;
        const int FrameWhite = 13;
        const int FrameOff = 0;
        const int CgaFrameWhite = 15;
        const int CgaFrameOff = 0;
        const int FaceCursorFrames = 15;
        const int BriefingBoxX = 8;
        const int BriefingBoxY = 149;
        const int BriefingColumns = 40;
        const int DecimalBase = 10;
        const int BriefingSceneVariable = 0;
        const int SceneRefused = 4;
        const int SceneCaseBegins = 1;
        const int ThemeTune = 2;
        const int ReviewBackground = 1;
        const int ByteRange = 256;
        const int SceneEndTune = 1;
        /// <summary>
        /// Access modes passed to Access. NotAccessible is the result meaning the file can't be
        /// used that way.
        /// </summary>
        const int MayRead = 4;
        const int MayWrite = 2;
        const int NewFilePermission = 128;
        const int NotAccessible = -1;
        const int TestedForReading = 0;
        const int OpenedForReading = 1;
        const int TestedForWriting = 2;
        const int OpenedForWriting = 3;
        const int NoCatalog = -1;
        const short EmptyPlace = -1;
        /// <summary>
        /// In the hall of fame, a female agent's entry has FemaleLevelBit set in its level byte.
        /// ShowHallOfFame turns this into FemaleScoreBit above the 15-bit score, so one int carries
        /// both.
        /// </summary>
        const int FemaleLevelBit = 128;
        const int FemaleScoreBit = 32768;
        /// <summary>
        /// Type codes of the log records written by AddMsgRecord and shown one per page by
        /// ShowLogRecord. UnusedRecord marks a slot the log skips, and it also marks absent
        /// vacation steps and masterminds.
        /// </summary>
        const int PlotEventRecord = 0;
        const int LeftCityRecord = 1;
        const int TravelRecord = 4;
        const int BreakInRecord = 5;
        const int ArrestRecord = 6;
        const int ConfiscationRecord = 7;
        const int HidingRecord = 8;
        const int OutOfHidingRecord = 9;
        const int EscapeRecord = 10;
        const int NothingRecord = 11;
        const int TurnedRecord = 12;
        const int ExchangeRecord = 13;
        const int UnusedRecord = -1;
        const int RosterHeight = 104;
        const int WindowTop = 104;
        const int WindowHeight = 96;
        const int RosterGrey = 7;
        const int WindowBlue = 1;
        const int WindowLight = 9;
        const int LogWhite = 15;
        const int LogCentre = 160;
        /// <summary>
        /// Values of _state.EntryMode. FirstEntry sets up devices and plays the title, ReturnEntry
        /// runs the debriefing, and HandOffEntry goes to the main menu after reading the hand-off
        /// state.
        /// </summary>
        const int FirstEntry = 1;
        const int ReturnEntry = 0;
        const int HandOffEntry = -1;
        /// <summary>
        /// Values of _shared.NextModule. FreshStart and MenusAgain are read on entry. CampaignPart
        /// and LeaveGame are written on the way out, RaidPart picks the disk prompt, and practice
        /// modules get their kind plus 13.
        /// </summary>
        const sbyte FreshStart = 11;
        const sbyte MenusAgain = 17;
        const sbyte CampaignPart = 0;
        const sbyte LeaveGame = -1;
        const sbyte RaidPart = 13;
        const char CgaLetter = 'C';
        const char NoSoundLetter = 'N';
        const int TitleFont = 1;
        const int TitleBackground = 8;
        const int MenuBackground = 5;
        const int TheMenuX = 80;
        const int TheMenuY = 80;
        const int JoystickBoxX = 80;
        const int JoystickBoxY = 91;
        const int JoystickPauseFrames = 60;
        const int DrivingPractice = 1;
        const int LabsPage = 0;
        const int HallOfFameWhole = -1;
        const int NoChoice = -1;
        const int SoundTitle = 2;
        const int SoundMenu = 1;
        const int GenderBoxX = 96;
        const int GenderBoxY = 33;
        const int LevelBoxX = 96;
        const int LevelBoxY = 129;
        const int HardestLevel = 3;
        const int ScreenBackground = ScreenBlack;
        const int FirstAgentRank = 99;
        const int NoRecord = 255;
        const int VictimValue = 0;
        const int SenderOrgValue = 1;
        const int SenderCityValue = 3;
        const int ObjectValue = 6;
        const short Arrested = -1;
        const short Turned = -3;
        const int CardBlack = 0;
        const int CardRed = 12;
        const int CardBlue = 1;
        const int CardDarkRed = 4;
        const int PlotObjects = 4;
        const int CellWidth = 80;
        const int CellHeight = 52;
        const int CellsPerRow = 4;
        const int CellInsideWidth = 78;
        const int CellInsideHeight = 50;
        const int PictureTop = 9;
        const int PictureHeight = 42;
        const int Black = 0;
        const int CellFrame = 1;
        const int HighlightFrame = 9;
        const int LabelColour = 5;
        const int BarLight = 7;
        const int BarShade = 8;
        const int Grey = 7;
        const int PaletteSize = 16;
        const int LabelLineHeight = 8;
        const int MaleClothes = 104;
        const int FemaleClothes = 112;
        const int IconSize = 16;
        /// <summary>
        /// Game state shared with the rest of the program. Nearly every method reads and writes it,
        /// and its Txt buffer is the common text scratch area for menus and boxes.
        /// </summary>
        readonly FinalState _state;
        readonly OriginalBehaviour _behaviour;
        readonly Boundaries _world;
        /// <summary>
        /// Values passed between program parts: the next module, whether it was entered, the driver
        /// settings and the hand-off text.
        /// </summary>
        readonly SharedState _shared;

        /// <summary>
        /// Builds the library helpers in dependency order. Output, Input and Pictures come first
        /// because Animation, Menus, Text and Screens take them as arguments. HandOff gets
        /// MenuChoice and Saves gets WriteSaveGame as callbacks, so save prompts and writes route
        /// back into this class. The null arguments leave those collaborators out of Menus and
        /// Screens.
        /// </summary>
        public Headquarters(FinalState state, SharedState shared, Boundaries world, OriginalBehaviour behaviour)
        {
            _state = state;
            _behaviour = behaviour;
            _world = world;
            _shared = shared;
            Output = new LibraryOutput(state, world);
            Input = new LibraryInput(state, world);
            Pictures = new LibraryPictures(world);
            Animation = new LibraryAnimation(state, state.Pan, world, Output, Input, Pictures, behaviour);
            Menus = new LibraryMenus(state, shared, world, Output, Input, null, null, null, Animation, null);
            Text = new LibraryText(state, state, world, Output, state.Random, behaviour);
            Screens = new LibraryScreens(state, state, world, Output, Input, Text, null);
            HandOff = new LibraryHandOff(state, shared, world, (text, x, y) => MenuChoice(text, x, y));
            Saves = new LibrarySaves(state, world, Input, Menus, HandOff.ReadEnvState, MenuChoice, WriteSaveGame);
        }

        /// <summary>
        /// Asks for the level and stores it in Diff, then shows the skill menu in pick-one mode.
        /// The index it returns (or -1 on cancel) is the practice kind that MainMenu starts. The
        /// StandaloneChase behaviour option adds the Free Chase item.
        /// </summary>
        public int ChooseDifficulty()
        {
            _state.Txt.Text = _state.StrWhichLevel;
            _state.Diff = (short)MenuChoice(_state.Txt, TheMenuX, 128);
            return TrainingMenu(DrivingPractice, _behaviour.CutContent.StandaloneChase);
        }

        /// <summary>
        /// Public entry without the Free Chase item. Practice 0 runs agent training, and any other
        /// value returns a single pick.
        /// </summary>
        public int TrainingMenu(int practice)
        {
            return TrainingMenu(practice, false);
        }

        /// <summary>
        /// With practice 0, the player spends TrainingPoints one at a time on four skills, and the
        /// result is packed into _state.Skills. With any other value the menu is shown once and the
        /// chosen index is returned. ratings holds 0..3 for each skill.
        /// </summary>
        int TrainingMenu(int practice, bool freeChase)
        {
            var ratings = new int[4];
            var practiced = 0;

            // The packing below adds ratings into the low byte. Under this option the low byte is
            // cleared first, so skill bits left by an earlier practice run (which sets 0x0555) are
            // not summed in.
            if (practice == 0 && _behaviour.FixSkillsKeptFromPractice)
            {
                _state.Skills &= unchecked((short)0xFF00);
            }

            Pictures.LoadPictureSwapped(_state.TrainingPicture, PicturePage);
            _world.Graphics.CopyRect(_state.RpBack, 0, 0, ScreenWidth, ScreenHeight, _state.Rp1, 0, 0);
            _world.Graphics.SetColorMaps(_state.ColorMapA, _state.ColorMapB);
            _state.MenuSelection = (short)0;
            int chosen;
            int remaining;

            // Each pass redraws the current ratings (in training only) and rebuilds the menu text
            // from the skill names, because the separator depends on the mode.
            do
            {
                _state.Rp1.BPen = ScreenBlack;
                if (practice == 0)
                {
                    AppendSkillRating(ratings);
                }

                var menuText = _state.StrSkillMenu[0];
                foreach (var skillName in _state.SkillNames)
                {
                    // Each name is followed by StrSkillMenu[1] in practice mode and by
                    // StrSkillMenu[2] in training mode.
                    menuText += skillName + _state.StrSkillMenu[practice != 0 ? 1 : 2];
                }
                if (freeChase && practice != 0)
                {
                    menuText += FreeChaseName + _state.StrSkillMenu[1];
                }
                _state.Txt.Text = menuText;
                chosen = MenuChoice(_state.Txt, 92, 25);
                _state.MenuSelection = (short)chosen;

                // Practice mode returns the pick at once. MenuSelection is reset so the next menu
                // starts on the first item.
                if (practice != 0)
                {
                    _state.MenuSelection = (short)0;
                    return chosen;
                }

                // A cancel (-1) ends training early, and picking a skill already at 3 spends no
                // point. For example, picking skill 1 twice raises ratings[1] to 2 and practiced
                // to 2.
                if (chosen != -1 && ratings[chosen] != BestRating)
                {
                    practiced++;
                    ratings[chosen]++;
                }
            } while (chosen != -1 && practiced != TrainingPoints);

            // Unspent points go one each to skills 0, 1, 2 and so on, in order. A skill already at
            // 3 gets nothing, and that point is lost. For example, cancelling after one pick
            // leaves 3 points, so skills 0, 1 and 2 each gain 1.
            remaining = TrainingPoints - practiced;
            for (var skill = 0; skill < remaining; skill++)
            {
                if (ratings[skill] < BestRating)
                {
                    ratings[skill]++;
                }
            }

            AppendSkillRating(ratings);
            if (!_behaviour.FixTrainingRatingLowered
                && remaining < TrainingPoints && ratings[remaining] == 2)
            {
                ratings[remaining] = 1;
            }

            // Packs two bits per skill: skill n's rating is added shifted left by 2n. For example,
            // ratings {1, 2, 0, 1} add 1 + 8 + 0 + 64 = 73.
            for (var skill = 0; skill < 4; skill++)
            {
                _state.Skills = (short)(_state.Skills + (ratings[skill] << (2 * skill)));
            }
            Output.WaitVsync(60);
            // On level 0 the packed ratings are replaced by 85, which puts rating 1 in every
            // two-bit field.
            if (_state.Diff == 0)
            {
                _state.Skills = 85;
            }

            // Sets bits 8 and 10 of Skills whatever the ratings were. StartPracticeModule's 0x0555
            // has the same high byte.
            _state.Skills |= unchecked((short)0x0500);
            return 0;
        }

        /// <summary>
        /// Draws the four ratings as centred names in 64-pixel strips at y 188. Skill n starts at x
        /// 8 + 80n, over that skill's colour from SkillColors.
        /// </summary>
        public void AppendSkillRating(System.Collections.Generic.IReadOnlyList<int> ratings)
        {
            // In CGA mode the fourth skill's background colour is forced to 0 before drawing.
            if (_state.CGA)
            {
                _state.SkillColors[3] = 0;
            }

            for (var skill = 0; skill < 4; skill++)
            {
                var rating = ratings[skill];
                if (rating >= 0 && rating < 4)
                {
                    _state.Txt.Text = _state.RatingNames[ratings[skill]];
                }
                _world.Graphics.FillRect(
                    _state.Rp1,
                    CellWidth * skill + BriefingBoxX,
                    188,
                    FaceCellWidth,
                    LabelLineHeight,
                    _state.SkillColors[skill]);
                Text.DrawTextCentered(
                    _state.Txt.Text,
                    CellWidth * skill + BriefingBoxX + 32,
                    188,
                    _state.CGA ? 15 : 14);
            }
        }

        /// <summary>
        /// Prepares the shared hand-off for a practice run. The next module number is the practice
        /// kind plus 13, skills are fixed at rating 1 each, and a random location, city and world
        /// are picked, with the world file loaded. Kind 2 also builds a practice message.
        /// Everything is then written to the practice hand-off file for the next part to read.
        /// </summary>
        public void StartPracticeModule(int practiceKind)
        {
            _shared.NextModule = (sbyte)(practiceKind + 13);
            _shared.Entered = 1;
            _state.Status |= Options.Practice;
            _state.Skills = 0x0555;
            _state.AtLoc = (short)(CaseSetup.Random(_state, 12) + 4);
            _state.InCity = (short)CaseSetup.Random(_state, 16);
            LoadWorldFile(CaseSetup.Random(_state, 3));

            if (practiceKind == 2)
            {
                MakePracticeMessage();
            }

            HandOff.WriteEnvState(_state.PracticeHandOffFile);
        }

        /// <summary>
        /// Builds a practice message. Replacement slots 1 to 4 get random organisation and city
        /// names. Five tagged text pieces are then read in random order, each exactly once, and the
        /// result is copied into the shared text buffer.
        /// </summary>
        public void MakePracticeMessage()
        {
            var keepText = new int[] { 8, 8, 8, 8, 12 };
            var replacements = _state.VariableValueTexts;
            replacements[SenderOrgValue] = _state.Org[CaseSetup.Random(_state, 12) + 4].Name;
            replacements[2] = _state.Org[CaseSetup.Random(_state, 12) + 4].Name;
            replacements[SenderCityValue] = _state.Ct[CaseSetup.Random(_state, 16)].Name;
            replacements[SenderCityValue + 1] = _state.Ct[CaseSetup.Random(_state, 16)].Name;
            var used = 0;
            _state.Txt.Text = "";
            // used is a bit mask of the slots already read. Random slots are drawn until all five
            // bits are set (31), and slots already taken are skipped.
            do
            {
                var slot = CaseSetup.Random(_state, 5);
                if ((used & (1 << slot)) == 0)
                {
                    used |= 1 << slot;
                    Text.ReadRandomVariant(
                        _state.PracticeTagFiles[slot],
                        _state.PracticeTags[slot],
                        keepText[slot]);
                }
            } while (used != 31);
            // Copies as many bytes as the shared buffer holds from the start of Txt. The shared
            // buffer's length therefore sets how much of the message is passed on.
            _state.Txt.Bytes.AsSpan(0, _shared.Text.Bytes.Length).CopyTo(_shared.Text.Bytes);
        }

        /// <summary>
        /// Draws a framed prompt box in its own colour maps and lets the player edit a 15-character
        /// field at (106, 100). The result is stored as the agent's code name in Pl.Handle before
        /// the normal colour maps come back.
        /// </summary>
        public void AskCodeName()
        {
            _world.Graphics.SetColorMaps(
                _state.CodeNameColorMap,
                _state.CodeNameColorMap);
            FillRectCorners(99, 85, 221, 114, 8);
            FillRectCorners(100, 87, 220, 113, ScreenBlack);
            FillRectCorners(101, 88, 219, 112, 8);
            FillRectCorners(105, 101, 215, 110, ScreenBlack);
            Output.DrawLine(101, 86, 219, 86, 7);
            Output.DrawLine(103, 99, 217, 99, ScreenBlack);
            Output.DrawLine(102, 112, 218, 112, ScreenBlack);
            Output.DrawLine(104, 101, 104, 110, 7);
            Output.DrawLine(216, 101, 216, 110, 7);
            Text.DrawTextCentered(_state.StrCodeNamePrompt, 161, 90, 2);
            // Txt is emptied first so the field starts out all spaces.
            _state.Txt.Text = "";
            EditTextField(106, 100, 15);
            _state.Pl.Handle = _state.Txt.Text;
            _state.Rp1.BPen = ScreenBlack;
            _world.Graphics.SetColorMaps(_state.ColorMapA, _state.ColorMapB);
        }

        /// <summary>
        /// Edits _state.Txt in place as a fixed-width field. The text is padded with spaces to
        /// width. Willy holds the cursor index, and WillyX and WillyW hold the cursor glyph's pixel
        /// position and width as DrawEditField last recorded them. The loop ends on key 13, and
        /// trailing spaces are then turned into '\0'.
        /// </summary>
        public void EditTextField(int x, int y, int width)
        {
            var text = _state.Txt;

            _world.Graphics.FillRect(_state.Rp1, x, y + 1, width * 7, 9, ScreenBlack);
            _state.Rp1.BPen = ScreenBlack;
            _state.Willy = 0;

            var firstKey = true;
            for (var i = text.Length; i < width; i++)
            {
                text[i] = ' ';
            }
            text.Truncate(width);
            DrawEditField(x, y, width);

            // While no key is waiting, the cursor glyph is flashed by recolouring between
            // ScreenBlack and colour 2 with 10-frame waits, and the loop checks for a key again.
            while (true)
            {
                if (_world.Input.NoKeyWaiting())
                {
                    _world.Graphics.RecolorRect(
                        _state.Rp1, _state.WillyX, y + 1, _state.WillyW, 10, ScreenBlack, 2);
                    Output.WaitVsync(10);
                    _world.Graphics.RecolorRect(
                        _state.Rp1, _state.WillyX, y + 1, _state.WillyW, 10, 2, ScreenBlack);
                    if (_world.Input.NoKeyWaiting())
                    {
                        Output.WaitVsync(10);
                    }
                    continue;
                }

                var key = Input.ReadKey();
                if (key == 13)
                {
                    break;
                }

                var p = _state.Willy;
                // Key 19200 moves the cursor back and key 19712 moves it forward, staying within
                // 0..width - 1.
                if (key == 19200 && p != 0) { _state.Willy--; }
                if (key == 19712 && width - 1 > p) { _state.Willy++; }
                // Key 20992 inserts a space at the cursor. The tail from p is rewritten one place
                // right, and Truncate drops the character pushed past width.
                if (key == 20992)
                {
                    var shifted = CopyOfText(text, p);
                    PutText(text, p + 1, shifted);
                    text[p] = ' ';
                    text.Truncate(width);
                }
                // Key 21248 removes the character at the cursor by moving the tail from p + 1 one
                // place left. The last column is blanked so the length stays at width.
                if (key == 21248)
                {
                    PutText(text, p, CopyOfText(text, p + 1));
                    if (!_behaviour.FixNameFieldDelete)
                    {
                        text[p] = ' ';
                    }
                    text[width - 1] = ' ';
                    text.Truncate(width);
                }
                // Key 8 removes the character before the cursor in the same way and moves the
                // cursor back. At column 0 it does nothing.
                if (key == 8 && p != 0)
                {
                    PutText(text, p - 1, CopyOfText(text, p));
                    text[width - 1] = ' ';
                    text.Truncate(width);
                    _state.Willy--;
                }
                // Keys 32 to 127 overwrite the character under the cursor and advance it, stopping
                // at the last column. The first key of the session clears the whole field, so
                // typing replaces a prefilled name rather than editing it.
                if (key >= 32 && key < 128)
                {
                    if (firstKey)
                    {
                        for (var i = 0; i < width; i++)
                        {
                            text[i] = ' ';
                        }
                    }
                    text[_state.Willy] = (char)key;
                    if (width - 1 > _state.Willy)
                    {
                        _state.Willy++;
                    }
                }
                firstKey = false;
                DrawEditField(x, y, width);
            }

            // Trailing spaces become '\0', working from the right and stopping at the first
            // non-space. Index 0 is never cleared, so an all-blank field keeps one space.
            for (var i = width - 1; i > 0 && text[i] == ' '; i--)
            {
                text[i] = '\0';
            }
        }

        /// <summary>
        /// Returns the tail of the text from index from, or an empty string when from is at or past
        /// the end.
        /// </summary>
        static string CopyOfText(TextBuffer text, int from)
        {
            return from >= text.Text.Length ? "" : text.Text[from..];
        }

        /// <summary>
        /// Writes value starting at index at and puts '\0' right after it. The editor calls
        /// Truncate afterwards to bring the buffer back to its fixed width.
        /// </summary>
        static void PutText(TextBuffer text, int at, string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                text[at + i] = value[i];
            }
            text[at + value.Length] = '\0';
        }

        /// <summary>
        /// Redraws the field two pixels inside (x, y). Each character is drawn in colour 10 over an
        /// 8 × 8 black cell, and x advances by that character's width in the title font. The
        /// character at index Willy also records its x and width, so the blink loop recolours
        /// exactly that glyph.
        /// </summary>
        public void DrawEditField(int x, int y, int width)
        {
            x += 2;
            y += 2;
            var text = _state.Txt;

            for (var i = 0; i < width; i++)
            {
                _world.Graphics.FillRect(_state.Rp1, x, y, 8, 8, ScreenBlack);
                if (text.Length > i)
                {
                    Output.DrawText(text[i].ToString(), x, y, 10);
                    if (i == _state.Willy)
                    {
                        _state.WillyX = (short)x;
                        _state.WillyW = (short)_world.Graphics.CharWidth(TitleFont, text[i]);
                    }
                    x = C16.Int(x + _world.Graphics.CharWidth(TitleFont, text[i]));
                }
            }
        }

        /// <summary>
        /// Fills the rectangle between two inclusive corners. For example, (99, 85) to (221, 114)
        /// covers 123 × 30 pixels.
        /// </summary>
        public void FillRectCorners(int x1, int y1, int x2, int y2, int color)
        {
            _world.Graphics.FillRect(_state.Rp1, x1, y1, x2 - x1 + 1, y2 - y1 + 1, color);
        }

        /// <summary>
        /// Chooses the next case and plays its opening briefing. The plot type is drawn as
        /// Random(15) + 1 and redrawn until it differs from the last one. The exception is level 0
        /// before any case, which uses type 0. The mastermind's organisation and city are then
        /// drawn until they fit, and the briefing text is read page by page.
        /// </summary>
        public void StartCaseBriefing()
        {
            _world.Graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ScreenBlack);
            _state.MenuSelection = 0;
            // Discards 16 random numbers before any choice is made.
            for (var i = 0; i < 16; i++)
            {
                CaseSetup.Random(_state, 4095);
            }

            var plot = _state.Pl;

            if (_state.Diff != 0 || plot.Ncase != 0)
            {
                var firstType = plot.Type;
                do
                {
                    plot.Type = (short)(CaseSetup.Random(_state, 15) + 1);
                }
                while (firstType == plot.Type);
            }
            else
            {
                plot.Type = 0;
            }

            // The outer loop redraws world, organisation and city until the organisation's Clues
            // value shares a bit with the plot's OrgMask. attempt restarts at 0 for each outer
            // pass.
            do
            {
                var attempt = 0;
                bool mastermindAlreadyArrested;
                byte clues;
                do
                {
                    // The world file is reloaded on attempts 0, 8, 16 and so on. A world whose
                    // organisations give no usable mastermind is therefore replaced after eight
                    // tries.
                    if ((attempt & 7) == 0)
                    {
                        plot.World = (short)CaseSetup.Random(_state, 3);
                        LoadWorldFile(plot.World);
                    }
                    plot.Clues = 0;
                    plot.Done = 0;
                    plot.BigOrg = (short)(CaseSetup.Random(_state, 12) + 4);
                    plot.BigLoc = (short)CaseSetup.Random(_state, 16);
                    plot.Index = -1;
                    attempt++;
                    var mastermind = _state.Org[plot.BigOrg].Clues;
                    // A draw is rejected when the organisation's mastermind is already set in Bigs
                    // or its value is UnusedRecord (-1). From attempt 999 on, the arrested check
                    // is dropped, so the loop can end even when every mastermind has been caught.
                    mastermindAlreadyArrested = attempt < 999 && AlreadyArrested(plot.Bigs, (byte)mastermind) || mastermind == UnusedRecord;
                }
                while (mastermindAlreadyArrested);

                clues = (byte)_state.Org[plot.BigOrg].Clues;
                // The mastermind index becomes BigIndex and, packed into a look, BigFace.
                // EnterIntoCareer later sets bit BigIndex of Bigs on an arrest.
                plot.BigFace = PackMastermindLook(_state, clues);
                plot.BigIndex = clues;
            }
            while ((_state.Org[plot.BigOrg].Clues & _state.Plots[plot.Type].OrgMask) == 0);

            // The tag carries the plot type's two digits at characters 3 and 4 and a page counter
            // at character 6; type 12 gives '1' and '2'. Once ReadTextWithVars finds no more text
            // for the tag, it returns false and the pages end.
            var caseTag = _state.PlotTag;
            caseTag.Text = _state.StrPlotBriefingTag;
            caseTag[3] = Digit(plot.Type / DecimalBase);
            caseTag[4] = Digit(plot.Type % DecimalBase);
            Animation.SetScriptVar(BriefingSceneVariable, SceneChief);
            _world.Graphics.SetColorMaps(
                _state.BriefingColorMap,
                _state.BriefingColorMap);
            Menus.StartAnimation(_state.CaseBriefingPanFile, 0, 0);
            bool more;
            do
            {
                _state.Txt.Text = "";
                more = Text.ReadTextWithVars(_state.PlotTextFile, caseTag.Text, BriefingSceneVariable);
                if (more)
                {
                    ShowBriefingBox(BriefingColumns);
                    ClearTextBox();
                }
                caseTag[6]++;
            }
            while (more);

            _state.BriefingShown = true;
        }

        /// <summary>
        /// Tests bit mastermind of the 32-bit arrested mask. Values of 32 and above give false
        /// instead of letting the shift count wrap round.
        /// </summary>
        static bool AlreadyArrested(uint arrested, int mastermind)
        {
            return mastermind < 32 && ((arrested >> mastermind) & 1) != 0;
        }

        /// <summary>
        /// Builds the case world for the plot chosen by StartCaseBriefing. The crime and world
        /// files must be loaded before LayOutCase places people, and BriefingIntroText reads those
        /// placed people, so it runs after the layout. The agent starts at city 1, location 1, with
        /// no alert.
        /// </summary>
        public void SetupNewCase()
        {
            _state.InCity = 1;
            _state.AtLoc = 1;
            _state.Alerted = 0;
            _state.TheCrime = _state.Pl.Crime;
            var worldNo = _state.Pl.World;
            LoadCrimeFile(_state.TheCrime);
            LoadWorldFile(worldNo);

            CaseSetup.LayOutCase(_state, _behaviour, int.MaxValue);
            BriefingIntroText(worldNo);
            CaseSetup.LinkOrganisations(_state);
            CaseSetup.AddRedHerrings(_state);
        }

        /// <summary>
        /// Shows the opening briefing pages, runs the face test when it applies, and sets scene
        /// variable 0 to the outcome. A pass gives SceneCaseBegins and a failure gives
        /// SceneRefused. RunStart compares ScriptVars[0] with SceneCaseBegins to decide whether the
        /// case goes ahead.
        /// </summary>
        public void BriefingIntroText(int worldNo)
        {
            var briefing = _state.BriefingTexts;
            var text = briefing[0] + briefing[1];
            // The third part depends on the world: worlds 0 to 2 add BriefingTexts[2 + world], and
            // other values add nothing.
            if (worldNo >= 0 && worldNo <= 2)
            {
                text += briefing[2 + worldNo];
            }

            // On levels 0 and 1, the person behind one random activity is used to name their
            // organisation, and 1 is ORed into that organisation's Clues.
            if (_state.Diff < 2)
            {
                var person = _state.Ps[_state.Ac[CaseSetup.Random(_state, _state.NACTIVITY)].Who];
                var organisation = person.Org;
                text += briefing[5] + _state.Org[organisation].Name + briefing[6];
                _state.Org[organisation].Clues |= 1;
            }
            _state.Txt.Text = text;
            ShowBriefingBox();
            text = briefing[7] + briefing[8];
            if (_state.Diff != 0)
            {
                text += briefing[9];
            }
            _state.Txt.Text = text;
            ClearTextBox();

            ShowBriefingBox();
            // The first case always runs the face test. Later cases skip it once Options.Cleared
            // is set, because || calls BriefingFacesText only when that is not so. A pass sets
            // Cleared.
            var facesText = _state.Pl.Ncase != 0
                && _state.Status.HasFlag(Options.Cleared)
                || BriefingFacesText();
            if (!facesText)
            {
                Animation.SetScriptVar(BriefingSceneVariable, SceneRefused);
                text = briefing[10] + briefing[11];
            }
            else
            {
                Animation.SetScriptVar(BriefingSceneVariable, SceneCaseBegins);
                // The extra opening line BriefingTexts[12] appears only on the first case.
                text = _state.Pl.Ncase == 0 ? briefing[12] : "";
                text += briefing[13] + briefing[14];
                _state.Status |= Options.Cleared;
            }
            _state.Txt.Text = text;
            _world.Graphics.SetColorMaps(
                _state.BriefingColorMap,
                _state.BriefingColorMap);
            Menus.StartAnimation(_state.BriefingPanFile, 0, 0);

            ShowBriefingBox();
        }

        /// <summary>
        /// Wraps Txt to the given column count (40 by default) using StrNewline and shows it as a
        /// menu box at (8, 149).
        /// </summary>
        void ShowBriefingBox(int columns = BriefingColumns)
        {
            WrapTextBuffer(_state.Txt, columns, _state.StrNewline);
            MenuChoice(_state.Txt, BriefingBoxX, BriefingBoxY);
        }

        /// <summary>
        /// Face test. The named mastermind's face is put in one random cell of the 5 × 3 grid, and
        /// the other 14 cells get distinct other faces. The player moves a frame cursor and picks a
        /// cell, and the result is true only for the cell holding the named face.
        /// </summary>
        public bool BriefingFacesText()
        {
            var graphics = _world.Graphics;
            graphics.SetPalette(_state.EgaPaletteFaces);
            // selected marks which of the 26 faces are in use, so no face appears twice and the
            // named one isn't repeated.
            var selected = new bool[26];
            var correct = CaseSetup.Random(_state, 26);
            var correctCell = CaseSetup.Random(_state, FaceCells);
            selected[correct] = true;

            graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ScreenBlack);
            _state.Txt.Text =
                _state.StrFacesQuestion[0]
                + _state.MastermindNames[correct]
                + _state.StrFacesQuestion[1];
            _state.MenuDrawOnly = true;
            MenuChoice(_state.Txt, 16, 1);

            for (var cell = 0; cell < FaceCells; cell++)
            {
                var look = correct;
                if (cell != correctCell)
                {
                    do
                    {
                        look = CaseSetup.Random(_state, 26);
                    }
                    while (selected[look]);
                    selected[look] = true;
                }
                DrawMastermindFace(
                    look,
                    FaceCellLeft(cell) + 4,
                    FaceCellTop(cell) + FacesTop);
            }

            // The cursor starts in the middle cell: column 2, row 1, which is cell 5 × 1 + 2 = 7.
            var cursorColumn = 2;
            var cursorRow = 1;
            var cursorCell = FaceColumns * cursorRow + cursorColumn;
            var cursorPicked = false;
            Input.BeginPointer();
            do
            {
                // Each pass hides the frame and waits while no key is waiting. It then takes the
                // joystick direction, and a press of joystick button 0 counts as 13. If there is
                // still no direction a waiting key is read, and only then the pointer.
                ShowFaceCursor(cursorCell, on: false);
                if (_world.Input.NoKeyWaiting())
                {
                    Output.WaitVsync(FaceCursorFrames);
                }
                int joyX = 0, joyY = 0;
                var direction = Input.ReadJoystickDir(ref joyX, ref joyY);
                if (_state.Status.HasFlag(Options.Joystick)
                    && Input.JoystickButtonDown(0))
                {
                    direction = 13;
                }
                if (direction == NoChoice && !_world.Input.NoKeyWaiting())
                {
                    direction = Input.ReadKey();
                }
                var hit = direction == NoChoice
                    ? Input.ReadPointer(FaceCellAt)
                    : PointerEvent.Nothing;
                // A pointer hit moves the cursor to that cell. Accepting a cell, or cancelling
                // anywhere, becomes 13, which picks the current cell.
                if (hit.Choice >= 0)
                {
                    cursorColumn = hit.Choice % FaceColumns;
                    cursorRow = hit.Choice / FaceColumns;
                    cursorCell = hit.Choice;
                }
                if (hit.Action == PointerAction.Cancel
                    || (hit.Action == PointerAction.Accept && hit.Choice >= 0))
                {
                    direction = 13;
                }
                if (direction != NoChoice)
                {
                    (cursorColumn, cursorRow, cursorPicked) =
                        MoveFaceCursor(direction, cursorColumn, cursorRow, cursorPicked);
                    // Moves are clamped to the grid rather than wrapping, so a step right from
                    // column 4 stays in column 4.
                    cursorColumn = Clamp(cursorColumn, 0, FaceColumns - 1);
                    cursorRow = Clamp(cursorRow, 0, FaceRows - 1);
                    cursorCell = FaceColumns * cursorRow + cursorColumn;
                }
                ShowFaceCursor(cursorCell, on: true);
                Output.WaitVsync(FaceCursorFrames);
            }
            while (!cursorPicked);

            graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ScreenBlack);
            graphics.SetPalette(_state.EgaPalette);
            // Passed only when the cell picked holds the named mastermind's face.
            return cursorCell == correctCell;
        }

        /// <summary>
        /// Maps an input code to a cursor step. Each direction has a small code and a larger key
        /// code. Codes 1 to 8 step up, up-right, right, down-right, down, down-left, left and
        /// up-left. Codes 13, 27 and 32 set Picked, and anything else leaves the cursor alone. The
        /// caller clamps the result to the grid.
        /// </summary>
        static (int Column, int Row, bool Picked) MoveFaceCursor(
            int key,
            int column,
            int row,
            bool picked)
        {
            switch (key)
            {
                case 2:
                case 18688:
                    return (column + 1, row - 1, picked);

                case 1:
                case 18432:
                    return (column, row - 1, picked);

                case 3:
                case 19712:
                    return (column + 1, row, picked);

                case 4:
                case 20736:
                    return (column + 1, row + 1, picked);

                case 5:
                case 20480:
                    return (column, row + 1, picked);

                case 6:
                case 20224:
                    return (column - 1, row + 1, picked);

                case 7:
                case 19200:
                    return (column - 1, row, picked);

                case 8:
                case 18176:
                    return (column - 1, row - 1, picked);

                case 13:
                case 27:
                case 32:
                    return (column, row, true);

                default:
                    return (column, row, picked);
            }
        }

        /// <summary>
        /// Shows or hides the frame around a cell. CGA draws an outline in colour 15 or 0. Other
        /// modes recolour the frame rectangle between colours 0 and 13 in one direction or the
        /// other, so hiding undoes showing.
        /// </summary>
        void ShowFaceCursor(int cell, bool on)
        {
            var frame = FaceFrame(cell);
            if (_state.CGA)
            {
                Output.DrawRectOutline(
                    frame.X,
                    frame.Y,
                    frame.Width,
                    frame.Height,
                    on ? CgaFrameWhite : CgaFrameOff);
            }
            else
            {
                _world.Graphics.RecolorRect(
                    _state.Rp1,
                    frame.X,
                    frame.Y,
                    frame.Width,
                    frame.Height,
                    on ? FrameWhite : FrameOff,
                    on ? FrameOff : FrameWhite);
            }
        }

        /// <summary>
        /// The frame rectangle of a cell. CGA and other modes differ by two pixels in position and
        /// one in size. For example, cell 7's non-CGA frame starts at (128 + 3, 60 + 23) = (131,
        /// 83).
        /// </summary>
        HitArea FaceFrame(int cell)
        {
            return _state.CGA
                ? new HitArea(
                    FaceCellLeft(cell) + 1,
                    FaceCellTop(cell) + 21,
                    55,
                    57)
                : new HitArea(
                    FaceCellLeft(cell) + 3,
                    FaceCellTop(cell) + 23,
                    54,
                    56);
        }

        /// <summary>
        /// Builds all 15 frame rectangles and lets PointerHit.Area find the one containing (x, y).
        /// Its index is the cell number.
        /// </summary>
        int FaceCellAt(int x, int y)
        {
            var frames = new List<HitArea>();
            frames.AddRange(Enumerable.Range(0, FaceCells).Select(FaceFrame));
            return PointerHit.Area(x, y, frames);
        }

        /// <summary>
        /// For example, cell 7 is column 7 % 5 = 2, giving x 128, and row 7 / 5 = 1, for which
        /// FaceCellTop gives y 60.
        /// </summary>
        static int FaceCellLeft(int cell)
        {
            return (cell % FaceColumns) * FaceCellWidth;
        }

        static int FaceCellTop(int cell)
        {
            return (cell / FaceColumns) * FaceCellHeight;
        }

        /// <summary>
        /// Shows all 26 mastermind faces one per screen with the name below, waiting for a key
        /// after each.
        /// </summary>
        public void ShowMastermindFaces()
        {
            var graphics = _world.Graphics;
            graphics.SetPalette(_state.EgaPaletteFaces);
            for (var mastermind = 0; mastermind < 26; mastermind++)
            {
                graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, 0);
                DrawMastermindFace(mastermind, 80, FacesTop);
                Output.DrawTextFlag0(
                    _state.MastermindNames[mastermind],
                    80,
                    100,
                    15);
                _world.Input.Getch();
            }
        }

        /// <summary>
        /// Draws a mastermind's photo at (x, y). It draws a two-layer frame, a black border, and a
        /// background whose colour comes from bits 2 and 3 of the packed look, then the face and
        /// the clothes sprite. Background value 3 gives colour 7 outside CGA mode, and every other
        /// case gives colour 3.
        /// </summary>
        public void DrawMastermindFace(int mastermind, int x, int y)
        {
            var graphics = _world.Graphics;
            var look = PackMastermindLook(_state, mastermind);
            var background = look >> 2 & 3;
            graphics.SetColorMaps(_state.PhotoColorMap, _state.PhotoColorMap);
            graphics.FillRect(_state.Rp1, x - 2, y - 2, 54, 56, 7);
            graphics.FillRect(_state.Rp1, x - 1, y - 1, CellHeight, 54, 13);
            graphics.FillRect(_state.Rp1, x + 2, y + 2, 46, 45, ScreenBlack);
            graphics.FillRect(
                _state.Rp1,
                x + 3,
                y + 3,
                44,
                43,
                background == 3 && _state.GMode != CgaMode ? 7 : 3);
            Screens.DrawFace(look, x + 12, y + 3);
            // Bit 0 of the look picks the male or female clothes base, and entry 7 of the
            // mastermind's look table is added to it to choose the sprite.
            var clothes = (look & 1) != 0 ? MaleClothes : FemaleClothes;
            clothes += _state.MastermindLooks[mastermind][7];
            Output.DrawImage(_state.SpriteTable, clothes, x + 3, y + 28);
        }

        /// <summary>
        /// Shows the vacation for a rating row. row[0] is the place: it picks the caption for
        /// places 0 to 3, and places below 2 are the winning ones. row[1] to row[4] hold picture
        /// numbers shown one after another, with UnusedRecord marking an absent step. showCaption 0
        /// skips the caption screen, as when replaying from the hall of fame.
        /// </summary>
        public void PostCaseVacation(int ratingRow, int showCaption)
        {
            var texts = _state.VacationTexts;
            var row = _state.VacationTable[ratingRow];
            var place = row[0];

            if (showCaption != 0)
            {
                _world.Graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, ScreenHeight, 0);
                if (place >= 0 && place < 4)
                {
                    _state.Txt.Text = texts[place];
                }
                WrapTextBuffer(_state.Txt, 24, _state.StrNewline);
                _state.MenuDrawOnly = true;
                Menus.QuitPrompt(_state.Txt, 64, 80);
                Output.WaitVsync(120);
            }

            // Winning places ask for disk 4 and open catalog texts[4]. The others ask for disk 3
            // and open texts[5].
            var winning = place < 2;
            Menus.CheckForDisk(winning ? 4 : 3, FirstEntry);
            OpenCatalog(texts[winning ? 4 : 5]);

            // Pictures are composed on page 2 from cut images. images[0] is the scene, images[1]
            // the hand layer chosen by gender, images[2] to images[5] the steps, and images[6] an
            // optional extra layer.
            var destination = _state.WorkPortX;
            destination.PageNr = IconsPage;
            var graphics = _world.Graphics;
            graphics.BeginImageCuts();
            var images = _state.VacationImages;
            var placeName = _state.VacationPlaceNames[place];
            images[0] = LoadVacationPicture(placeName + texts[6]);

            var outcome = _state.Status.HasFlag(Options.Female)
                ? VacationText.FemaleHand
                : VacationText.MaleHand;
            images[1] = LoadVacationPicture(placeName + texts[7] + texts[(int)outcome]);
            Output.DoSound(place + 40);
            images[6] = null;
            // On winning rows the extra layer is loaded when Random(3) is non-zero, and it is
            // drawn between the scene and the hand layer.
            if (winning && CaseSetup.Random(_state, 3) != 0)
            {
                images[6] = LoadVacationPicture(texts[10]);
            }

            graphics.DrawImagePort(destination, 0, 0, images[0]);
            if (images[6] is { } backdrop)
            {
                graphics.DrawImagePort(destination, 0, 0, backdrop);
            }
            graphics.DrawImagePort(destination, 0, 0, images[1]);
            graphics.CopyRect(destination, 0, 0, ScreenWidth, ScreenHeight, _state.Rp1, 0, 0);

            // Each used step loads a picture named from the place, the gender text, the step's
            // number and texts[13]. It then redraws the scene, every step so far and the hand
            // layer on top, dissolves page 2 onto the screen and copies the result to Rp1. A step
            // value of 7 puts "7" in the name.
            for (var step = 1; step <= 4; step++)
            {
                if (row[step] != UnusedRecord)
                {
                    var result = _state.Status.HasFlag(Options.Female)
                        ? VacationText.Babe
                        : VacationText.Dude;
                    _state.DigitsVacation.Text = row[step].ToString(System.Globalization.CultureInfo.InvariantCulture);
                    images[1 + step] = LoadVacationPicture(
                        placeName
                        + texts[(int)result]
                        + _state.DigitsVacation.Text
                        + texts[13]);
                    graphics.DrawImagePort(destination, 0, 0, images[0]);
                    for (var shown = 1; shown <= step; shown++)
                    {
                        graphics.DrawImagePort(destination, 0, 0, images[1 + shown]);
                    }
                    graphics.DrawImagePort(destination, 0, 0, images[1]);
                    graphics.DissolvePageOntoScreen(IconsPage);
                    graphics.CopyRect(destination, 0, 0, ScreenWidth, ScreenHeight, _state.Rp1, 0, 0);
                    graphics.ShowPage(0);
                }
            }
            graphics.EndImageCuts();
            CloseCatalog();
        }

        /// <summary>
        /// Loads a named picture into page 2 and cuts the whole 320 × 200 page as one image. Txt is
        /// overwritten with the name.
        /// </summary>
        Image LoadVacationPicture(string name)
        {
            _state.Txt.Text = name;
            Pictures.LoadPictureSwapped(_state.Txt.Text, IconsPage);
            return _world.Graphics.CutImage(IconsPage, 0, 0, ScreenWidth, ScreenHeight);
        }

        /// <summary>
        /// Opens the named picture archive and keeps its handle in Pictures.ArchiveHandle. A
        /// non-zero result from DosOpen means failure, and the previous handle is then left in
        /// place.
        /// </summary>
        public bool OpenCatalog(string name)
        {
            if (_world.Files.DosOpen(name, 0x8000, out var handle) != 0)
            {
                return false;
            }
            Pictures.ArchiveHandle = handle;
            return true;
        }

        /// <summary>
        /// Closes the archive at most once. The handle is reset to NoCatalog before closing, so a
        /// second call returns at once.
        /// </summary>
        public void CloseCatalog()
        {
            var handle = Pictures.ArchiveHandle;
            if (handle == NoCatalog)
            {
                return;
            }
            Pictures.ArchiveHandle = NoCatalog;
            Pictures.CloseResource(handle);
        }

        /// <summary>
        /// Lists the career history from Pl.History, one entry per case, then a totals line and, if
        /// any masterminds were caught, their photos. A record is four bytes, or five when the
        /// mastermind was arrested: type and variant packed in byte 0, the flags byte, the rating
        /// (high byte first), and then the mastermind index.
        /// </summary>
        public void ShowCareerSummary()
        {
            var texts = _state.CareerTexts;
            var text = _state.Txt;
            var history = _state.Pl.History;

            Screens.DrawScreenFrame(texts[0], 1);
            Text.DrawTextCentered(texts[1], LogCentre, 16, 0);
            text.Text = texts[2] + _state.Pl.Handle + texts[3];
            Text.DrawTextCentered(text.Text, LogCentre, 24, 0);

            var readPos = 0;
            var missions = 0;
            var totalDays = 0;
            var arrestedCount = 0;
            var y = 36;
            while (history[readPos] != NoRecord && readPos < ByteRange)
            {
                // Byte 0 holds plot type × 16 plus variant, so 0xC3 is type 12, variant 3. The low
                // four bits of the flags byte are shown per case and summed into the days total.
                var plot = _state.Plots[history[readPos] >> 4];
                var variant = history[readPos] & 15;
                var days = history[readPos + 1];
                var daysOnPlot = days & 15;
                totalDays += daysOnPlot;
                // The rating is rebuilt as a signed 16-bit value from bytes 2 and 3. For example,
                // bytes 1 and 44 give 256 + 44 = 300.
                var rating = (short)((history[readPos + 2] << 8) + history[readPos + 3]);

                // The case count doubles as a month count. Case n + 1 shows month n % 12 of year
                // 1990 + n / 12, so the 13th case shows month index 0 of 1991.
                text.Text =
                    texts[4]
                    + CareerNumber(missions + 1)
                    + texts[5]
                    + _state.MonthNames[missions % 12]
                    + texts[6]
                    + CareerNumber(missions / 12 + 1990)
                    + texts[7]
                    + CareerNumber(daysOnPlot)
                    + texts[8]
                    + CareerNumber(rating);
                Output.DrawText(text.Text, 16, y, 0);
                y += 8;

                text.Text =
                    texts[(days & CrimeCarriedOut) != 0 ? 9 : 10]
                    + _state.CrimeNames[plot.CrimeFile[variant]]
                    + texts[11]
                    + plot.ItemA[variant];
                Text.TrimTextToWidth(300);
                Output.DrawText(text.Text, 12, y, 7);
                y += 8;

                // An arrested mastermind adds a line and a fifth byte. readPos is bumped here and
                // by 4 below, so the next record starts 5 bytes on.
                if ((days & MastermindArrested) != 0)
                {
                    text.Text =
                        texts[12]
                        + _state.MastermindNames[history[readPos + 4]]
                        + texts[13];
                    readPos++;
                    Output.DrawText(text.Text, 12, y, 12);
                    y += 8;
                    arrestedCount++;
                }

                y += 2;
                readPos += 4;
                missions++;

                // Past y 180 the page is full, so the code waits for a key and starts a new frame
                // with lines from y 16.
                if (y > 180)
                {
                    Screens.WaitForKey();
                    Screens.DrawScreenFrame(texts[14], 1);
                    y = 16;
                }
            }

            Output.DrawLine(12, y + 1, 303, y + 1, 0);
            text.Text =
                texts[15]
                + CareerNumber(arrestedCount)
                + texts[16]
                + CareerNumber(totalDays);
            Output.DrawText(text.Text, 12, y + 4, 0);
            Screens.WaitForKey();
            if (_state.Pl.Bigs != 0)
            {
                ShowArrestedMasterminds();
                Screens.WaitForKey();
            }
        }

        /// <summary>
        /// Lays out the face of every mastermind whose bit is set in Bigs, four per row and two
        /// rows per page. placeX and placeY start at 999 so the first face forces a new page
        /// without a key wait. Each later face moves 72 pixels right and toggles an 8-pixel
        /// vertical stagger, giving x 28, 100, 172 and 244 along a row.
        /// </summary>
        void ShowArrestedMasterminds()
        {
            var texts = _state.CareerTexts;
            var placeX = 999;
            var placeY = 999;
            var mastermind = 0;
            var first = true;

            while (true)
            {
                if (!first)
                {
                    placeX += 72;
                    placeY ^= 8;
                    mastermind++;
                }
                first = false;

                while (mastermind < 26 && !AlreadyArrested(_state.Pl.Bigs, mastermind))
                {
                    mastermind++;
                }
                if (mastermind >= 26)
                {
                    return;
                }

                // Each face drawn adds one to MastermindsCaught, which RetireIfDue compares with
                // 26.
                _state.MastermindsCaught++;
                if (placeX > 256)
                {
                    placeX = 28;
                    placeY += 80;
                }
                if (placeY > 140)
                {
                    if (placeY < 999)
                    {
                        Screens.WaitForKey();
                    }
                    Screens.DrawScreenFrame(texts[17], 1);
                    Text.DrawTextCentered(texts[18], LogCentre, 16, 0);
                    placeY = 32;
                }

                DrawMastermindFace(mastermind, placeX, placeY);
                Text.DrawTextCentered(
                    _state.MastermindNames[mastermind],
                    placeX + 25,
                    placeY + 56,
                    _state.CGA ? 0 : 12);
            }
        }

        /// <summary>
        /// Formats the number with invariant culture through the DigitsCareer buffer and returns
        /// the text.
        /// </summary>
        string CareerNumber(int value)
        {
            _state.DigitsCareer.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return _state.DigitsCareer.Text;
        }

        /// <summary>
        /// Plays the theme and shows the retirement picture with the agent's name beside a dark
        /// panel. Each arrested mastermind's photo lands at a random point inside the panel with a
        /// shadowed stamp: black one pixel right and down, then red on top. Photos appear 30 frames
        /// apart.
        /// </summary>
        public void RetirementScreen()
        {
            Output.DoSound(ThemeTune);
            var right = _state.Status.HasFlag(Options.Female);
            // Options.Female puts the dark panel on the left (x 0) with the name at x 260.
            // Otherwise the panel is at x 97 and the name at x 56. Both are 223 pixels wide.
            var panelX = right ? 0 : 97;
            Pictures.LoadPictureSwapped(_state.RetirementPicture, PicturePage);
            _world.Graphics.FillRect(_state.RpBack, panelX, 0, 223, ScreenHeight, ScreenBlack);
            _world.Graphics.CopyRect(_state.RpBack, 0, 0, ScreenWidth, ScreenHeight, _state.Rp1, 0, 0);

            var nameX = right ? 260 : 56;
            Text.DrawTextCentered(_state.RetirementName[0], nameX, 86, 14);
            Text.DrawTextCentered(_state.Pl.Handle, nameX, 94, 14);
            Text.DrawTextCentered(_state.RetirementName[1], nameX, 102, 14);

            for (var mastermind = 0; mastermind < 26; mastermind++)
            {
                if (((_state.Pl.Bigs >> mastermind) & 1) != 0)
                {
                    var x = CaseSetup.Random(_state, 164) + 4;
                    var y = CaseSetup.Random(_state, 140) + 4;
                    DrawMastermindFace(mastermind, x + panelX, y);
                    Output.DrawTextFlag0(_state.ArrestedStamp[0], x + panelX + 1, y + 24, 0);
                    Output.DrawTextFlag0(_state.ArrestedStamp[1], x + panelX, y + 23, 12);
                    Output.WaitVsync(30);
                }
            }
            Output.WaitVsync(120);
            // Shows whatever Txt holds as a box over the panel. RetireIfDue fills it with the
            // retirement message before calling.
            MenuChoice(_state.Txt, panelX + 24, 64);
            Output.DoSound(SceneCaseBegins);
        }

        public LibrarySaves Saves { get; }

        public LibraryHandOff HandOff { get; }

        public LibraryPictures Pictures { get; }

        public LibraryAnimation Animation { get; }

        public LibraryText Text { get; }

        public LibraryScreens Screens { get; }

        public LibraryOutput Output { get; }
        public LibraryInput Input { get; }
        /// <summary>
        /// Created on first use and reused afterwards.
        /// </summary>
        public LibraryDossiers Dossiers => _dossiers
            ??= new LibraryDossiers(
                _state,
                _state,
                _state,
                _state.Dossier,
                Output,
                Text,
                Screens,
                _state,
                _state.Random);
        LibraryDossiers _dossiers;
        public LibraryMenus Menus { get; }

        /// <summary>
        /// All menus and text boxes go through here. The result is the chosen line index, and
        /// callers treat -1 (NoChoice) as a cancel.
        /// </summary>
        public int MenuChoice(TextBuffer text, int x, int y)
        {
            return Menus.QuitPrompt(text, x, y);
        }

        /// <summary>
        /// Appends a log record at NextSyn, stamped with the game time. For plot events, the acting
        /// person, their location and their alert come from the event's activity. If the event's
        /// low 12 status bits are non-zero, the low byte names a second activity whose person and
        /// location fill Who2 and Loc2.
        /// </summary>
        public void AddMsgRecord(int type, int data)
        {
            var syn = _state.Sn[_state.NextSyn];
            syn.Time = _state.Gtime;
            syn.Type = (short)type;
            syn.Data = (short)data;
            syn.Clues = 0;
            syn.Who = NoChoice;
            syn.Alert = 0;

            if (type == PlotEventRecord)
            {
                var ev = _state.Ev[data];
                var first = _state.Ac[ev.Act].Who;
                syn.Who = (sbyte)first;
                syn.Loc = (sbyte)_state.Ps[first].Loc;
                syn.Alert = _state.Ps[first].Alert;
                if ((ev.Status & 4095) != 0)
                {
                    var second = _state.Ac[(byte)ev.Status].Who;
                    syn.Who2 = (sbyte)second;
                    syn.Loc2 = (sbyte)_state.Ps[second].Loc;
                }
            }

            _state.NextSyn++;
            // From the 128th record on, the overflow message is shown after each append.
            if (_state.NextSyn >= 128)
            {
                _state.Txt.Text = _state.StrLogOverflow;
                MenuChoice(_state.Txt, 50, 50);
            }
        }

        /// <summary>
        /// Left empty here. LeaveTheGame and TitleStartup call it before leaving.
        /// </summary>
        public void ShutdownHook()
        {
        }

        public void AfterMenuClearHook()
        {
        }

        public void AfterHintHook()
        {
        }

        /// <summary>
        /// Clears the box area used by ShowBriefingBox, 312 × 48 pixels from (4, 149), between
        /// pages.
        /// </summary>
        public void ClearTextBox()
        {
            _world.Graphics.FillRect(_state.Rp1, 4, BriefingBoxY, 312, 48, ScreenBlack);
        }

        /// <summary>
        /// Loads a crime file: two counts, then NACTIVITY activity records of 48 bytes, NEVENT
        /// event records of 44 bytes, and a full table of 18-byte object records. The reads are
        /// sequential, so their order must match the file layout.
        /// </summary>
        public void LoadCrimeFile(int crime)
        {
            var name = _state.CrimeFileName;
            // Character 5 of the file name is the crime number's digit. From 10 up, StrTenDta goes
            // in at position 5 and character 6 gets crime % 10. Example: 12 puts '2' at position 6.
            name[5] = Digit(crime);
            if (crime > 9)
            {
                CharTable.Put(name, 5, _state.StrTenDta);
                name[6] = Digit(C16.Rem(C16.Int(crime), (short)10));
            }
            var file = _world.Files.Open(CharTable.TextOf(name), OpenMode.Binary, null);

            _state.NACTIVITY = FinalDgroup.ReadWord(bytes => _world.Files.Read(file, bytes), _state.NACTIVITY);
            _state.NEVENT = FinalDgroup.ReadWord(bytes => _world.Files.Read(file, bytes), _state.NEVENT);

            FinalDgroup.ReadRecords(
                bytes => _world.Files.Read(file, bytes),
                CampaignLayouts.Activity,
                48,
                _state.Ac,
                _state.NACTIVITY);
            FinalDgroup.ReadRecords(
                bytes => _world.Files.Read(file, bytes),
                CampaignLayouts.Event,
                44,
                _state.Ev,
                _state.NEVENT);
            FinalDgroup.ReadRecords(
                bytes => _world.Files.Read(file, bytes),
                CampaignLayouts.MacGuffins,
                18,
                _state.Mc,
                _state.Mc.Length);
            _world.Files.Close(file);
        }

        /// <summary>
        /// Loads world file worldNo, whose digit goes at name position 5. It reads the city and
        /// organisation counts, then that many 34-byte city records followed by 36-byte
        /// organisation records.
        /// </summary>
        public void LoadWorldFile(int worldNo)
        {
            var name = _state.WorldFileName;
            name[5] = Digit(C16.Char(worldNo));
            var file = _world.Files.Open(CharTable.TextOf(name), OpenMode.Binary, null);

            var cityCount = FinalDgroup.ReadWord(bytes => _world.Files.Read(file, bytes), (short)_state.Ct.Length);
            var orgCount = FinalDgroup.ReadWord(bytes => _world.Files.Read(file, bytes), (short)_state.Org.Length);
            FinalDgroup.ReadRecords(
                bytes => _world.Files.Read(file, bytes),
                CampaignLayouts.City,
                34,
                _state.Ct,
                cityCount);
            FinalDgroup.ReadRecords(
                bytes => _world.Files.Read(file, bytes),
                CampaignLayouts.Org,
                36,
                _state.Org,
                orgCount);
            _world.Files.Close(file);
        }

        /// <summary>
        /// Adds '0' to the value, so 7 gives '7'. Values above 9 give characters past '9'.
        /// </summary>
        static char Digit(int value)
        {
            return (char)C16.UChar(value + '0');
        }

        /// <summary>
        /// Debriefing after a case, where the order of steps matters. ReviewTheCase replays the
        /// log, which fills the masks the efficiency report reads, and the report's rating then
        /// feeds the vacation, hall of fame, career record and promotion. EnterIntoCareer raises
        /// Ncase before PromoteIfDue and RetireIfDue use it. RetireIfDue and EndOfCaseMenu can
        /// leave through LeaveTheGame's exception, so the last animation only plays when play goes
        /// on.
        /// </summary>
        public void DebriefWrapup()
        {
            var state = _state;
            var texts = state.DebriefTexts;
            Output.DoSound(ThemeTune);
            StartChiefAnimation(SceneChief);

            state.Txt.Text = texts[1] + texts[2];
            ShowBriefingBox();
            ClearTextBox();

            ReviewTheCase();
            var rating = ShowEfficiencyReport();
            Output.DoSound(SceneEndTune);
            TellThePlotsEnd();
            TellWhatTheCaseLeft();
            // The vacation row is rating × (level + 1) / 150, clamped to at most 20 and to at
            // least 1 after any earlier case (0 on the first). For example, rating 600 on level 1
            // gives 1200 / 150 = row 8.
            PostCaseVacation(
                Clamp(C16.Int(rating * (state.Diff + 1)) / RatingPerVacationRow, state.Pl.Ncase != 0 ? 1 : 0, LastVacationRow),
                1);
            Input.FlushInput();
            Screens.WaitForKey();
            Output.DoSound(SceneEndTune);

            Menus.CheckForDisk(1, 1);
            // The fame table is read fresh, the new score inserted, and the table written back
            // before the career record is updated.
            ReadFameFile();
            InsertHallOfFame(rating);
            WriteFameFile();
            EnterIntoCareer(rating);
            ShowCareerSummary();
            PromoteIfDue(rating);
            RetireIfDue();
            EndOfCaseMenu();
            StartChiefAnimation(SceneChief);
        }

        /// <summary>
        /// Sets scene variable 0 and restarts the chief animation from DebriefTexts[0] under the
        /// briefing colour maps.
        /// </summary>
        void StartChiefAnimation(int scene)
        {
            Animation.SetScriptVar(BriefingSceneVariable, scene);
            _world.Graphics.SetColorMaps(
                _state.BriefingColorMap,
                _state.BriefingColorMap);
            Menus.StartAnimation(_state.DebriefTexts[0], 0, 0);
        }

        /// <summary>
        /// Prepares the case review. It loads the icons page and sets how many roster cells to
        /// show. It copies every person's clues into Intel for the member cards and lets
        /// RevealCaseState update what is known. Finally it clears the point counters and flags and
        /// replays the log.
        /// </summary>
        void ReviewTheCase()
        {
            var state = _state;
            Pictures.LoadPictureSwapped(state.DebriefTexts[3], IconsPage);
            _world.Graphics.FillRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, ReviewBackground);

            // Each level removes four roster cells. For example, 20 activities on level 3 give 20
            // - 12 = 8 cells.
            state.NRoster = (short)(state.NACTIVITY - state.Diff * 4);

            for (var person = 0; person < state.Nperson; person++)
            {
                state.Ps[person].Intel = state.Ps[person].Clues;
            }

            // Person 0's clue mask is handed to RevealCaseState through Pl.Clues and copied back
            // afterwards.
            var player = state.Ps[0];
            state.Pl.Clues = player.Clues;
            RevealCaseState(state);
            player.Clues = state.Pl.Clues;

            // These start at zero because CaseActionLog and the efficiency report build them up.
            state.EpEarned = state.EpPossible = state.ObjectsTakenMask = state.ObjectsSeenMask = 0;
            state.CaseFlags = 0;
            CaseActionLog();
        }

        /// <summary>
        /// Tells how the plot ended. The tag gets the plot type's digits, the variant digit at
        /// position 5 and, if the crime was carried out, '5' at position 6. Position 6 then steps
        /// once per page. A carried-out crime marks its variant in Pl.Done; otherwise one more fact
        /// about the mastermind is revealed.
        /// </summary>
        void TellThePlotsEnd()
        {
            var state = _state;
            var carriedOut = (state.CaseFlags & CrimeCarriedOut) != 0;
            var text = state.PlotTag;
            text.Text = state.DebriefTexts[4];
            text[3] = Digit(state.Pl.Type / DecimalBase);
            text[4] = Digit(state.Pl.Type % DecimalBase);
            text[5] = Digit(state.Pl.Index);
            if (carriedOut)
            {
                text[6] = '5';
            }

            StartChiefAnimation(carriedOut ? SceneChief : SceneCrimeStopped);
            bool more;
            do
            {
                state.Txt.Text = "";
                more = Text.ReadTextWithVars(state.DebriefTexts[5], text.Text, 0);
                if (more)
                {
                    ShowBriefingBox();
                    ClearTextBox();
                }
                text[6]++;
            }
            while (more);

            if (carriedOut)
            {
                state.Pl.Done |= C16.Shl((short)1, state.Pl.Index);
            }
            else
            {
                TellAnotherFactOfMrBig();
            }
        }

        /// <summary>
        /// Reveals the next unknown fact about the mastermind through FindOrCreatePerson, with
        /// AnnounceNewFacts showing it, then records the fact in Pl.Clues. Nothing happens when all
        /// four facts are known or the plot type is 0.
        /// </summary>
        void TellAnotherFactOfMrBig()
        {
            var state = _state;
            var newFact = NextFactOfMrBig(state.Pl.Clues);
            if (newFact == NoFactLeft || state.Pl.Type == 0)
            {
                return;
            }

            state.Txt.Text = state.DebriefTexts[6];
            ShowBriefingBox();

            FindOrCreatePerson(
                state.Ps,
                state.Nperson,
                state.Pl,
                state.Random,
                state.Pl.BigOrg,
                state.Pl.BigLoc,
                newFact,
                true,
                AnnounceNewFacts,
                _behaviour);
            state.Pl.Clues |= (short)newFact;
        }

        /// <summary>
        /// Returns the first unknown bit in the order identity, photo, organisation, city. For
        /// example, known 3 (photo and identity) gives organisation (4).
        /// </summary>
        static int NextFactOfMrBig(int known)
        {
            foreach (var fact in new[] { KnowsIdentity, KnowsPhoto, KnowsOrganisation, KnowsCity })
            {
                if ((known & fact) == 0)
                {
                    return fact;
                }
            }
            return NoFactLeft;
        }

        /// <summary>
        /// Passes the person's new facts to the dossier display. Each message is shown as an
        /// interactive menu box, since MenuDrawOnly is cleared first.
        /// </summary>
        public void AnnounceNewFacts(int person, int knownBefore)
        {
            Dossiers.RevealPersonFacts(person, knownBefore, (text, x, y) =>
            {
                _state.MenuDrawOnly = false;
                _state.Txt.Text = text;
                MenuChoice(_state.Txt, x, y);
            });
        }

        /// <summary>
        /// Runs only when person 0 was arrested, and names the mastermind's organisation in a
        /// 38-column box.
        /// </summary>
        void TellWhatTheCaseLeft()
        {
            var state = _state;
            if (state.Ps[0].Alert != Arrested)
            {
                return;
            }

            var texts = state.DebriefTexts;
            state.Txt.Text = texts[7] + state.Org[state.Pl.BigOrg].Name + texts[8] + texts[9];
            ClearTextBox();
            ShowBriefingBox(CongratulationColumns);
        }

        /// <summary>
        /// Counts the case and appends its record to Pl.History. The write position is the first
        /// 255 marker found within 508 bytes, and the new record is followed by a fresh marker. If
        /// no marker is found the record is not written, but an arrest still sets the mastermind's
        /// bit in Bigs.
        /// </summary>
        void EnterIntoCareer(int rating)
        {
            var state = _state;
            var plot = state.Pl;
            plot.Ncase++;
            var history = plot.History;

            state.CareerWritePos = -1;
            var recordLength = 1;
            for (var readPos = 0; readPos < CareerSearchLimit; readPos += recordLength)
            {
                if (history[readPos] == EndOfCareerRecords)
                {
                    state.CareerWritePos = (short)readPos;
                    break;
                }
                // Under this option the search steps over whole records: five bytes when the flags
                // byte has MastermindArrested, and four otherwise.
                if (_behaviour.FixCareerRecordEndSearch)
                {
                    recordLength = (history[readPos + 1] & MastermindArrested) != 0
                        ? 5
                        : 4;
                }
            }

            if (state.CareerWritePos != -1)
            {
                var writePos = state.CareerWritePos;
                history[writePos++] = (byte)((plot.Type << 4) + plot.Index);
                history[writePos++] = (byte)state.CaseFlags;
                // The rating is stored high byte first, so 300 becomes bytes 1 and 44.
                history[writePos++] = (byte)(rating / ByteRange);
                history[writePos++] = (byte)rating;

                if ((state.CaseFlags & MastermindArrested) != 0)
                {
                    history[writePos++] = (byte)plot.BigIndex;
                }
                history[writePos] = NoRecord;
                state.CareerWritePos = (short)writePos;
            }

            if ((state.CaseFlags & MastermindArrested) != 0)
            {
                plot.Bigs |= (uint)C16.LShl(1, plot.BigIndex);
            }
        }

        /// <summary>
        /// Adds the weighted rating / 16 to VPs and recomputes the rank as (100 × cases + 10000) /
        /// (VPs + 100), clamped to 1..99, where a lower number is better. For example, after the
        /// first case with rating 320 on level 1, VPs gains 640 / 16 = 40 and the rank is 10100 /
        /// 140 = 72. That is below the starting 99, so the promotion is announced.
        /// </summary>
        void PromoteIfDue(int rating)
        {
            var state = _state;
            var plot = state.Pl;
            var texts = state.DebriefTexts;
            plot.VPs += C16.Int(C16.Int(rating * (state.Diff + 1)) / PointsDivisor);
            var newRank = Clamp(
                (int)C16.Div(
                    C16.Int(RankScale * plot.Ncase + RankOffset),
                    C16.Int(plot.VPs + RankScale)),
                LowestRank,
                HighestRank);
            if (newRank >= plot.Rank)
            {
                return;
            }

            state.Txt.Text = texts[10] + RankDigits(plot.Rank) + texts[11] + RankDigits(newRank) + texts[12];
            plot.Rank = (short)newRank;
            StartChiefAnimation(ScenePromotion);
            ShowBriefingBox(PromotionColumns);
            ClearTextBox();
        }

        /// <summary>
        /// Converts the rank with CStr.Itoa into the wrap-up digits buffer and returns its text.
        /// </summary>
        string RankDigits(int rank)
        {
            var buffer = _state.DigitsWrapup;
            CStr.Itoa((short)rank, buffer.Bytes, DecimalBase);
            return buffer.Text;
        }

        /// <summary>
        /// Stops the animation, then retires the agent once all 26 masterminds are caught or the
        /// 120th case is reached. When both hold, the ten-year text replaces the other. Retirement
        /// ends the game through LeaveTheGame.
        /// </summary>
        void RetireIfDue()
        {
            var state = _state;
            var texts = state.DebriefTexts;
            state.Animation.AnimationActive = false;
            var allMastermindsCaught = state.MastermindsCaught == 26;
            var tenYearsDone = state.Pl.Ncase == TenYearCareerMonths;
            if (allMastermindsCaught)
            {
                state.Txt.Text = texts[13];
            }
            if (tenYearsDone)
            {
                state.Txt.Text = texts[14];
            }
            if (!allMastermindsCaught && !tenYearsDone)
            {
                return;
            }

            state.Txt.Text += texts[15];
            RetirementScreen();
            LeaveTheGame();
        }

        /// <summary>
        /// Repeats until a choice leaves. Save and end leave the menu. The level change asks for a
        /// new level, clamps it to 0..3 (a cancel of -1 gives 0) and shows the menu again.
        /// texts[17] is appended only below the top level after an arrest.
        /// </summary>
        void EndOfCaseMenu()
        {
            var state = _state;
            var texts = state.DebriefTexts;
            while (true)
            {
                state.Txt.Text = texts[16];
                if (state.Diff < HardestLevel && (state.CaseFlags & MastermindArrested) != 0)
                {
                    state.Txt.Text += texts[17];
                }
                var choice = MenuChoice(state.Txt, TheMenuX, TheMenuY);
                switch (choice)
                {
                    case SaveChoice:
                        SaveAtTheEndOfTheCase();
                        return;
                    case EndChoice:
                        LeaveTheGame();
                        return;
                    case ChangeLevelChoice:
                        state.Diff++;
                        state.Txt.Text = texts[18];
                        state.Diff = (short)Clamp(MenuChoice(state.Txt, TheMenuX, TheMenuY), 0, HardestLevel);
                        continue;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Marks the save as made after a case, so loading it later resumes at Start.AfterCase.
        /// Game time and city are reset before the save file is chosen, and choosing
        /// EndAfterSaveChoice afterwards quits.
        /// </summary>
        void SaveAtTheEndOfTheCase()
        {
            var state = _state;
            state.Status |= Options.SavedInFinal;
            state.Gtime = 0;
            state.InCity = 1;
            Saves.SelectSaveFile();
            state.Txt.Text = state.DebriefTexts[19];
            var choice = MenuChoice(state.Txt, TheMenuX, TheMenuY);
            if (choice == EndAfterSaveChoice)
            {
                LeaveTheGame();
            }
        }

        /// <summary>
        /// Never returns. ProgramExitException carries the program out with NextModule set to
        /// LeaveGame.
        /// </summary>
        void LeaveTheGame()
        {
            ShutdownHook();
            _shared.NextModule = LeaveGame;
            throw new ProgramExitException((short)0);
        }

        /// <summary>
        /// Loads the hall of fame. The table is cleared first, so an unreadable file leaves it
        /// empty. Otherwise name 1 is opened and 44-byte entries are read into every slot.
        /// </summary>
        public void ReadFameFile()
        {
            ClearFameTable(_state);
            var fileSystem = _world.Files;
            if (fileSystem.Access(_state.FameFileNames[0], MayRead) == NotAccessible)
            {
                return;
            }

            var file = fileSystem.Open(
                _state.FameFileNames[1],
                OpenMode.Binary | OpenMode.Create | OpenMode.ReadWrite,
                NewFilePermission);
            FinalDgroup.ReadRecords(
                bytes => fileSystem.Read(file, bytes),
                FinalDgroup.FameEntry,
                44,
                _state.FameTable,
                _state.FameTable.Length);
            fileSystem.Close(file);
        }

        /// <summary>
        /// Writes the whole table as 44-byte entries, truncating the file. It is skipped when name
        /// 2 isn't writable, unless the option is set and name 0 can't be read; in that case the
        /// file is created.
        /// </summary>
        public void WriteFameFile()
        {
            var fileSystem = _world.Files;
            var createMissingFame =
                _behaviour.FixMissingFameFile
                && fileSystem.Access(_state.FameFileNames[0], MayRead) == NotAccessible;
            if (fileSystem.Access(_state.FameFileNames[2], MayWrite) == NotAccessible
                && !createMissingFame)
            {
                return;
            }

            var file = fileSystem.Open(
                _state.FameFileNames[3],
                OpenMode.Binary | OpenMode.Truncate | OpenMode.Create | OpenMode.ReadWrite,
                NewFilePermission);
            fileSystem.Write(
                file,
                FinalDgroup.RecordBytes(
                    FinalDgroup.FameEntry,
                    44,
                    _state.FameTable));
            fileSystem.Close(file);
        }

        /// <summary>
        /// Inserts the weighted score. place is the first slot with a lower score, at most 5, and
        /// the slots below shift down one. For example, with scores 900, 700 and 500, a new 600
        /// goes to place 2 and pushes 500 down. If the player asks to clear the table on the screen
        /// that follows, the table is emptied and the score is inserted again.
        /// </summary>
        public int InsertHallOfFame(int rating)
        {
            var table = _state.FameTable;
            var score = C16.Int(rating * (_state.Diff + 1));
            while (true)
            {
                var place = 0;
                while (table[place].Score >= score && place != 5)
                {
                    place++;
                }

                for (var scan = 5; scan > place; scan--)
                {
                    table[scan].CopyFrom(table[scan - 1]);
                }

                var entry = table[place];
                entry.Score = (short)score;
                entry.Name = _state.Pl.Handle;
                entry.Level = _state.Diff;
                if (_state.Status.HasFlag(Options.Female))
                {
                    entry.Level |= FemaleLevelBit;
                }
                entry.Plot = _state.Pl.Type;
                entry.Variant = _state.Pl.Index;
                entry.Ep = (short)rating;
                entry.Month = _state.Pl.Ncase;

                if (!HallOfFameScreen(place))
                {
                    return place;
                }
                ClearFameTable(_state);
            }
        }

        /// <summary>
        /// Shows the table. After a case, key 67 or 99 returns true to ask for a clear, and any
        /// other key returns false. When browsing the whole table, keys 49 to 53 replay the
        /// vacation of entries 1 to 5 and loop, and other keys leave.
        /// </summary>
        public bool HallOfFameScreen(int earnedEntry)
        {
            while (true)
            {
                var scores = ShowHallOfFame(earnedEntry);
                if (earnedEntry != HallOfFameWhole)
                {
                    Output.DrawText(_state.FameTexts[13], 252, 189, 0);
                    Output.DrawRectOutline(236, 187, 60, 10, 11);
                }
                var key = Screens.WaitForKey();
                if (earnedEntry != HallOfFameWhole && (key == 67 || key == 99))
                {
                    return true;
                }
                if (earnedEntry != HallOfFameWhole || key is < 49 or > 53)
                {
                    return false;
                }

                // key - 49 picks the entry. Its gender bit sets Options.Female for the replay, and
                // its low 15 bits give the row, so score 1350 gives row 9.
                var score = scores[key - 49];
                _state.Status &= ~Options.Female;
                if ((score & FemaleScoreBit) != 0)
                {
                    _state.Status |= Options.Female;
                }
                PostCaseVacation(Clamp((score & 32767) / RatingPerVacationRow, 0, LastVacationRow), 0);
                Screens.WaitForKey();
                Output.DoSound(SceneCaseBegins);
                Menus.CheckForDisk(1, 1);
            }
        }

        /// <summary>
        /// Draws up to five entries, each on its own panel at a slightly random x. Entry 5 appears
        /// only when it is the new entry, taking entry 4's place, so a score that landed last is
        /// still shown. The new entry is highlighted. Returns each shown entry's score with the
        /// gender bit added.
        /// </summary>
        int[] ShowHallOfFame(int earnedEntry)
        {
            var texts = _state.FameTexts;
            var text = _state.Txt;
            var scores = new int[6];

            Screens.DrawScreenFrame(texts[0], 1);
            _state.Rp1.BPen = 15;
            Text.DrawTextCentered(texts[1], LogCentre, 16, 0);
            Text.DrawTextCentered(texts[2], LogCentre, 24, 0);
            Output.DrawLine(80, 32, 240, 32, 14);

            var y = 40;
            for (var entryNo = 0; entryNo < 6; entryNo++)
            {
                if (entryNo != earnedEntry && entryNo == 5)
                {
                    break;
                }
                if (earnedEntry == 5 && entryNo == 4)
                {
                    continue;
                }

                var x = CaseSetup.Random(_state, 8) + 12;
                Screens.DrawPanel(x - 8, y - 4);
                var entry = _state.FameTable[entryNo];
                scores[entryNo] = (ushort)entry.Score;
                if ((entry.Level & FemaleLevelBit) != 0)
                {
                    scores[entryNo] |= FemaleScoreBit;
                }

                if (entry.Score == EmptyPlace)
                {
                    text.Text = texts[3];
                    Output.DrawText(text.Text, x, y, 0);
                    y += 26;
                    continue;
                }

                // month 13 shows case 14, month index 1 of year 1991.
                var month = entry.Month;
                text.Text =
                    FameNumber(entryNo + 1)
                    + texts[4]
                    + texts[5]
                    + entry.Name
                    + texts[6]
                    + FameNumber(month + 1)
                    + texts[7]
                    + _state.MonthNames[month % 12]
                    + texts[8]
                    + FameNumber(month / 12 + 1990);
                Output.DrawText(text.Text, x, y, 0);
                y += 8;

                var plot = _state.Plots[entry.Plot];
                text.Text =
                    _state.CrimeNames[plot.CrimeFile[entry.Variant]]
                    + texts[9]
                    + plot.ItemA[entry.Variant];
                Output.DrawText(text.Text, x, y, 9);
                y += 8;

                text.Text =
                    texts[10]
                    + FameNumber(entry.Ep)
                    + texts[11]
                    + FameNumber(entry.Score)
                    + texts[12];
                Output.DrawText(text.Text, x, y, 7);
                y += 14;

                // Highlights the new entry's three lines, the 26 pixels starting 32 above the
                // current y, by recolouring between colours 15 and 14.
                if (entryNo == earnedEntry)
                {
                    _world.Graphics.RecolorRect(
                        _state.Rp1,
                        x - 4,
                        y - 32,
                        296,
                        26,
                        15,
                        14);
                }
            }
            return scores;
        }

        string FameNumber(int value)
        {
            _state.DigitsFame.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return _state.DigitsFame.Text;
        }

        /// <summary>
        /// Replays the case log over a roster of cast photos. The top 104 pixels hold NRoster
        /// cells, four per row, and the window below shows one log record per page with its game
        /// time. Object holders are reset first so the replay rebuilds who held what, and
        /// ObjectsTakenMask and ObjectsSeenMask are filled for the report. Key 27 ends the replay
        /// early.
        /// </summary>
        public void CaseActionLog()
        {
            var graphics = _world.Graphics;
            graphics.SetColorMaps(_state.PhotoColorMap, _state.PhotoColorMap);
            graphics.FillRect(_state.Rp1, 0, 0, ScreenWidth, WindowTop, RosterGrey);

            _state.Rp1.BPen = WindowBlue;
            for (var cell = 0; cell < _state.NRoster; cell++)
            {
                DrawRosterCell(cell);
            }
            // Person 0's cells start out darkened.
            DarkenPersonCells(0);
            if (!_state.CGA)
            {
                graphics.RecolorRect(_state.Rp1, 0, 0, ScreenWidth, WindowTop, WindowLight, RosterGrey);
            }

            graphics.FillRect(_state.Rp1, 0, WindowTop, ScreenWidth, WindowHeight, WindowBlue);
            _state.Rp1.BPen = WindowLight;
            for (var slot = 0; slot < PlotObjects; slot++)
            {
                _state.Mc[slot].Who = -1;
            }

            for (var entryNo = 0; entryNo < _state.NextSyn; entryNo++)
            {
                var syn = _state.Sn[entryNo];
                if (syn.Type == UnusedRecord)
                {
                    continue;
                }
                ClearLogWindow();
                if (!_state.CGA)
                {
                    graphics.RecolorRect(_state.Rp1, 0, 0, ScreenWidth, WindowTop, WindowLight, WindowBlue);
                }

                Text.DrawTextCentered(
                    FormatGameTime(_state, syn.Time, _behaviour).Substring(9),
                    LogCentre,
                    114,
                    RosterGrey);
                // ShowText pages draw Txt here, Drawn pages have already drawn their text, and
                // Skip pages don't wait for a key.
                var page = ShowLogRecord(syn);
                if (page == LogPage.ShowText)
                {
                    Text.TrimTextToWidth(300);
                    Text.DrawTextCentered(_state.Txt.Text, LogCentre, 144, LogWhite);
                }
                if (page != LogPage.Skip && Screens.WaitForKey() == 27)
                {
                    break;
                }
            }
        }

        void ClearLogWindow()
        {
            _world.Graphics.FillRect(
                _state.Rp1,
                8,
                112,
                304,
                80,
                _state.CGA ? 0 : WindowLight);
        }

        /// <summary>
        /// Either fills Txt or draws directly for one log record. The data packing depends on the
        /// type: left-city records hold the person in the high byte and the city in the low byte,
        /// and break-ins hold the organisation and the city, so 0x0305 is organisation 3, city 5.
        /// </summary>
        LogPage ShowLogRecord(Synopsis record)
        {
            var texts = _state.LogTexts;
            var text = _state.Txt;
            var data = record.Data;

            switch (record.Type)
            {
                case PlotEventRecord:
                    return ShowPlotEvent(record);

                case LeftCityRecord:
                    text.Text = texts[20];
                    AppendName(data >> 8);
                    text.Text += texts[21] + _state.Ct[data & 0xFF].Name;
                    return LogPage.ShowText;

                case TravelRecord:
                    text.Text = texts[22] + _state.Ct[data].Name;
                    return LogPage.ShowText;

                case BreakInRecord:
                    text.Text =
                        texts[23]
                        + _state.Org[data >> 8].Name
                        + texts[24]
                        + _state.Ct[data & 0xFF].Name;
                    return LogPage.ShowText;

                case ArrestRecord:
                    text.Text = texts[25];
                    AppendName(data);
                    Text.DrawTextCentered(text.Text, LogCentre, 144, LogWhite);
                    DrawJailBars(data);
                    return LogPage.Drawn;

                // A confiscation takes the object from its holder, redraws that holder's cells and
                // marks the object taken for the report.
                case ConfiscationRecord:
                    text.Text = texts[26] + _state.Mc[data].Name;
                    var keeper = _state.Mc[data].Who;
                    _state.Mc[data].Who = -1;
                    DrawHeldObjects(keeper);
                    _state.ObjectsTakenMask |= (short)(1 << data);
                    return LogPage.ShowText;

                case HidingRecord:
                    ShowHiding(data);
                    return LogPage.Drawn;

                case OutOfHidingRecord:
                case EscapeRecord:
                case ExchangeRecord:
                    text.Text = "";
                    AppendName(data);
                    text.Text += texts[record.Type switch
                    {
                        OutOfHidingRecord => 31,
                        EscapeRecord => 32,
                        _ => 33,
                    }];
                    Text.DrawTextCentered(text.Text, LogCentre, 144, LogWhite);
                    RedrawPersonCells(data);
                    return LogPage.Drawn;

                case NothingRecord:
                    return LogPage.Skip;

                case TurnedRecord:
                    text.Text = texts[34];
                    AppendName(data);
                    FramePersonCells(data);
                    if (!_state.CGA)
                    {
                        _world.Graphics.RecolorRect(
                            _state.Rp1, 0, 0, ScreenWidth, WindowTop, WindowLight, 2);
                    }
                    return LogPage.ShowText;

                default:
                    return LogPage.ShowText;
            }
        }

        /// <summary>
        /// Shows a plot event only if clues were found for it. Events with status bit 256 are not
        /// shown, but their object moves still apply. A negative event number describes a message
        /// between Who and Who2. Otherwise the actor's activity is framed, status 512 or 1024 picks
        /// the outcome text, and a target is shown for 512, 1024 or 2048, without the message for
        /// 1024.
        /// </summary>
        LogPage ShowPlotEvent(Synopsis record)
        {
            var texts = _state.LogTexts;
            var text = _state.Txt;
            var eventNo = record.Data;

            if (record.Clues == 0)
            {
                return LogPage.Skip;
            }

            LogPage page;
            var ev = eventNo >= 0 ? _state.Ev[eventNo] : default;
            if (eventNo < 0 || (ev.Status & 256) == 0)
            {
                text.Text = texts[0];
                var who = record.Who;
                AppendName(who);

                if (eventNo >= 0)
                {
                    text.Text += texts[1] + _state.Ac[ev.Act].Name + texts[2];
                    FrameRosterCell(ev.Act);
                }
                else
                {
                    FramePersonCells(who);
                    text.Text += texts[3];
                }

                if (who != 0)
                {
                    text.Text += _state.Org[_state.Ps[who].Org].Name + texts[4] + _state.Ct[_state.Ps[who].Loc].Name;
                }

                Text.TrimTextToWidth(300);
                Text.DrawTextCentered(text.Text, LogCentre, 124, LogWhite);
                if (eventNo < 0)
                {
                    text.Text = texts[5];
                    AppendName(record.Who2);
                    Text.DrawTextCentered(text.Text, LogCentre, 132, LogWhite);
                    Output.DrawLine(20, 150, 299, 150, 7);
                    text.Text = texts[6];
                    ShowEventMessage(eventNo);
                    text.Text += texts[7];
                    Text.DrawWrappedText(35, 20, 152, 14);
                    FramePersonCells(record.Who2);
                }
                else
                {
                    text.Text = texts[8] + ev.Name;
                    var status = ev.Status;
                    if ((status & 512) != 0)
                    {
                        text.Text = texts[9];
                    }
                    if ((status & 1024) != 0)
                    {
                        text.Text = texts[10];
                    }
                    Text.DrawTextCentered(
                        text.Text,
                        LogCentre,
                        132,
                        LogWhite);
                    if ((ev.Status & 3840) != 0)
                    {
                        ShowEventTarget(record, ev.Status, withMessage: (status & 1024) == 0);
                    }
                }

                page = LogPage.Drawn;
            }
            else
            {
                page = LogPage.Skip;
            }

            if (eventNo < 0)
            {
                return page;
            }
            // Bits 0 to 3 of Macguff hand the object in that slot to the event's actor, one page
            // each. Bits 8 to 11 take the object away. Both the old and new holders' cells are
            // redrawn.
            var owner = _state.Ac[ev.Act].Who;
            for (var slot = 0; slot < PlotObjects; slot++)
            {
                if ((ev.Macguff & (1 << slot)) != 0)
                {
                    if (page != LogPage.Skip)
                    {
                        Screens.WaitForKey();
                    }
                    ClearLogWindow();
                    var previousOwner = _state.Mc[slot].Who;
                    _state.Mc[slot].Who = (sbyte)owner;
                    DrawHeldObjects(previousOwner);
                    DrawHeldObjects(owner);
                    text.Text = "";
                    AppendName(owner);
                    text.Text += texts[17] + _state.Ac[ev.Act].Name + texts[18];
                    Text.DrawTextCentered(
                        text.Text,
                        LogCentre,
                        140,
                        LogWhite);
                    text.Text = texts[19] + _state.Mc[slot].Name;
                    Text.DrawTextCentered(
                        text.Text,
                        LogCentre,
                        148,
                        LogWhite);
                    page = LogPage.Drawn;
                    _state.ObjectsSeenMask |= (short)(1 << slot);
                }

                if ((ev.Macguff & (1 << (slot + 8))) != 0)
                {
                    var abandoned = _state.Mc[slot].Who;
                    _state.Mc[slot].Who = -1;
                    DrawHeldObjects(abandoned);
                }
            }
            return page;
        }

        /// <summary>
        /// Names the target person and the activity in the status' low byte. It then frames that
        /// activity's cell and, when withMessage is set, prints the event message below the line.
        /// </summary>
        void ShowEventTarget(Synopsis record, int status, bool withMessage)
        {
            var texts = _state.LogTexts;
            var text = _state.Txt;
            var targetOp = status & 255;
            text.Text = texts[11];
            var target = record.Who2;
            AppendName(target);
            text.Text += texts[12] + _state.Ac[targetOp].Name + texts[13];
            if (target != 0)
            {
                text.Text += _state.Org[_state.Ps[target].Org].Name + texts[14] + _state.Ct[_state.Ps[target].Loc].Name;
            }
            Text.TrimTextToWidth(300);
            Text.DrawTextCentered(
                text.Text,
                LogCentre,
                140,
                LogWhite);
            FrameRosterCell(targetOp);
            Output.DrawLine(20, 150, 299, 150, 7);
            if (withMessage)
            {
                text.Text = texts[15];
                ShowEventMessage(record.Data);
                text.Text += texts[16];
                Text.DrawWrappedText(35, 12, 152, 14);
            }
        }

        /// <summary>
        /// A person goes into hiding. If an event with Chron 999 belongs to one of their
        /// activities, two extra lines replace the single one. Their cells are then darkened.
        /// </summary>
        void ShowHiding(int person)
        {
            var texts = _state.LogTexts;
            var text = _state.Txt;
            text.Text = "";
            AppendName(person);
            text.Text += texts[27];
            Text.DrawTextCentered(text.Text, LogCentre, 140, LogWhite);
            var doingNothing = false;
            for (var eventNo = 0; eventNo < _state.NEVENT; eventNo++)
            {
                if (_state.Ev[eventNo].Chron == 999
                    && _state.Ac[_state.Ev[eventNo].Act].Who == person)
                {
                    doingNothing = true;
                    break;
                }
            }
            if (!doingNothing)
            {
                text.Text = texts[28];
            }
            else
            {
                text.Text = texts[29];
                Text.DrawTextCentered(text.Text, LogCentre, 148, LogWhite);
                text.Text = texts[30];
            }
            Text.DrawTextCentered(text.Text, LogCentre, 156, LogWhite);
            DarkenPersonCells(person);
        }

        /// <summary>
        /// Appends the person's name to Txt through AppendPersonName.
        /// </summary>
        void AppendName(int person)
        {
            AppendPersonName(
                _state.Txt,
                _state.Ps,
                _state.Org,
                _state.Names,
                person);
        }

        /// <summary>
        /// Entry point for this program part. NextModule FreshStart means a first entry and sets
        /// the graphics mode, and MenusAgain reads the hand-off state first. Any other value keeps
        /// the EntryMode already in the state. A return entry reads the case results and runs the
        /// debriefing; every other entry goes to the main menu. RunStart then acts on the outcome,
        /// and the disk prompt depends on whether the raid part comes next.
        /// </summary>
        public void TitleStartup()
        {
            var shared = _shared;
            var state = _state;

            _world.Graphics.ResetScreen(0);
            state.Rp1.FontNr = TitleFont;
            state.Rp1.BPen = TitleBackground;
            _world.Graphics.SetPalette(state.EgaPalette);
            _world.Graphics.SetColorMaps(state.TitleColorMapA, state.TitleColorMapB);

            state.TheSeed = LibraryRandom.SeedRandom(state.Random, _world.Timer);
            state.Pic = -1;
            state.MissionsPlayed = 1;
            if (shared.NextModule == FreshStart)
            {
                state.EntryMode = FirstEntry;
                state.GMode = shared.GfxDriver;
                state.CGA = state.GMode == CgaMode;
            }
            if (shared.NextModule == MenusAgain)
            {
                state.EntryMode = HandOffEntry;
                HandOff.ReadEnvState(state.TitleHandOffFiles[0]);
            }

            // Reset to NoChoice here; later steps set the module to go to.
            shared.NextModule = NoChoice;
            state.Status &= ~Options.Practice;
            if (state.EntryMode == FirstEntry)
            {
                SetUpPlayersDevices();
                Pictures.LoadPictureSwapped(state.TitleTexts[2], 0);
            }
            Pictures.LoadPictures(state, state.SpriteTable, state.FacesFileNames[0], state.FacesFileNames[1]);

            Start start;
            if (state.EntryMode == ReturnEntry)
            {
                HandOff.ReadEnvState(state.TitleHandOffFiles[1]);
                state.Status |= Options.Animation;
                DebriefWrapup();
                start = Start.AfterCase;
            }
            else
            {
                if (state.EntryMode == FirstEntry)
                {
                    ShowTitle();
                }
                start = MainMenu();
            }

            RunStart(start);
            _world.Graphics.SetPalette(state.EgaPalette);
            Menus.CheckForDisk(shared.NextModule == RaidPart ? 3 : 2, 1);
            ShutdownHook();
        }

        /// <summary>
        /// Turns animation and sound on, then sound off when the driver letter is 'N'. With a
        /// joystick it calibrates and shows two prompts, pausing 60 frames after the first.
        /// </summary>
        void SetUpPlayersDevices()
        {
            var state = _state;
            state.Status |= Options.Animation | Options.Sound;
            if (_shared.SndDriver == NoSoundLetter)
            {
                state.Status &= ~Options.Sound;
            }
            if (_shared.Joystick != 0)
            {
                _world.Input.CalibrateJoystick();
                state.Status |= Options.Joystick;
                foreach (var promptIndex in new[] { 0, 1 })
                {
                    state.Txt.Text = state.TitleTexts[promptIndex];
                    Menus.QuitPrompt(state.Txt, JoystickBoxX, JoystickBoxY);
                    Input.FlushInput();
                    if (promptIndex == 0)
                    {
                        Output.WaitVsync(JoystickPauseFrames);
                    }
                }
            }
        }

        /// <summary>
        /// Plays the title pan. The second pan plays only if no key was pressed during the first.
        /// </summary>
        void ShowTitle()
        {
            Output.DoSound(ThemeTune);
            _world.Graphics.SetColorMaps(_state.TitlePanColorMap, _state.TitlePanColorMap);
            PlayPanPicture(_state.TitleTexts[3], 0, 0);
            if (_world.Input.NoKeyWaiting())
            {
                PlayPanPicture(_state.TitleTexts[4], 0, 0);
            }
        }

        /// <summary>
        /// Set when practice picks Free Chase. The practice module then starts as driving practice.
        /// </summary>
        public bool StandaloneChase { get; private set; }

        /// <summary>
        /// Menu choices: 0 or a cancel creates a new agent, and 1 loads a save, returning to the
        /// menu if cancelled. 2 starts practice and 3 shows the hall of fame. Any other choice goes
        /// to the apartment.
        /// </summary>
        Start MainMenu()
        {
            var state = _state;
            while (true)
            {
                state.Rp1.BPen = ScreenBlack;
                state.Txt.Text = state.TitleTexts[5];
                var choice = MenuChoice(state.Txt, TheMenuX, TheMenuY);
                state.Rp1.BPen = ScreenBlack;
                Output.DoSound(SceneEndTune);

                switch (choice)
                {
                    case NoChoice:
                    case 0:
                        ChooseGender();
                        return Start.NewAgent;
                    case 1:
                        if (LoadSavedGame() is { } loadedStart)
                        {
                            return loadedStart;
                        }
                        continue;
                    case 2:
                        var practiceKind = ChooseDifficulty();
                        if (practiceKind == NoChoice)
                        {
                            continue;
                        }

                        StandaloneChase = practiceKind == FreeChaseChoice;
                        StartPracticeModule(StandaloneChase ? DrivingPractice : practiceKind);
                        return Start.HandedOff;
                    case 3:
                        ReadFameFile();
                        HallOfFameScreen(HallOfFameWhole);
                        continue;
                    default:
                        return Start.Apartment;
                }
            }
        }

        /// <summary>
        /// Returns null when loading is cancelled. The loaded status keeps the joystick flag from
        /// before the load. Saves made after a case resume at AfterCase; others hand the run to the
        /// campaign part.
        /// </summary>
        Start? LoadSavedGame()
        {
            var state = _state;
            var previousStatus = state.Status;
            if (Saves.SelectLoadFile() == NoChoice)
            {
                return null;
            }

            state.Status = previousStatus & Options.Joystick
                | state.Status & ~Options.Joystick;

            if (state.Status.HasFlag(Options.SavedInFinal))
            {
                return Start.AfterCase;
            }

            _shared.NextModule = CampaignPart;
            _shared.Entered = 1;
            _shared.GameMode = CampaignPart;
            _shared.Elapsed = 0;
            HandOff.WriteEnvState(state.TitleHandOffFiles[2]);
            return Start.HandedOff;
        }

        /// <summary>
        /// After a case, a new briefing runs only if person 0 was arrested or the plot type is 0;
        /// otherwise the same plot is set up again. Both AfterCase and NewAgent lead to the
        /// apartment, which sets NextModule to the campaign with Entered 0. HandedOff returns at
        /// once because Entered was already set to 1. If the briefing didn't end with
        /// SceneCaseBegins, level 0 driving practice starts instead, and a cancel starts kind 0.
        /// </summary>
        void RunStart(Start start)
        {
            var state = _state;
            if (start == Start.AfterCase)
            {
                if (state.Ps[0].Alert == Arrested || state.Pl.Type == 0)
                {
                    StartCaseBriefing();
                }
                start = Start.Apartment;
            }
            else if (start == Start.NewAgent)
            {
                StartCaseBriefing();
                start = Start.Apartment;
            }

            if (start == Start.Apartment)
            {
                ApartmentScene();
                _shared.NextModule = CampaignPart;
                _shared.Entered = 0;
                state.Sleepy = NoChoice;
            }

            if (_shared.Entered != 0)
            {
                return;
            }

            SetupNewCase();
            if (state.ScriptVars[0] != SceneCaseBegins)
            {
                state.Diff = 0;
                var practiceKind = TrainingMenu(DrivingPractice);
                StartPracticeModule(practiceKind == NoChoice ? 0 : practiceKind);
            }
            else
            {
                HandOff.WriteEnvState(state.TitleHandOffFiles[3]);
            }
        }

        /// <summary>
        /// New agent. Clears the career (VPs, case count, history marker, arrested masterminds,
        /// rank 99), then asks for gender, code name and level and runs training.
        /// </summary>
        public void ChooseGender()
        {
            var state = _state;
            var plot = state.Pl;
            plot.VPs = 0;
            plot.Ncase = 0;
            plot.History[0] = NoRecord;
            plot.Bigs = 0;
            plot.Rank = FirstAgentRank;

            Pictures.LoadPictureSwapped(state.TitleTexts[6], PicturePage);
            _world.Graphics.CopyRect(
                state.RpBack, 0, 0, ScreenWidth, ScreenHeight, state.Rp1, 0, 0);
            state.Txt.Text = state.TitleTexts[7];
            // Choice 1 sets Options.Female, which later picks the retirement panel side,
            // the vacation outcome texts and the fame level bit.
            if (MenuChoice(state.Txt, GenderBoxX, GenderBoxY) == 1)
            {
                state.Status |= Options.Female;
            }
            AskCodeName();

            state.Txt.Text = state.TitleTexts[8];
            state.Diff = (short)Clamp(MenuChoice(state.Txt, LevelBoxX, LevelBoxY), 0, HardestLevel);
            TrainingMenu(0);
        }

        /// <summary>
        /// Saves the screen to the back buffer, plays the pan file, then restores the pen colour,
        /// the palette and page 0.
        /// </summary>
        public void PlayPanPicture(string fileName, int x, int y)
        {
            var state = _state;
            _world.Graphics.CopyRect(state.Rp1, 0, 0, ScreenWidth, ScreenHeight, state.RpBack, 0, 0);
            state.PanPictureName.Text = fileName;
            var savedPen = state.Rp1.BPen;
            Animation.PlayPanFile(state.PanPictureName.Text, -1, x, y);
            state.Rp1.BPen = savedPen;
            _world.Graphics.SetPalette(state.EgaPalette);
            _world.Graphics.ShowPage(0);
        }

        /// <summary>
        /// The path used is the first six characters of SavePath plus Texts[20], replacing the
        /// argument. The file is created empty to check it can be written. A handle of -1 shows the
        /// error text and returns false. Otherwise a notice is shown and the hand-off state is
        /// written to that path.
        /// </summary>
        public bool WriteSaveGame(string path)
        {
            var save = _state.Saves;
            save.SavePath = save.SavePath.Substring(0, 6) + save.Texts[20];
            path = save.SavePath;
            save.SlotFileHandle = (short)_world.Files.Open(
                path,
                OpenMode.Binary | OpenMode.Truncate | OpenMode.Create | OpenMode.WriteOnly,
                NewFilePermission);
            if (save.SlotFileHandle == NoChoice)
            {
                _state.Txt.Text = save.Texts[21] + path + save.Texts[22];
                MenuChoice(_state.Txt, 100, 80);
                return false;
            }
            _world.Files.Close(save.SlotFileHandle);
            _state.MenuDrawOnly = true;
            _state.Txt.Text = path + save.Texts[23];
            MenuChoice(_state.Txt, 4, 100);
            HandOff.WriteEnvState(path);
            return true;
        }

        /// <summary>
        /// Fills the replacement values: victim, object and, for real events, the actor's
        /// organisation and city. It then builds the message tag from the crime and the event's
        /// Synch (or the negative number), and reads the message text into Txt.
        /// </summary>
        public void ShowEventMessage(int eventNo)
        {
            var replacements = _state.VariableValueTexts;
            replacements[VictimValue] = _state.Pl.Object.Text;
            replacements[ObjectValue] = _state.Pl.Object2.Text;
            if (eventNo >= 0)
            {
                var eventActor = _state.Ps[_state.Ac[_state.Ev[eventNo].Act].Who];
                replacements[SenderOrgValue] = _state.Org[eventActor.Org].Name;
                replacements[SenderCityValue] = _state.Ct[eventActor.Loc].Name;
            }
            LoadMessageText(
                _state.MessageTag,
                _state.MessageTemplate,
                _state.TheCrime,
                eventNo >= 0 ? _state.Ev[eventNo].Synch : eventNo);
            Text.ReadTextWithVars(
                _state.TextFileName,
                _state.MessageTag.Text,
                eventNo >= 0 ? EntriesBeforeEventText(_state.Ev, _state.NEVENT, eventNo, _behaviour) : 0);
        }

        /// <summary>
        /// Builds the efficiency report as stacked cards and returns the rating. Event cards come
        /// before the crime-stopped check because they set CrimeCarriedOut, and member cards set
        /// MastermindArrested. Stopping the crime adds 100 to both earned and possible. Each city
        /// bit set in Doubles adds 50 possible only, so a mask of 0b1010 counts 2 agents for 100.
        /// </summary>
        public int ShowEfficiencyReport()
        {
            var texts = _state.ReportTexts;
            Screens.DrawScreenFrame(texts[0], 14);
            var card = new ReportCard(8, 11);
            _world.Graphics.SetColorMaps(_state.ReportColorMap, _state.ReportColorMap);

            for (var member = 0; member < _state.NRoster; member++)
            {
                ShowMemberCard(card, member);
            }

            for (var item = 0; item < PlotObjects; item++)
            {
                if ((_state.ObjectsSeenMask & (1 << item)) != 0)
                {
                    ShowObjectCard(card, item);
                }
            }

            for (var entryNo = 0; entryNo < _state.NextSyn; entryNo++)
            {
                var syn = _state.Sn[entryNo];
                if (syn.Type == PlotEventRecord && _state.Ev[syn.Data].VP != 0)
                {
                    ShowEventCard(card, syn.Data);
                }
            }

            if ((_state.CaseFlags & CrimeCarriedOut) == 0)
            {
                Screens.DrawPanel(card.X, card.Y);
                Text.DrawTextCentered(texts[15], card.X + 151, card.Y + 2, CardBlack);
                Output.DrawTextFlag0(texts[16], card.X + 240, card.Y + 2, CardBlue);
                _state.EpEarned += 100;
                _state.EpPossible += 100;
                NextCard(card);
            }

            var doubles = 0;
            for (var city = 0; city < 16; city++)
            {
                if ((_state.Doubles & (1 << city)) != 0)
                {
                    doubles++;
                }
            }
            if (doubles != 0)
            {
                ShowDoubleAgentsCard(card, doubles);
            }
            return ShowRatingCard(card);
        }

        /// <summary>
        /// Position of the next card. NextCard moves it down 10 pixels to a new random x.
        /// </summary>
        sealed class ReportCard(int x, int y)
        {
            public int X { get; set; } = x;
            public int Y { get; set; } = y;
        }

        /// <summary>
        /// ShowText means the caller draws Txt and waits, Drawn means the page was drawn and the
        /// caller waits, and Skip means nothing was shown and there is no wait.
        /// </summary>
        enum LogPage
        {
            ShowText,
            Drawn,
            Skip,
        }

        /// <summary>
        /// Where RunStart begins: a freshly made agent, a finished case, straight to the apartment,
        /// or a run already handed to another part.
        /// </summary>
        enum Start
        {
            NewAgent,
            AfterCase,
            Apartment,
            HandedOff,
        }

        /// <summary>
        /// Picks a random x from Random(14) + 2, moves the card down 10 pixels and waits for a key.
        /// </summary>
        void NextCard(ReportCard card)
        {
            card.X = CaseSetup.Random(_state, 14) + 2;
            card.Y += 10;
            Screens.WaitForKey();
        }

        string ReportNumber(int value)
        {
            _state.DigitsReport.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return _state.DigitsReport.Text;
        }

        /// <summary>
        /// Draws one member card. The grade is 5 if arrested and 10 if turned; otherwise it is 1
        /// for a full identity, organisation and city, plus 1 for a photo. Earned is (rank + 3) ×
        /// grade and possible is 5 × rank + 15, so rank 2 gives possible 25, with 25 earned for an
        /// arrest and 50 for turning. Person 0 counts four times.
        /// </summary>
        void ShowMemberCard(ReportCard card, int memberNo)
        {
            var texts = _state.ReportTexts;
            var member = _state.Ac[memberNo];
            var text = _state.Txt;

            Screens.DrawPanel(card.X, card.Y);
            text.Text = member.Name;
            Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 2, CardBlack);

            var person = member.Who;
            var personRecord = _state.Ps[person];
            // The mastermind's face and identity are shown only once they are arrested or turned.
            if (!((CastPlacement)member.Status).HasFlag(CastPlacement.Mastermind)
                || personRecord.Alert == Arrested
                || personRecord.Alert == Turned)
            {
                Screens.DrawPortrait(personRecord.Face, card.X + 102, card.Y + 16);
                text.Text = "";
                AppendPersonName(
                    text,
                    _state.Ps,
                    _state.Org,
                    _state.Names,
                    person);
                text.Text += texts[1] + _state.RankNames[member.Rank];
                Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 72, CardBlack);
                text.Text = _state.Org[personRecord.Org].Name + texts[2] + _state.Ct[personRecord.Loc].Name;
                Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 80, CardBlack);
            }
            _world.Graphics.SetColorMaps(_state.ReportColorMap, _state.ReportColorMap);

            text.Text = texts[3];
            int grade = 0;
            if (personRecord.Alert == Arrested)
            {
                grade = 5;
                text.Text = texts[4];
                _state.CaseFlags++;
            }
            else if (personRecord.Alert == Turned)
            {
                grade = 10;
                text.Text = texts[5];
                _state.CaseFlags++;
            }
            else
            {
                if ((personRecord.Intel & (KnowsIdentity | KnowsOrganisation | KnowsCity)) == (KnowsIdentity | KnowsOrganisation | KnowsCity)) grade++;
                if ((personRecord.Intel & KnowsPhoto) != 0) grade++;
            }
            // Person 0 at grade 5 or more, that is arrested or turned, sets MastermindArrested.
            if (person == 0 && grade >= 5)
            {
                _state.CaseFlags |= MastermindArrested;
            }
            Output.DrawTextFlag0(text.Text, card.X + 24, card.Y + 2, CardRed);

            var earned = C16.Int((member.Rank + 3) * grade);
            var possible = C16.Int(5 * member.Rank + 15);
            if (person == 0)
            {
                earned = C16.Int(earned * 4);
                possible = C16.Int(possible * 4);
            }
            text.Text = texts[6] + ReportNumber(earned);
            text.Text += texts[7] + ReportNumber(possible);
            Output.DrawTextFlag0(text.Text, card.X + 244, card.Y + 2, CardBlue);
            _state.EpEarned += (short)earned;
            _state.EpPossible += (short)possible;
            NextCard(card);
        }

        /// <summary>
        /// Returns the highest VP of any event, or 0 when there are none.
        /// </summary>
        int BestEventPoints()
        {
            var best = 0;
            for (var eventNo = 0; eventNo < _state.NEVENT; eventNo++)
            {
                best = Math.Max(best, _state.Ev[eventNo].VP);
            }
            return best;
        }

        /// <summary>
        /// Each seen object adds 50 to possible, and 50 to earned when it was taken.
        /// </summary>
        void ShowObjectCard(ReportCard card, int item)
        {
            var texts = _state.ReportTexts;
            var text = _state.Txt;

            Screens.DrawPanel(card.X, card.Y);
            _state.EpPossible += 50;
            text.Text = _state.Mc[item].Name;
            Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 2, CardBlack);
            text.Text = texts[8];
            if ((_state.ObjectsTakenMask & (1 << item)) != 0)
            {
                Output.DrawTextFlag0(texts[9], card.X + BriefingBoxX, card.Y + 2, CardRed);
                text.Text = texts[10];
                _state.EpEarned += 50;
            }
            else
            {
                Output.DrawTextFlag0(texts[11], card.X + 24, card.Y + 2, CardRed);
            }
            text.Text += texts[12];
            Output.DrawTextFlag0(text.Text, card.X + 240, card.Y + 2, CardBlue);
            NextCard(card);
        }

        /// <summary>
        /// Draws one event card. 40 points per VP are added to possible only. VP 5 or more marks
        /// the crime carried out; under the option, the threshold drops to the best event VP when
        /// every event is worth less than 5. Status bit 8192 leaves out the actor's activity name.
        /// </summary>
        void ShowEventCard(ReportCard card, int eventNo)
        {
            var texts = _state.ReportTexts;
            var text = _state.Txt;
            var ev = _state.Ev[eventNo];

            Screens.DrawPanel(card.X, card.Y);
            if (ev.VP >= (_behaviour.FixCrimeEndingBelowFivePoints
                    ? Math.Min(5, BestEventPoints())
                    : 5))
            {
                _state.CaseFlags |= CrimeCarriedOut;
            }

            var points = C16.Int(40 * ev.VP);
            text.Text = ev.Name;
            if ((ev.Status & 8192) == 0)
            {
                text.Text += texts[13] + _state.Ac[ev.Act].Name;
            }
            Text.DrawTextCentered(text.Text, card.X + 151, card.Y + 2, CardBlack);
            text.Text = texts[14] + ReportNumber(points);
            Output.DrawTextFlag0(text.Text, card.X + 240, card.Y + 2, CardDarkRed);
            _state.EpPossible = (short)(_state.EpPossible + points);
            text.Text = "";
            ShowEventMessage(eventNo);
            Text.DrawWrappedText(32, card.X + BriefingBoxX, card.Y + 16, CardRed);
            NextCard(card);
        }

        void ShowDoubleAgentsCard(ReportCard card, int doubles)
        {
            var texts = _state.ReportTexts;
            var text = _state.Txt;
            Screens.DrawPanel(card.X, card.Y);
            text.Text = texts[17] + ReportNumber(doubles) + texts[18];
            Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 2, CardBlack);
            text.Text = texts[19];
            Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 10, CardBlack);
            text.Text = texts[20];
            Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 18, CardBlack);
            text.Text = texts[21] + ReportNumber(50 * doubles);
            Output.DrawTextFlag0(text.Text, card.X + 240, card.Y + 2, CardDarkRed);
            _state.EpPossible = (short)(_state.EpPossible + 50 * doubles);
            NextCard(card);
        }

        /// <summary>
        /// The rating is 25 × earned / (possible / 40) with integer division, and anything below 0
        /// becomes 0. For example, earned 300 of possible 400 gives 7500 / 10 = 750, and full marks
        /// give about 1000.
        /// </summary>
        int ShowRatingCard(ReportCard card)
        {
            var texts = _state.ReportTexts;
            var text = _state.Txt;
            Screens.DrawPanel(card.X, card.Y);
            var rating = C16.Div(C16.Int(25 * _state.EpEarned), C16.Div(_state.EpPossible, (short)40));
            if (rating < 0) rating = 0;
            Output.DrawTextFlag0(texts[22], card.X + 100, card.Y + 2, CardBlack);
            text.Text = texts[23] + ReportNumber(rating) + texts[24];
            Output.DrawTextFlag0(text.Text, card.X + 100, card.Y + 24, CardBlack);
            text.Text = texts[25] + ReportNumber(_state.EpEarned);
            text.Text += texts[26] + ReportNumber(_state.EpPossible);
            Output.DrawTextFlag0(text.Text, card.X + 240, card.Y + 2, CardBlue);
            Screens.WaitForKey();
            return rating;
        }

        /// <summary>
        /// Cell 5 is column 1, row 1, so its origin is (80, 52).
        /// </summary>
        static (int X, int Y) CellOrigin(int cell)
        {
            return (
                (int)C16.Int(cell % CellsPerRow * CellWidth),
                (int)C16.Int(cell / CellsPerRow * CellHeight));
        }

        /// <summary>
        /// Bit 0 of the look picks the male or female base, and the look's low two bits are added
        /// to it.
        /// </summary>
        static int ClothesOf(int look)
        {
            return ((look & 1) != 0 ? MaleClothes : FemaleClothes)
                + (look & 3);
        }

        /// <summary>
        /// Fills the cell's inside (colour 3 on CGA, 1 otherwise), then draws the face and clothes
        /// of the activity's person and the label.
        /// </summary>
        public void DrawRosterCell(int cell)
        {
            var (x, y) = CellOrigin(cell);
            _world.Graphics.FillRect(
                _state.Rp1,
                x + 1,
                y + 1,
                CellInsideWidth,
                CellInsideHeight,
                _state.CGA ? 3 : CellFrame);
            var look = _state.Ps[_state.Ac[cell].Who].Face;
            Screens.DrawFace(look, x + 45, y + 8);
            Output.DrawImage(_state.SpriteTable, ClothesOf(look), x + 35, y + 33);
            DrawRosterLabel(x, y, cell);
        }

        public void RedrawPersonCells(int person)
        {
            for (var cell = 0; cell < _state.NRoster; cell++)
            {
                if (_state.Ac[cell].Who == person)
                {
                    DrawRosterCell(cell);
                }
            }
        }

        /// <summary>
        /// Redraws the objects held by holder in each of their cells. It erases a 16 × 32 strip
        /// using the colour of the pixel just above it on page 0. It then copies each held object's
        /// 16-pixel icon from WorkPortX (column type × 16), the first at y + 35 and each next one
        /// 16 pixels higher.
        /// </summary>
        public void DrawHeldObjects(int holder)
        {
            if (holder == NoChoice)
            {
                return;
            }

            for (var cell = 0; cell < _state.NRoster; cell++)
            {
                if (_state.Ac[cell].Who != holder)
                {
                    continue;
                }

                var (x, y) = CellOrigin(cell);
                var ground = _world.Graphics.GetPixel(0, x + 1, y + 19 - 1);
                _world.Graphics.FillRect(_state.Rp1, x + 1, y + 19, IconSize, 32, ground);
                foreach (var slot in _state.Mc)
                {
                    if (slot.Who == holder)
                    {
                        _world.Graphics.CopyRect(
                            _state.WorkPortX,
                            (int)C16.Int(slot.Type * IconSize),
                            0,
                            IconSize,
                            IconSize,
                            _state.Rp1,
                            x + 1,
                            y + 35);
                        y = (int)C16.Int(y - IconSize);
                    }
                }
            }
        }

        /// <summary>
        /// Outside CGA, highlights a cell by recolouring its inside between colours 1 and 9.
        /// </summary>
        public void FrameRosterCell(int cell)
        {
            var (x, y) = CellOrigin(cell);
            if (!_state.CGA)
            {
                _world.Graphics.RecolorRect(
                    _state.Rp1,
                    x + 1,
                    y + 1,
                    CellInsideWidth,
                    CellInsideHeight,
                    CellFrame,
                    HighlightFrame);
            }
        }

        public void FramePersonCells(int person)
        {
            for (var cell = 0; cell < _state.NRoster; cell++)
            {
                if (_state.Ac[cell].Who == person)
                {
                    FrameRosterCell(cell);
                }
            }
        }

        /// <summary>
        /// Turns colours 2 to 15 to 0 in the picture band (from y + 9, 42 pixels high) of each of
        /// the person's cells, leaving colour 1.
        /// </summary>
        public void DarkenPersonCells(int person)
        {
            for (var cell = 0; cell < _state.NRoster; cell++)
            {
                if (_state.Ac[cell].Who != person)
                {
                    continue;
                }

                var (x, y) = CellOrigin(cell);
                for (var color = 1; color < PaletteSize; color++)
                {
                    if (color != 1)
                    {
                        _world.Graphics.RecolorRect(
                            _state.Rp1,
                            x + 1,
                            y + PictureTop,
                            CellInsideWidth,
                            PictureHeight,
                            color,
                            0);
                    }
                }
            }
        }

        /// <summary>
        /// Covers each of the person's cells with bars. Light borders go round a window from x + 24
        /// to x + 72, with eight vertical bars at x + 24 to x + 66, six pixels apart, each with a
        /// black line beside it. The label is then drawn again.
        /// </summary>
        public void DrawJailBars(int person)
        {
            for (var cell = 0; cell < _state.NRoster; cell++)
            {
                if (_state.Ac[cell].Who != person)
                {
                    continue;
                }

                var (x, y) = CellOrigin(cell);
                var graphics = _world.Graphics;
                graphics.FillRect(_state.Rp1, x, y, CellWidth, 11, BarLight);
                graphics.FillRect(
                    _state.Rp1,
                    x,
                    y + 10,
                    24,
                    PictureHeight,
                    BarLight);
                graphics.FillRect(
                    _state.Rp1,
                    x + 72,
                    y + 10,
                    8,
                    PictureHeight,
                    BarLight);
                graphics.FillRect(
                    _state.Rp1,
                    x,
                    y + 40,
                    CellWidth,
                    12,
                    BarLight);
                Output.DrawLine(
                    x + 24,
                    y + 39,
                    x + 72 - 1,
                    y + 39,
                    BarShade);
                for (var bar = 24; bar < 72; bar += 6)
                {
                    Output.DrawLine(
                        x + bar,
                        y + 11,
                        x + bar,
                        y + 39,
                        BarLight);
                    Output.DrawLine(
                        x + bar + 1,
                        y + 11,
                        x + bar + 1,
                        y + 39,
                        0);
                }
                DrawRosterLabel(x, y, cell);
            }
        }

        /// <summary>
        /// Splits the activity name at RosterLabelSeparator into two lines. CGA draws with DrawText
        /// and other modes with DrawTextFlag0. Txt is cut to the first part.
        /// </summary>
        public void DrawRosterLabel(int x, int y, int castMember)
        {
            var label = _state.Ac[castMember].Name;
            _state.Txt.Text = label;
            var split = label.IndexOf(_state.RosterLabelSeparator, StringComparison.Ordinal);
            Action<string, int, int, int> drawLine =
                _state.CGA ? Output.DrawText : Output.DrawTextFlag0;
            if (split < 0)
            {
                drawLine(label, x + 2, y + 2, LabelColour);
                return;
            }
            _state.Txt.Truncate(split);
            drawLine(label[..split], x + 2, y + 2, LabelColour);
            drawLine(
                label[(split + 1)..],
                x + 2,
                y + 2 + LabelLineHeight,
                LabelColour);
        }
    }
}
