/*
 * Runs one raid on a building, from set-up to hand-back. TacInit reads the shared campaign state
 * and derives the raid kind, difficulty and target. It then loads the picture sheets, generates
 * and furnishes the building, picks a password, lets the agent choose kit and an entry door, and
 * loops FrameStep until LevelDone is set. Each frame reads the agent's input and moves him, runs
 * the eight guard slots, erases and redraws the actors over a background page, advances grenades
 * and traps, and refreshes the clock, palette and status panel. Nearly all state sits in the
 * shared RaidState object, which GuardRules and BuildingRules also change, so the order of steps
 * inside a frame matters. Searches at terminals, photographs, safes and arrests feed the
 * campaign's dossiers through library helpers that are built on first use, and HandBack writes the
 * results back for the next module.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CovertAction.Core;
using CovertAction.Core.Graphics;
using CovertAction.Core.Raid;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Platform;
using CovertAction.Presentation;
using CovertAction.Presentation.Library;

namespace CovertAction.Presentation.Raid;

/// <summary>
/// The building raid: setting up the building and the agent's kit, the agent's and the guards' moves each frame, grenades and traps,
/// the searches and intelligence the building yields, and the hand-back of the results to the campaign.
/// </summary>
public sealed class BuildingRaid
{
    /// <summary>
    /// Actor picture numbers: each facing from 1 to 8 owns a run of 20 sprite handles, so a frame's
    /// handle is base + 20 * facing + frame - 20. Guards start 8 handles in and running pictures 9
    /// in. Handles from 160 up hold the hit puffs, the lying guards, the caught agent and the burst
    /// pictures that LoadSpritesPic cuts from the extra rows.
    /// </summary>
    private const int ActorPicture = 15;
    private const int ActorPictureOffset = 8;
    private const int PicturesPerFacing = 20;
    private const int GuardPictures = 8;
    private const int RunningPictures = 9;
    private const int FrameAiming = 4;
    private const int FrameShooting = 5;
    private const int FrameSneaking = 7;
    private const int PortraitStanding = 9;
    private const int HitPuff = 160;
    private const int GuardDownUp = 164;
    private const int GuardDown = 165;
    private const int PlayerCaught = 166;
    private const int PortraitMuzzle = 54;
    private const int PortraitY = 160;
    private const int PortraitStep = 24;
    private const int PortraitWidth = 25;
    private const int PortraitHeight = 40;
    private const int KevlarVest = 64;
    private const int MotionDetector = 128;
    /// <summary>
    /// Radar ranges, in the same pixel units as actor positions: with the motion detector a guard
    /// shows on the radar within 256, otherwise within 96.
    /// </summary>
    private const int DetectorRange = 256;
    private const int NearRange = 96;
    private const int SoundEmptyPistol = 5;
    private const int CellPixels = 16;
    private const int BurstSprite = 168;
    private const int FlashSprite = 160;
    private const int RoomPalette = 1;
    private const int NearFlashPalette = 2;
    private const int FarFlashPalette = 4;
    private const int SoundBlastHere = 7;
    private const int SoundBlastElsewhere = 8;
    private const int SoundThrow = 12;
    private const int SoundDoorOpens = 13;
    private const int SoundDoorCloses = 14;
    /// <summary>
    /// When bodies are found during an alert, Eseen is set straight to this value. CountDownAlert
    /// lowers Eseen by one a frame and sounds the siren while it is above 200, so the siren covers
    /// the first 40 frames of such an alert.
    /// </summary>
    private const int CrimeAlarm = 240;
    private const int GrenadeColour = 10;
    private const int RadarScale = 3;
    private const int RadarLeft = 180;
    private const int RadarTop = 100;
    /// <summary>
    /// Stun value of a dead guard. It is above OutStun, so the guard drops out of every present and
    /// awake count and is drawn lying down; EnterRoom clears his slot once the agent leaves the
    /// room.
    /// </summary>
    private const short Dead = 9999;
    private const int MinimumRooms = 12;
    private const int CellSize = 16;
    private const int CellPicture = 15;
    private const int GridLine = 1;
    private const int SpriteColumns = 20;
    private const int SpriteRows = 8;
    private const int ExtraRowAFirst = 160;
    private const int ExtraRowACount = 6;
    private const int ExtraRowAY = 129;
    private const int ExtraCell = 166;
    private const int ExtraCellX = 97;
    private const int ExtraRowBFirst = 168;
    private const int ExtraRowBCount = 8;
    private const int ExtraRowBY = 145;
    private const int PictureWallColour = 14;
    private const int CgaWallColour = 14;
    private const int WallColours = 3;
    private const short EscapeKit = 193;
    private const short JailbreakKit = 194;
    private const int SpecialRaidGrenades = 4;
    private const int DoorMarkY = 98;
    private const int DoorMarkScale = 3;
    private const int CgaDoorColour = 4;
    private const int DoorColour = 15;
    private const int DoorMenuX = 180;
    private const int DoorMenuY = 64;
    /// <summary>
    /// Cell values written straight into the cell map: a marker next to the start cell when the
    /// agent starts in the target room, and the alarm marker on an ambush's start cell.
    /// </summary>
    private const byte StartTile = 14;
    private const byte AlarmTile = 2;
    private const int JailbreakAlarm = 999;
    private const int AmbushAlarm = 240;
    private const int TerminalAlert = 240;
    private const int SearchTries = 3;
    private const int SearchLength = 15;
    private const int FirstSearchableOrg = 2;
    private const int PlotObjectCount = 4;
    private const int InputBoxDark = 8;
    private const int InputBoxField = 5;
    private const int InputBoxLight = 7;
    private const int InputBoxText = 2;
    private const int NoDataColor = 7;
    private const int TrapMenuX = 30;
    private const int TrapMenuY = 50;
    private const int SoundTrapLaid = 11;
    /// <summary>
    /// Stun thresholds for guards. Below 24 a guard is awake and counts toward the awake total.
    /// Above 32 he lies down and skips his turn. At 999 or more he no longer counts as present. Gas
    /// adds 2 a frame and recovery takes off 1.
    /// </summary>
    private const int AwakeStun = 24;
    private const int OutStun = 999;
    private const int LyingStun = 32;
    /// <summary>
    /// Tile flags that make a cell worth walking to for a guard who is not hunting.
    /// </summary>
    private const TileFlags WorthALook = TileFlags.Buggable | TileFlags.Photo | TileFlags.Door | TileFlags.Terminal;
    private const int NameKnown = 2;
    private const int OrgKnown = 4;
    private const int CityKnown = 8;
    private const int NewFacts = 16;
    private const int RevealableFacts = 1807;
    private const int DateKnown = 1;
    private const int PartyKnown = 2;
    private const int PartyOrgKnown = 4;
    private const int PartyCityKnown = 8;
    private const int AllMessageFacts = 15;
    private const int CodedMessage = 512;
    private const int MeetingNotes = 2048;
    private const int MessageKinds = 3840;
    private const int HasPartner = 4095;
    private const int AllCastClues = 31;
    private const int HintLink = 12;
    private const int MinutesPerDay = 1440;
    private const int NotYetActive = -1;
    private const int EvidenceTries = 9;
    private const int EvidenceFound = 999;
    private const int FragmentationGrenades = 8;
    private const int GasGrenades = 9;
    private const int StunGrenades = 10;
    private const int FloorPlan = 15;
    private const int MaxGrenades = 8;
    private const int CastMembers = 32767;
    private const int BuildingPicture = -2;
    private const int BalloonMinX = 31;
    private const int BalloonMinY = 49;
    private const int BalloonReachX = 146;
    private const int BalloonReachY = 102;
    private const int SpeechShadow = 3;
    private const int SpeechLetters = 5;
    private const int SpeechFrame = 15;
    private const int SpeechBackground = 11;
    private const int PicksAllowed = 5;
    private const int FirstItem = 1;
    private const int KitScreenColour = 5;
    private const int CursorFrom = 1;
    private const int CursorTo = 11;
    private const int PanelShift = 6;
    private const int SoundKitOpens = 39;
    private const int SoundKitCloses = 1;
    private const int CursorWait = 15;
    /// <summary>
    /// Kit amounts: 10 bugs, 8 grenades of a kind picked on its own, 2 of every kind from equipment
    /// bit 11, and 6 rounds with 3 spare clips.
    /// </summary>
    private const int BugBag = 10;
    private const int FullGrenades = 8;
    private const int SpareGrenadeCount = 2;
    private const int Rounds = 6;
    private const int SpareClips = 3;
    private const int ButtonA = 0;
    private const int ButtonB = 1;
    private const int KitPointed = 0;
    private const int TileInformation = 60;
    private const int TilePrisoner = 61;
    private const int TileFloorSafe = 28;
    private const int TileLockedCabinet = 29;
    private const int SafecrackingTools = 16;
    private const int RescueMode = 2;
    private const int ArrestAlert = 240;
    private const int SoundOpenDoor = 13;
    private const int SoundCloseDoor = 14;
    private const int SoundOpenPiece = 16;
    private const int SoundClosePiece = 17;
    private const int SoundCamera = 9;
    private const int NormalPalette = 0;
    private const int CameraFlashPalette = 1;
    private const int SafeSearch = 4;
    private const int RadarX = 180;
    private const int RadarY = 100;
    private const int RadarCell = 3;
    private const int RadarTilesY = 128;
    private const int Grey = 7;
    private const int Cyan = 3;
    private const int Magenta = 5;
    private const int LightBlue = 9;
    private const int SoundBugPlanted = 10;
    private const int Vest = 64;
    private const int ViewWidth = 172;
    private const int ViewHeight = 200;
    private const int ViewCentreX = 88;
    private const int ViewCentreY = 108;
    private const int FloorTileX = 0;
    private const int FloorTileY = 112;
    private const int OpenTileOffset = 16;
    private const int ViewBlue = 1;
    private const int ViewStripes = 5;
    private const int ViewEdge = 15;
    private const int RoomFrame = 11;
    private const int TitleFrame = 7;
    private const int TitleLetters = 15;
    private const int Walking = 1;
    private const int Uzi = 2;
    private const int ShotFlashPalette = 3;
    private const int AimIcon = 14;
    private const int AimIconColour = 1;
    private const int SoundPlayerHit = 3;
    private const int SoundGuardHit = 4;
    private const int SoundUziShot = 6;
    private const int SoundPlayerMissed = 33;
    private const int SoundGuardMissed = 34;
    private const int ScreenWidth = 320;
    private const int ScreenHeight = 200;
    private const int Blue = 1;
    private const int Green = 2;
    private const int Red = 12;
    private const int LightGreen = 10;
    private const int White = 15;
    private const int FilmLength = 36;
    private const sbyte EscapeCode = 7;
    private const sbyte JailbreakCode = 8;
    private const sbyte AmbushCode = 10;
    private const sbyte MenusPart = 17;
    private const sbyte LeaveGame = -1;
    /// <summary>
    /// Skills packs the kit quality into bits 0 and 1 and the game speed into bits 8 and 9.
    /// </summary>
    private const int KitQualityMask = 3;
    private const int GameSpeedShift = 8;
    private const int GameSpeedMask = 3;
    private const int EasiestRaid = 0;
    private const int HardestRaid = 4;
    private const int AlertPerLevel = 50;
    private const int MinutesPerHour = 60;
    private const int HoursPerDay = 24;
    private const int NightEnds = 8;
    private const int NightBegins = 20;
    private const int SlowWait = 6;
    private const int MediumWait = 4;
    private const int FastWait = 2;
    private const int SheetPage = 2;
    private const int BackdropPage = 1;
    private const int DriverWorkPage = 3;
    private const int BalloonWidth = 196;
    private const int BalloonHeight = 112;
    private const int BalloonPictureX = 200;
    private const int BalloonPictureWidth = 72;
    private const int BalloonPictureHeight = 61;
    private const int SoundStop = 0;
    private const int MenuFont = 1;
    private const int NoLocation = -1;
    private const int KeyEnter = 13;
    private const int KeyEscape = 27;
    private const int KeyBackspace = 8;
    private const int KeyLeft = 19200;
    private const int KeyRight = 19712;
    private const int KeyInsert = 20992;
    private const int KeyDelete = 21248;
    private const int InputFont = 1;
    private const int InputCell = 8;
    private const int ShortestPassword = 5;
    private const int LongestPassword = 9;
    private const int LongestWord = 32;
    private const int PasswordPlaces = 20000;
    private const int Standing = 0;
    private const int AtArrest = 2;
    private const int Frozen = 3;
    private const int Lunging = 4;
    private const int Camera = 4;
    private const int GasMask = 32;
    private const int ArrivalMode = 1;
    private const int LyingDown = 64;
    private const int KnockedOut = 256;
    private const int ClipBullets = 6;
    private const int KeySpace = 32;
    private const int KeyRun = 53;
    private const int KeyF1 = 15104;
    private const int KeyF2 = 15360;
    private const int KeyF3 = 15616;
    private const int KeyF4 = 15872;
    private const int KeyF5 = 16128;
    private const int KeyF6 = 16384;
    private const int KeyF7 = 16640;
    private const int KeyF8 = 16896;
    private const int KeyF9 = 17152;
    private const int KeyF10 = 17408;
    private const int KeySound = 7936;
    private const int KeyPause = 6400;
    private const int KeyQuit = 4096;
    private const int KeyJoystick = 9216;
    /// <summary>
    /// Grenade Time states. A positive value counts the flight steps left. TrapFired (-63) marks
    /// the frame that blasts; Blast then resets it to -16 or -8 and it counts up to zero. -9998 is
    /// a booby trap waiting for a guard, and TrapWaiting (-9999) is a remote trap waiting for F8.
    /// </summary>
    private const int TrapWaiting = -9999;
    private const int TrapFired = -63;
    private const int SoundPause = 37;
    private const int SoundResume = 38;
    private const int ContactRange = 10;
    private const int SoundFrame = 44;
    private const int SoundSiren = 18;
    private const int MusicQuiet = 1;
    private const int MusicAlarmed = 2;
    private const int MusicDisguised = 3;
    private const int MusicAlert = 4;
    private const int MusicAlertAlarmed = 5;
    /// <summary>
    /// Once Rtime passes 7500 it steps back by 256, so every test of its low bits, such as &amp; 31
    /// or &amp; 255, keeps the same rhythm across the wrap.
    /// </summary>
    private const int ClockWrap = 7500;
    private const int AlertPalette = 2;
    private const int StatusBarY = 160;
    private const int StatusBarWidth = 320;
    private const int StatusBarHeight = 40;
    private const int DisguiseColour = 13;
    private const int GasBlue = 9;
    private const int GasRed = 12;

    /// <summary>The order of the rooms' wall colours, by organisation.</summary>
    private static readonly int[] WallColourByOrganisation = [14, 11, 15];

    /// <summary>
    /// The same state object is handed to GuardRules, BuildingRules and the library helpers, so
    /// changes they make are seen here at once.
    /// </summary>
    private RaidState _raid;
    /// <summary>
    /// Campaign values are read from here at the start, and HandBack writes the results back into
    /// it.
    /// </summary>
    private SharedState _shared;
    private Boundaries _world;
    private OriginalBehaviour _behaviour;

    /// <summary>
    /// Library helpers are built by the properties below on first use, each from Output, Input and
    /// the same state objects.
    /// </summary>
    private LibraryMenus? _menus;
    private LibraryText? _text;
    private LibraryScreens? _screens;
    private LibraryDossiers? _dossiers;
    private LibraryPictures? _pictures;
    private LibraryHandOff? _handOff;

    /// <summary>
    /// Redraws the agent's room for one frame. It first pastes the background back over every
    /// sprite and over the muzzle flash drawn last frame, then draws the actors, radar dots, hit
    /// animations and moving grenades, and finally fires the shot whose muzzle ShootingFrame placed
    /// during this frame.
    /// </summary>
    public void DrawActors()
    {
        // An X of -1 marks an actor that was not drawn last frame, so there is nothing to erase.
        for (int i = 0; i < 9; i++)
        {
            if (_raid.ActorSpriteX[i] != -1)
            {
                RestoreBackground(_raid.ActorSpriteX[i], _raid.ActorSpriteY[i], ActorPicture);
            }
        }

        if (_raid.MuzzleOn)
        {
            RestoreBackground(_raid.MuzzleX, _raid.MuzzleY, ActorPicture);
        }

        // Cleared before drawing so that at most one actor can claim the muzzle in ShootingFrame
        // this frame.
        _raid.MuzzleOn = false;
        // The guards are drawn from the highest id down; the player comes first (id 9) and again last (id 0).
        for (int id = 9; id >= 0; id--)
        {
            // id 9 is the agent's slot 0 again; this first pass draws a plain picture of him
            // underneath the guards.
            int actor = id == 9 ? 0 : id;
            BadGuy me = _raid.Bg[actor];
            if (me.Room != _raid.InRoom || (me.Status & ActorFlags.Active) == 0)
            {
                // Actors outside the agent's room, or inactive ones, get -1 so the next erase pass
                // skips them.
                _raid.ActorSpriteX[actor] = -1; continue;
            }

            Room room = _raid.Rm[_raid.InRoom];
            // World position to screen: subtract the room's top-left cell times 16, add the view
            // offset set by DrawRoomView, and take off 8 to centre the sprite. For a room at X 10,
            // a position of 200 and BaseX 40, this gives 200 - 160 + 40 - 8 = 72.
            _raid.ActorSpriteX[actor] = C16.Int(me.Px - (room.X << 4) + _raid.BaseX - CellPixels / 2);
            _raid.ActorSpriteY[actor] = C16.Int(me.Py - (room.Y << 4) + _raid.BaseY - CellPixels / 2);
            short spriteX = _raid.ActorSpriteX[actor];
            short spriteY = _raid.ActorSpriteY[actor];
            if (id == 9)
            {
                // The first pass draws the agent only when he is not firing, not caught and not
                // throwing; in every case the last pass draws him again with the portrait.
                if (me.Fire == 0 && WoundsAllowed() >= _raid.Wounds && _raid.ThrowTimer == 0)
                {
                    // Facings run from 1 to 8, so facing 1 uses pictures base + frame and facing 8
                    // uses base + 140 + frame.
                    int frame = PlayerPictureBase() + PicturesPerFacing * me.Dir + StandingFrame(me) - PicturesPerFacing;
                    DrawSprite(frame, spriteX, spriteY);
                }
            }
            else
            {
                // A firing actor takes its picture from ShootingFrame, which also counts its Fire
                // timer down and may place the muzzle flash.
                int frame = me.Fire == 0 ? StandingFrame(me) : ShootingFrame(actor, me, spriteX, spriteY);
                if (actor == 0)
                {
                    frame = DrawPortrait(frame);
                }

                // Caught means more wounds than WoundsAllowed gives, for example 2 wounds without
                // the vest.
                if (actor == 0 && WoundsAllowed() < _raid.Wounds)
                {
                    DrawSprite(PlayerCaught, spriteX, spriteY);
                }
                else if (actor != 0 && me.Stun > LyingStun)
                {
                    // A guard whose stun is above LyingStun is drawn lying down; the picture
                    // depends on whether his facing's vertical step is -1.
                    DrawSprite(_raid.Move8Y[me.Dir] == -1 ? GuardDownUp : GuardDown, spriteX, spriteY);
                }
                else if ((me.Status & ActorFlags.Alert) == 0)
                {
                    int pictureBase = actor != 0 ? GuardPictures : PlayerPictureBase();
                    int actorFrame = PicturesPerFacing * me.Dir + frame - PicturesPerFacing;
                    DrawSprite(pictureBase + actorFrame, spriteX, spriteY);
                }
            }
        }

        // Hit puffs and bursts are drawn after all the actors. UpdateProjectiles(1) is the only
        // call that advances bursts.
        DrawRadarDots();
        ShowHits();
        UpdateProjectiles(1);
        // A muzzle placed by ShootingFrame during this frame fires now, after the actors are
        // drawn, through AimAndFire with fire set.
        if (_raid.MuzzleOn)
        {
            AimAndFire(_raid.MuzzleActor, 1);
        }
    }

    /// <summary>
    /// Erases a size-by-size square by copying it from the background page RpBack onto the visible
    /// page Rp1. This relies on DrawRoomView and RedrawCell keeping RpBack equal to the room
    /// without actors.
    /// </summary>
    private void RestoreBackground(int x, int y, int size)
    {
        _world.Graphics.CopyRect(_raid.RpBack, x, y, size, size, _raid.Rp1, x, y);
    }

    /// <summary>How many wounds the agent survives: three with the kevlar vest, one without.</summary>
    private int WoundsAllowed() => (_raid.Equip & KevlarVest) == 0 ? 1 : 3;

    /// <summary>
    /// While running, odd values of SneakSteps switch to the running pictures 9 handles further on,
    /// so the two sets alternate from step to step.
    /// </summary>
    private int PlayerPictureBase() => (_raid.Running && (_raid.SneakSteps & 1) != 0) ? RunningPictures : 0;

    /// <summary>
    /// Picks a non-firing picture: the actor's walking pose, replaced by the aiming frame while
    /// Sighting is set, and by the crouched frame when Sneak is set. The crouched frame wins over
    /// aiming.
    /// </summary>
    private static int StandingFrame(BadGuy actor)
    {
        int frame = actor.Pose;
        if (actor.Sighting != 0)
        {
            frame = FrameAiming;
        }

        if ((actor.Status & ActorFlags.Sneak) != 0)
        {
            frame = FrameSneaking;
        }

        return frame;
    }

    /// <summary>
    /// Plays the firing sequence from the actor's Fire counter, which FacePlayer and ActOnKey raise
    /// by 4. Traced from 4: shooting at 4, aiming at 3, aiming at 2, and the muzzle appears as Fire
    /// drops from 2 to 1; at 1 the last frame is shooting.
    /// </summary>
    private int ShootingFrame(int c, BadGuy actor, int x, int y)
    {
        if (c == 0)
        {
            // Firing resets the agent's running step count, so PlayerPictureBase returns to the
            // normal pictures.
            _raid.SneakSteps = 0;
        }

        int frame = ((actor.Fire & 2) == 2) ? FrameAiming : FrameShooting;
        actor.Fire--;
        // Only the step where Fire drops to a value whose low two bits are 01 fires; the other
        // steps only show a frame.
        if ((actor.Fire & 3) != 1)
        {
            return frame;
        }

        // Only one muzzle flash exists at a time. An actor that has just been hit, or is stunned
        // to 99 or more, holds his shot; undoing the decrement makes him try again at the same
        // point next frame.
        if (_raid.MuzzleOn || (actor.Status & ActorFlags.Hit) != 0 || actor.Stun >= 99)
        {
            actor.Fire++;
            return frame;
        }

        _raid.MuzzleActor = (short)c;
        _raid.MuzzleOn = true;
        // The flash sits 6 steps ahead of the sprite along the actor's facing.
        _raid.MuzzleX = C16.Int(6 * _raid.Move8X[actor.Dir] + x);
        _raid.MuzzleY = C16.Int(6 * _raid.Move8Y[actor.Dir] + y);
        if (_raid.MuzzleActor != 0 || _raid.Bullets != 0)
        {
            // The flash picture for facing d is handle 20 * d - 6, for example 14 for facing 1. An
            // empty pistol shows no flash and only clicks.
            DrawSprite(PicturesPerFacing * actor.Dir - 6, _raid.MuzzleX, _raid.MuzzleY);
        }

        if (_raid.MuzzleActor == 0 && _raid.Bullets == 0)
        {
            DoSound(SoundEmptyPistol);
        }

        return frame;
    }

    /// <summary>
    /// Copies the agent's 25 by 40 portrait to the top left of the view from the RpGuys strip at y
    /// 160, where portrait n sits at x 24 * n. Returns the frame the agent's own sprite should use.
    /// </summary>
    private int DrawPortrait(int frame)
    {
        IGraphicsDriver graphics = _world.Graphics;
        if (_raid.ThrowTimer == 0)
        {
            // Standing still on frame 0 shows portrait 9; running adds 1 on odd steps.
            int step = (_raid.PlayerMoving || frame != 0) ? frame : PortraitStanding;
            step += (_raid.Running && (_raid.SneakSteps & 1) != 0) ? 1 : 0;
            graphics.CopyRect(_raid.RpGuys, PortraitStep * step, PortraitY, PortraitWidth, PortraitHeight, _raid.Rp1, 0, 0);
        }
        else
        {
            // A throw shows portraits 10, 11 and 12 as ThrowTimer runs 3, 2, 1, and returns sprite
            // frames 17, 18 and 19 for those same frames.
            graphics.CopyRect(_raid.RpGuys, (13 - _raid.ThrowTimer) * PortraitStep, PortraitY, PortraitWidth, PortraitHeight, _raid.Rp1, 0, 0);
            _raid.ThrowTimer--;
            frame = 19 - _raid.ThrowTimer;
            _raid.SneakSteps = 0;
        }

        // With fire clear, this only shows the chance of hitting the nearest guard in sight.
        AimAndFire(0, 0);
        short stun = _raid.Bg[0].Stun;
        // While knocked down or lunging the portrait is covered from its feet up.
        if (stun >= 66 || (_raid.LungeTimer != 0 && _raid.LungeTimer < 6))
        {
            // The covered height is (stun - 64) / 2 lines, kept between the lunge timer and 38. A
            // stun of 80 covers 8 lines up from the portrait's foot.
            int overStun = GameLibrary.Clamp((stun - 64) / 2, _raid.LungeTimer, 38);
            graphics.FillRect(_raid.Rp1, 1, 39 - overStun, 23, overStun, 7);
        }

        // The portrait's own muzzle flash appears only when the agent's shot has a bullet behind
        // it.
        if (_raid.MuzzleOn && _raid.MuzzleActor == 0 && _raid.Bullets != 0)
        {
            DrawSprite(PortraitMuzzle, 10, 1);
        }

        return frame;
    }

    /// <summary>
    /// Moves each present actor's 2 by 2 radar dot. The old dot is erased from the background page,
    /// then the position is scaled by 3/16 so that each 16-pixel cell becomes the 3-pixel cell
    /// DrawRadarCell uses. For example, 328 becomes 61 + 180 = 241.
    /// </summary>
    private void DrawRadarDots()
    {
        for (int id = 8; id >= 0; id--)
        {
            BadGuy me = _raid.Bg[id];
            // Actors stunned to OutStun or more keep no dot; MarkGuardDead has already erased it.
            if ((me.Status & ActorFlags.Active) != 0 && me.Stun < OutStun)
            {
                RestoreBackground(_raid.ActorRadarX[id], _raid.ActorRadarY[id], 2);
                _raid.ActorRadarX[id] = C16.Int(C16.Div(C16.Int(RadarScale * me.Px), 16) + RadarLeft);
                _raid.ActorRadarY[id] = C16.Int(C16.Div(C16.Int(RadarScale * me.Py), 16) + RadarTop);
                int radarX = _raid.ActorRadarX[id];
                int radarY = _raid.ActorRadarY[id];
                if (id != 0)
                {
                    int distance = BuildingRules.ApproxDistance(me.Px - _raid.Px, me.Py - _raid.Py);
                    // A guard shows on the radar when he is within detector range of the agent, in
                    // a bugged room, or on a jailbreak. He shows only while his Alert flag is
                    // clear, unless the raid difficulty is 0.
                    if ((((_raid.Equip & MotionDetector) != 0 ? DetectorRange : NearRange) > distance ||
                        (_raid.Rm[me.Room].Status & RoomStatus.Bugged) != 0 || _raid.GameMode == 2) &&
                        ((me.Status & ActorFlags.Alert) == 0 || _raid.Diff == 0))
                    {
                        // On CGA, odd frames draw the dot in colour 0, so guards blink.
                        bool flicker = _raid.CGA && (_raid.Rtime & 1) != 0;
                        Output.FillRectCorners(radarX, radarY, radarX + 1, radarY + 1, flicker ? 0 : _raid.BuildingColor);
                    }
                }
                else if ((_raid.Rtime & 1) != 0)
                {
                    Output.FillRectCorners(radarX, radarY, radarX + 1, radarY + 1, 0);
                }
            }
        }
    }

    /// <summary>
    /// Plays the hit animation for each actor in the room whose Hit flag Shoot has set: four puff
    /// pictures two vertical syncs apart, each with the actor redrawn on top. After that a guard
    /// dies and the agent takes a wound.
    /// </summary>
    private void ShowHits()
    {
        for (int id = 8; id >= 0; id--)
        {
            BadGuy me = _raid.Bg[id];
            if (me.Room == _raid.InRoom && (me.Status & ActorFlags.Active) != 0 && (me.Status & ActorFlags.Hit) != 0)
            {
                me.Status &= ~ActorFlags.Hit;
                int frame;
                if (me.Fire == 0)
                {
                    frame = me.Pose;
                    if ((me.Status & ActorFlags.Sneak) != 0)
                    {
                        me.Pose = FrameSneaking;
                    }
                }
                else
                {
                    // Fire + 1 is used because ShootingFrame has already counted Fire down this
                    // frame; this picks the same aiming or shooting picture it drew.
                    frame = ((me.Fire + 1 & 2) == 2) ? FrameAiming : FrameShooting;
                }

                int spriteX = _raid.ActorSpriteX[id];
                int spriteY = _raid.ActorSpriteY[id];
                for (int i = 0; i < 4; i++)
                {
                    RestoreBackground(spriteX, spriteY, ActorPicture);
                    DrawSprite(i + HitPuff, spriteX, spriteY);
                    // Guard pictures start 8 handles in; the agent uses the plain set.
                    DrawSprite(((id != 0) ? ActorPictureOffset : 0) + PicturesPerFacing * me.Dir + frame - PicturesPerFacing,
                        spriteX, spriteY);
                    Output.WaitVsync(2);
                }

                if (id != 0)
                {
                    MarkGuardDead(id);
                    // Set to zero rather than -1, so the next erase pass still wipes the square
                    // where the guard stood.
                    _raid.ActorSpriteX[id] = _raid.ActorSpriteY[id] = 0;
                }
                else
                {
                    // Wounds drive both the caught test in DrawActors and the end of the raid in
                    // UpdatePlayer, and the panel shows one icon per wound.
                    _raid.Wounds++;
                    DrawStatusPanel();
                }
            }
        }
    }

    /// <summary>
    /// Draws one cell of the current room from the sprite sheet and copies it to the background
    /// page too. A cell value holds the piece type in its low 6 bits and the open state in bit 128,
    /// whose pictures sit 16 rows lower; 255 marks an empty cell.
    /// </summary>
    public void RedrawCell(int x, int y)
    {
        int at = RaidState.Cell(x, y);
        byte tile = _raid.CellMap[at];
        if (tile != 255 && _raid.RoomAtCell[at] == _raid.InRoom)
        {
            ObjectType piece = _raid.TileType(tile & 63);
            short spriteY = C16.Int(piece.SpriteY + ((tile & 128) != 0 ? CellPixels : 0));
            Room room = _raid.Rm[_raid.InRoom];
            short spriteX = C16.Int(((x - room.X) << 4) + _raid.BaseX);
            short screenY = C16.Int(((y - room.Y) << 4) + _raid.BaseY);
            _world.Graphics.CopyRect(_raid.RpSprite, piece.SpriteX, spriteY, 16, 16, _raid.Rp1, spriteX, screenY);
            // The cell goes onto the background as well, so later restores find it as it is now.
            _world.Graphics.CopyRect(_raid.Rp1, spriteX, screenY, 16, 16, _raid.RpBack, spriteX, screenY);
        }

        // The door part runs even when the cell is outside the agent's room, so a guard opening a
        // door elsewhere still updates its other half.
        if ((TileBits(tile & 63) & TileFlags.Door) == 0)
        {
            return;
        }

        // A door's other half, in the cell it faces, opens and closes with it.
        int d = tile & 3;
        // The door's low two bits pick one of four neighbour steps. Only the open bit of the other
        // half is replaced; its other bits are kept.
        int at2 = RaidState.Cell(_raid.Mve4X[d] + x, _raid.Mve4Y[d] + y);
        _raid.CellMap[at2] = (byte)((_raid.CellMap[at2] & ~128) + (_raid.CellMap[at] & 128));
        if (_raid.RoomAtCell[at2] == _raid.InRoom)
        {
            // The other half is sounded and redrawn only when it is in view.
            DoSound((_raid.CellMap[at2] & 128) != 0 ? SoundDoorOpens : SoundDoorCloses);
            RedrawCell(_raid.Mve4X[d] + x, _raid.Mve4Y[d] + y);
        }
    }

    private TileFlags TileBits(int tile) => _raid.TileType(tile).Bits;

    /// <summary>
    /// Advances every live grenade slot. A Type of -1 marks a free slot. Bits 0 to 6 give the kind
    /// (0 fragmentation, 1 gas, 2 stun, the same order as the Grenades counts), and bit 128 marks a
    /// guard's throw. PlayFrames calls this with bursts 0 between frames and DrawActors calls it
    /// with 1, so flights move twice a frame and bursts once.
    /// </summary>
    public void UpdateProjectiles(int bursts)
    {
        foreach (var grenade in _raid.Gr)
        {
            if (grenade.Type == -1)
            {
                continue;
            }

            Room room = _raid.Rm[_raid.InRoom];
            short screenX = C16.Int(grenade.Px - (room.X << 4) + _raid.BaseX);
            short screenY = C16.Int(grenade.Py - (room.Y << 4) + _raid.BaseY);
            int kind = grenade.Type & 127;
            int roomAt = _raid.RoomAtCell[RaidState.Cell(grenade.Px / 16, grenade.Py / 16)];
            // Waiting traps, whose Time is below TrapFired, are never drawn in the view;
            // DrawMinimap crosses them out instead.
            bool visible = roomAt == _raid.InRoom && !(grenade.Time < TrapFired);
            // While the agent's throw animation runs, his own grenades stay hidden.
            if (_raid.ThrowTimer != 0 && (grenade.Type & 128) == 0)
            {
                visible = false;
            }

            // Both waiting-trap values are left out here. A stun grenade thrown by the agent (Type
            // exactly 2) repeats its burst frames until its slot is freed, so its whole burst
            // plays within one call.
            if (grenade.Time < 0 && grenade.Time > -9998 && bursts != 0)
            {
                do
                {
                    BurstFrame(grenade, kind, roomAt, visible, screenX, screenY);
                } while (grenade.Type == 2 && grenade.Time > TrapFired);
            }

            // Fly turns a landing into TrapFired, and the next burst call sets it off.
            if (grenade.Time > 0)
            {
                Fly(grenade, roomAt, visible, screenX, screenY);
            }
        }
    }

    /// <summary>
    /// Draws one burst frame and advances the count. The burst cycles 8 pictures from handle 168,
    /// and fragmentation adds 4 flash pictures from 160. A fragmentation grenade going off at -63
    /// is reset to -8 by Blast and reaches 0 after 8 calls; a gas grenade takes 16 calls.
    /// </summary>
    private void BurstFrame(Grenade grenade, int kind, int blastRoom, bool visible, int screenX, int screenY)
    {
        if (visible)
        {
            DrawSprite((grenade.Time & 7) + BurstSprite, screenX - CellPixels / 2, screenY - CellPixels / 2);
            if (kind == 0)
            {
                DrawSprite((grenade.Time & 3) + FlashSprite, screenX - CellPixels / 2, screenY - CellPixels / 2);
            }

            // Stun bursts flash on every frame; other kinds flash only on the frame they go off.
            if (kind == 2 || grenade.Time == TrapFired)
            {
                FlashPalette(NearFlashPalette);
            }
        }

        if (grenade.Time == TrapFired)
        {
            Blast(grenade, kind, blastRoom);
        }

        if (++grenade.Time == 0)
        {
            if (visible)
            {
                _world.Graphics.CopyRect(_raid.RpBack, screenX - CellPixels / 2, screenY - CellPixels / 2,
                    CellPixels - 1, CellPixels - 1, _raid.Rp1, screenX - CellPixels / 2, screenY - CellPixels / 2);
            }

            // When a gas burst ends, its room becomes gassed; FrameStep clears gas from one random
            // room every 32 frames.
            if (kind == 1)
            {
                _raid.Rm[blastRoom].Status |= RoomStatus.Gas;
                DrawMinimap(RadarLeft, RadarTop);
            }

            grenade.Type = -1;
        }
    }

    /// <summary>
    /// Switches to the flash palette and straight back to the room palette. PaletteDirty makes
    /// FrameStep set the normal palette at the end of the frame.
    /// </summary>
    private void FlashPalette(int flash)
    {
        SetPalette(flash);
        SetPalette(RoomPalette);
        _raid.PaletteDirty = true;
    }

    /// <summary>
    /// Applies a grenade's effect once, on the frame it goes off, to every active actor in the
    /// blast room.
    /// </summary>
    private void Blast(Grenade grenade, int kind, int blastRoom)
    {
        grenade.Time = (short)(grenade.Type == 1 ? -16 : -8);
        DrawMinimap(RadarLeft, RadarTop);
        if (kind != 1)
        {
            DoSound(blastRoom == _raid.InRoom ? SoundBlastHere : SoundBlastElsewhere);
        }

        // Gas makes no blast sound and raises no alarm; grenades thrown by guards (bit 128) raise
        // no alarm either.
        if (kind != 1 && (grenade.Type & 128) == 0)
        {
            GuardRules.RaiseAlert(_raid, blastRoom, CrimeAlarm);
            _raid.Alarm++;
        }

        if (blastRoom != _raid.InRoom)
        {
            FlashPalette(FarFlashPalette);
        }

        for (int id = 0; id < 9; id++)
        {
            BadGuy me = _raid.Bg[id];
            if (me.Room == blastRoom && (me.Status & ActorFlags.Active) != 0)
            {
                int distance = BuildingRules.ApproxDistance(me.Px - grenade.Px, me.Py - grenade.Py);
                // Guards count as farther away the harder the raid, the agent as nearer.
                distance = id != 0
                    ? C16.Div(C16.Int(distance * (_raid.Diff + 2)), 4)
                    : C16.Div(C16.Int(distance * 4), C16.Int(_raid.Diff + 2));
                // The divisor shrinks the blast's reach. It is 1, plus 1 when crouched, plus 2
                // minus the walls LineBlockedCount finds between grenade and actor. A standing
                // actor with a clear line gets 3, so fragmentation hits under a distance of 40 / 3
                // = 13; crouched, it is 4 and the reach is 10.
                int divisor = (me.Status & ActorFlags.Sneak) != 0 ? 2 : 1;
                divisor += 2 - GuardRules.LineBlockedCount(_raid, (int)grenade.Px, (int)grenade.Py, (int)me.Px, (int)me.Py);
                if (kind == 0 && 40 / divisor > distance)
                {
                    if (id != 0)
                    {
                        MarkGuardDead(id);
                    }
                    else
                    {
                        _raid.Wounds++;
                        DrawStatusPanel();
                    }
                }

                if (kind == 2)
                {
                    // A stun burst raises the stun to at least (160 - distance) / divisor, up to
                    // OutStun. At distance 40 with divisor 3 that is 40, which is above LyingStun,
                    // so a guard lies down.
                    me.Stun = (short)GameLibrary.Clamp(me.Stun, C16.Div(C16.Int(160 - distance), (short)divisor), OutStun);
                }
            }
        }
    }

    /// <summary>
    /// Moves a flying grenade one step along its direction and redraws its one-pixel dot in the
    /// view and on the radar. A step into another room, other than through an open door, pulls it
    /// back two steps from where it was and sets Time to 1, so it lands and goes off in this same
    /// call.
    /// </summary>
    private void Fly(Grenade grenade, int flightRoom, bool visible, int screenX, int screenY)
    {
        if (visible)
        {
            _world.Graphics.CopyRect(_raid.RpBack, screenX, screenY, 1, 1, _raid.Rp1, screenX, screenY);
        }

        var (radarX, radarY) = RadarDot(grenade);
        _world.Graphics.CopyRect(_raid.RpBack, radarX, radarY, 1, 1, _raid.Rp1, radarX, radarY);
        short stepX = C16.Int(_raid.MoveX[grenade.Dir] + grenade.Px);
        short stepY = C16.Int(_raid.MoveY[grenade.Dir] + grenade.Py);
        int cell = RaidState.Cell(stepX / 16, stepY / 16);
        byte tile = _raid.CellMap[cell];
        // An open door cell lets a grenade pass into the next room.
        bool passable = (tile & 128) != 0 && (TileBits(tile & 63) & TileFlags.Door) != 0;
        if (_raid.RoomAtCell[cell] != flightRoom && !passable)
        {
            grenade.Time = 1;
            grenade.Px = C16.Int(grenade.Px - (_raid.MoveX[grenade.Dir] << 1));
            grenade.Py = C16.Int(grenade.Py - (_raid.MoveY[grenade.Dir] << 1));
        }
        else
        {
            grenade.Px = stepX;
            grenade.Py = stepY;
        }

        if (visible)
        {
            Room room = _raid.Rm[_raid.InRoom];
            PlotPoint(C16.Int(grenade.Px - (room.X << 4) + _raid.BaseX),
                C16.Int(grenade.Py - (room.Y << 4) + _raid.BaseY), GrenadeColour);
        }

        (radarX, radarY) = RadarDot(grenade);
        PlotPoint(radarX, radarY, GrenadeColour);
        // Time started at 10 times the throw power, so a power 3 throw flies 30 steps before it
        // goes off.
        if (--grenade.Time == 0)
        {
            grenade.Time = TrapFired;
        }
    }

    /// <summary>
    /// Uses the same 3/16 radar scale as the actors' dots.
    /// </summary>
    private static (int X, int Y) RadarDot(Grenade grenade) => (C16.Int(C16.Div(C16.Int(RadarScale * grenade.Px), 16) + RadarLeft),
        C16.Int(C16.Div(C16.Int(RadarScale * grenade.Py), 16) + RadarTop));

    /// <summary>What the raid does at each way out.</summary>
    /// <param name="toDos">Whether the program is being left altogether.</param>
    public void ExitCleanup(bool toDos)
    {
        _world.Input.SetNumLock(false);
        if (toDos)
        {
            _shared.NextModule = -1;
        }
    }

    /// <summary>
    /// Only Output and Input are built here; the other library helpers are made later from them.
    /// </summary>
    public BuildingRaid(RaidState state, SharedState shared, Boundaries world, OriginalBehaviour behaviour)
    {
        _raid = state;
        _shared = shared;
        _world = world;
        _behaviour = behaviour;
        Output = new LibraryOutput(_raid, _world);
        Input = new LibraryInput(_raid, _world);
    }

    public LibraryOutput Output { get; }

    public LibraryInput Input { get; }

    /// <summary>
    /// Text, Screens, Menus, Dossiers, Pictures and HandOff are each created on first use and then
    /// kept.
    /// </summary>
    public LibraryText Text => _text ??= new LibraryText(_raid, _raid, _world, Output, _raid.Random, _behaviour);

    public LibraryScreens Screens => _screens ??= new LibraryScreens(_raid, _raid, _world, Output, Input, Text, ReadKey);

    /// <summary>
    /// Menus receives this class's DoSound and ReadKey, so its menus play sound only with the Sound
    /// option on and read keys folded the same way as the raid does.
    /// </summary>
    public LibraryMenus Menus => _menus ??= new LibraryMenus(_raid, _shared, _world, Output, Input, DoSound, ReadKey, null, null, null);

    /// <summary>
    /// A one-pixel line draws a single point.
    /// </summary>
    public void PlotPoint(int x, int y, int color)
    {
        Output.DrawLine(x, y, x, y, color);
    }

    /// <summary>
    /// Takes a guard out. It erases his radar dot and counts a body here, and marks his room as
    /// holding bodies for EnterRoom and UpdateGuard. It adds one to Alarm, which HandBack and
    /// ChooseDestination read, and sets his stun to Dead.
    /// </summary>
    public void MarkGuardDead(int guard)
    {
        BadGuy defeated = _raid.Bg[guard];
        short deadX = C16.Int(C16.Div(C16.Int(RadarScale * defeated.Px), 16) + RadarLeft);
        short deadY = C16.Int(C16.Div(C16.Int(RadarScale * defeated.Py), 16) + RadarTop);
        _world.Graphics.CopyRect(_raid.RpBack, deadX, deadY, 2, 2, _raid.Rp1, deadX, deadY);
        _raid.BodiesHere++;
        _raid.Rm[defeated.Room].Status |= RoomStatus.Bodies;
        _raid.Alarm++;
        defeated.Stun = Dead;
    }

    /// <summary>
    /// Builds the building into the raid state. Normal raids retry the walls until the rooms label
    /// and connect, and retry the whole plan until at least 12 rooms survive pruning. The ambush
    /// takes the bare grid with room 1 as both target and guard room. Every room is then furnished,
    /// the border cells are emptied, and the generator is reseeded from the timer.
    /// </summary>
    public void GenerateBuilding()
    {
        do
        {
            foreach (Room room in _raid.Rm)
            {
                // Room flags from a failed attempt must not carry over.
                room.Status = 0;
            }

            _raid.Nroom = 0;

            if (_raid.GameMode == 3)
            {
                BuildingRules.InitBuildingGrid(_raid);
                BuildingRules.LabelRooms(_raid);
                _raid.MacGuff = 1;
                _raid.Guard = 1;
                break;
            }

            do
            {
                // If LabelRooms or ConnectRooms fails, the grid is rebuilt from scratch.
                BuildingRules.InitBuildingGrid(_raid);
                if (_raid.GameMode != 3)
                {
                    BuildingRules.AddWallSegments(_raid);
                }
            } while (!BuildingRules.LabelRooms(_raid) || !BuildingRules.ConnectRooms(_raid, _behaviour));
        } while (_raid.Nroom - BuildingRules.PruneRooms(_raid) < MinimumRooms);

        for (int room = 1; room <= _raid.Nroom; room++)
        {
            BuildingRules.FurnishRoom(_raid, room, _behaviour);
        }

        // Border cells of the 40 by 32 grid are emptied unless their value is 8 to 11, the values
        // that mask to 8 under 252.
        for (int c = 0; c < 39; c++)
        {
            ClearBorderCell(c, 0);
            ClearBorderCell(c, 31);
        }

        for (int y = 0; y < 31; y++)
        {
            ClearBorderCell(0, y);
            ClearBorderCell(39, y);
        }

        // TacInit seeded the generator from the city, location and TheSeed before this call;
        // reseeding from the timer here keeps everything after the layout off that seed.
        _raid.RandomSeed = LibraryRandom.SeedRandom(_raid.Random, _world.Timer);
    }

    private void ClearBorderCell(int x, int y)
    {
        int at = RaidState.Cell(x, y);
        if ((_raid.CellMap[at] & 252) != 8)
        {
            _raid.CellMap[at] = 255;
        }
    }

    /// <summary>
    /// Loads the sprite sheet for the agent's sex onto page 2 and cuts it into sprite handles; the
    /// cuts run between BeginImageCuts and EndImageCuts.
    /// </summary>
    public void LoadSpritesPic()
    {
        _world.Graphics.BeginImageCuts();
        if (_raid.FacesOn)
        {
            Pictures.LoadFacesPic(_raid.IconHandles, _raid.FacesWomenName, _raid.FacesMenName);
        }

        Pictures.LoadPictureSwapped(_raid.Status.HasFlag(Options.Female) ? _raid.SpritesFemaleName : _raid.SpritesMaleName, SheetPage);
        // Wall colour by organisation: AtLoc 4 gives index 1 and colour 11. CGA always uses 14.
        _raid.BuildingColor = (short)(_raid.CGA ? CgaWallColour : WallColourByOrganisation[_raid.AtLoc % WallColours]);
        if (!_raid.CGA)
        {
            // On other displays, every pixel of colour 14 on the sheet becomes the chosen wall
            // colour.
            _world.Graphics.RecolorRect(_raid.RpSprite, 0, 0, ScreenWidth, ScreenHeight, PictureWallColour, _raid.BuildingColor);
        }

        // A 20 by 8 grid of 15-pixel pictures on a 16-pixel pitch, starting 1 pixel past the grid
        // lines, fills handles 0 to 159; row r, column c goes to handle 20 * r + c.
        for (int row = 0; row < SpriteRows; row++)
        {
            for (int column = 0; column < SpriteColumns; column++)
            {
                _raid.SpriteHandles[SpriteColumns * row + column] = CutCell(column * CellSize + GridLine, row * CellSize + GridLine);
            }
        }

        // The extra rows fill handles 160 to 165 and 168 to 175, and one cell at x 97 fills 166;
        // the hit, lying, caught and burst constants point into these.
        for (int i = 0; i < ExtraRowACount; i++)
        {
            _raid.SpriteHandles[ExtraRowAFirst + i] = CutCell(i * CellSize + GridLine, ExtraRowAY);
        }

        for (int i = 0; i < ExtraRowBCount; i++)
        {
            _raid.SpriteHandles[ExtraRowBFirst + i] = CutCell(i * CellSize + GridLine, ExtraRowBY);
        }

        _raid.SpriteHandles[ExtraCell] = CutCell(ExtraCellX, ExtraRowAY);
        _world.Graphics.EndImageCuts();
    }

    private Image CutCell(int x, int y) => _world.Graphics.CutImage(SheetPage, x, y, CellPicture, CellPicture);

    /// <summary>
    /// Sets the agent's kit, starting cell and guards before the first frame. Normal and practice
    /// raids open the kit screen. Escape, jailbreak and ambush hand out a fixed kit instead:
    /// jailbreak and ambush add 4 fragmentation grenades, and the ambush kit loses bit 128, the
    /// motion detector.
    /// </summary>
    public void ChooseDoor()
    {
        bool fromTargetRoom = _raid.GameMode is 1 or 2 or 3;
        if (!fromTargetRoom)
        {
            EquipmentScreen(true);
        }
        else
        {
            _raid.Equip = EscapeKit;
            if (_raid.GameMode is 2 or 3)
            {
                _raid.Grenades[0] = SpecialRaidGrenades;
                if (_raid.GameMode == 2)
                {
                    _raid.Equip = JailbreakKit;
                }
                else
                {
                    _raid.Equip &= ~128;
                }
            }

            EquipmentScreen(false);
            DrawStatusPanel();
        }

        _world.Graphics.SetColorMaps(_raid.CgaMapGame, _raid.CgaMapGame);
        _raid.Rm[0].Status |= RoomStatus.Visited;
        DrawMinimap(RadarLeft, RadarTop);
        _raid.Rp1.BPen = 1;
        _raid.Px = 328;
        _raid.Py = 264;

        (int gridX, int gridY) cell;
        if (fromTargetRoom)
        {
            cell = StartInTargetRoom();
        }
        else
        {
            cell = StartAtDoor();
        }

        // On a jailbreak the prison room is on alarm from the start.
        if (_raid.GameMode == 2)
        {
            GuardRules.RaiseAlert(_raid, _raid.MacGuff, JailbreakAlarm);
        }

        _raid.WantedFacing = _raid.PlayerFacing;
        foreach (Grenade grenade in _raid.Gr)
        {
            grenade.Type = -1;
        }

        // Every actor slot is reset. Slot 0 then becomes the agent and Diff + 1 guards are
        // spawned, for example guards 1 to 3 at difficulty 2. None are spawned here on a
        // jailbreak; MaybeSpawn brings them in later.
        for (int c = 0; c < 9; c++)
        {
            _raid.ActorSpriteX[c] = _raid.ActorSpriteY[c] = _raid.ActorRadarX[c] = _raid.ActorRadarY[c] = 0;
            _raid.Bg[c].Status = 0;
        }

        GuardRules.SpawnGuard(_raid, 0);
        _raid.Bg[0].Status |= ActorFlags.Active;
        for (int g = 1; g <= _raid.Diff + 1; g++)
        {
            if (_raid.GameMode != 2)
            {
                GuardRules.SpawnGuard(_raid, g);
            }
        }

        Array.Clear(_raid.RoomLastVisit);
        // The agent stands at the centre of the start cell: the cell times 16, plus 8.
        _raid.Px = (short)((cell.gridX << 4) + CellPixels / 2);
        _raid.Py = (short)((cell.gridY << 4) + CellPixels / 2);
        _raid.BodiesHere = 0;
        // No room can match -1, so the first FrameStep calls EnterRoom, which draws the room.
        _raid.InRoom = -1;
        // Jailbreaks and ambushes put the alert point on the start cell; the ambush also raises
        // the alarm in room 1 and writes the alarm marker into that cell.
        if (_raid.GameMode is 2 or 3)
        {
            _raid.AlertCellX = (short)(_raid.Px / 16);
            _raid.AlertCellY = (short)(_raid.Py / 16);
            if (_raid.GameMode == 3)
            {
                GuardRules.RaiseAlert(_raid, 1, AmbushAlarm);
                _raid.CellMap[RaidState.Cell(_raid.AlertCellX, _raid.AlertCellY)] = AlarmTile;
            }
        }
    }

    /// <summary>
    /// Starts the agent in the centre of the target room; for example, a room at X 10 that is 6
    /// wide gives column 13. An ambush starts on the room's bottom row and aims ToRoom at that
    /// room.
    /// </summary>
    private (int gridX, int gridY) StartInTargetRoom()
    {
        Room target = _raid.Rm[_raid.MacGuff];
        _raid.InRoom = _raid.MacGuff;
        int gridX = target.X + target.Dx / 2;
        int gridY = target.Y + target.Dy / 2;
        if (_raid.GameMode == 3)
        {
            gridY = target.Dy + target.Y - 1;
            _raid.ToRoom = _raid.MacGuff;
        }

        if (_raid.GameMode == 1)
        {
            // On an escape MacGuff is cleared, so the target-room alarms in EnterRoom and
            // StartGuardPass no longer match any room.
            _raid.MacGuff = -1;
        }

        _raid.PlayerFacing = 1;
        // The start marker goes on the start cell, or on the cell above it in an ambush.
        _raid.CellMap[RaidState.Cell(gridX, gridY - (_raid.GameMode == 3 ? 1 : 0))] = StartTile;
        // On a jailbreak every room next to the prison is known.
        if (_raid.GameMode == 2)
        {
            for (int d = 0; d < _raid.Ndoor; d++)
            {
                Door door = _raid.Dr[d];
                if (door.Room1 == _raid.MacGuff)
                {
                    _raid.Rm[door.Room2].Status |= RoomStatus.Visited;
                }

                if (door.Room2 == _raid.MacGuff)
                {
                    _raid.Rm[door.Room1].Status |= RoomStatus.Visited;
                }
            }
        }

        return (gridX, gridY);
    }

    /// <summary>
    /// Lets the agent pick one of the doors joining the outside (room 0) to a room, numbering each
    /// door on the minimap, and returns the cell where he starts. Escape in the door menu takes the
    /// first door.
    /// </summary>
    private (int gridX, int gridY) StartAtDoor()
    {
        _raid.InRoom = -1;
        List<int> outside = [];
        for (int d = 0; d < _raid.Ndoor; d++)
        {
            Door candidate = _raid.Dr[d];
            if ((candidate.Room1 == 0 && candidate.Room2 != 0) ||
                (candidate.Room2 == 0 && candidate.Room1 != 0))
            {
                outside.Add(d);
                // Door marks use the radar's 3-pixel cells: a door at (10, 5) is marked at (210,
                // 113).
                Output.DrawTextFlag0(outside.Count.ToString(), candidate.X * DoorMarkScale + RadarLeft,
                    candidate.Y * DoorMarkScale + DoorMarkY, _raid.CGA ? CgaDoorColour : DoorColour);
            }
        }

        int chosenDoor = outside[0];
        if (outside.Count > 1)
        {
            // One menu line per door, numbered from 1 in the order the doors were found.
            _raid.MessageText.Text = _raid.StrWhichDoor + string.Concat(outside.Select((_, n) =>
                _raid.StrDoorNumber + (n + 1) + _raid.StrDoorLineEnd));
            int chosen = ShowMessageBox(_raid.MessageText, DoorMenuX, DoorMenuY);
            chosenDoor = chosen != -1 ? outside[chosen] : outside[0];
        }

        Door door = _raid.Dr[chosenDoor];
        int gridX = 0;
        int gridY = 0;
        // Facing turns the door's 4-way direction d into the odd 8-way facing 2d + 1. When the
        // outside is on the other side, the direction is reversed first, so direction 1 gives
        // facing 3 one way and 7 the other.
        if (door.Room1 == 0 && door.Room2 != 0)
        {
            _raid.InRoom = (short)door.Room2;
            // When Room1 is the outside, the start cell is one step beyond the door cell along its
            // direction.
            gridX = door.X + _raid.Mve4X[door.Dir];
            gridY = door.Y + _raid.Mve4Y[door.Dir];
            _raid.PlayerFacing = (short)(door.Dir * 2 + 1);
        }

        if (door.Room2 == 0 && door.Room1 != 0)
        {
            _raid.InRoom = (short)door.Room1;
            gridX = door.X;
            gridY = door.Y;
            _raid.PlayerFacing = (short)(((door.Dir + 2 & 3) * 2) + 1);
        }

        // The starting cell is opened.
        _raid.CellMap[RaidState.Cell(gridX, gridY)] |= 128;
        if (_raid.Who != -1)
        {
            GuardRules.RaiseAlert(_raid, _raid.MacGuff, 0);
        }

        return (gridX, gridY);
    }

    /// <summary>
    /// Draws the bevelled input box in the middle of the screen with its prompt centred on x 161,
    /// using the input box's CGA colour map; callers switch back to the game map afterwards.
    /// </summary>
    public void DrawInputBox(string text)
    {
        _world.Graphics.SetColorMaps(_raid.CgaMapInputBox, _raid.CgaMapInputBox);
        Output.FillRectCorners(99, 85, 221, 114, InputBoxDark);
        Output.FillRectCorners(100, 87, 220, 113, InputBoxField);
        Output.FillRectCorners(101, 88, 219, 112, InputBoxDark);
        Output.FillRectCorners(105, 101, 215, 110, InputBoxField);
        Output.DrawLine(101, 86, 219, 86, InputBoxLight);
        Output.DrawLine(103, 99, 217, 99, InputBoxField);
        Output.DrawLine(102, 112, 218, 112, InputBoxField);
        Output.DrawLine(104, 101, 104, 110, InputBoxLight);
        Output.DrawLine(216, 101, 216, 110, InputBoxLight);
        Text.DrawTextCentered(text, 161, 90, InputBoxText);
    }

    /// <summary>
    /// F4 does something only when a terminal is in the cell ahead, and then it asks for the
    /// password.
    /// </summary>
    public void UseObjectInFront()
    {
        GuardRules.FindFrontCell(_raid);
        byte frontTile = _raid.CellMap[RaidState.Cell(_raid.FrontCellX, _raid.FrontCellY)];
        if (frontTile != 255 && (TileBits(frontTile & 63) & TileFlags.Terminal) != 0)
        {
            PasswordPrompt();
        }
    }

    /// <summary>
    /// Asks for the terminal password. The right word, compared ignoring ASCII case, opens the file
    /// search and may raise the alarm on harder campaigns; a wrong word always raises it. Either
    /// way ReadTextLine then picks a new password, so letters already revealed stop counting.
    /// </summary>
    public void PasswordPrompt()
    {
        SaveScreen();
        DrawInputBox(_raid.StrEnterPassword);
        TextBuffer input = _raid.MessageText;
        input[0] = '\0';
        // InputLine returns -1 on Escape, which skips the check and keeps the password.
        if (InputLine(116, 100, 12) != -1)
        {
            DrawInputBox(_raid.StrPasswordEmpty);
            if (SameIgnoringCase(input.Text, _raid.PasswordWord))
            {
                Text.DrawTextCentered(_raid.StrAccessConfirmed, 160, 103, 10);
                FileRoomSearch();
                // RandomBelow(3) < CampaignDiff: never at campaign difficulty 0, one time in three
                // at 1, two in three at 2, and always from 3 up.
                if (GameLibrary.RandomBelow(_raid.Random, 3) < _raid.CampaignDiff)
                {
                    GuardRules.RaiseAlert(_raid, _raid.InRoom, TerminalAlert);
                }
            }
            else
            {
                Text.DrawTextCentered(_raid.StrAccessDenied, 160, 103, 12);
                GuardRules.RaiseAlert(_raid, _raid.InRoom, TerminalAlert);
                Output.WaitVsync(90);
            }

            ReadTextLine();
        }

        // Puts back the pen, colour map, screen and panel that the prompt changed.
        _raid.Rp1.BPen = 1;
        _world.Graphics.SetColorMaps(_raid.CgaMapGame, _raid.CgaMapGame);
        RestoreFullScreen();
        DrawStatusPanel();
    }

    private static bool SameIgnoringCase(string a, string b) => string.Equals(UpperCase(a), UpperCase(b), StringComparison.Ordinal);

    /// <summary>
    /// Lets the agent search the file room up to three times. Each search upper-cases the typed
    /// text, and a match or an empty entry ends the whole search; each miss shows the no-data
    /// answer before the next try.
    /// </summary>
    public void FileRoomSearch()
    {
        Output.WaitVsync(60);
        for (int tries = 0; tries < SearchTries; tries++)
        {
            DrawInputBox(_raid.StrSearchFor);
            TextBuffer input = _raid.MessageText;
            input[0] = '\0';
            InputLine(106, 100, SearchLength);
            Input.FlushInput();
            // Matching is by containment, so a short entry of two letters matches the first name,
            // city or organisation that holds them.
            string wanted = UpperCase(input.Text);
            if (wanted.Length == 0)
            {
                return;
            }

            // People, cities, organisations, clues and the plot's objects are searched in this order.
            if (SearchPersons(wanted) || SearchCities(wanted) || SearchOrgs(wanted) ||
                SearchClues(wanted) || SearchPlotObjects(wanted))
            {
                return;
            }

            DrawInputBox(_raid.StrSearchEmpty);
            Text.DrawTextCentered(_raid.StrNoData, 160, 103, NoDataColor);
            Output.WaitVsync(90);
        }
    }

    /// <summary>
    /// Looks for a person with a face whose full name contains the text. The match counts only for
    /// someone in this city or this organisation, or for anyone when the campaign difficulty is
    /// below 2. A hit sets all five clue bits and shows the dossier.
    /// </summary>
    private bool SearchPersons(string wanted)
    {
        TextBuffer text = _raid.MessageText;
        for (int person = 0; person < 64; person++)
        {
            Person record = _raid.Ps[person];
            if (record.Face != 0)
            {
                text[0] = '\0';
                CampaignLibrary.AppendRealName(text, _raid.Ps, _raid.Org, _raid.Dossier.Names, person);
                if (UpperCaseHolds(wanted) &&
                    (record.Loc == _raid.InCity || record.Org == _raid.AtLoc || _raid.CampaignDiff < 2))
                {
                    record.Clues |= AllCastClues;
                    // Only someone of this organisation in this city also has his cast roles
                    // revealed.
                    if (record.Loc == _raid.InCity && record.Org == _raid.AtLoc)
                    {
                        record.Rknown |= (short)(record.Role & CastMembers);
                    }

                    Dossiers.ShowSuspectDossier(person, 0, 0);
                    Screens.WaitForKey();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Looks for a city name containing the text and says whether organisation AtLoc works there; a
    /// yes appends the building type and records it as a lead.
    /// </summary>
    private bool SearchCities(string wanted)
    {
        TextBuffer text = _raid.MessageText;
        for (int city = 0; city < 16; city++)
        {
            text.Text = _raid.Ct[city].Name;
            if (UpperCaseHolds(wanted))
            {
                // UpperCaseHolds left the city name upper-cased, so the answer is built afresh.
                text.Text = _raid.Org[_raid.AtLoc].Name;
                text.Text += _raid.StrSearchHas;
                bool found = RaidIntelligenceRules.OrgPresenceInCity(_raid, city, _raid.AtLoc) != 0;
                if (found)
                {
                    text.Text += _raid.StrSearchA;
                    LearnBuilding(_raid.AtLoc, city);
                }
                else
                {
                    text.Text += _raid.StrNoOperatives;
                }

                text.Text += _raid.StrSearchCityIn;
                text.Text += _raid.Ct[city].Name;
                text.Text += _raid.StrSearchCityEnd;
                ShowSearchAnswer(found);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Looks for an organisation from index 2 up whose name contains the text, or whose short name
    /// does when the behaviour setting allows. It then says whether that organisation has a
    /// building in the current city.
    /// </summary>
    private bool SearchOrgs(string wanted)
    {
        TextBuffer text = _raid.MessageText;
        for (int org = FirstSearchableOrg; org < 16; org++)
        {
            text.Text = _raid.Org[org].Name;
            if (UpperCaseHolds(wanted) || (_behaviour.FixFileRoomShortKey && OrgKeyHolds(_raid.Org[org].Sname, wanted)))
            {
                // The name is set again because the match left it upper-cased.
                text.Text = _raid.Org[org].Name;
                bool found = RaidIntelligenceRules.OrgPresenceInCity(_raid, _raid.InCity, org) != 0;
                if (found)
                {
                    LearnBuilding(org, _raid.InCity);
                }
                else
                {
                    text.Text += _raid.StrHasNoOperatives;
                }

                text.Text += _raid.StrSearchOrgIn;
                text.Text += _raid.Ct[_raid.InCity].Name;
                text.Text += _raid.StrSearchOrgEnd;
                ShowSearchAnswer(found);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Records a building lead. It appends the building type to the message, sets the
    /// organisation's bit in the city's OrgClues (organisation 5 sets 32), adds a link with
    /// HintLink and takes the new link count.
    /// </summary>
    private void LearnBuilding(int org, int city)
    {
        CampaignLibrary.AppendBuildingType(_raid.MessageText, _raid.BuildingKinds,
            (c, o) => RaidIntelligenceRules.OrgPresenceInCity(_raid, c, o), city, org);
        _raid.Ct[city].OrgClues |= (short)(1 << org);
        CampaignLibrary.AddLink(_raid.Lc, _raid.Ct, _raid.Nloc, org, city, HintLink, out int linked);
        _raid.Nloc = (short)linked;
    }

    /// <summary>
    /// A building found is shown as a speech balloon with the building picture (Picface -2); a miss
    /// is a plain message box.
    /// </summary>
    private void ShowSearchAnswer(bool buildingFound)
    {
        if (buildingFound)
        {
            _raid.BalloonX = 100;
            _raid.BalloonY = 100;
            _raid.Picface = BuildingPicture;
            DrawSpeechBox();
            Screens.WaitForKey();
            return;
        }

        ShowMessageBox(_raid.MessageText, 100, 80);
    }

    /// <summary>
    /// Matches the text against each activity's clue label. Only a match that RevealCastClue
    /// accepts ends the search, so a label that matches with nothing to reveal lets the search go
    /// on.
    /// </summary>
    private bool SearchClues(string wanted)
    {
        TextBuffer text = _raid.MessageText;
        for (int activity = 0; activity < _raid.NACTIVITY; activity++)
        {
            int clue = Dossiers.LookupClueText(activity, false);
            text[0] = '\0';
            CampaignLibrary.AppendKeyText(text, _raid.Dossier.ClueLabels, _raid.Dossier.NumberText, _raid.Dossier.Hundreds, _raid.Dossier.Thousands, clue);
            if (UpperCaseHolds(wanted) && Dossiers.RevealCastClue(activity, _raid.AtLoc, _raid.InCity, null))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches the four plot objects. Only objects someone holds give an answer, which names the
    /// holder's city.
    /// </summary>
    private bool SearchPlotObjects(string wanted)
    {
        TextBuffer text = _raid.MessageText;
        for (int macGuffin = 0; macGuffin < PlotObjectCount; macGuffin++)
        {
            MacGuffins data = _raid.Mc[macGuffin];
            if (data.Who != -1)
            {
                text.Text = data.Name;
                if (UpperCaseHolds(wanted))
                {
                    text.Text = data.Name;
                    text.Text += _raid.StrSearchNowIn;
                    text.Text += _raid.Ct[_raid.Ps[data.Who].Loc].Name;
                    text.Text += _raid.StrSearchObjectEnd;
                    ShowMessageBox(text, 100, 80);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Upper-cases the message text and tells whether it holds the searched word.</summary>
    private bool UpperCaseHolds(string wanted)
    {
        // The buffer is left upper-cased, which is why callers rewrite MessageText before building
        // their answer.
        TextBuffer text = _raid.MessageText;
        text.Text = UpperCase(text.Text);
        return text.Text.Contains(wanted, StringComparison.Ordinal);
    }

    private static bool OrgKeyHolds(string key, string wanted) => UpperCase(key).Contains(wanted, StringComparison.Ordinal);

    /// <summary>
    /// Only a to z change; every other character passes through as it is.
    /// </summary>
    private static string UpperCase(string text) => string.Concat(text.Select(c => c >= 'a' && c <= 'z' ? (char)(c - 'a' + 'A') : c));

    /// <summary>
    /// Shows a menu box and returns the line QuitPrompt reports chosen; the background pen is left
    /// at 1 for the drawing that follows.
    /// </summary>
    public int ShowMessageBox(TextBuffer text, int x, int y)
    {
        int choice = Menus.QuitPrompt(text, x, y);
        _raid.Rp1.BPen = 1;
        return choice;
    }

    /// <summary>
    /// Puts a grenade into the first free slot; with no free slot nothing is thrown or laid. power
    /// -1 lays a trap through a menu; otherwise the grenade flies 10 * power steps. weapon is the
    /// kind, plus 128 for a guard's throw, which leaves the agent's panel alone.
    /// </summary>
    public void FireProjectile(int x, int y, int dir, int power, int weapon)
    {
        foreach (Grenade grenade in _raid.Gr)
        {
            if (grenade.Type != -1)
            {
                continue;
            }

            if ((weapon & 128) == 0 && power != -1)
            {
                // A thrown grenade leaves from the thrower's side.
                int side = (dir + 2 & 7) + 1;
                // Facing 1 starts on side (3 & 7) + 1 = 4, and facing 8 on side (10 & 7) + 1 = 3.
                x += _raid.MoveX[side];
                y += _raid.MoveY[side];
            }

            grenade.Px = C16.Int(x);
            grenade.Py = C16.Int(y);
            grenade.Dir = C16.Int(dir);
            grenade.Type = C16.Int(weapon);
            if (power != -1)
            {
                grenade.Time = C16.Int(10 * power);
                DoSound(SoundThrow);
                break;
            }

            LayTrap(grenade, weapon);
            break;
        }

        if ((weapon & 128) == 0)
        {
            DrawStatusPanel();
        }
    }

    /// <summary>
    /// Asks how to set a trap. Choice 0 frees the slot, 1 makes a remote trap that F8 sets off, and
    /// 2 a booby trap that goes off when a guard comes near in PickUpBoobyTrap. Choices 1 and 2 use
    /// up one grenade of that kind.
    /// </summary>
    private void LayTrap(Grenade grenade, int weapon)
    {
        SaveScreen();
        // NumLock is off for the menu and back on for play.
        _world.Input.SetNumLock(false);
        _raid.MessageText.Text = _raid.StrSetTrap;
        int choice = ShowMessageBox(_raid.MessageText, TrapMenuX, TrapMenuY);
        _world.Input.SetNumLock(true);
        if (choice > 0)
        {
            DoSound(SoundTrapLaid);
            _raid.Grenades[weapon]--;
        }

        switch (choice)
        {
            case 0:
                grenade.Type = -1;
                break;
            case 1:
                grenade.Time = TrapWaiting;
                break;
            case 2:
                grenade.Time = -9998;
                break;
        }

        RestoreFullScreen();
        if (choice is 1 or 2)
        {
            DrawMinimap(RadarLeft, RadarTop);
        }
    }

    /// <summary>
    /// Runs one guard's turn. Slot 1 also starts the pass over all guards, and an inactive slot may
    /// spawn every 16 frames. A guard lying stunned stops after the counting and watching steps,
    /// and one whose cell is outside leaves. Otherwise he picks a destination when idle, takes a
    /// step and counts down his pause.
    /// </summary>
    public void UpdateGuard(int guard)
    {
        if (guard == 1)
        {
            StartGuardPass();
        }

        BadGuy me = _raid.Bg[guard];
        if ((me.Status & ActorFlags.Active) == 0 && (_raid.Rtime & 15) == 0)
        {
            MaybeSpawn(guard);
        }

        if ((me.Status & ActorFlags.Active) == 0)
        {
            return;
        }

        // Counting comes before the stun check, so lying guards still count as present.
        CountGuard(me);
        short cellX = C16.Div(me.Px, 16);
        short cellY = C16.Div(me.Py, 16);
        WatchPlayer(guard, me);
        if (!RecoverAndAlert(guard, me))
        {
            return;
        }

        if (me.Sighting != 0)
        {
            FacePlayer(me);
        }

        // Room 0 is the outside; a guard standing there leaves the raid.
        int room = _raid.RoomAtCell[RaidState.Cell(cellX, cellY)];
        if (room == 0)
        {
            LeaveRaid(me);
            return;
        }

        // A guard reaching a room with bodies raises the alarm there; if an alert is already
        // running, he resets it to 240 instead.
        if ((_raid.Rm[room].Status & RoomStatus.Bodies) != 0)
        {
            _raid.Rm[room].Status &= ~RoomStatus.Bodies;
            if (_raid.Eseen == 0)
            {
                GuardRules.RaiseAlert(_raid, room, CrimeAlarm);
            }
            else
            {
                _raid.Eseen = CrimeAlarm;
            }
        }

        // A guard hunts when he is in the alarm room while the alert is on.
        bool hunting = me.Room == _raid.ToRoom && _raid.Eseen != 0;
        // Only a guard with no destination, no pause and no shot under way chooses a destination.
        // A false result means he has left the raid, and the turn ends.
        if (me.Destx == -1 && me.Pause == 0 && me.Fire == 0 && !ChooseDestination(guard, me, room, cellX, cellY, hunting))
        {
            return;
        }

        // Only a fully awake guard sets off a booby trap.
        if (me.Stun == 0)
        {
            PickUpBoobyTrap(me);
        }

        if (me.Pause == 0 && me.Fire == 0)
        {
            Walk(guard, me, cellX, cellY, hunting);
        }

        // A pause that ends this frame runs EndWait, which closes what the guard opened and, when
        // he is leaving, steps him through a door.
        if (me.Pause != 0 && --me.Pause == 0)
        {
            EndWait(me, cellX, cellY);
        }
    }

    /// <summary>
    /// Resets the per-pass counters before guard 1's turn. AlarmGuardsPrev keeps the previous
    /// pass's count for the music and the leaving guards' throws.
    /// </summary>
    private void StartGuardPass()
    {
        _raid.AlarmGuardsPrev = _raid.AlarmGuards;
        _raid.AlarmGuards = 0;
        _raid.MaxSeen = 0;
        _raid.GuardsNotGone = 0;
        GuardRules.SetAwakeGuardCount(_raid, _behaviour, 0);
        _raid.GuardInRoom = false;
        // On the first frame: RaiseAlert for the guard room, ToDist copied into ExitDist for all
        // 24 rooms, then RaiseAlert for the target room with strength 0.
        if (_raid.Rtime == 0)
        {
            GuardRules.RaiseAlert(_raid, _raid.Guard, 0);
            for (int room = 0; room < 24; room++)
            {
                _raid.ExitDist[room] = _raid.Rm[room].ToDist;
            }

            GuardRules.RaiseAlert(_raid, _raid.MacGuff, 0);
        }

        // An action in the target room, with a target present, puts the guards on alarm.
        if (_raid.PlayerActed && _raid.Who != -1 && _raid.InRoom == _raid.MacGuff)
        {
            GuardRules.RaiseAlert(_raid, _raid.MacGuff, CrimeAlarm);
        }
    }

    /// <summary>
    /// Outside jailbreaks, a spawn happens when RandomBelow(1000 / (Diff + 1)) falls under the
    /// alert. At difficulty 1 and alert 240 that is 240 chances in 500. The first frame always
    /// spawns. On a jailbreak, or when MacHere is set, slot g also spawns when (Rtime / 32) mod 8
    /// equals g mod 8.
    /// </summary>
    private void MaybeSpawn(int guard)
    {
        bool spawn = _raid.GameMode != 2 &&
            (GameLibrary.RandomBelow(_raid.Random, C16.Div(1000, C16.Int(_raid.Diff + 1))) < _raid.Eseen || _raid.Rtime == 0);
        if (!spawn && (_raid.GameMode == 2 || _raid.MacHere))
        {
            spawn = (guard & 7) == (C16.Sar(_raid.Rtime, 5) & 7);
        }

        if (spawn)
        {
            GuardRules.SpawnGuard(_raid, guard);
        }
    }

    /// <summary>
    /// Adds this guard to the pass's counts: present (below OutStun), awake (below AwakeStun), and
    /// in the alarm room.
    /// </summary>
    private void CountGuard(BadGuy me)
    {
        if (me.Stun < OutStun)
        {
            _raid.GuardsNotGone++;
        }

        if (me.Stun < AwakeStun)
        {
            GuardRules.SetAwakeGuardCount(_raid, _behaviour, C16.Int(GuardRules.AwakeGuardCount(_raid, _behaviour) + 1));
        }

        if (me.Room == _raid.ToRoom && (me.Stun < OutStun || _raid.Diff < 2))
        {
            _raid.AlarmGuards++;
            // Two guards in the alarm room while the agent is elsewhere makes RaiseAlert run with
            // room -1.
            if (_raid.AlarmGuards >= 2 && _raid.ToRoom != _raid.InRoom)
            {
                GuardRules.RaiseAlert(_raid, -1, 0);
            }
        }

        // On a jailbreak, an awake guard in the prison while the agent is not there ends the raid.
        if (_raid.GameMode == 2 && me.Room == _raid.MacGuff && me.Stun < AwakeStun && _raid.InRoom != _raid.MacGuff)
        {
            _raid.LevelDone = 1;
        }
    }

    /// <summary>
    /// Sighting grows while GuardSeesPlayer reports the agent and the guard is awake, except on an
    /// escape. Sighted grows while GuardSees is set. The Alert flag is kept up to date in the
    /// agent's room.
    /// </summary>
    private void WatchPlayer(int guard, BadGuy me)
    {
        if (GuardRules.GuardSeesPlayer(_raid, guard) != 0 && me.Stun < AwakeStun && _raid.GameMode != 1)
        {
            if (_raid.Disguised)
            {
                // A disguise holds while the agent faces away, and only for a while.
                BadGuy player = _raid.Bg[0];
                short facing = C16.Abs(C16.Int(GuardRules.DirectionFromVector(C16.Int(me.Px - player.Px), C16.Int(me.Py - player.Py)) - player.Dir));
                // Patience is 256 / (Diff + 1) checks, for example 64 at difficulty 3;
                // DisguiseStare counts the checks and EnterRoom resets it.
                short patience = C16.Div(256, C16.Int(_raid.Diff + 1));
                if (patience < ++_raid.DisguiseStare || facing < 2 || facing > 6)
                {
                    me.Sighting = C16.Int(me.Sighting + 2);
                }
                else
                {
                    me.Sighting = 0;
                }
            }
            else
            {
                // Without a disguise, the guard marks the agent's cell as the alert point and
                // takes a one-frame pause. That pause skips his step and then runs EndWait, which
                // drops his destination.
                me.Sighting++;
                me.Status &= ~ActorFlags.Leaving;
                _raid.AlertCellX = C16.Div(_raid.Px, 16);
                _raid.AlertCellY = C16.Div(_raid.Py, 16);
                me.Pause = 1;
            }
        }
        else
        {
            me.Sighting = 0;
        }

        // GuardSees is shared by all guards. While it is set, an action by the agent strips the
        // disguise and raises the alarm, and each guard's Sighted counts up; MaxSeen keeps the
        // largest value among present guards.
        if (_raid.GuardSees != 0)
        {
            if (_raid.PlayerActed && me.Stun < AwakeStun)
            {
                _raid.Disguised = false;
                GuardRules.RaiseAlert(_raid, _raid.InRoom, CrimeAlarm);
            }

            me.Sighted++;
            if (me.Sighted > _raid.MaxSeen && me.Stun < OutStun)
            {
                _raid.MaxSeen = me.Sighted;
            }
        }
        else
        {
            me.Sighted = 0;
        }

        if (me.Room == _raid.InRoom)
        {
            if (me.Stun < OutStun)
            {
                _raid.GuardInRoom = true;
            }

            // In the agent's room, the Alert flag is set on every fourth frame only while the
            // alert is on for this room and the guard neither sees the agent nor fires; otherwise
            // it is cleared.
            if (_raid.GuardSees != 0 || me.Fire != 0 || _raid.Eseen == 0 || _raid.ToRoom != _raid.InRoom)
            {
                me.Status &= ~ActorFlags.Alert;
                return;
            }

            if ((_raid.Rtime & 3) == 0)
            {
                me.Status |= ActorFlags.Alert;
            }
        }
    }

    /// <summary>
    /// Applies gas, stun recovery and the crouching of hunting guards. Returns false when the guard
    /// lies stunned and must not act.
    /// </summary>
    private bool RecoverAndAlert(int guard, BadGuy me)
    {
        // Gas adds 2 a frame to guards in slots not divisible by 4, so slots 4 and 8 are
        // untouched. With recovery of 1, a gassed guard's stun rises by one a frame, and from 0 he
        // lies down after 33 frames.
        if ((_raid.Rm[me.Room].Status & RoomStatus.Gas) != 0 && (guard & 3) != 0)
        {
            me.Stun = C16.Int(me.Stun + 2);
        }

        if (me.Stun != 0)
        {
            me.Stun--;
            if (me.Stun > LyingStun)
            {
                me.Sighting = 0;
                me.Status |= ActorFlags.Sneak;
                return false;
            }
        }

        // Every eighth frame, a guard hunting in the agent's room crouches. He stands again if his
        // line to the alert cell is blocked twice or more, with bit 0 of CoverBits counting as one
        // block.
        if (me.Room == _raid.ToRoom && _raid.ToRoom == _raid.InRoom && _raid.Eseen != 0 && (_raid.Rtime & 7) == 0)
        {
            me.Status |= ActorFlags.Sneak;
            if (_raid.AlertCellX != 0 && SightToAlertCell(me.Px, me.Py) >= 2)
            {
                me.Status &= ~ActorFlags.Sneak;
            }
        }

        return true;
    }

    private int SightToAlertCell(int x, int y) =>
        GuardRules.LineBlockedCount(_raid, x, y, (_raid.AlertCellX << 4) + 8, (_raid.AlertCellY << 4) + 8) + (_raid.CoverBits & 1);

    /// <summary>
    /// Turns the guard toward the agent. In the agent's room, once Sighting exceeds (5 - Diff) * 7
    /// - 6, he shoots: the limit is 29 at difficulty 0 and 1 at difficulty 4.
    /// </summary>
    private void FacePlayer(BadGuy me)
    {
        int facing = GuardRules.DirectionFromVector(C16.Int(_raid.Px - me.Px), C16.Int(_raid.Py - me.Py));
        if (facing != 0)
        {
            me.Dir = (short)facing;
        }

        if (me.Room == _raid.InRoom && (5 - _raid.Diff) * 7 - 6 < me.Sighting)
        {
            GuardRules.RaiseAlert(_raid, _raid.InRoom, CrimeAlarm);
            _raid.RoomLastVisit[_raid.InRoom] = 0;
            if (me.Fire == 0)
            {
                me.Fire += 4;
            }

            // The 9-frame pause holds the guard in place while his shot plays.
            me.Pause = 9;
            me.Status &= ~ActorFlags.Sneak;
        }
    }

    /// <summary>
    /// Frees the slot for MaybeSpawn and adds one to GuardsLeft, which HandBack uses to cap the
    /// alarm value.
    /// </summary>
    private void LeaveRaid(BadGuy me)
    {
        me.Status &= ~ActorFlags.Active;
        _raid.GuardsLeft++;
    }

    /// <summary>
    /// Picks a cell in the guard's room to head for, builds the path map to it and records it.
    /// Returns false when the guard has no path, is outside the agent's room, and leaves instead.
    /// </summary>
    private bool ChooseDestination(int guard, BadGuy me, int room, int cellX, int cellY, bool hunting)
    {
        Room area = _raid.Rm[room];
        int destX = -1;
        int destY = 0;
        if (hunting)
        {
            // Hunting guards pick a free cell near the alert with a clear view of it.
            int best = 999;
            // Tries up to 32 random cells, stopping after 16 once one qualifies. A cell qualifies
            // when it is empty and its line to the alert cell is blocked fewer than twice. The one
            // with the least total distance to the alert and to the guard wins.
            int tries = 0;
            while (true)
            {
                int x = area.X + GameLibrary.RandomBelow(_raid.Random, area.Dx);
                int y = area.Y + GameLibrary.RandomBelow(_raid.Random, area.Dy);
                bool open = _raid.CellMap[RaidState.Cell(x, y)] == 255;
                short distance = C16.Int(Math.Abs(x - _raid.AlertCellX) + Math.Abs(y - _raid.AlertCellY) + Math.Abs(x - cellX) + Math.Abs(y - cellY));
                if (open && distance < best && SightFromCellToAlertCell(x, y) < 2)
                {
                    best = distance;
                    destX = x;
                    destY = y;
                }

                tries++;
                if (tries >= 32 || (tries >= 16 && destX != -1))
                {
                    break;
                }
            }
        }
        else
        {
            bool found = false;
            int tries = 0;
            do
            {
                destX = area.X + GameLibrary.RandomBelow(_raid.Random, area.Dx);
                destY = area.Y + GameLibrary.RandomBelow(_raid.Random, area.Dy);
                byte tile = _raid.CellMap[RaidState.Cell(destX, destY)];
                if (tile != 255 && (_raid.TileType(tile & 63).Bits & WorthALook) != 0)
                {
                    found = true;
                    break;
                }
            } while (C16.Int(_raid.Rms[area.Type].Intel - C16.Div(_raid.SharedAlert, 16) - _raid.Alarm * 2) > ++tries);

            // With nothing worth a look, an alert elsewhere, or gas here, the guard heads for the
            // door cell toward the room ChooseNextRoom picks and is marked as leaving.
            if (!found || (_raid.Eseen != 0 && room != _raid.ToRoom) || (area.Status & RoomStatus.Gas) != 0)
            {
                int next = GuardRules.ChooseNextRoom(_raid, room, guard);
                BuildingRules.FindDoorCell(_raid, room, next, ref destX, ref destY);
                me.Status |= ActorFlags.Leaving;
            }

            // A guard of behaviour 2 in the guard room, with no alert, stays and wanders to a
            // random cell instead.
            if (!found && GuardRules.GuardBehaviour(_raid, guard) == 2 && me.Room == _raid.Guard && _raid.Eseen == 0)
            {
                destX = area.X + GameLibrary.RandomBelow(_raid.Random, area.Dx);
                destY = area.Y + GameLibrary.RandomBelow(_raid.Random, area.Dy);
                me.Status &= ~ActorFlags.Leaving;
            }
        }

        // With no cell chosen, the guard targets his own cell.
        if (destX == -1)
        {
            destX = cellX;
            destY = cellY;
        }

        GuardRules.BuildPathMap(_raid, guard, room, cellX, cellY, destX, destY);
        // A path distance of 0 at the guard's own cell means there is no path; outside the agent's
        // room, such a guard leaves the raid.
        if (_raid.PathDist[guard][RaidState.Cell(cellX, cellY)] == 0 && me.Room != _raid.InRoom)
        {
            LeaveRaid(me);
            return false;
        }

        me.Destx = (short)destX;
        me.Desty = (short)destY;
        me.Room = (short)room;
        return true;
    }

    private int SightFromCellToAlertCell(int x, int y) => SightToAlertCell((x << 4) + 8, (y << 4) + 8);

    /// <summary>
    /// A booby trap (Time -9998) in the guard's own room, within 24 pixels counted along both axes,
    /// goes off; only one trap per call.
    /// </summary>
    private void PickUpBoobyTrap(BadGuy me)
    {
        foreach (Grenade grenade in _raid.Gr)
        {
            if (grenade.Type != -1 && grenade.Time == -9998 &&
                C16.Int(C16.Abs(C16.Int(grenade.Px - me.Px)) + C16.Abs(C16.Int(grenade.Py - me.Py))) < 24 &&
                _raid.RoomAtCell[RaidState.Cell(grenade.Px / 16, grenade.Py / 16)] == me.Room)
            {
                grenade.Time = TrapFired;
                return;
            }
        }
    }

    /// <summary>
    /// Takes one step along the path map. From neighbours 0 to 8 it picks one whose distance is one
    /// less than here, or, when this cell has distance 0, the smallest non-zero one. Once a
    /// neighbour is picked, only odd directions may replace it. The guard then turns or steps
    /// toward that cell's centre.
    /// </summary>
    private void Walk(int guard, BadGuy me, int cellX, int cellY, bool hunting)
    {
        byte[] distances = _raid.PathDist[guard];
        // Path distances are stored as bytes and read as signed values.
        sbyte here = (sbyte)distances[RaidState.Cell(cellX, cellY)];
        int best = 999;
        int step = 0;
        for (int d = 0; d <= 8; d++)
        {
            sbyte there = (sbyte)distances[RaidState.Cell(_raid.Move8X[d] + cellX, _raid.Move8Y[d] + cellY)];
            if (there != 0 && (here - 1 == there || (here == 0 && there < best)) && (step == 0 || (d & 1) != 0))
            {
                step = d;
                best = there;
            }
        }

        int targetX = ((_raid.Move8X[step] + cellX) << 4) + 8;
        int targetY = ((_raid.Move8Y[step] + cellY) << 4) + 8;
        // Halving the offsets lets a near-zero difference count as arrival below.
        short dx = C16.Div(C16.Int(targetX - me.Px), 2);
        short dy = C16.Div(C16.Int(targetY - me.Py), 2);
        int facing = FacingOfSigns(dx, dy);
        if (facing != 0)
        {
            // A guard turns one step per turn before moving. Crouched guards use the Move8 steps
            // and standing ones the MoveX steps.
            if (me.Dir == facing)
            {
                bool crouched = (me.Status & ActorFlags.Sneak) != 0;
                me.Px = C16.Int(me.Px + (crouched ? _raid.Move8X[facing] : _raid.MoveX[facing]));
                me.Py = C16.Int(me.Py + (crouched ? _raid.Move8Y[facing] : _raid.MoveY[facing]));
            }
            else
            {
                // Turns the shorter way and keeps facings in 1 to 8. From 8 toward 2, (2 - 8) & 7
                // = 2 is under 4, giving 9, which wraps to 1.
                me.Dir = (short)((facing - me.Dir & 7) < 4 ? me.Dir + 1 : me.Dir - 1);
                me.Dir = (short)((me.Dir - 1 & 7) + 1);
                if (me.Dir != facing)
                {
                    // A guard who has not finished turning stands up.
                    me.Status &= ~ActorFlags.Sneak;
                }
            }
        }

        me.Pose = (short)(me.Pose + 1 & 3);
        // Within 3 pixels of the target centre on both axes, the guard has arrived.
        if (C16.Abs(dx) < 2 && C16.Abs(dy) < 2)
        {
            ArriveAtCellCentre(me, cellX, cellY, hunting);
        }
    }

    /// <summary>
    /// The index (sign x + 1) * 3 + sign y + 1 runs from 0 to 8; right and up, signs (1, -1), gives
    /// 6.
    /// </summary>
    private int FacingOfSigns(int dx, int dy) =>
        _raid.DirFromSigns[(GameLibrary.Sign(dx) + 1) * 3 + GameLibrary.Sign(dy) + 1];

    /// <summary>
    /// Handles a guard reaching a cell centre. He faces his destination, or, if already there, the
    /// way the cell's low two bits give. Hunting guards may throw at the alert point and drop their
    /// destination; others pause and open what they came for. Leaving guards may throw a stun
    /// grenade into the alarm room, and then turn around.
    /// </summary>
    private void ArriveAtCellCentre(BadGuy me, int cellX, int cellY, bool hunting)
    {
        int facing = FacingOfSigns(me.Destx - cellX, me.Desty - cellY);
        // Low bits 2 give facing (2 << 1) + 1 = 5.
        me.Dir = facing != 0 ? (short)facing : (short)(((_raid.CellMap[RaidState.Cell(cellX, cellY)] & 3) << 1) + 1);
        if (hunting)
        {
            me.Destx = -1;
            short dx = C16.Int((_raid.AlertCellX << 4) - me.Px);
            short dy = C16.Int((_raid.AlertCellY << 4) - me.Py);
            // In line with the alert, a hunting guard may throw a grenade at it.
            if (C16.Abs(dx) < 12 || C16.Abs(dy) < 12 || C16.Abs(C16.Int(C16.Abs(dx) - C16.Abs(dy))) < 12)
            {
                int direction = GuardRules.DirectionFromVector(dx, dy);
                int distance = BuildingRules.ApproxDistance(dx, dy);
                // A throw needs a range of 33 to 111 and enough frames since the last throw: (5 -
                // Diff) * 8, which is 40 at difficulty 0 and 8 at difficulty 4. Power (distance +
                // 16) / 32 makes a 48-pixel throw power 2, flying 20 steps.
                if (distance > 32 && distance < 112 && C16.Int(_raid.Rtime - _raid.LastSearchFrame) > ((5 - _raid.Diff) << 3))
                {
                    FireProjectile(me.Px, me.Py, direction, C16.Div(C16.Int(distance + 16), 32), 128);
                    _raid.LastSearchFrame = _raid.Rtime;
                }
            }

            // Hunting guards pause for 0 to 7 frames plus (4 - Diff) * 4.
            me.Pause = C16.Int(GameLibrary.RandomBelow(_raid.Random, 8) + (4 - _raid.Diff) * 4);
        }
        else
        {
            // Other guards pause for (4 - Diff) * 6 frames plus 0 to 7, and 18 more when they
            // opened something and are not leaving.
            me.Pause = C16.Int((4 - _raid.Diff) * 6 + GameLibrary.RandomBelow(_raid.Random, 8));
            me.Pose = 0;
            if (me.Destx != -1)
            {
                ObjectType? piece = OpenableAt(me.Destx, me.Desty);
                if (piece is not null)
                {
                    // OpenDoorCount counts pieces other than doors left open in the agent's room;
                    // EnterRoom gives a room the body flag when the agent leaves it with any of
                    // them open.
                    if (me.Room == _raid.InRoom && (piece.Bits & TileFlags.Door) == 0)
                    {
                        _raid.OpenDoorCount++;
                    }

                    _raid.CellMap[RaidState.Cell(me.Destx, me.Desty)] |= 128;
                    RedrawCell(me.Destx, me.Desty);
                    if ((me.Status & ActorFlags.Leaving) == 0)
                    {
                        me.Pause += 18;
                    }
                }
            }
        }

        if ((me.Status & ActorFlags.Leaving) != 0)
        {
            // A leaving guard throws a stun grenade (130) when the campaign difficulty is above 1,
            // an alert is on, nobody was in the alarm room last pass, and his next step enters
            // that room. A pause of 9, 14 or 19 gives power 1, 2 or 3.
            if (_raid.CampaignDiff > 1 && _raid.Eseen != 0 && _raid.AlarmGuardsPrev == 0 &&
                _raid.RoomAtCell[RaidState.Cell(_raid.Move8X[me.Dir] + cellX, _raid.Move8Y[me.Dir] + cellY)] == _raid.ToRoom)
            {
                me.Pause = (short)(GameLibrary.RandomBelow(_raid.Random, 3) * 5 + 9);
                FireProjectile(me.Px, me.Py, me.Dir, me.Pause / 5, 130);
            }

            // Turns the guard to the opposite facing: 1 becomes 5 and 6 becomes 2.
            me.Dir = (short)((me.Dir + 3 & 7) + 1);
        }
    }

    /// <summary>
    /// Returns the piece in a cell when it can be opened, otherwise null.
    /// </summary>
    private ObjectType? OpenableAt(int x, int y)
    {
        byte tile = _raid.CellMap[RaidState.Cell(x, y)];
        if (tile == 255)
        {
            return null;
        }

        ObjectType piece = _raid.TileType(tile & 63);
        if ((piece.Bits & TileFlags.Openable) == 0)
        {
            return null;
        }

        return piece;
    }

    /// <summary>
    /// Ends a guard's wait. It closes any piece he opened at his destination and clears the
    /// destination. If he was leaving, it moves him to the centre of the first of the four
    /// neighbour cells that lies in another room, facing 2c + 1, with Sighting 10.
    /// </summary>
    private void EndWait(BadGuy me, int cellX, int cellY)
    {
        if (me.Destx != -1)
        {
            ObjectType? piece = OpenableAt(me.Destx, me.Desty);
            if (piece is not null)
            {
                if (me.Room == _raid.InRoom && (piece.Bits & TileFlags.Door) == 0)
                {
                    _raid.OpenDoorCount--;
                }

                _raid.CellMap[RaidState.Cell(me.Destx, me.Desty)] &= 127;
                RedrawCell(me.Destx, me.Desty);
            }
        }

        me.Destx = -1;
        if ((me.Status & ActorFlags.Leaving) == 0)
        {
            return;
        }

        // A guard who waited at a door steps through it into the next room.
        for (int c = 0; c < 4; c++)
        {
            int x = _raid.Mve4X[c] + cellX;
            int y = _raid.Mve4Y[c] + cellY;
            byte next = _raid.RoomAtCell[RaidState.Cell(x, y)];
            if (me.Room != next)
            {
                me.Px = (short)((x << 4) + 8);
                me.Py = (short)((y << 4) + 8);
                me.Room = next;
                me.Dir = (short)(2 * c + 1);
                me.Sighting = 10;
                break;
            }
        }

        me.Status &= ~ActorFlags.Leaving;
    }

    public LibraryDossiers Dossiers => _dossiers ??= new LibraryDossiers(_raid, _raid, _raid, _raid.Dossier, Output, Text, Screens, _raid, _raid.Random);

    /// <summary>
    /// Turns an intelligence gain into progress for every person with a face. Each gains Intel, and
    /// their started activities gain progress toward cast clues. People who already have clues, or
    /// who are at KeyDistance 0 by organisation or city, may have message notes and facts revealed.
    /// Returns the number of finds; with none and announce set, a random hint is shown.
    /// </summary>
    public int GatherIntelligence(int org, int city, int gain, int announce)
    {
        int found = 0;
        _raid.Dossier.CodedFlag = (short)announce;
        // A gain of 0 or less finds nothing, for example a photo in a room type with no Intel.
        if (gain <= 0)
        {
            return 0;
        }

        for (int i = 0; i < _raid.Nperson; i++)
        {
            Person person = _raid.Ps[i];
            if (person.Face != 0)
            {
                int criminalOrg = person.Org;
                int criminalCity = person.Loc;
                int distanceByOrg = GameLibrary.KeyDistance((int)_raid.Org[org].Climate, (int)_raid.Org[criminalOrg].Climate);
                int distanceByCity = GameLibrary.KeyDistance((int)_raid.Ct[city].Climate, (int)_raid.Ct[criminalCity].Climate);
                // With both distances 0 and a gain of 20, causeCast is 4 * 256 / 21 = 48 and
                // castRate is 18 * 64 / 21 = 54. Smaller distances and larger gains give smaller
                // values, and so faster progress.
                short causeCast = C16.Int(C16.LDiv(C16.Int((distanceByOrg + 2) * (distanceByCity + 2)) << 8, C16.Int(gain + 1)));
                short castRate = C16.Int(C16.LDiv(C16.Int((distanceByOrg + 3) * (distanceByCity + 6)) << 6, C16.Int(gain + 1)));
                short calculation = C16.Div(C16.Div(10000, C16.Int(_raid.Diff + 2)), causeCast);
                // At difficulty 2 the calculation is 10000 / 4 / 48 = 52, which adds 52 * 52 /
                // (Intel / 2 + 53). That is 51 from Intel 0 but only 26 from Intel 100, so gains
                // shrink as a person's Intel grows.
                person.Intel = C16.Int(person.Intel + C16.Int(C16.LDiv(calculation * calculation, C16.Int(person.Intel / 2 + calculation + 1))));
                found += RaiseCastProgress(i, org, city, castRate);
                if (person.Clues != 0 || distanceByOrg == 0 || distanceByCity == 0)
                {
                    int known = C16.Unsigned(person.Clues);
                    known = ShowMessageNotes(i, distanceByOrg + distanceByCity, known);
                    known = RevealRandomFacts(person, org == criminalOrg, city == criminalCity, known);
                    // When any fact changed, FindOrCreatePerson is handed the new bits, and this
                    // counts as one find.
                    if (C16.Unsigned(person.Clues) != known)
                    {
                        CampaignLibrary.FindOrCreatePerson(_raid.Ps, _raid.Nperson, _raid.Pl, _raid.Random, criminalOrg, criminalCity, known, true, RevealPersonFacts, _behaviour);
                        found++;
                    }
                }
            }
        }

        if (found == 0 && announce != 0)
        {
            ShowHint();
        }

        return found;
    }

    /// <summary>
    /// Raises the progress of each started activity this person performs. It reveals clues while
    /// progress times (Cover + 2) exceeds (known + 2) squared times 32, where known is the number
    /// of clues already revealed. At difficulty 2 with castRate 54 the gain is 1000 / 54 = 18; with
    /// Cover 1 and no clues, the first clue needs progress over 42.
    /// </summary>
    private int RaiseCastProgress(int person, int org, int city, int castRate)
    {
        int found = 0;
        for (int activity = 0; activity < _raid.NACTIVITY; activity++)
        {
            Activity record = _raid.Ac[activity];
            Activity2 data = _raid.Ac2[activity];
            if (record.Who == person && data.Chron <= _raid.ChronTime && data.Chron != -1)
            {
                data.Intel = C16.Int(data.Intel + C16.Div(C16.Div(5000, C16.Int(_raid.Diff + 3)), C16.Int(castRate)));
                byte known = _raid.PopCount[record.Clued & 31];
                while (C16.Int(data.Intel * (record.Cover + 2)) > (known + 2) * (known + 2) << 5 &&
                    (record.Clued & 31) != 31)
                {
                    found += Dossiers.RevealCastClue(activity, org, city, null) ? 1 : 0;
                    known = _raid.PopCount[record.Clued & 31];
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Reveals facts about the messages this person is party to. The threshold rises with each
    /// message: the first needs Cover * Intel / 96 above 2 per known fact plus 2, the next plus 3,
    /// and so on. Each new fact is shown, and for message kinds in MessageKinds, what is known
    /// about the other party is passed on to that person.
    /// </summary>
    private int ShowMessageNotes(int person, int distance, int known)
    {
        Person criminal = _raid.Ps[person];
        int blur = 2;
        for (int msg = 0; msg < _raid.NextSyn; msg++)
        {
            Synopsis data = _raid.Sn[msg];
            if (data.Who != person)
            {
                continue;
            }

            Event note = _raid.Ev[data.Data];
            while (C16.Div(C16.Int(_raid.Ac[note.Act].Cover * criminal.Intel), 96) > 2 * _raid.PopCount[data.Clues & 15] + blur &&
                (data.Clues & 15) != 15)
            {
                // Picks one of the four message facts at random; a fact already known just loops
                // again.
                int fact = 1 << GameLibrary.RandomBelow(_raid.Random, 4);
                if ((data.Clues & fact) == 0)
                {
                    Dossiers.ShowSuspectDossier(person, 0, 0);
                    // A message with a partner shows the full notes box. Others show only the
                    // heading and mark facts 2, 4 and 8 at once.
                    if ((note.Status & HasPartner) != 0)
                    {
                        ShowNotesBox(person, msg, fact);
                        data.Clues |= (short)fact;
                        Dossiers.ShowSuspectDossier(person, 0, 0);
                        Screens.WaitForKey();
                        criminal.Clues |= NewFacts;
                    }
                    else
                    {
                        WriteNotesHeading(person, msg, fact);
                        data.Clues |= 14;
                        Screens.WaitForKey();
                    }

                    data.Clues |= (short)fact;
                    short activityMask = C16.Shl(1, note.Act);
                    // The person's part in this activity becomes known when the message has no
                    // partner, or at difficulty 0 with distance 0 once all four facts are out.
                    if ((criminal.Rknown & activityMask) == 0 &&
                        ((_raid.Diff < 1 && distance == 0 && (data.Clues & 15) == 15) || (note.Status & HasPartner) == 0))
                    {
                        criminal.Rknown |= activityMask;
                        known |= NewFacts;
                        criminal.Clues &= ~NewFacts;
                        data.Clues |= AllMessageFacts;
                    }
                }
            }

            blur++;
            if ((note.Status & MessageKinds) != 0 && (data.Clues & 14) != 0)
            {
                Person caller = _raid.Ps[data.Who2];
                // Message fact bits 2, 4 and 8 have the same values as the person bits NameKnown,
                // OrgKnown and CityKnown. Masking with 6 passes on the name and organisation;
                // masking with 8 passes on the city, but only when the message's place matches
                // where the caller now is.
                CampaignLibrary.FindOrCreatePerson(_raid.Ps, _raid.Nperson, _raid.Pl, _raid.Random, caller.Org, caller.Loc, data.Clues & 6, false, RevealPersonFacts, _behaviour);
                if (data.Loc2 == caller.Loc)
                {
                    CampaignLibrary.FindOrCreatePerson(_raid.Ps, _raid.Nperson, _raid.Pl, _raid.Random, caller.Org, caller.Loc, data.Clues & 8, false, RevealPersonFacts, _behaviour);
                }
            }
        }

        return known;
    }

    /// <summary>
    /// Builds a notes heading in MessageText. It holds a coded-message or meeting-notes prefix
    /// (meeting notes wins when both bits are set), new or additional information depending on
    /// whether any fact was known before, the person, the log entry, and for the date fact the
    /// month and day.
    /// </summary>
    private void WriteNotesHeading(int person, int msg, int fact)
    {
        TextBuffer text = _raid.MessageText;
        Synopsis data = _raid.Sn[msg];
        short status = _raid.Ev[data.Data].Status;
        text.Text = "";
        if ((status & CodedMessage) != 0)
        {
            text.Text = _raid.StrCodedMessage;
        }

        if ((status & MeetingNotes) != 0)
        {
            text.Text = _raid.StrMeetingNotes;
        }

        text.Text += data.Clues == 0 ? _raid.StrNewInformation : _raid.StrAdditionalInformation;
        AppendPersonName(person);
        text.Text += _raid.StrNotesSpace;
        CampaignLibrary.AppendMsgLogEntry(text, _raid, _raid.Dossier.Names, _raid.Dossier.Words, _raid.Dossier.NumberText, msg);
        text.Text += _raid.StrNotesEllipsis;
        if ((fact & DateKnown) != 0)
        {
            text.Text += _raid.StrOn;
            text.Text += _raid.Dossier.Words.MonthNames[_raid.Pl.Ncase % 12];
            text.Text += _raid.StrDateSpace;
            // The day is Time / 1440 + 1, so minute 2000 falls on day 2.
            CStr.Itoa(C16.Int(C16.Div(data.Time, MinutesPerDay) + 1), _raid.Dossier.NumberText.Bytes, 10);
            text.Text += _raid.Dossier.NumberText.Text;
        }
    }

    /// <summary>
    /// Shows a partner message's notes: the heading, then the partner's name, organisation or city
    /// for whichever of those facts is being revealed. Naming the partner also marks his name as
    /// known.
    /// </summary>
    private void ShowNotesBox(int person, int msg, int fact)
    {
        WriteNotesHeading(person, msg, fact);
        TextBuffer text = _raid.MessageText;
        Synopsis data = _raid.Sn[msg];
        Person partner = _raid.Ps[data.Who2];
        if ((fact & PartyKnown) != 0)
        {
            partner.Clues |= NameKnown;
            AppendPersonName(data.Who2);
        }

        if ((fact & PartyOrgKnown) != 0)
        {
            text.Text += _raid.StrOfThe;
            text.Text += _raid.Org[partner.Org].Name;
        }

        if ((fact & PartyCityKnown) != 0)
        {
            text.Text += _raid.StrIn;
            text.Text += _raid.Ct[data.Loc2].Name;
        }

        text.Text += _raid.StrNotesEnd;
        Output.DrawFramedBox(16, 96, 264, 48, _raid.CGA ? 4 : 3);
        _raid.Rp1.BPen = 3;
        Text.DrawWrappedText(32, 20, 100, 11);
        Screens.WaitForKey();
    }

    /// <summary>
    /// Adds facts to a person while the number of known facts times 25 is below Intel, stopping
    /// once every revealable fact is known. A shared organisation or city is given first and ends
    /// the loop. Otherwise, with one fact known and Intel 60, two more are added, because 75 is not
    /// below 60. A person with nothing known gains nothing here.
    /// </summary>
    private int RevealRandomFacts(Person person, bool sameOrg, bool sameCity, int known)
    {
        while (known != 0 && (_raid.PopCount[(known & RevealableFacts) >> 8] +
            _raid.PopCount[known & 15]) * 25 < person.Intel && (known & RevealableFacts) != RevealableFacts)
        {
            if (sameOrg && (known & OrgKnown) == 0)
            {
                known |= OrgKnown;
                break;
            }

            if (sameCity && (known & CityKnown) == 0)
            {
                known |= CityKnown;
                break;
            }

            int fact;
            do
            {
                // Picks a random bit among the revealable facts not yet known; bits outside
                // RevealableFacts are drawn again.
                fact = 1 << GameLibrary.RandomBelow(_raid.Random, 12);
            } while ((fact & known & RevealableFacts) != 0 || (fact & RevealableFacts) == 0);
            known |= fact;
        }

        return known;
    }

    /// <summary>
    /// Shows a random hint about the person behind a random activity. The draw is below 8 - Diff,
    /// so at difficulty 4 only city, organisation, face and name can come up. Building hint 4 needs
    /// difficulty 3 or less, 5 needs 2 or less, 6 needs 1 or less, and 7 needs 0.
    /// </summary>
    private void ShowHint()
    {
        TextBuffer text = _raid.MessageText;
        text.Text = _raid.StrHintEmpty;
        short who = _raid.Ac[GameLibrary.RandomBelow(_raid.Random, _raid.NACTIVITY)].Who;
        Person criminal = _raid.Ps[who];
        _raid.Picface = -1;
        switch (GameLibrary.RandomBelow(_raid.Random, 8 - _raid.Diff))
        {
            case 0:
                text.Text = _raid.Ct[criminal.Loc].Name;
                // A city hint adds to that city's Active count; an organisation hint adds to its
                // counter and sets its clue bit 0.
                _raid.Active[criminal.Loc]++;
                break;
            case 1:
                text.Text = _raid.Org[criminal.Org].Name;
                _raid.OrgCounters[criminal.Org]++;
                _raid.Org[criminal.Org].Clues |= 1;
                break;
            case 2:
                text.Text = _raid.StrHintFace;
                _raid.Picface = criminal.Face;
                break;
            case 3:
                // The name is shown without becoming known.
                short cluesBefore = criminal.Clues;
                criminal.Clues |= NameKnown;
                text.Text = "";
                AppendPersonName(who);
                criminal.Clues = cluesBefore;
                break;
            case 4:
            case 6:
            {
                int org = _raid.AtLoc;
                int city = _raid.Ps[_raid.Ac[GameLibrary.RandomBelow(_raid.Random, _raid.NACTIVITY)].Who].Loc;
                ShowBuildingHint(org, city);
                break;
            }

            case 5:
            case 7:
            {
                int org = _raid.Ps[_raid.Ac[GameLibrary.RandomBelow(_raid.Random, _raid.NACTIVITY)].Who].Org;
                int city = _raid.InCity;
                ShowBuildingHint(org, city);
                break;
            }
        }

        // Nothing is shown when the chosen hint left the text blank, as ShowBuildingHint does when
        // its lead does not apply.
        if (text[0] != 0)
        {
            DrawSpeechBox();
            Screens.WaitForKey();
        }
    }

    /// <summary>
    /// Offers a building lead only when the organisation is plausible in the city, not yet known
    /// there, and present. It records the lead as LearnBuilding does, marks the organisation's clue
    /// bit, and shows the building picture.
    /// </summary>
    private void ShowBuildingHint(int org, int city)
    {
        TextBuffer text = _raid.MessageText;
        if (RaidIntelligenceRules.OrgPlausibleInCity(_raid, _raid.AtLoc, org, city) &&
            (_raid.Ct[city].OrgClues & (1 << org)) == 0 &&
            RaidIntelligenceRules.OrgPresenceInCity(_raid, city, org) != 0)
        {
            _raid.Ct[city].OrgClues |= (short)(1 << org);
            CampaignLibrary.AddLink(_raid.Lc, _raid.Ct, _raid.Nloc, org, city, HintLink, out int linked);
            _raid.Nloc = (short)linked;
            _raid.Org[org].Clues |= 1;
            text.Text = _raid.Org[org].Name;
            CampaignLibrary.AppendBuildingType(text, _raid.BuildingKinds,
                (c, o) => RaidIntelligenceRules.OrgPresenceInCity(_raid, c, o), city, org);
            text.Text += _raid.StrHintIn;
            text.Text += _raid.Ct[city].Name;
            _raid.Picface = BuildingPicture;
        }
        else
        {
            text.Text = "";
        }
    }

    /// <summary>
    /// Draws up to nine random finds from a searched safe; a successful find sets the counter to
    /// 999, which ends the loop. Finds on the suspect are drawn two times in five, and each other
    /// kind one time in five.
    /// </summary>
    public void EvidenceFoundText()
    {
        int tries = 0;
        do
        {
            switch (GameLibrary.RandomBelow(_raid.Random, 5))
            {
                case 4:
                    if (FindDoubleAgent())
                    {
                        tries = EvidenceFound;
                    }

                    break;
                case 0:
                    if (FindOrgFile())
                    {
                        tries = EvidenceFound;
                    }

                    break;
                case 1:
                    if (FindEquipment())
                    {
                        tries = EvidenceFound;
                    }

                    break;
                case 2:
                case 3:
                    if (FindEvidenceOnPerson())
                    {
                        tries = EvidenceFound;
                    }

                    break;
            }
        } while (++tries < EvidenceTries);
    }

    /// <summary>
    /// Reports a double agent in the current city when Doubles has its bit, otherwise in one random
    /// city when that city has its bit; city 3 is bit 8.
    /// </summary>
    private bool FindDoubleAgent()
    {
        int city = _raid.InCity;
        if ((_raid.Doubles & (1 << _raid.InCity)) == 0)
        {
            city = GameLibrary.RandomBelow(_raid.Random, 16);
        }

        if ((_raid.Doubles & (1 << city)) == 0)
        {
            return false;
        }

        TextBuffer text = _raid.MessageText;
        text.Text = _raid.StrCiaAgentIn;
        text.Text += _raid.Ct[city].Name;
        text.Text += _raid.StrIsDoubleAgent;
        ShowMessageBox(text, 20, 100);
        return true;
    }

    /// <summary>
    /// Finds a personnel file: organisation 0's file one time in three when the suspect has cast
    /// roles, otherwise organisation AtLoc's. When InterPol already has that organisation's bit, it
    /// reports where a random held plot object is instead.
    /// </summary>
    private bool FindOrgFile()
    {
        int org = _raid.Who == -1 ||
            (_raid.Ps[_raid.Who].Role & CastMembers) == 0 ||
            GameLibrary.RandomBelow(_raid.Random, 3) != 0
            ? _raid.AtLoc
            : 0;
        if ((_raid.InterPol & (1 << org)) == 0)
        {
            Dossiers.ShowPersonnelFile(org, true);
            return true;
        }

        MacGuffins macGuff = _raid.Mc[GameLibrary.RandomBelow(_raid.Random, 4)];
        if (macGuff.Who == -1)
        {
            return false;
        }

        TextBuffer text = _raid.MessageText;
        text.Text = macGuff.Name;
        text.Text += _raid.StrNowIn;
        text.Text += _raid.Ct[_raid.Ps[macGuff.Who].Loc].Name;
        text.Text += _raid.StrObjectEnd;
        ShowMessageBox(text, 20, 100);
        return true;
    }

    /// <summary>
    /// Finds a random one of the eight ItemPick items that is not already carried and adds it. The
    /// floor plan reveals every room, and each grenade item adds 2 of its kind up to 8, so 7
    /// becomes 8.
    /// </summary>
    private bool FindEquipment()
    {
        int item = _raid.ItemPick[GameLibrary.RandomBelow(_raid.Random, 8)];
        if ((_raid.Equip & (1 << item)) != 0)
        {
            return false;
        }

        TextBuffer text = _raid.MessageText;
        text.Text = _raid.StrYouFind;
        text.Text += _raid.ItemNames[item];
        text.Text += _raid.StrItemEnd;
        ShowMessageBox(text, 20, 80);
        _raid.Equip |= (short)(1 << item);
        if (item == FloorPlan)
        {
            for (int room = 0; room <= _raid.Nroom; room++)
            {
                _raid.Rm[room].Status |= RoomStatus.Visited;
            }
        }

        if (item == FragmentationGrenades)
        {
            _raid.Grenades[0] = (short)GameLibrary.Clamp(_raid.Grenades[0] + 2, 0, MaxGrenades);
        }

        if (item == GasGrenades)
        {
            _raid.Grenades[1] = (short)GameLibrary.Clamp(_raid.Grenades[1] + 2, 0, MaxGrenades);
        }

        if (item == StunGrenades)
        {
            _raid.Grenades[2] = (short)GameLibrary.Clamp(_raid.Grenades[2] + 2, 0, MaxGrenades);
        }

        return true;
    }

    /// <summary>
    /// Finds evidence for one activity bit drawn below NACTIVITY - 4 * CampaignDiff. An unknown
    /// part of the suspect's role is revealed. A known part becomes incriminating evidence, once
    /// per raid and never for person 0, and HandBack reports that through NotHurt.
    /// </summary>
    private bool FindEvidenceOnPerson()
    {
        short evidence = C16.Shl(1, GameLibrary.RandomBelow(_raid.Random, _raid.NACTIVITY - _raid.CampaignDiff * 4));
        if (_raid.Who == -1)
        {
            return false;
        }

        Person suspect = _raid.Ps[_raid.Who];
        bool incriminating = (_raid.ResultBits & RaidResults.Incriminated) != 0;
        if ((suspect.Role & evidence) == 0 ||
            (incriminating && (suspect.Rknown & evidence) != 0))
        {
            return false;
        }

        TextBuffer text = _raid.MessageText;
        text[0] = '\0';
        if ((evidence & suspect.Rknown) == 0)
        {
            suspect.Rknown |= evidence;
            Dossiers.ShowSuspectDossier(_raid.Who, 0, 0);
            text.Text = _raid.StrEvidenceEmpty;
            AppendPersonName(_raid.Who);
            text.Text += _raid.StrParticipant;
        }
        else if (!incriminating && _raid.Who != 0)
        {
            Dossiers.ShowSuspectDossier(_raid.Who, 0, 0);
            text.Text = _raid.StrIncriminating;
            AppendPersonName(_raid.Who);
            text.Text += _raid.StrIntoDoubleAgent;
            _raid.ResultBits |= RaidResults.Incriminated;
        }

        if (text[0] == 0)
        {
            return false;
        }

        ShowMessageBox(text, 20, 100);
        return true;
    }

    private void AppendPersonName(int person)
    {
        CampaignLibrary.AppendPersonName(_raid.MessageText, _raid.Ps, _raid.Org, _raid.Dossier.Names, person);
    }

    /// <summary>
    /// Runs the dossier's fact reveal with this class's message boxes. Menu.MenuPauseMode and
    /// Dossier.Paused are copied into each other before and after each box, so both keep the same
    /// value.
    /// </summary>
    private void RevealPersonFacts(int person, int before)
    {
        _raid.Dossier.Paused = C16.Bool(_raid.Menu.MenuPauseMode);
        Dossiers.RevealPersonFacts(person, before, (_, x, y) =>
        {
            _raid.Menu.MenuPauseMode = _raid.Dossier.Paused != 0;
            ShowMessageBox(_raid.MessageText, x, y);
            _raid.Dossier.Paused = C16.Bool(_raid.Menu.MenuPauseMode);
        });
        _raid.Menu.MenuPauseMode = _raid.Dossier.Paused != 0;
    }

    /// <summary>
    /// Draws the speech balloon holding MessageText near BalloonX and BalloonY. It adds a portrait
    /// when Picface is 0 or more, or the building picture when Picface is -2. The text is drawn
    /// twice, one pixel apart, in the shadow and letter colours.
    /// </summary>
    public void DrawSpeechBox()
    {
        int boxLeft = GameLibrary.Clamp(BalloonMinX, _raid.BalloonX - BalloonReachX, _raid.BalloonX);
        int boxTop = GameLibrary.Clamp(BalloonMinY, _raid.BalloonY - BalloonReachY, _raid.BalloonY);
        _world.Graphics.DrawImagePort(_raid.Rp1, boxLeft, boxTop, _raid.BalloonImages[0]);
        if (_raid.Picface > -1)
        {
            Screens.DrawPortrait(_raid.Picface, boxLeft + 66, boxTop + 24);
        }

        if (_raid.Picface == BuildingPicture)
        {
            _world.Graphics.DrawImagePort(_raid.Rp1, boxLeft + 55, boxTop + 7, _raid.BalloonImages[1]);
        }

        _raid.Rp1.BPen = SpeechBackground;
        Text.DrawWrappedText(14, boxLeft + 20, boxTop + 67, SpeechShadow);
        Text.DrawWrappedText(14, boxLeft + 19, boxTop + 67, SpeechLetters);
        Output.DrawRectOutline(boxLeft + 13, boxTop + 10, 119, 78, SpeechFrame);
        Output.DrawRectOutline(boxLeft + 57, boxTop + 41, 31, 16, SpeechFrame);
    }

    /// <summary>
    /// Kit-screen moves: digits 1 to 8 and the matching codes, going clockwise from up, each give
    /// one or two moves. A diagonal applies both moves in order, so 2 moves right and then up.
    /// </summary>
    private static Step[] StepsOf(int key) => key switch
    {
        1 or 18432 => [Step.Up],
        2 or 18688 => [Step.Right, Step.Up],
        3 or KeyRight => [Step.Right],
        4 or 20736 => [Step.Down, Step.Right],
        5 or 20480 => [Step.Down],
        6 or 20224 => [Step.Left, Step.Down],
        7 or KeyLeft => [Step.Left],
        8 or 18176 => [Step.Up, Step.Left],
        _ => [],
    };

    private int Neighbour(int item, Step step) => step switch
    {
        Step.Up => _raid.EquipNeighbours[item].Up,
        Step.Down => _raid.EquipNeighbours[item].Down,
        Step.Left => _raid.EquipNeighbours[item].Left,
        _ => _raid.EquipNeighbours[item].Right,
    };

    /// <summary>
    /// Loads the 15 kit icons and resets the ammunition; with chooseKit it runs the kit screen
    /// until Escape. The agent starts with the pistol (Equip 1) and five picks. Each loop
    /// highlights the pointed item, waits for a key, then moves the cursor or toggles the item.
    /// </summary>
    public void EquipmentScreen(bool chooseKit)
    {
        _world.Graphics.BeginImageCuts();
        Pictures.LoadPictureSwapped(_raid.EquipmentSheetName, 3);
        for (int item = 0; item < 15; item++)
        {
            ScreenArea cut = _raid.EquipSourceAreas[item];
            _raid.ItemIcons[item] = _world.Graphics.CutImage(3, cut.X1, cut.Y1, cut.Width, cut.Height);
        }

        _world.Graphics.EndImageCuts();
        _world.Graphics.SetColorMaps(_raid.CgaMapGame, _raid.CgaMapGame);
        // Each call moves the panel positions 6 pixels further right.
        ShiftPanelPlaces();
        _raid.Bullets = Rounds;
        _raid.Clips = SpareClips;
        _raid.Rm[0].Status |= RoomStatus.Visited;
        DrawMinimap(RadarLeft, RadarTop);
        if (!chooseKit)
        {
            // Without the kit screen, the visible page is only filled with colour 5.
            _world.Graphics.FillRect(_raid.Rp1, 0, 0, ScreenWidth, ScreenHeight, KitScreenColour);
            return;
        }

        DoSound(SoundKitOpens);
        int picksLeft = PicksAllowed;
        _raid.Equip = 1;
        int pointedItem = FirstItem;
        DrawStatusPanel();
        Input.BeginPointer();
        do
        {
            ScreenArea cut = _raid.EquipAreas[pointedItem];
            // The highlight recolours 1 to 11 in the item's area; the restore at the end of the
            // loop removes it.
            _world.Graphics.RecolorRect(_raid.Rp1,
                cut.X1, cut.Y1, cut.Width, cut.Height, CursorFrom, CursorTo);
            Output.WaitVsync(CursorWait);
            int key = WaitForKitKey(out int keyedItem);
            int leaving = pointedItem;
            foreach (Step step in StepsOf(key))
            {
                pointedItem = Neighbour(pointedItem, step);
            }

            if (keyedItem >= 0)
            {
                pointedItem = keyedItem;
            }

            // Enter or Space toggles the item. Only Escape ends the screen, even when no picks are
            // left.
            if (key is KeyEnter or KeySpace)
            {
                ToggleItem(pointedItem, ref picksLeft);
            }
            else if (key == KeyEscape)
            {
                picksLeft = -1;
            }

            // The item just left is redrawn from SavedScreen when it is carried and from the
            // background page when it is not, which also shows its carried state.
            ScreenArea leftArea = _raid.EquipAreas[leaving];
            var leftFrame = ((_raid.Equip & (1 << leaving)) != 0) ? _raid.SavedScreen : _raid.RpBack;
            _world.Graphics.CopyRect(leftFrame, leftArea.X1, leftArea.Y1,
                leftArea.Width, leftArea.Height, _raid.Rp1, leftArea.X1, leftArea.Y1);
        } while (picksLeft != -1);

        DoSound(SoundKitCloses);
    }

    /// <summary>
    /// Moves every icon, ammunition bar and round position 6 pixels right; a second call would move
    /// them again.
    /// </summary>
    private void ShiftPanelPlaces()
    {
        foreach (var point in _raid.EquipIconPos.Concat(_raid.AmmoBarPos).Concat(_raid.RoundIconPos))
        {
            point.X += PanelShift;
        }
    }

    /// <summary>
    /// Waits for a keypress, a joystick move or a pointer action on the kit screen; yields the key and, for the pointer,
    /// the item under it.
    /// </summary>
    private int WaitForKitKey(out int pointedItem)
    {
        pointedItem = -1;
        int key;
        do
        {
            key = -1;
            // The joystick is read first when it is on and no key is waiting; button B overrides
            // button A.
            if ((_raid.Status & Options.Joystick) != 0 && !_world.Input.Kbhit())
            {
                int dx = 0;
                int dy = 0;
                key = Input.ReadJoystickDir(ref dx, ref dy);
                if (Input.JoystickButtonDown(ButtonA))
                {
                    key = KeySpace;
                }

                if (Input.JoystickButtonDown(ButtonB))
                {
                    key = KeyEscape;
                }
            }
            else if (!Input.PointerOn || _world.Input.Kbhit())
            {
                // The keyboard is read when the pointer is off or a key is waiting; otherwise the
                // pointer is polled below.
                key = ReadKey();
            }

            if (key == -1)
            {
                key = KitPointerKey(out pointedItem);
            }
        } while (key == -1);

        return key;
    }

    /// <summary>
    /// The kit screen's pointer: pointing moves the cursor to the item, accepting over an item reads as Space and
    /// cancelling as Escape.
    /// </summary>
    private int KitPointerKey(out int pointedItem)
    {
        PointerEvent press = Input.ReadPointer(KitItemAt);
        pointedItem = press.Choice;
        // Pointing returns key 0. That key neither moves nor toggles, but it lets the item under
        // the pointer become the cursor.
        return press.Action switch
        {
            PointerAction.Point => 0,
            PointerAction.Accept when press.Choice >= 0 => KeySpace,
            PointerAction.Cancel => KeyEscape,
            _ => -1,
        };
    }

    /// <summary>The kit item under the pointer, or -1.</summary>
    private int KitItemAt(int x, int y)
    {
        // Only items 1 to 11 can be pointed at; the result is the list position plus 1.
        List<HitArea> pointables = [];
        for (int item = 1; item < 12; item++)
        {
            ScreenArea area = _raid.EquipAreas[item];
            pointables.Add(new HitArea(area.X1, area.Y1, area.Width, area.Height));
        }

        int hit = PointerHit.Area(x, y, pointables);
        return hit < 0 ? -1 : hit + 1;
    }

    /// <summary>
    /// Toggles an item on the kit screen and rebuilds the kit counts from Equip. Deselecting gives
    /// a pick back; selecting needs one.
    /// </summary>
    private void ToggleItem(int item, ref int picksLeft)
    {
        ScreenArea area = _raid.EquipAreas[item];
        if ((_raid.Equip & (1 << item)) != 0)
        {
            _raid.Equip &= (short)~(1 << item);
            _world.Graphics.CopyRect(_raid.RpBack, area.X1, area.Y1,
                area.Width, area.Height, _raid.Rp1, area.X1, area.Y1);
            picksLeft++;
        }
        else if (picksLeft != 0)
        {
            _raid.Equip |= (short)(1 << item);
            _world.Graphics.CopyRect(_raid.SavedScreen, area.X1, area.Y1,
                area.Width, area.Height, _raid.Rp1, area.X1, area.Y1);
            picksLeft--;
        }

        // Without the Uzi the agent carries the pistol.
        _raid.Equip = (short)(((_raid.Equip & 2) == 0 ? 1 : 0) + (_raid.Equip & 32766));
        // The line above keeps bits 1 to 14 and sets bit 0 only without bit 1. Bit 3 gives 10
        // bugs. Bit 11 gives 2 grenades of every kind, and bits 8 to 10 give 8 of their own kind,
        // so bits 8 and 11 give 8, 2 and 2.
        _raid.Bugs = (short)((_raid.Equip & 8) != 0 ? BugBag : 0);
        for (int pack = 0; pack < _raid.Grenades.Length; pack++)
        {
            _raid.Grenades[pack] = (short)((_raid.Equip & 2048) != 0 ? SpareGrenadeCount : 0);
        }

        for (int type = 0; type < _raid.Grenades.Length; type++)
        {
            if ((_raid.Equip & (1 << (8 + type))) != 0)
            {
                _raid.Grenades[type] = FullGrenades;
            }
        }

        DrawStatusPanel();
    }

    private enum Step { Up, Down, Left, Right, }

    /// <summary>
    /// F1 or Enter acts on the cell ahead. An information piece reveals the suspect's whole role
    /// the first time and is removed. A prisoner brings up the arrest question. Anything else is
    /// described, and opened or closed, by UsePiece. The result shows on the status line.
    /// </summary>
    public void ArrestPrompt()
    {
        GuardRules.FindFrontCell(_raid);
        TextBuffer message = _raid.MessageText;
        message.Text = _raid.StrUseEmpty;
        int frontCell = RaidState.Cell(_raid.FrontCellX, _raid.FrontCellY);
        if (_raid.CellMap[frontCell] != 255)
        {
            int tile = _raid.CellMap[frontCell] & 63;
            if (tile == TileInformation)
            {
                if ((_raid.ResultBits & RaidResults.InformationFound) != 0)
                {
                    // A second use of the information piece does nothing and shows nothing.
                    return;
                }

                _raid.ResultBits |= RaidResults.InformationFound;
                if (_raid.Who != -1)
                {
                    _raid.Ps[_raid.Who].Rknown |= _raid.Ps[_raid.Who].Role;
                }

                _raid.CellMap[frontCell] = 255;
            }

            if (tile == TilePrisoner && !AskToArrest())
            {
                return;
            }

            UsePiece(frontCell, tile);
        }

        ShowStatusLine(message.Text);
    }

    /// <summary>Asks whether to arrest the suspect; returns whether the arrest was made.</summary>
    private bool AskToArrest()
    {
        // No arrest on a jailbreak. Asking raises a 240 alarm in the room even when the arrest has
        // already been made.
        if (_raid.GameMode == RescueMode)
        {
            return false;
        }

        GuardRules.RaiseAlert(_raid, _raid.InRoom, ArrestAlert);
        if ((_raid.ResultBits & RaidResults.Arrested) != 0)
        {
            return false;
        }

        SaveScreen();
        _world.Input.SetNumLock(false);
        SetPalette(NormalPalette);
        if (_raid.Who != -1)
        {
            _raid.Ps[_raid.Who].Clues |= 1;
            Dossiers.ShowSuspectDossier(_raid.Who, 0, 0);
        }

        TextBuffer text = _raid.MessageText;
        text.Text = _raid.StrArrestQuestion;
        AppendPersonName(_raid.Who);
        text.Text += _raid.StrArrestChoices;
        // Choice 0 makes the arrest; any other choice declines.
        int choice = ShowMessageBox(text, 100, 140);
        _world.Input.SetNumLock(true);
        _world.Graphics.SetColorMaps(_raid.CgaMapGame, _raid.CgaMapGame);
        RestoreFullScreen();
        if (choice != 0)
        {
            return false;
        }

        _raid.ResultBits |= RaidResults.Arrested;
        // The message is emptied once the arrest is made.
        text[0] = '\0';
        return true;
    }

    /// <summary>
    /// Describes the piece and, if it can open, toggles it. A terminal read for the first time gets
    /// bit 64 and reveals one password letter. Locked cabinets are matched with bit 1 ignored, so
    /// types 29 and 31 both need the tools, as does the floor safe.
    /// </summary>
    private void UsePiece(int cell, int tile)
    {
        TextBuffer text = _raid.MessageText;
        ObjectType piece = _raid.TileType(tile);
        text.Text = piece.PrintedName();
        TileFlags flags = TileBits(_raid.CellMap[cell] & 63);
        if ((flags & TileFlags.Buggable) != 0)
        {
            text.Text += _raid.StrCanBug;
        }

        if ((flags & TileFlags.Photo) != 0)
        {
            text.Text += _raid.StrCanPhoto;
        }

        if ((flags & TileFlags.Terminal) != 0 && (_raid.CellMap[cell] & 64) == 0)
        {
            _raid.CellMap[cell] |= 64;
            RevealPasswordLetter();
        }

        if ((piece.Bits & TileFlags.Openable) == 0)
        {
            return;
        }

        // Safes and locked cabinets open only with the safecracking tools.
        if (((tile & 253) == TileLockedCabinet || tile == TileFloorSafe) && (_raid.Equip & SafecrackingTools) == 0)
        {
            return;
        }

        bool isDoor = (piece.Bits & TileFlags.Door) != 0;
        // Closing replaces the hints with the closed message. OpenDoorCount goes down when a piece
        // closes and up when it opens.
        if ((_raid.CellMap[cell] & 128) != 0)
        {
            text.Text = piece.PrintedName();
            text.Text += _raid.StrClosed;
            _raid.OpenDoorCount--;
            DoSound(isDoor ? SoundCloseDoor : SoundClosePiece);
        }
        else
        {
            _raid.OpenDoorCount++;
            DoSound(isDoor ? SoundOpenDoor : SoundOpenPiece);
        }

        // Bit 128 is the open state that RedrawCell and the door halves read.
        _raid.CellMap[cell] ^= 128;
        RedrawCell(_raid.FrontCellX, _raid.FrontCellY);
    }

    /// <summary>
    /// F2 photographs the piece ahead when it can be photographed and is open or cannot open; bit
    /// 64 marks it as taken. Each photo adds the room type's Intel to PhotoVal. With faces on and
    /// outside practice, it then gathers intelligence, or searches for evidence in the case of a
    /// floor safe.
    /// </summary>
    public void TakePhoto()
    {
        GuardRules.FindFrontCell(_raid);
        int cell = RaidState.Cell(_raid.FrontCellX, _raid.FrontCellY);
        int frontTile = _raid.CellMap[cell];
        int pieceType = frontTile & 63;
        bool picTaken = false;
        TextBuffer message = _raid.MessageText;
        message.Text = _raid.StrNothingToPhotograph;
        if (frontTile != 255 && (TileBits(pieceType) & TileFlags.Photo) != 0)
        {
            if ((frontTile & 64) != 0)
            {
                message.Text = _raid.StrAlreadyPhotographed;
            }
            else if ((frontTile & 128) != 0 || (TileBits(pieceType) & TileFlags.Openable) == 0)
            {
                message.Text = _raid.TileType(pieceType).PrintedName();
                message.Text += _raid.StrPhotographed;
                _raid.CellMap[cell] |= 64;
                picTaken = true;
            }
            else
            {
                message.Text = _raid.StrOpen;
                message.Text += _raid.TileType(pieceType).PrintedName();
                message.Text += _raid.StrFirst;
            }
        }

        if (_raid.PhotosTaken >= FilmLength)
        {
            picTaken = false;
            message.Text = _raid.StrOutOfFilm;
        }

        ShowStatusLine(message.Text);
        if (!picTaken)
        {
            return;
        }

        _raid.PhotosTaken++;
        short intel = _raid.Rms[_raid.Rm[_raid.InRoom].Type].Intel;
        _raid.PhotoVal = C16.Int(_raid.PhotoVal + intel);
        DrawFilmCounter();
        SetPalette(CameraFlashPalette);
        DoSound(SoundCamera);
        Output.WaitVsync(5);
        SetPalette(NormalPalette);
        int? multiplier = pieceType < 24 ? null : 2;
        if (pieceType >= TileLockedCabinet)
        {
            multiplier = 3;
        }

        if (pieceType >= 32)
        {
            multiplier = 2;
        }

        if (pieceType == TileFloorSafe)
        {
            multiplier = SafeSearch;
        }

        if (!_raid.FacesOn || (_raid.Status & Options.Practice) != 0)
        {
            return;
        }

        if (!multiplier.HasValue)
        {
            throw new UninitialisedReadException("take_photo's multiplier, a piece below type 0x18");
        }

        int value = multiplier.Value;
        Room room = _raid.Rm[_raid.InRoom];
        _raid.BalloonX = C16.Int(((_raid.FrontCellX - room.X) << 4) + _raid.BaseX);
        _raid.BalloonY = C16.Int(((_raid.FrontCellY - room.Y) << 4) + _raid.BaseY);
        short raidDiff = _raid.Diff;
        _raid.Diff = _raid.CampaignDiff;
        SaveScreen();
        if (value != SafeSearch)
        {
            GatherIntelligence(_raid.AtLoc, _raid.InCity, C16.Int(intel * value), value);
        }
        else
        {
            EvidenceFoundText();
        }

        _world.Graphics.SetColorMaps(_raid.CgaMapGame, _raid.CgaMapGame);
        RestoreFullScreen();
        _raid.Rp1.BPen = 1;
        if (value == SafeSearch)
        {
            DrawMinimap(RadarLeft, RadarTop);
            DrawStatusPanel();
        }

        _raid.Diff = raidDiff;
    }

    public void DoSound(int effect)
    {
        if ((_raid.Status & Options.Sound) != 0)
        {
            _world.Sound.PlaySound(effect, _raid.SoundMode, _raid.SoundVariant);
        }
    }

    public void SetPalette(int palette)
    {
        _world.Graphics.SetPalette(_raid.PaletteSets[palette]);
    }

    public void DrawSprite(int sprite, int x, int y)
    {
        _world.Graphics.DrawImagePort(_raid.Rp1, x, y, _raid.SpriteHandles[sprite]);
    }

    public void DrawIcon(int index, int x, int y)
    {
        _world.Graphics.DrawImagePort(_raid.Rp1, x, y, _raid.IconHandles[index]);
    }

    public void DrawMinimap(int x, int y)
    {
        _raid.Rp1.PageNr = 1;
        Output.FillRectCorners(x, y, x + 119, y + 95, Cyan);
        if (_raid.GameMode != 3)
        {
            Output.DrawRectOutline(x - 1, y - 1, 121, 97, Grey);
            for (int column = 0; column < 40; column++)
            {
                for (int row = 0; row < 32; row++)
                {
                    DrawRadarCell(x, y, column, row);
                }
            }
        }

        // Laid traps are marked with a cross.
        foreach (Grenade grenade in _raid.Gr)
        {
            if ((grenade.Type != -1 && grenade.Time == -9998) || grenade.Time == TrapWaiting)
            {
                short dotX = C16.Int(C16.Div(C16.Int(RadarScale * grenade.Px), 16) + x);
                short dotY = C16.Int(C16.Div(C16.Int(RadarScale * grenade.Py), 16) + y);
                Output.DrawLine(dotX - 1, dotY - 1, dotX + 1, dotY + 1, White);
                Output.DrawLine(dotX + 1, dotY - 1, dotX - 1, dotY + 1, White);
            }
        }

        _raid.Rp1.PageNr = 0;
        _world.Graphics.CopyRect(_raid.RpBack, x - 1, y - 1, 122, 98, _raid.Rp1, x - 1, y - 1);
    }

    private void DrawRadarCell(int x, int y, int column, int row)
    {
        int at = RaidState.Cell(column, row);
        Room room = _raid.Rm[_raid.RoomAtCell[at]];
        if ((room.Status & RoomStatus.Visited) == 0 && (_raid.Equip & (1 << FloorPlan)) == 0)
        {
            return;
        }

        int dotX = RadarCell * column + x;
        int dotY = RadarCell * row + y;
        byte cell = _raid.CellMap[at];
        if (cell != 255)
        {
            ObjectType piece = _raid.TileType(cell & 63);
            int spriteX = C16.Div(piece.SpriteX, 16) * 3;
            int spriteY = C16.Div(piece.SpriteY, 16) * 3 + RadarTilesY;
            _world.Graphics.CopyRect(_raid.RpSprite, spriteX, spriteY, 3, 3, _raid.Rp1, dotX, dotY);
            return;
        }

        Output.FillRectCorners(dotX, dotY, dotX + 2, dotY + 2, _raid.RoomAtCell[at] != 0 ? Cyan : 0);
        if ((room.Status & RoomStatus.Gas) != 0)
        {
            Output.FillRectCorners(dotX, dotY, dotX + 2, dotY + 2, Red);
        }
    }

    public void DrawStatusPanel()
    {
        _world.Graphics.CopyRect(_raid.RpBack, 176, 0, 144, 100, _raid.Rp1, 176, 0);
        IGraphicsDriver graphics = _world.Graphics;
        int tried = 0;
        // The selected grenade type moves on to one that is still carried.
        while (_raid.Grenades[_raid.Gtype] <= 0)
        {
            if (++tried >= 4)
            {
                break;
            }

            _raid.Gtype = (short)((_raid.Gtype + 1) % 3);
        }

        if (tried < 4)
        {
            ScreenPoint ammo = _raid.AmmoBarPos[_raid.Gtype];
            graphics.FillRect(_raid.Rp1,
                ammo.X - 1, ammo.Y - 1,
                C16.Int(6 * _raid.Grenades[_raid.Gtype] + 8), 15, LightBlue);
        }

        for (int pack = 7; pack >= 0; pack--)
        {
            if ((_raid.Equip & (1 << pack)) != 0 && pack != 3)
            {
                graphics.DrawImagePort(_raid.Rp1, _raid.EquipIconPos[pack].X, _raid.EquipIconPos[pack].Y, _raid.ItemIcons[pack]);
            }
        }

        if ((_raid.Equip & Camera) != 0)
        {
            DrawFilmCounter();
        }

        ScreenPoint roundIcon = _raid.RoundIconPos[0];
        for (int round = 0; round < _raid.Bullets; round++)
        {
            graphics.DrawImagePort(_raid.Rp1, 5 * round + roundIcon.X, roundIcon.Y, _raid.ItemIcons[11]);
        }

        roundIcon = _raid.RoundIconPos[1];
        for (int clip = 0; clip < _raid.Clips; clip++)
        {
            graphics.DrawImagePort(_raid.Rp1, 13 * clip + roundIcon.X, roundIcon.Y, _raid.ItemIcons[12]);
        }

        ScreenPoint bugIcon = _raid.EquipIconPos[3];
        for (int bug = 0; bug < _raid.Bugs; bug++)
        {
            graphics.DrawImagePort(_raid.Rp1, (bug & 1) * 9 + bugIcon.X, bug / 2 * 7 + bugIcon.Y, _raid.ItemIcons[3]);
        }

        for (int wound = 0; wound < _raid.Wounds; wound++)
        {
            graphics.DrawImagePort(_raid.Rp1, 6 * wound + 260, (wound & 1) * 10 + wound + 63, _raid.ItemIcons[13]);
        }

        for (int pack = 0; pack < 3; pack++)
        {
            ScreenPoint ammo = _raid.AmmoBarPos[pack];
            for (int grenade = 0; _raid.Grenades[pack] > grenade; grenade++)
            {
                graphics.DrawImagePort(_raid.Rp1, 6 * grenade + ammo.X, ammo.Y, _raid.ItemIcons[8 + pack]);
            }
        }

        DrawKnownPassword();
    }

    /// <summary>Shows the password's known letters once any of them is known.</summary>
    private void DrawKnownPassword()
    {
        for (int c = 0; _raid.PasswordWord.Length > c; c++)
        {
            if (_raid.PasswordMask[c] != '.')
            {
                _world.Graphics.FillRect(_raid.Rp1, 248, 88, 64, 9, LightGreen);
                Output.DrawRectOutline(248, 88, 64, 9, Green);
                Output.DrawTextFlag0(MaskText(), 250, 89, Magenta);
                return;
            }
        }
    }

    private string MaskText()
    {
        int terminator = Array.IndexOf(_raid.PasswordMask, '\0');
        if (terminator < 0)
        {
            throw new MemoryOverrunException("the password mask has no end mark");
        }

        return new string(_raid.PasswordMask, 0, terminator);
    }

    public void RefreshStatusPanel() => DrawStatusPanel();

    public void TacEndMessage()
    {
        if (_raid.InRoom != 0)
        {
            _raid.ResultValue = -1;
            int limit = (_raid.Equip & Vest) != 0 ? 3 : 1;
            _raid.MessageText.Text = _raid.Bg[0].Stun > KnockedOut ? _raid.StrOvercomeByGas
                : limit < _raid.Wounds ? _raid.StrOvercomeByWounds : _raid.StrPrisonerReleased;
        }
        else
        {
            _raid.ResultValue = _raid.BugVal;
            bool succeeded = _raid.Rtime > 64 && (_raid.GameMode == 3 || _raid.GameMode == 2) &&
                GuardRules.AwakeGuardCount(_raid, _behaviour) == 0;
            _raid.MessageText.Text = succeeded ? _raid.StrEnemiesEliminated : _raid.StrSlipOut;
        }

        _raid.Menu.MenuPauseMode = true;
        ShowMessageBox(_raid.MessageText, 32, 100);
        Output.WaitVsync(120);
    }

    public void PlantBug()
    {
        GuardRules.FindFrontCell(_raid);
        byte tile = _raid.CellMap[RaidState.Cell(_raid.FrontCellX, _raid.FrontCellY)];
        if (_raid.Bugs == 0)
        {
            return;
        }

        Room room = _raid.Rm[_raid.InRoom];
        bool bugged = (room.Status & RoomStatus.Bugged) != 0;
        if (tile != 255 && (_raid.TileType(tile & 63).Bits & TileFlags.Buggable) != 0 && !bugged)
        {
            _raid.BugsPlanted++;
            DoSound(SoundBugPlanted);
            _raid.BugVal = C16.Int(_raid.BugVal + _raid.Rms[room.Type].Intel);
            room.Status |= RoomStatus.Bugged;
            _raid.Bugs--;
            RefreshStatusPanel();
            _raid.MessageText.Text = _raid.TileType(tile & 63).PrintedName() + _raid.StrBugged;
        }
        else
        {
            _raid.MessageText.Text = bugged ? _raid.StrRoomAlreadyBugged : _raid.StrNothingToBug;
        }

        ShowStatusLine(_raid.MessageText.Text);
    }

    /// <summary>
    /// Aims a shot, and fires it when <paramref name="fire"/> is set; without firing, shows the chance of a hit.
    /// </summary>
    public void AimAndFire(int shooter, int fire)
    {
        int target;
        if (shooter != 0)
        {
            target = GuardRules.LineOfSightToPlayer(_raid, shooter) != 0 ? 0 : -1;
        }
        else
        {
            if (_raid.Bullets == 0)
            {
                return;
            }

            if (fire != 0)
            {
                _raid.Bullets--;
                DrawStatusPanel();
                _raid.PlayerActed = true;
            }

            target = NearestGuardInSight();
        }

        int chance = 0;
        if (target != -1)
        {
            BadGuy aimer = _raid.Bg[shooter];
            BadGuy aimed = _raid.Bg[target];
            int distance = BuildingRules.ApproxDistance(aimer.Px - aimed.Px, aimer.Py - aimed.Py);
            if (target == 0)
            {
                _raid.Alarm++;
                GuardRules.RaiseAlert(_raid, _raid.InRoom, CrimeAlarm);
                chance = C16.Div(aimer.Sighting, C16.Int(5 - _raid.Diff));
                if (_raid.PlayerState != Walking)
                {
                    chance++;
                }

                if (_raid.Diff == 0)
                {
                    chance = 1;
                }
            }
            else
            {
                chance = aimed.Sighted / 2;
                if ((_raid.Equip & Uzi) != 0)
                {
                    chance++;
                }

                if (fire != 0)
                {
                    aimed.Sighted = 0;
                }
            }

            chance += 1 - distance / 48;
            if (fire != 0)
            {
                Shoot(aimer, aimed, target == 0, chance);
            }
        }
        else if (fire != 0)
        {
            DoSound(SoundGuardMissed);
        }

        if (fire != 0)
        {
            SetPalette(ShotFlashPalette);
            Output.WaitVsync(1);
            SetPalette(NormalPalette);
            return;
        }

        if (chance != 0)
        {
            int colour = _raid.AimChanceColour[GameLibrary.Clamp(chance, 0, 4)];
            _world.Graphics.DrawImagePort(_raid.Rp1, 4, 1, _raid.ItemIcons[AimIcon]);
            _world.Graphics.RecolorRect(_raid.Rp1, 4, 1, 16, 16, AimIconColour, colour);
        }
    }

    private int NearestGuardInSight()
    {
        int nearest = -1;
        int best = 9999;
        for (int id = 1; id <= 8; id++)
        {
            BadGuy guard = _raid.Bg[id];
            if ((guard.Status & ActorFlags.Active) != 0 && guard.Room == _raid.InRoom && guard.Stun <= OutStun)
            {
                int dx = guard.Px - _raid.Px;
                int dy = guard.Py - _raid.Py;
                int direction = GuardRules.DirectionFromVectorCoarse(dx, dy);
                if ((direction == _raid.PlayerFacing || (_raid.PlayerFacing - 2 & 7) + 1 == direction) &&
                    GuardRules.LineOfSightToPlayer(_raid, id) != 0)
                {
                    int distance = BuildingRules.ApproxDistance(dx, dy);
                    if (distance < best)
                    {
                        nearest = id;
                        best = distance;
                    }
                }
            }
        }

        return nearest;
    }

    private void Shoot(BadGuy aimer, BadGuy aimed, bool atPlayer, int chance)
    {
        bool uzi = (_raid.Equip & Uzi) != 0;
        if (atPlayer)
        {
            aimer.Sighting = 0;
        }

        if (GameLibrary.RandomBelow(_raid.Random, 4) < chance)
        {
            aimed.Status |= ActorFlags.Hit;
            DoSound(atPlayer ? SoundPlayerHit : uzi ? SoundUziShot : SoundGuardHit);
            return;
        }

        DoSound(atPlayer ? SoundPlayerMissed : uzi ? SoundUziShot : SoundGuardMissed);
        GuardRules.RaiseAlert(_raid, _raid.InRoom, CrimeAlarm);
        _raid.AlertCellX = C16.Div(_raid.Px, 16);
        _raid.AlertCellY = C16.Div(_raid.Py, 16);
    }

    public void DrawRoomView(int room)
    {
        IGraphicsDriver graphics = _world.Graphics;
        Output.FillRectCorners(0, 0, ViewWidth, ViewHeight, ViewBlue);
        for (int y = 0; y < ViewHeight; y += 2)
        {
            Output.DrawLine(0, y, ViewWidth, y, ViewStripes);
        }

        Output.DrawLine(171, 0, 171, 199, ViewEdge);
        Output.DrawLine(ViewWidth, 0, ViewWidth, 199, ViewStripes);
        Room area = _raid.Rm[room];
        int width = area.Dx << 4;
        int height = area.Dy << 4;
        _raid.BaseX = C16.Int(-(width / 2 - ViewCentreX));
        _raid.BaseY = C16.Int(-(height / 2 - ViewCentreY));
        for (int column = 0; area.Dx > column; column++)
        {
            for (int row = 0; area.Dy > row; row++)
            {
                graphics.CopyRect(_raid.RpSprite, FloorTileX, FloorTileY, 16, 16, _raid.Rp1, (column << 4) + _raid.BaseX, (row << 4) + _raid.BaseY);
            }
        }

        _raid.RoomLeft = C16.Int(area.X << 4);
        _raid.RoomTop = C16.Int(area.Y << 4);
        _raid.RoomRight = C16.Int(width + _raid.RoomLeft - 1);
        _raid.RoomBottom = C16.Int(height + _raid.RoomTop - 1);
        for (int row = 0; area.Dy > row; row++)
        {
            for (int column = 0; area.Dx > column; column++)
            {
                byte tile = _raid.CellMap[RaidState.Cell(area.X + column, area.Y + row)];
                if (tile != 255)
                {
                    int spriteY = _raid.TileType(tile & 63).SpriteY;
                    if ((tile & 128) != 0)
                    {
                        spriteY += OpenTileOffset;
                    }

                    ObjectType piece = _raid.TileType(tile & 63);
                    graphics.CopyRect(_raid.RpSprite, piece.SpriteX, spriteY, 16, 16, _raid.Rp1, (column << 4) + _raid.BaseX, (row << 4) + _raid.BaseY);
                }
            }
        }

        Output.DrawRectOutline(_raid.BaseX - 1, _raid.BaseY - 1, width + 1, height + 1, RoomFrame);
        graphics.CopyRect(_raid.Rp1, 0, 0, ViewWidth, ViewHeight, _raid.RpBack, 0, 0);
        Output.DrawRectOutline(26, 0, 143, 18, TitleFrame);
        graphics.FillRect(_raid.Rp1, 27, 1, 141, 16, Blue);
        Output.DrawTextFlag0(_raid.GameMode == 3 ? _raid.StrStreet : _raid.Rms[_raid.Rm[_raid.InRoom].Type].Name, 32, 2, TitleLetters);
        DrawStatusPanel();
    }

    public void SaveScreen()
    {
        _world.Graphics.CopyRect(_raid.Rp1, 0, 0, ScreenWidth, ScreenHeight, _raid.SavedScreen, 0, 0);
    }

    public void RestoreFullScreen()
    {
        _world.Graphics.CopyRect(_raid.SavedScreen, 0, 0, ScreenWidth, ScreenHeight, _raid.Rp1, 0, 0);
    }

    public void ShowStatusLine(string text)
    {
        Output.FillRectCorners(27, 10, 168, 17, Blue);
        Output.DrawTextFlag0(text, C16.Int(-(text.Length * 3 - 100)), 10, White);
    }

    public void DrawStatusClock()
    {
        Output.FillRectCorners(123, 2, 168, 9, Blue);
        if ((_raid.Rtime & 4) != 0)
        {
            if ((_raid.Rm[_raid.InRoom].Status & RoomStatus.Gas) != 0)
            {
                Output.DrawTextFlag0(_raid.StrGas, 132, 2, Red);
                return;
            }
        }
        else if (_raid.Disguised)
        {
            Output.DrawTextFlag0(_raid.StrDisguise, 124, 2, Green);
            return;
        }

        Output.DrawTextFlag0(LibraryTexts.FormatClockTime(_raid.ClockText, _raid.Gtime, _raid.Rtime), 124, 2, White);
    }

    public void DrawFilmCounter()
    {
        _world.Graphics.FillRect(_raid.Rp1, 222, 86, 15, 9, 0);
        _raid.MessageText.Text = C16.Int(FilmLength - _raid.PhotosTaken).ToString(CultureInfo.InvariantCulture);
        Output.DrawTextFlag0(_raid.MessageText.Text, 224, 87, LightGreen);
    }

    /// <summary>Reads a key; the keypad's and the cursor keys' variants are folded onto the codes the raid reads.</summary>
    public int ReadKey()
    {
        short key = C16.Int(_world.Input.ReadKeyRaw());
        switch (key)
        {
            case -3072:
                return KeyRight;
            case 18268:
                return 18176;
            case 18558:
                return 18432;
            case 19267:
                return 19252;
            case 19324:
                return KeyLeft;
            case 19782:
                return 19766;
            case 20576:
                return 20480;
            case 18176:
            case 18231:
            case 18432:
            case 18488:
            case 18688:
            case 18745:
            case KeyLeft:
            case 19252:
            case KeyRight:
            case 19766:
            case 20224:
            case 20273:
            case 20480:
            case 20530:
            case 20736:
            case 20787:
                return key;
            default:
                return (key & 255) == 0 ? key : key & 255;
        }
    }

    public LibraryPictures Pictures => _pictures ??= new LibraryPictures(_world);

    public LibraryHandOff HandOff => _handOff ??= new LibraryHandOff(_raid, _shared, _world,
        (text, x, y) => { ShowMessageBox(text, x, y); });

    public void TacInit()
    {
        ChooseRaidKind();
        _shared.NextModule = LeaveGame;
        HandOff.ReadEnvState(_raid.HandOff.StrEnvSveRead);
        SetDifficulty();
        FindTheTarget();
        SetTimeOfDay();
        _raid.FacesOn = true;
        SetGuardsLeft();
        _raid.Random.Srand((ushort)((_raid.InCity + 13) * (_raid.AtLoc + 7) * 23 + (_raid.TheSeed & 16383)));
        _raid.PageBuffer = (short)_world.Graphics.AllocPageBuffer(DriverWorkPage);
        _world.Graphics.SetPageBuffer(DriverWorkPage, _raid.PageBuffer);
        _raid.Rp1.FontNr = MenuFont;
        _raid.Rp1.BPen = White;
        SetPalette(NormalPalette);
        LoadBalloonPictures();
        LoadSpritesPic();
        LoadGuardPictures();
        GenerateBuilding();
        _raid.RandomSeed = LibraryRandom.SeedRandom(_raid.Random, _world.Timer);
        ReadTextLine();
        FinishSetUp();
        PlayFrames();
        HandBack();
    }

    private void ChooseRaidKind()
    {
        switch (_shared.NextModule)
        {
            case EscapeCode:
                _raid.GameMode = 1;
                break;
            case JailbreakCode:
                _raid.GameMode = 2;
                break;
            case AmbushCode:
                _raid.GameMode = 3;
                break;
        }

        if (_raid.Status.HasFlag(Options.Practice))
        {
            _raid.GameMode = 0;
        }
    }

    private void SetDifficulty()
    {
        _raid.GameSpeed = (short)(_raid.Skills >> GameSpeedShift & GameSpeedMask);
        _raid.CampaignDiff = _raid.Diff;
        _raid.Diff = (short)(_raid.Diff - (_raid.Skills & KitQualityMask) + 1);
        if (_raid.GameMode == 2)
        {
            _raid.Diff++;
        }

        if (_raid.GameMode == 0)
        {
            _raid.SharedAlert = _shared.Alert;
        }

        if (_raid.CampaignDiff != 0)
        {
            _raid.Diff += (short)GameLibrary.Clamp(C16.Div(C16.Int(_raid.SharedAlert * _raid.CampaignDiff), AlertPerLevel), 0, 1);
        }
        else
        {
            _raid.Diff = EasiestRaid;
        }

        _raid.Diff = (short)GameLibrary.Clamp(_raid.Diff, EasiestRaid, HardestRaid);
    }

    private void FindTheTarget()
    {
        _raid.Who = -1;
        if (_raid.GameMode == 0)
        {
            for (int person = 0; person < _raid.Nperson; person++)
            {
                if (_raid.Ps[person].Org == _raid.AtLoc && _raid.Ps[person].Loc == _raid.InCity)
                {
                    _raid.Who = (short)person;
                }
            }
        }

        if (_raid.Who != -1 && _raid.Ps[_raid.Who].Alert < 0 && _raid.Ps[_raid.Who].Alert != -3)
        {
            _raid.Who = -1;
        }

        if (_raid.GameMode == 2)
        {
            _raid.Who = (short)_shared.Target;
        }
    }

    private void SetTimeOfDay()
    {
        _raid.Hour = (short)C16.URem(C16.UDiv(C16.Unsigned(_raid.Gtime), (ushort)MinutesPerHour), (ushort)HoursPerDay);
        _raid.Night = _raid.Hour < NightEnds || _raid.Hour >= NightBegins;
    }

    private void SetGuardsLeft()
    {
        _raid.GuardsLeft = (short)(_raid.Diff * 4 + 8);
        switch (_raid.GameMode)
        {
            case 1:
                _raid.GuardsLeft = (short)(3 * _raid.Diff + 3);
                break;
            case 2:
                _raid.GuardsLeft = (short)(_raid.CampaignDiff * 2 + 4);
                break;
            case 3:
                _raid.GuardsLeft = (short)(_raid.CampaignDiff * 2 + 2);
                break;
        }
    }

    private void LoadBalloonPictures()
    {
        _world.Graphics.BeginImageCuts();
        Pictures.LoadPictureSwapped(_raid.BalloonSheetName, SheetPage);
        _raid.BalloonImages[0] = _world.Graphics.CutImage(SheetPage, 0, 0, BalloonWidth, BalloonHeight);
        _raid.BalloonImages[1] = _world.Graphics.CutImage(SheetPage, BalloonPictureX, 0, BalloonPictureWidth, BalloonPictureHeight);
        _world.Graphics.EndImageCuts();
    }

    private void LoadGuardPictures()
    {
        _world.Graphics.CopyRect(_raid.RpSprite, 0, StatusBarY, StatusBarWidth, StatusBarHeight, _raid.RpBack, 0, StatusBarY);
        Pictures.LoadPictureSwapped(_raid.GameMode != 3 ? _raid.GuardSheetName : _raid.AmbushGuardSheetName, SheetPage);
        _world.Graphics.CopyRect(_raid.RpBack, 0, StatusBarY, StatusBarWidth, StatusBarHeight, _raid.RpSprite, 0, StatusBarY);
    }

    private void FinishSetUp()
    {
        BuildingRules.SetUpThePlotObjectsGuards(_raid);
        // Rooms seen on an earlier raid of the same building are known again.
        int location = LocationOfBuilding();
        if (location != NoLocation)
        {
            for (int room = 0; room <= _raid.Nroom; room++)
            {
                if ((_raid.Lc[location].Seen & 1u << room) != 0)
                {
                    _raid.Rm[room].Status |= RoomStatus.Visited;
                }
            }
        }

        Pictures.LoadPictureSwapped(_raid.Status.HasFlag(Options.Female) ? _raid.RaidScreenFemaleName : _raid.RaidScreenMaleName, BackdropPage);
        if (_raid.GameMode == 0)
        {
            _world.Graphics.CopyRect(_raid.RpBack, 0, 0, ScreenWidth, ScreenHeight, _raid.Rp1, 0, 0);
        }

        Input.FlushInput();
        ChooseDoor();
        _world.Graphics.SetColorMaps(_raid.CgaMapGame, _raid.CgaMapGame);
        _world.Input.SetNumLock(true);
        Input.BeginPointer();
    }

    private int LocationOfBuilding()
    {
        int location = CampaignLibrary.AddLink(_raid.Lc, _raid.Ct, _raid.Nloc, _raid.AtLoc, _raid.InCity, 0, out int newTotal);
        _raid.Nloc = (short)newTotal;
        return location;
    }

    private void PlayFrames()
    {
        int wait = _raid.GameSpeed == 0 ? SlowWait : _raid.GameSpeed == 1 ? MediumWait : FastWait;
        do
        {
            FrameStep();
            Output.WaitVsync(wait);
            UpdateProjectiles(0);
            Output.WaitVsync(wait);
        } while (_raid.LevelDone == 0);
    }

    private void HandBack()
    {
        bool practice = _raid.Status.HasFlag(Options.Practice);
        _world.Input.SetNumLock(false);
        TacEndMessage();
        _shared.NextModule = practice ? MenusPart : (sbyte)0;
        _shared.Person = C16.Char(_raid.ResultValue);
        _shared.Value = C16.Char(_raid.Alarm != 0 ? GameLibrary.Clamp(_raid.Alarm * 10 + 20, 0, _raid.GuardsLeft * 10) : 0);
        _shared.Result = (sbyte)_raid.ResultBits;
        _shared.Wounds = C16.Char(_raid.Wounds);
        _shared.NotHurt = (sbyte)((_raid.ResultBits & RaidResults.Incriminated) == 0 ? 1 : 0);
        _shared.Elapsed = C16.Char(C16.Div(_raid.Rtime, 60));
        _raid.Skills = (short)(_raid.Skills & ~(GameSpeedMask << GameSpeedShift) | _raid.GameSpeed << GameSpeedShift);
        int location = LocationOfBuilding();
        if (location != NoLocation)
        {
            for (int room = 0; room <= _raid.Nroom; room++)
            {
                if ((_raid.Rm[room].Status & RoomStatus.Visited) != 0)
                {
                    _raid.Lc[location].Seen |= 1u << room;
                }
            }
        }

        HandOff.WriteEnvState(_raid.HandOff.StrEnvSve);
        DoSound(SoundStop);
        ExitCleanup(false);
        _world.Graphics.FreePageBuffer(DriverWorkPage);
        Menus.CheckForDisk(practice ? 1 : 2, 1);
    }

    /// <summary>Picks a new password: a word of five to nine lower-case letters from a random place in the text file.</summary>
    public void ReadTextLine()
    {
        TextStream indexStream = TextStream.Open(_world.Files, _raid.TextDtaName) ?? throw new UninitialisedReadException($"the stream of the text file {_raid.TextDtaName}, which cannot be opened");
        indexStream.Seek(GameLibrary.RandomBelow(_raid.Random, PasswordPlaces));
        var picked = _raid.PasswordWord;
        indexStream.ScanWord(LongestWord, ref picked);
        while (true)
        {
            indexStream.ScanWord(LongestWord, ref picked);
            if (picked.Length is >= ShortestPassword and <= LongestPassword &&
                picked.All(letter => letter is >= 'a' and <= 'z'))
            {
                break;
            }
        }
        _raid.PasswordWord = picked;
        _raid.PasswordDots.CopyTo(_raid.PasswordMask);
        _raid.PasswordMask[_raid.PasswordDots.Length] = '\0';
        _raid.PasswordMask[picked.Length] = '\0';
        indexStream.Close();
    }

    public void RevealPasswordLetter()
    {
        int tries = 0;
        do
        {
            int position = GameLibrary.RandomBelow(_raid.Random, _raid.PasswordWord.Length);
            if (_raid.PasswordWord[position] != ' ' &&
                _raid.PasswordMask[position] == '.')
            {
                _raid.PasswordMask[position] = _raid.PasswordWord[position];
                tries = 99;
            }

            tries++;
        } while (tries < 99);

        _world.Graphics.FillRect(_raid.Rp1, 248, 88, 64, 9, LightGreen);
        Output.DrawRectOutline(248, 88, 64, 9, Green);
        Output.DrawTextFlag0(MaskText(), 250, 89, Magenta);
    }

    public void DrawInputField(int x, int y, int cells)
    {
        x += 2;
        y += 2;
        for (int cell = 0; cell < cells; cell++)
        {
            _world.Graphics.FillRect(_raid.Rp1, x, y, InputCell, InputCell, Magenta);
            if (_raid.MessageText.Length > cell)
            {
                char glyph = _raid.MessageText[cell];
                Output.DrawText(glyph.ToString(), x, y, LightGreen);
                if (cell == _raid.Willy)
                {
                    _raid.WillyX = (short)x;
                    _raid.WillyW = (short)_world.Graphics.CharWidth(InputFont, glyph);
                }

                x += _world.Graphics.CharWidth(InputFont, glyph);
            }
        }
    }

    public int InputLine(int x, int y, int length)
    {
        TextBuffer input = _raid.MessageText;
        _world.Graphics.FillRect(_raid.Rp1, x, y + 1, 7 * length, 9, Magenta);
        _raid.Rp1.BPen = Magenta;
        _raid.Willy = 0;
        bool first = true;
        for (int c = input.Length; c < length; c++)
        {
            input[c] = ' ';
        }

        input.Truncate(length);
        DrawInputField(x, y, length);
        Input.FlushInput();
        _world.Input.SetNumLock(false);
        while (true)
        {
            BlinkCursorUntilAKey(y);
            int key = ReadKey();
            if (key == KeyEnter)
            {
                _world.Input.SetNumLock(true);
                break;
            }

            EditLine(key, length, first);
            if (key == KeyEscape)
            {
                return -1;
            }

            first = false;
            DrawInputField(x, y, length);
        }

        for (int c = length - 1; c >= 0 && input[c] == ' '; c--)
        {
            input[c] = '\0';
        }

        return 1;
    }

    private void BlinkCursorUntilAKey(int y)
    {
        while (_world.Input.NoKeyWaiting())
        {
            _world.Graphics.RecolorRect(_raid.Rp1, _raid.WillyX,
                y + 1, _raid.WillyW, 10, Magenta, Green);
            Output.WaitVsync(10);
            _world.Graphics.RecolorRect(_raid.Rp1, _raid.WillyX,
                y + 1, _raid.WillyW, 10, Green, Magenta);
            if (_world.Input.NoKeyWaiting())
            {
                Output.WaitVsync(10);
            }
        }
    }

    private void EditLine(int key, int length, bool firstKey)
    {
        TextBuffer input = _raid.MessageText;
        if (key == KeyLeft && _raid.Willy != 0)
        {
            _raid.Willy--;
        }

        if (key == KeyRight && length - 1 > _raid.Willy)
        {
            _raid.Willy++;
        }

        if (key == KeyInsert)
        {
            InsertAt(_raid.Willy);
            input[_raid.Willy] = ' ';
            input.Truncate(length);
        }

        if (key == KeyDelete)
        {
            input.RemoveAt(_raid.Willy);
            input[_raid.Willy] = ' ';
            input[length - 1] = ' ';
            input.Truncate(length);
        }

        if (key == KeyBackspace && _raid.Willy != 0)
        {
            input.RemoveAt(_raid.Willy - 1);
            input[length - 1] = ' ';
            input.Truncate(length);
            _raid.Willy--;
        }

        if (key < 128 && key >= ' ')
        {
            // The first key typed replaces the whole line.
            if (firstKey)
            {
                for (int c = 0; c < length; c++)
                {
                    input[c] = ' ';
                }
            }

            input[_raid.Willy] = (char)key;
            if (length - 1 > _raid.Willy)
            {
                _raid.Willy++;
            }
        }
    }

    private void InsertAt(int at)
    {
        byte[] bytes = _raid.MessageText.Bytes;
        int length = _raid.MessageText.Length;
        Array.Copy(bytes, at, bytes, at + 1, length - at + 1);
    }

    public void FrameStep()
    {
        _raid.Cx = C16.Div(_raid.Px, 16);
        _raid.Cy = C16.Div(_raid.Py, 16);
        if (_raid.RoomAtCell[RaidState.Cell(_raid.Cx, _raid.Cy)] != _raid.InRoom && !EnterRoom())
        {
            return;
        }

        UpdatePlayer();
        if (_raid.LevelDone != 0)
        {
            return;
        }

        for (int guard = 1; guard < 9; guard++)
        {
            UpdateGuard(guard);
        }

        DrawActors();
        PlayFrameMusic();
        _raid.Rtime++;
        if (_raid.Rtime > ClockWrap)
        {
            _raid.Rtime -= 256;
        }

        DrawStatusClock();
        if (_raid.PaletteDirty)
        {
            SetPalette(NormalPalette);
            _raid.PaletteDirty = false;
        }

        if ((_raid.ResultBits & RaidResults.Arrested) != 0)
        {
            _raid.Disguised = false;
        }

        CountDownAlert();
        // Now and then the gas clears from a random room.
        if ((_raid.Rtime & 31) == 0)
        {
            _world.Input.SetNumLock(true);
            Room roomDrawn = _raid.Rm[GameLibrary.RandomBelow(_raid.Random, 24)];
            if ((roomDrawn.Status & RoomStatus.Gas) != 0)
            {
                roomDrawn.Status &= ~RoomStatus.Gas;
                DrawMinimap(RadarLeft, RadarTop);
            }
        }

        ShowStatusBarColours();
    }

    private bool EnterRoom()
    {
        if (_raid.InRoom != -1)
        {
            // Bodies and open doors left behind raise the alarm when the guards find them.
            Room left = _raid.Rm[_raid.InRoom];
            left.Status &= ~RoomStatus.Bodies;
            for (int guard = 1; guard < 8; guard++)
            {
                BadGuy me = _raid.Bg[guard];
                if (me.Status != 0 && me.Stun > OutStun)
                {
                    me.Status = 0;
                    left.Status |= RoomStatus.Bodies;
                }
            }

            if (_raid.OpenDoorCount > 0 || _raid.BodiesHere != 0)
            {
                left.Status |= RoomStatus.Bodies;
            }
        }

        _raid.OpenDoorCount = 0;
        _raid.InRoom = _raid.RoomAtCell[RaidState.Cell(_raid.Cx, _raid.Cy)];
        _raid.DisguiseStare = 0;
        _raid.Px = C16.Int((_raid.Cx << 4) - _raid.MoveX[_raid.PlayerFacing] + CellPixels / 2);
        _raid.Py = C16.Int((_raid.Cy << 4) - _raid.MoveY[_raid.PlayerFacing] + CellPixels / 2);
        if (_raid.InRoom == 0)
        {
            _raid.LevelDone = 1;
            RestoreBackground(_raid.ActorSpriteX[0], _raid.ActorSpriteY[0], ActorPicture);
            return false;
        }

        DrawRoomView(_raid.InRoom);
        Room room = _raid.Rm[_raid.InRoom];
        room.Status |= RoomStatus.Visited;
        DrawMinimap(RadarLeft, RadarTop);
        if (_raid.InRoom == _raid.MacGuff && _raid.Who != -1 && !_raid.Disguised)
        {
            GuardRules.RaiseAlert(_raid, _raid.InRoom, CrimeAlarm);
        }

        // BodiesHere starts from the room's Bodies flag: nonzero when bodies or open pieces
        // were left there.
        _raid.BodiesHere = (short)(room.Status & RoomStatus.Bodies);
        return true;
    }

    private void PlayFrameMusic()
    {
        _raid.SoundMode = MusicQuiet;
        if ((_raid.Rtime & 255) == 0)
        {
            _raid.SoundVariant = (short)(GameLibrary.RandomBelow(_raid.Random, 3) + 1);
        }

        if (_raid.Eseen > 0)
        {
            _raid.SoundMode = (short)(_raid.AlarmGuardsPrev != 0 ? MusicAlertAlarmed : MusicAlert);
        }
        else if (_raid.AlarmGuardsPrev != 0)
        {
            _raid.SoundMode = (short)(_raid.Disguised ? MusicDisguised : MusicAlarmed);
        }

        DoSound(SoundFrame);
    }

    private void CountDownAlert()
    {
        if (_raid.Eseen == 0)
        {
            return;
        }

        _raid.Disguised = false;
        if (--_raid.Eseen == 0)
        {
            GuardRules.RaiseAlert(_raid, _raid.MacGuff, 0);
        }

        if ((_raid.Rtime & 15) == 0 && _raid.GameMode != 3)
        {
            SetPalette(AlertPalette);
            _raid.PaletteDirty = true;
            if (_raid.Eseen > 200)
            {
                DoSound(SoundSiren);
                _raid.SirenSounded = true;
            }
        }
    }

    private void ShowStatusBarColours()
    {
        IGraphicsDriver graphics = _world.Graphics;
        if (_raid.DisguiseShown != _raid.Disguised && !_raid.CGA)
        {
            _raid.DisguiseShown = _raid.Disguised;
            if (_raid.Disguised)
            {
                graphics.RecolorRect(_raid.RpGuys, 0, StatusBarY, StatusBarWidth, StatusBarHeight, DisguiseColour, _raid.BuildingColor);
            }
            else
            {
                graphics.RecolorRect(_raid.RpGuys, 0, StatusBarY, StatusBarWidth, StatusBarHeight, _raid.BuildingColor, DisguiseColour);
            }
        }

        short newGassed = (short)(_raid.Rm[_raid.InRoom].Status & RoomStatus.Gas);
        if (newGassed != _raid.GasShown)
        {
            _raid.GasShown = newGassed;
            if (newGassed != 0)
            {
                graphics.RecolorRect(_raid.RpGuys, 0, StatusBarY, StatusBarWidth, StatusBarHeight, GasBlue, GasRed);
                return;
            }

            graphics.RecolorRect(_raid.RpGuys, 0, StatusBarY, StatusBarWidth, StatusBarHeight, GasRed, GasBlue);
        }
    }

    public void UpdatePlayer()
    {
        BadGuy player = _raid.Bg[0];
        if (WoundsAllowed() < _raid.Wounds)
        {
            _raid.LevelDone = 1;
        }

        // Gas hurts the agent unless he wears the gas mask.
        if ((_raid.Rm[_raid.InRoom].Status & RoomStatus.Gas) != 0 && (_raid.Equip & GasMask) == 0)
        {
            player.Stun = C16.Int(player.Stun + 2);
        }

        if (player.Stun != 0)
        {
            player.Stun--;
            if (player.Stun > LyingDown)
            {
                player.Sighting = 0;
                player.Status |= ActorFlags.Sneak;
                _raid.Running = true;
                while (!_world.Input.NoKeyWaiting())
                {
                    ReadKey();
                }

                if (player.Stun > KnockedOut)
                {
                    _raid.LevelDone = 1;
                }
                return;
            }
        }

        _raid.PlayerActed = false;
        if (_raid.Bullets == 0 && _raid.Clips != 0)
        {
            _raid.Bullets = ClipBullets;
            _raid.Clips--;
            DrawStatusPanel();
        }

        int press = ReadJoystickKey();
        if (press == -1 && Input.PointerOn)
        {
            press = ReadMouseKey();
        }

        if ((!_world.Input.NoKeyWaiting() || press != -1) && _raid.LungeTimer == 0 && _raid.ThrowTimer == 0)
        {
            int key;
            if (press == -1)
            {
                key = ReadKey();
                _raid.WalkHold = (short)(key != _raid.LastKey ? 4 : 0);
            }
            else
            {
                key = press;
            }

            _raid.LastKey = (short)key;
            ActOnKey(key, press);
            // Moving on an escape gives the agent away.
            if (_raid.GameMode == ArrivalMode && (_raid.PlayerState == Walking || _raid.PlayerState == Lunging))
            {
                GuardRules.RaiseAlert(_raid, _raid.InRoom, CrimeAlarm);
                _raid.GameMode = 0;
            }

            if (_raid.PlayerState == Lunging)
            {
                PrepareLunge();
            }
        }
        else
        {
            _raid.LastKey = -1;
        }

        _raid.WalkHold--;
        if ((_raid.Status & Options.Joystick) == 0 || !Input.JoystickButtonDown(ButtonA))
        {
            Input.FlushInput();
        }

        TurnTowardsWantedFacing();
        if (_raid.PlayerState == Walking)
        {
            StopAtWalls();
        }

        Move();
        player.Px = _raid.Px;
        player.Py = _raid.Py;
        player.Dir = _raid.PlayerFacing;
        player.Fire = _raid.FireTimer;
        player.Mode = _raid.PlayerState;
        player.Pose = _raid.PlayerPose;
        player.Room = _raid.InRoom;
        player.Status &= ~ActorFlags.Sneak;
        player.Status = (ActorFlags)(short)((int)player.Status + ((_raid.Running ? 1 : 0) << 2));
        if (_raid.FireTimer != 0)
        {
            _raid.FireTimer--;
        }

        KnockOutGuardInTheWay();
        // Jailbreaks and ambushes end once every guard is down or time runs out.
        if (_raid.Rtime > 64 && (_raid.GameMode == 3 || _raid.GameMode == 2) &&
            (GuardRules.AwakeGuardCount(_raid, _behaviour) == 0 || _raid.Rtime > 3600))
        {
            _raid.InRoom = 0;
            _raid.LevelDone = 1;
        }
    }

    private int ReadJoystickKey()
    {
        if ((_raid.Status & Options.Joystick) == 0 || !_world.Input.NoKeyWaiting())
        {
            return -1;
        }

        int dx = 0;
        int dy = 0;
        int key = Input.ReadJoystickDir(ref dx, ref dy);
        if (Input.JoystickButtonDown(ButtonA))
        {
            if (_raid.GuardInRoom)
            {
                key = KeySpace;
            }
            else
            {
                key = KeyF1;
                Input.FlushInput();
            }
        }

        if (Input.JoystickButtonDown(ButtonB))
        {
            key = key == -1 ? KeyRun : _raid.JoyScancode[key] + 128;
            Input.FlushInput();
        }

        return key;
    }

    private int ReadMouseKey()
    {
        bool rightPress = Input.ReadPointerRightPress();
        if (!_world.Input.NoKeyWaiting())
        {
            return -1;
        }

        if (rightPress)
        {
            if (_raid.GuardInRoom)
            {
                return KeySpace;
            }

            Input.FlushInput();
            return KeyF1;
        }

        var (held, pointerX, pointerY) = Input.ReadPointerHold();
        if (!held)
        {
            return -1;
        }

        Room room = _raid.Rm[_raid.InRoom];
        var (agentX, agentY) = AgentOnScreen(room.X, room.Y);
        int direction = PointerHit.Direction8(pointerX - agentX, pointerY - agentY);
        return direction != 0 ? direction : -1;
    }

    private (int X, int Y) AgentOnScreen(int roomX, int roomY) =>
        (C16.Int(_raid.Px - (roomX << 4) + _raid.BaseX), C16.Int(_raid.Py - (roomY << 4) + _raid.BaseY));

    private void ActOnKey(int key, int joystickKey)
    {
        switch (key)
        {
            case 'f':
                _raid.GameSpeed = 2;
                return;
            case 'd':
                _raid.GameSpeed = 1;
                return;
            case 's':
                _raid.GameSpeed = 0;
                return;
            case KeySpace:
                if (_raid.InRoom == _raid.MacGuff && _raid.Who != -1 && (_raid.ResultBits & RaidResults.Arrested) == 0)
                {
                    _raid.PlayerActed = true;
                }

                if (_raid.FireTimer < 4 && (joystickKey == -1 || _raid.FireTimer == 0))
                {
                    _raid.FireTimer += 4;
                }

                if (_raid.PlayerState != Frozen)
                {
                    _raid.PlayerState = Standing;
                }

                return;
            case KeyRun:
                _raid.PlayerState = Standing;
                _raid.Running = !_raid.Running;
                _raid.Bg[0].Status &= ~ActorFlags.Sneak;
                _raid.Bg[0].Status |= (ActorFlags)(short)((_raid.Running ? 1 : 0) << 2);
                return;
            case KeyEnter:
            case KeyF1:
                if (_raid.GameMode != 3)
                {
                    ArrestPrompt();
                    _raid.PlayerState = AtArrest;
                    _raid.Running = false;
                }

                return;
            case KeyF2:
                _raid.PlayerActed = true;
                if ((_raid.Equip & Camera) != 0)
                {
                    TakePhoto();
                }

                return;
            case KeyF3:
                _raid.PlayerActed = true;
                PlantBug();
                return;
            case KeyF4:
                _raid.PlayerActed = true;
                UseObjectInFront();
                return;
            case KeyF5:
                Throw(1);
                return;
            case KeyF6:
                Throw(2);
                return;
            case KeyF7:
                Throw(3);
                return;
            case KeyF8:
                // Sets off every remote trap.
                foreach (Grenade grenade in _raid.Gr)
                {
                    if (grenade.Time == TrapWaiting)
                    {
                        grenade.Time = TrapFired;
                    }
                }

                return;
            case KeyF9:
                _raid.PlayerActed = true;
                if (_raid.Grenades[_raid.Gtype] > 0)
                {
                    FireProjectile(_raid.Px, _raid.Py, _raid.PlayerFacing, -1, _raid.Gtype);
                }

                return;
            case KeyF10:
                _raid.Gtype++;
                if (_raid.Gtype > 2)
                {
                    _raid.Gtype = 0;
                }

                DrawStatusPanel();
                return;
            case KeySound:
                if ((_raid.Status & Options.Sound) != 0)
                {
                    DoSound(SoundStop);
                }

                _raid.Status ^= Options.Sound;
                return;
            case KeyPause:
                SaveScreen();
                DoSound(SoundPause);
                _raid.Menu.MenuPauseMode = true;
                ShowMessageBox(_raid.PauseText, 80, 96);
                Screens.WaitForKey();
                DoSound(SoundResume);
                RestoreFullScreen();
                return;
            case KeyQuit:
                SaveScreen();
                if (ShowMessageBox(_raid.QuitText, 80, 80) == 1)
                {
                    ExitCleanup(true);
                    throw new ProgramExitException(0);
                }

                RestoreFullScreen();
                return;
            case KeyJoystick:
                _raid.Status ^= Options.Joystick;
                if ((_raid.Status & Options.Joystick) != 0)
                {
                    _world.Input.CalibrateJoystick();
                }

                return;
            case 0:
                _raid.PlayerState = Standing;
                _raid.WantedFacing = _raid.PlayerFacing;
                return;
            default:
            {
                int? walk = WalkFacing(key);
                if (walk.HasValue)
                {
                    _raid.WantedFacing = (short)walk.Value;
                    _raid.PlayerState = Walking;
                    return;
                }

                int? lunge = LungeFacing(key);
                if (lunge.HasValue)
                {
                    _raid.WantedFacing = (short)lunge.Value;
                    _raid.PlayerState = Lunging;
                }

                return;
            }
        }
    }

    private void Throw(int how)
    {
        _raid.PlayerActed = true;
        if (_raid.Grenades[_raid.Gtype]-- > 0)
        {
            FireProjectile(_raid.Px, _raid.Py, _raid.PlayerFacing, how, _raid.Gtype);
            _raid.ThrowTimer = 3;
        }
    }

    private static int? WalkFacing(int key) => key switch
    {
        8 or 55 or 18231 => 8,
        1 or 56 or 18488 => 1,
        2 or 57 or 18745 => 2,
        7 or 52 or 19252 => 7,
        3 or 54 or 19766 => 3,
        6 or 49 or 20273 => 6,
        5 or 50 or 20530 => 5,
        4 or 51 or 20787 => 4,
        _ => null,
    };

    private static int? LungeFacing(int key) => key switch
    {
        199 or 18176 => 8,
        200 or 18432 => 1,
        201 or 18688 => 2,
        203 or KeyLeft => 7,
        205 or KeyRight => 3,
        207 or 20224 => 6,
        208 or 20480 => 5,
        209 or 20736 => 4,
        _ => null,
    };

    private void PrepareLunge()
    {
        _raid.PlayerActed = true;
        _raid.LungeTimer = 0;
        for (int step = 3; step <= 9; step++)
        {
            short cellX = C16.Div(C16.Int(_raid.MoveX[_raid.WantedFacing] * step + _raid.Px), 16);
            short cellY = C16.Div(C16.Int(_raid.MoveY[_raid.WantedFacing] * step + _raid.Py), 16);
            int cell = RaidState.Cell(cellX, cellY);
            if (_raid.RoomAtCell[cell] != _raid.InRoom)
            {
                _raid.LungeTimer = (short)(step / 2 + 4);
                break;
            }

            byte tile = _raid.CellMap[cell];
            if (tile == 255)
            {
                _raid.LungeTimer = (short)(step / 2 + 6);
                _raid.PlayerFacing = _raid.WantedFacing;
            }
            else
            {
                TileFlags flags = TileBits(tile & 63);
                if ((flags & TileFlags.Tall) != 0)
                {
                    break;
                }

                if ((flags & TileFlags.Solid) == 0)
                {
                    _raid.LungeTimer = (short)(step / 2 + 6);
                    _raid.PlayerFacing = _raid.WantedFacing;
                }
            }
        }

        if (_raid.LungeTimer == 0)
        {
            _raid.PlayerState = Standing;
            return;
        }

        _raid.Running = true;
    }

    private void TurnTowardsWantedFacing()
    {
        if (_raid.WantedFacing == _raid.PlayerFacing)
        {
            return;
        }

        if ((C16.UChar(_raid.WantedFacing - _raid.PlayerFacing) & 7) < 4)
        {
            _raid.PlayerFacing++;
        }
        else
        {
            _raid.PlayerFacing--;
        }

        _raid.PlayerFacing = (short)((_raid.PlayerFacing - 1 & 7) + 1);
    }

    private void StopAtWalls()
    {
        int dx = _raid.MoveX[_raid.PlayerFacing];
        int dy = _raid.MoveY[_raid.PlayerFacing];
        short nextX = C16.Div(C16.Int(dx * 2 + _raid.Px), 16);
        short nextY = C16.Div(C16.Int(dy * 2 + _raid.Py), 16);
        byte here = _raid.CellMap[RaidState.Cell(_raid.Cx, _raid.Cy)];
        bool inOpenDoor = (here & 128) != 0 && (TileBits(here & 63) & TileFlags.Door) != 0;
        if (!inOpenDoor &&
            ((_raid.RoomLeft + 8 > _raid.Px && dx < 0) || (_raid.RoomRight - 8 < _raid.Px && dx > 0)))
        {
            _raid.PlayerState = Standing;
        }

        if (nextX != _raid.Cx && IsSolid(nextX, _raid.Cy))
        {
            _raid.PlayerState = Standing;
        }

        if (!inOpenDoor &&
            ((_raid.RoomTop + 8 > _raid.Py && dy < 0) || (_raid.RoomBottom - 8 < _raid.Py && dy > 0)))
        {
            _raid.PlayerState = Standing;
        }

        if (nextY != _raid.Cy && IsSolid(_raid.Cx, nextY))
        {
            _raid.PlayerState = Standing;
        }

        if (nextX != _raid.Cx && nextY != _raid.Cy && IsSolid(nextX, nextY))
        {
            _raid.PlayerState = Standing;
        }
    }

    private bool IsSolid(int x, int y)
    {
        int tile = _raid.CellMap[RaidState.Cell(x, y)] & 63;
        return tile != 63 && (_raid.Ob[tile].Bits & TileFlags.Solid) != 0;
    }

    private void Move()
    {
        _raid.PlayerMoving = false;
        switch (_raid.PlayerState)
        {
            case Lunging:
                if (_raid.LungeTimer > 6)
                {
                    _raid.Px = C16.Int(_raid.Px + _raid.MoveX[_raid.PlayerFacing] * 2);
                    _raid.Py = C16.Int(_raid.Py + _raid.MoveY[_raid.PlayerFacing] * 2);
                }

                if (--_raid.LungeTimer == 0)
                {
                    _raid.PlayerState = Standing;
                }

                break;
            case Walking:
                _raid.PlayerMoving = true;
                if (_raid.WantedFacing == _raid.PlayerFacing)
                {
                    if (!_raid.Running || _raid.LungeTimer != 0)
                    {
                        _raid.Px = C16.Int(_raid.Px + _raid.MoveX[_raid.PlayerFacing]);
                        _raid.Py = C16.Int(_raid.Py + _raid.MoveY[_raid.PlayerFacing]);
                    }
                    else
                    {
                        _raid.Px = C16.Int(_raid.Px + _raid.Move8X[_raid.PlayerFacing]);
                        _raid.Py = C16.Int(_raid.Py + _raid.Move8Y[_raid.PlayerFacing]);
                        _raid.SneakSteps++;
                    }

                    if (_raid.WalkHold <= 0 && _raid.LungeTimer == 0)
                    {
                        _raid.PlayerState = Standing;
                    }
                }

                _raid.PlayerPose = (short)(_raid.PlayerPose + 1 & 3);
                break;
            case AtArrest:
                _raid.PlayerPose = 6;
                break;
            case Frozen:
                _raid.PlayerPose = FrameSneaking;
                break;
            default:
                _raid.PlayerPose = 0;
                if (_raid.MaxSeen != 0 && _raid.GameMode != 1 && !_raid.Disguised)
                {
                    _raid.PlayerPose = FrameAiming;
                }

                break;
        }

        if (_raid.Running)
        {
            _raid.PlayerPose = FrameSneaking;
        }
    }

    /// <summary>
    /// Walking into a guard knocks him out and takes his uniform and some of his grenades; an awake guard wounds the
    /// agent first.
    /// </summary>
    private void KnockOutGuardInTheWay()
    {
        int id = _raid.Rtime % 8 + 1;
        BadGuy guard = _raid.Bg[id];
        if ((guard.Status & ActorFlags.Active) == 0 ||
            Math.Abs(_raid.Px - guard.Px) + Math.Abs(_raid.Py - guard.Py) >= ContactRange ||
            (guard.Stun <= AwakeStun && _raid.Disguised))
        {
            return;
        }

        if (!_raid.Disguised && guard.Stun == 0)
        {
            _raid.Wounds++;
        }

        if (guard.Stun > OutStun && --_raid.BodiesHere == 0)
        {
            _raid.Rm[_raid.InRoom].Status &= ~RoomStatus.Bodies;
        }

        guard.Status = 0;
        guard.Stun = 0;
        _raid.Disguised = true;
        int pack = GameLibrary.RandomBelow(_raid.Random, 3);
        _raid.Grenades[pack] = (short)GameLibrary.Clamp(_raid.Grenades[pack] + 2, 2, MaxGrenades);
        DrawStatusPanel();
    }
}
