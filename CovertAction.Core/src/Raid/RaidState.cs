using CovertAction.Core.Graphics;
using CovertAction.Core.Machine;
using CovertAction.Core.Menus;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
namespace CovertAction.Core.Raid;

/// <summary>State for the Raid/mission component.</summary>
public sealed class RaidState : ILibraryState, ICampaignCopy, ILibraryTextState, ILibraryScreenState, ICampaignTables
{
    /// <summary>Map width in tiles.</summary>
    public const int MapW = 40;

    /// <summary>Map height in tiles.</summary>
    public const int MapH = 32;

    /// <summary>Total tile cells in a map.</summary>
    public const int Cells = 1280;

    /// <summary>Maximum number of rooms.</summary>
    public const int MaxRooms = 24;

    /// <summary>Maximum number of doors.</summary>
    public const int MaxDoors = 96;

    /// <summary>Number of building room types.</summary>
    public const int RoomTypes = 10;

    /// <summary>Total tile type entries including objects (10 rooms + 52 objects).</summary>
    public const int TileTypes = 62;

    /// <summary>Number of persons.</summary>
    public const int Persons = 64;

    /// <summary>Number of plot-related objects.</summary>
    public const int PlotObjects = 4;

    /// <summary>Number of on-screen actors (player + guards).</summary>
    public const int Actors = 9;

    /// <summary>Number of facing directions, including standing still.</summary>
    public const int Facings = 9;

    /// <summary>Game mode value for normal escape raid.</summary>
    public const short EscapeMode = 1;

    /// <summary>Game mode value for assassination raid.</summary>
    public const short KillMode = 2;

    /// <summary>Game mode value for setup raid.</summary>
    public const short OneRoomMode = 3;

    /// <summary>Number of palette sets.</summary>
    public const int PaletteCount = 5;

    /// <summary>Bytes in a palette set.</summary>
    public const int PaletteSize = 17;

    /// <summary>Number of sprites in a spritesheet.</summary>
    public const int SpriteCount = 176;

    /// <summary>Number of icons in a spritesheet.</summary>
    public const int IconCount = 120;

    /// <summary>Number of item equipment icons.</summary>
    public const int ItemIconCount = 15;

    /// <summary>Number of neighboring screen regions used by Equip().</summary>
    public const int EquipNeighbourCount = 12;

    /// <summary>Maximum number of grenades.</summary>
    public const int MaxGrenades = 16;

    /// <summary>Cell value for an empty cell.</summary>
    public const byte CellEmpty = 255;

    /// <summary>Cell tile base.</summary>
    public const byte CellTile = 63;

    /// <summary>Cell used flag.</summary>
    public const byte CellUsed = 64;

    /// <summary>Cell open flag.</summary>
    public const byte CellOpen = 128;

    /// <summary>Tile door baseline.</summary>
    public const byte TileDoor = 8;

    /// <summary>Tile furniture baseline.</summary>
    public const byte TileFurniture = 12;

    /// <summary>Tile macguffin baseline.</summary>
    public const byte TileMacGuffin = 60;

    /// <summary>Tile agent baseline.</summary>
    public const byte TileAgent = 61;

    /// <summary>Casting roll capacity.</summary>
    public const int CastCapacity = 32;

    /// <summary>Event capacity.</summary>
    public const int EventCapacity = 64;

    /// <summary>Number of backdrop images.</summary>
    public const int BalloonImageCount = 2;

    /// <summary>Background image slot index.</summary>
    public const int BalloonBg = 0;

    /// <summary>Picture image slot index.</summary>
    public const int BalloonPic = 1;

    /// <summary>Number of equipment picture areas.</summary>
    public const int EquipAreaCount = 15;

    /// <summary>Returns the game tile cell offset at grid position (<paramref name="x"/>, <paramref name="y"/>).</summary>
    /// <param name="x">Column 0-39.</param>
    /// <param name="y">Row 0-31.</param>
    /// <returns>Linear cell offset.</returns>
    public static int Cell(int x, int y)
    {
        // The map is column-major: each column holds MapH cells. (3, 5) gives 3 * 32 + 5 = 101,
        // and (39, 31) gives 1279, the last of Cells. Coordinates are not checked, so (0, 32)
        // lands on the same offset as (1, 0).
        return ((x * MapH) + y);
    }

    /// <summary>Returns the object type for a tile from the unified building and object table.</summary>
    /// <param name="tile">Tile 0-61, or base+object 62.</param>
    /// <returns>Object definition.</returns>
    public ObjectType TileType(int tile)
    {
        // Negative tiles also take this branch and index Ob directly, so they throw
        // IndexOutOfRangeException.
        if (tile < TileTypes)
        {
            // Returns the shared table entry, so caller changes persist in Ob. The higher tiles
            // get a new object on each call instead.
            return Ob[tile];
        }

        // Beyond the 62 table entries, object data is read from the four direction tables joined
        // in this order, 36 shorts in all. Resizing or reordering MoveX, MoveY, Move8X or Move8Y
        // shifts every field read below.
        var all = new List<short>();
        all.AddRange(MoveX);
        all.AddRange(MoveY);
        all.AddRange(Move8X);
        all.AddRange(Move8Y);

        // The joined copy is rebuilt on every call, so it reflects the tables' current contents.
        var d = all.ToArray();
        // Each extra tile takes 10 shorts. Tile 62 reads d[0..9], 63 reads d[10..19] and 64 reads
        // d[20..29]. Only these three fit inside the 36 entries, and tile 65 or above indexes past
        // the array and throws IndexOutOfRangeException.
        var offset = ((tile - TileTypes) * RoomTypes);

        // Shorts 6 to 9 of a record hold sprite position, flag bits and Where. Shorts 0 to 5 hold
        // the packed name.
        var o = new ObjectType
        {
            SpriteX = d[offset + 6],
            SpriteY = d[offset + 7],
            Bits = (TileFlags)d[offset + 8],
            Where = d[offset + 9],
        };

        // Twelve name characters come from six shorts, two per short, low byte first. A short of
        // 0x1234 gives 0x34, then 0x12. The count is ObjectType.NameLength, so Name[0..11] are
        // written and Name needs at least 12 slots.
        for (var k = 0; k < ObjectType.NameLength; k++)
        {
            var word = d[offset + k / 2];
            o.Name[k] = (char)(((k % 2) == 0) ? C16.LoByte(word) : C16.HiByte(word));
        }

        return o;
    }

    /// <summary>Gets or sets the room type bit mask.</summary>
    public short BuildingKindMask { get; set; }

    public short Nroom { get; set; }

    public short Ndoor { get; set; }

    public short MacGuff { get; set; }

    public short Guard { get; set; }

    public short InRoom { get; set; }

    public short GameMode { get; set; }

    public short Who { get; set; }

    public bool MacHere { get; set; }

    public short GuardsLeft { get; set; }

    public short AtLoc { get; set; }

    public short Px { get; set; }

    public short Py { get; set; }

    public short Cx { get; set; }

    public short Cy { get; set; }

    public short PlayerFacing { get; set; }

    public short FrontCellX { get; set; }

    public short FrontCellY { get; set; }

    public bool Running { get; set; }

    public short FireTimer { get; set; }

    public bool Disguised { get; set; }

    public short Rtime { get; set; }

    public short Gtime { get; set; }

    /// <summary>Gets or sets the difficulty level.</summary>
    public short Diff { get; set; }

    public bool Night { get; set; }

    public short SharedAlert { get; set; }

    public short Eseen { get; set; }

    public short ToRoom { get; set; }

    public short AlertCachedRoom { get; set; }

    public short AlertCellX { get; set; }

    public short AlertCellY { get; set; }

    public short GuardSees { get; set; }

    public short CoverBits { get; set; }

    /// <summary>
    /// All ten room types and all 62 tile entries exist from construction.
    /// </summary>
    public RoomType[] Rms { get; } = Enumerable.Range(0, RoomTypes).Select(_ => new RoomType()).ToArray();

    public ObjectType[] Ob { get; } = Enumerable.Range(0, TileTypes).Select(_ => new ObjectType()).ToArray();

    /// <summary>
    /// Sized by PaletteCount, so Mve4X and Mve4Y have five entries each.
    /// </summary>
    public short[] Mve4X { get; } = new short[PaletteCount];

    public short[] Mve4Y { get; } = new short[PaletteCount];

    public byte[] WallTileTable { get; } = new byte[16];

    /// <summary>
    /// One byte per map cell, 1280 entries, covering every offset Cell(x, y) returns for in-range
    /// coordinates. RoomAtCell and WallFlags use the same size.
    /// </summary>
    public byte[] CellMap { get; } = new byte[Cells];

    public byte[] RoomAtCell { get; } = new byte[Cells];

    public byte[] WallFlags { get; } = new byte[Cells];

    /// <summary>
    /// Room and door tables have fixed sizes of 24 and 96. Every entry is created up front, so none
    /// starts null.
    /// </summary>
    public Room[] Rm { get; } = Enumerable.Range(0, MaxRooms).Select(_ => new Room()).ToArray();

    public Door[] Dr { get; } = Enumerable.Range(0, MaxDoors).Select(_ => new Door()).ToArray();

    public short[] RoomDoorCount { get; } = new short[MaxRooms];

    /// <summary>Gets the eight-direction cardinal X offsets.</summary>
    public short[] MoveX { get; } = new short[Facings];

    /// <summary>Gets the eight-direction cardinal Y offsets.</summary>
    public short[] MoveY { get; } = new short[Facings];

    /// <summary>
    /// Move8X and Move8Y also feed TileType's object records, after MoveX and MoveY.
    /// </summary>
    public short[] Move8X { get; } = new short[Facings];

    public short[] Move8Y { get; } = new short[Facings];

    /// <summary>
    /// One entry per actor, nine, matching the actor sprite, radar and path-distance tables.
    /// </summary>
    public BadGuy[] Bg { get; } = Enumerable.Range(0, Actors).Select(_ => new BadGuy()).ToArray();

    /// <summary>Gets the eight-direction path distance map.</summary>
    public byte[][] PathDist { get; } = Enumerable.Range(0, Actors).Select(_ => new byte[Cells]).ToArray();

    /// <summary>Gets the clock text buffer.</summary>
    public char[] ClockText { get; } = new char[8];

    /// <summary>
    /// One value per room slot, 24. ExitDist matches.
    /// </summary>
    public short[] RoomLastVisit { get; } = new short[MaxRooms];

    public short[] ExitDist { get; } = new short[MaxRooms];

    public Person[] Ps { get; } = Enumerable.Range(0, Persons).Select(_ => new Person()).ToArray();

    /// <summary>
    /// Cities and organizations have sixteen slots each, as do Active and OrgCounters.
    /// </summary>
    public City[] Ct { get; } = Enumerable.Range(0, 16).Select(_ => new City()).ToArray();

    public Org[] Org { get; } = Enumerable.Range(0, 16).Select(_ => new Org()).ToArray();

    /// <summary>
    /// Ac and Ac2 both hold 32 entries.
    /// </summary>
    public Activity[] Ac { get; } = Enumerable.Range(0, CastCapacity).Select(_ => new Activity()).ToArray();

    /// <summary>
    /// Four entries, the same count as PlotObjects.
    /// </summary>
    public MacGuffins[] Mc { get; } = Enumerable.Range(0, PlotObjects).Select(_ => new MacGuffins()).ToArray();

    public RasterPort Rp1X { get; } = new();

    public RasterPort RpBackX { get; } = new();

    /// <summary>Gets or sets the saved screen.</summary>
    public RasterPort SavedScreenX { get; } = new();

    /// <summary>Gets or sets the gas message.</summary>
    /// <remarks>'...but the gas makes // you too weak to run'.</remarks>
    public string StrGas { get; set; } = "";

    /// <summary>Gets or sets the disguise message.</summary>
    /// <remarks>'Your disguise has been penetrated!'.</remarks>
    public string StrDisguise { get; set; } = "";

    /// <summary>
    /// The colour maps here and below each hold 16 bytes.
    /// </summary>
    public byte[] ColorMapA { get; } = new byte[16];

    public byte[] ColorMapB { get; } = new byte[16];

    /// <summary>
    /// The message buffer is created with capacity 1024.
    /// </summary>
    public TextBuffer MessageText { get; } = new TextBuffer(1024);

    public MenuState Menu { get; } = new();

    public AnimationState Animation { get; } = new();

    public DiskPromptState Disk { get; } = new();

    /// <summary>Gets the host input snapshot.</summary>
    public InputState Input { get; } = new();

    public RasterPort RpSpriteX { get; } = new();

    /// <summary>
    /// Five palette sets of 17 bytes each, 85 bytes in all.
    /// </summary>
    public byte[][] PaletteSets { get; } = Enumerable.Range(0, PaletteCount).Select(_ => new byte[PaletteSize]).ToArray();

    public ImageRegister Images { get; } = new();

    /// <summary>
    /// Sprite, icon, item-icon and backdrop image slots start null until assigned.
    /// </summary>
    public Image[] SpriteHandles { get; } = new Image[SpriteCount];

    public Image[] IconHandles { get; } = new Image[IconCount];

    public Image[] ItemIcons { get; } = new Image[ItemIconCount];

    public EquipNeighbour[] EquipNeighbours { get; } = Enumerable.Range(0, EquipNeighbourCount).Select(_ => new EquipNeighbour()).ToArray();

    /// <summary>
    /// Eight entries, one fewer than Actors.
    /// </summary>
    public ScreenPoint[] EquipIconPos { get; } = Enumerable.Range(0, Actors - 1).Select(_ => new ScreenPoint()).ToArray();

    public ScreenPoint[] AmmoBarPos { get; } = Enumerable.Range(0, 3).Select(_ => new ScreenPoint()).ToArray();

    /// <summary>
    /// Two entries, while AmmoBarPos has three.
    /// </summary>
    public ScreenPoint[] RoundIconPos { get; } = [new ScreenPoint(), new ScreenPoint()];

    /// <summary>Gets or sets the password word.</summary>
    public string PasswordWord { get; set; } = "";

    /// <summary>Gets the password mask.</summary>
    public char[] PasswordMask { get; } = new char[12];

    public string TextDtaName { get; set; } = "";

    public string PasswordDots { get; set; } = "";

    /// <summary>
    /// Grenades has three entries, while Gr holds up to MaxGrenades, sixteen.
    /// </summary>
    public short[] Grenades { get; } = new short[3];

    public Grenade[] Gr { get; } = Enumerable.Range(0, MaxGrenades).Select(_ => new Grenade()).ToArray();

    /// <summary>Gets or sets the set trap message.</summary>
    /// <remarks>Shown when booby-trapping 'you'll have // to move in order to'.</remarks>
    public string StrSetTrap { get; set; } = "";

    /// <summary>Gets or sets the bugged message.</summary>
    /// <remarks>'has been bugged!'.</remarks>
    public string StrBugged { get; set; } = "";

    /// <summary>Gets or sets the room already bugged message.</summary>
    /// <remarks>'already bugged'.</remarks>
    public string StrRoomAlreadyBugged { get; set; } = "";

    /// <summary>Gets or sets the nothing to bug message.</summary>
    /// <remarks>'nothing to bug'.</remarks>
    public string StrNothingToBug { get; set; } = "";

    /// <summary>Gets or sets the overcome by gas ending message.</summary>
    /// <remarks>'overcome by gas after being hit by'.</remarks>
    public string StrOvercomeByGas { get; set; } = "";

    /// <summary>Gets or sets the overcome by wounds ending message.</summary>
    /// <remarks>'overcome by a series of gunshot'.</remarks>
    public string StrOvercomeByWounds { get; set; } = "";

    /// <summary>Gets or sets the prisoner released ending message.</summary>
    /// <remarks>'prisoner has been released!'.</remarks>
    public string StrPrisonerReleased { get; set; } = "";

    /// <summary>Gets or sets the enemies eliminated ending message.</summary>
    /// <remarks>'targeted enemies have been // eliminated!'.</remarks>
    public string StrEnemiesEliminated { get; set; } = "";

    /// <summary>Gets or sets the slip out ending message.</summary>
    /// <remarks>'not have been able to slip // out of the building!'.</remarks>
    public string StrSlipOut { get; set; } = "";

    /// <summary>
    /// One entry per facing, nine including standing still. JoyScancode uses the same size.
    /// </summary>
    public short[] DirFromSigns { get; } = new short[Facings];

    public short[] Active { get; } = new short[16];

    /// <summary>Gets the engine random generator state.</summary>
    public MscRandom Random { get; } = new MscRandom(1u);

    public Plot Pl { get; } = new();

    public Activity2[] Ac2 { get; } = Enumerable.Range(0, CastCapacity).Select(_ => new Activity2()).ToArray();

    /// <summary>
    /// Sized by EventCapacity, 64.
    /// </summary>
    public Event[] Ev { get; } = Enumerable.Range(0, EventCapacity).Select(_ => new Event()).ToArray();

    /// <summary>
    /// Fixed capacities: 256 locations, 80 clues, 128 synopses.
    /// </summary>
    public Location[] Lc { get; } = Enumerable.Range(0, 256).Select(_ => new Location()).ToArray();

    public Clue[] Cl { get; } = Enumerable.Range(0, 80).Select(_ => new Clue()).ToArray();

    public Synopsis[] Sn { get; } = Enumerable.Range(0, 128).Select(_ => new Synopsis()).ToArray();

    public short[] OrgCounters { get; } = new short[16];

    public HandOffState HandOff { get; } = new();

    public byte[] PopCount { get; } = new byte[32];

    /// <summary>
    /// Five building-kind names, all null until assigned.
    /// </summary>
    public string[] BuildingKinds { get; } = new string[5];

    public string StrCodedMessage { get; set; } = "";

    public string StrMeetingNotes { get; set; } = "";

    public string StrNewInformation { get; set; } = "";

    public string StrAdditionalInformation { get; set; } = "";

    public string StrNotesSpace { get; set; } = "";

    public string StrNotesEllipsis { get; set; } = "";

    public string StrOn { get; set; } = "";

    public string StrDateSpace { get; set; } = "";

    public string StrOfThe { get; set; } = "";

    public string StrIn { get; set; } = "";

    public string StrNotesEnd { get; set; } = "";

    public string StrHintEmpty { get; set; } = "";

    public string StrHintFace { get; set; } = "";

    public string StrHintIn { get; set; } = "";

    public short[] ItemPick { get; } = new short[8];

    /// <summary>
    /// Sixteen item names start null. ItemPick has eight slots.
    /// </summary>
    public string[] ItemNames { get; } = new string[16];

    public string StrCiaAgentIn { get; set; } = "";

    public string StrIsDoubleAgent { get; set; } = "";

    public string StrNowIn { get; set; } = "";

    public string StrObjectEnd { get; set; } = "";

    public string StrYouFind { get; set; } = "";

    public string StrItemEnd { get; set; } = "";

    public string StrEvidenceEmpty { get; set; } = "";

    public string StrParticipant { get; set; } = "";

    public string StrIncriminating { get; set; } = "";

    public string StrIntoDoubleAgent { get; set; } = "";

    public byte[] CgaMapGame { get; } = new byte[16];

    public string StrUseEmpty { get; set; } = "";

    public string StrArrestQuestion { get; set; } = "";

    public string StrArrestChoices { get; set; } = "";

    public string StrCanBug { get; set; } = "";

    public string StrCanPhoto { get; set; } = "";

    public string StrClosed { get; set; } = "";

    public string StrNothingToPhotograph { get; set; } = "";

    public string StrAlreadyPhotographed { get; set; } = "";

    public string StrPhotographed { get; set; } = "";

    public string StrOpen { get; set; } = "";

    public string StrFirst { get; set; } = "";

    public string StrOutOfFilm { get; set; } = "";

    /// <summary>
    /// Five entries, Actors minus four.
    /// </summary>
    public byte[] AimChanceColour { get; } = new byte[Actors - 4];

    public RasterPort RpGuysX { get; } = new();

    public short[] ActorSpriteX { get; } = new short[Actors];

    public short[] ActorSpriteY { get; } = new short[Actors];

    public short[] ActorRadarX { get; } = new short[Actors];

    public short[] ActorRadarY { get; } = new short[Actors];

    /// <summary>
    /// Pause text is created with capacity 8 and quit text with 41.
    /// </summary>
    public TextBuffer PauseText { get; } = new TextBuffer(8);

    public TextBuffer QuitText { get; } = new TextBuffer(41);

    public short[] JoyScancode { get; } = new short[Facings];

    public string StrStreet { get; set; } = "";

    public byte[] CgaMapInputBox { get; } = new byte[16];

    public string StrEnterPassword { get; set; } = "";

    public string StrPasswordEmpty { get; set; } = "";

    public string StrAccessConfirmed { get; set; } = "";

    public string StrAccessDenied { get; set; } = "";

    public string StrSearchFor { get; set; } = "";

    public string StrSearchHas { get; set; } = "";

    public string StrSearchA { get; set; } = "";

    public string StrNoOperatives { get; set; } = "";

    public string StrSearchCityIn { get; set; } = "";

    public string StrSearchCityEnd { get; set; } = "";

    public string StrHasNoOperatives { get; set; } = "";

    public string StrSearchOrgIn { get; set; } = "";

    public string StrSearchOrgEnd { get; set; } = "";

    public string StrSearchNowIn { get; set; } = "";

    public string StrSearchObjectEnd { get; set; } = "";

    public string StrSearchEmpty { get; set; } = "";

    public string StrNoData { get; set; } = "";

    public short Picface
    {
        // This has no field of its own. It reads and writes the animation state's BackdropCode.
        get => this.Animation.BackdropCode;
        set => this.Animation.BackdropCode = value;
    }

    public DossierTexts Dossier { get; } = new DossierTexts();

    /// <summary>
    /// Created with capacity 256.
    /// </summary>
    public TextBuffer TokenTail { get; } = new TextBuffer(256);

    public string[] VariableNameTexts { get; } = new string[7];

    public string[] VariableValueTexts { get; } = new string[7];

    /// <summary>Gets or sets the clearance notice.</summary>
    /// <remarks>'Your time in a particular city may be limited because your passport and visa have cleared there.'.</remarks>
    public string ClearanceNotice { get; set; } = "";

    /// <summary>Gets or sets the transcript line separator.</summary>
    public string LineSeparator { get; set; } = "";

    public byte[] PhotoColorMap { get; } = new byte[16];

    /// <summary>Gets the backdrop images.</summary>
    public Image[] BalloonImages { get; } = new Image[BalloonImageCount];

    public ScreenArea[] EquipSourceAreas { get; } = Enumerable.Range(0, EquipAreaCount).Select(_ => new ScreenArea()).ToArray();

    public ScreenArea[] EquipAreas { get; } = Enumerable.Range(0, EquipNeighbourCount).Select(_ => new ScreenArea()).ToArray();

    /// <summary>Gets the active resource name.</summary>
    public string BalloonSheetName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string GuardSheetName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string AmbushGuardSheetName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string RaidScreenFemaleName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string RaidScreenMaleName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string FacesWomenName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string FacesMenName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string SpritesFemaleName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string SpritesMaleName { get; set; } = "";

    /// <summary>Gets the active resource name.</summary>
    public string EquipmentSheetName { get; set; } = "";

    /// <summary>Gets or sets the which door message.</summary>
    /// <remarks>'Which door?' used by WhichDoor and WhichButton.</remarks>
    public string StrWhichDoor { get; set; } = "";

    /// <summary>Gets or sets the door number message.</summary>
    /// <remarks>'door number ' used by WhichDoor and WhichButton.</remarks>
    public string StrDoorNumber { get; set; } = "";

    /// <summary>Gets or sets the door line end message.</summary>
    /// <remarks>'.', used by WhichDoor and WhichButton.</remarks>
    public string StrDoorLineEnd { get; set; } = "";

    /// <summary>Initializes a new instance with default values.</summary>
    public RaidState()
    {
        // Each settable port starts as the same object as its read-only counterpart. Reassigning
        // Rp1 and the others later redirects drawing without losing the originals.
        this.Rp1 = this.Rp1X;
        this.RpBack = this.RpBackX;
        this.SavedScreen = this.SavedScreenX;
        this.RpSprite = this.RpSpriteX;
        this.RpGuys = this.RpGuysX;
    }

    public RasterPort Rp1 { get; set; }

    public RasterPort RpBack { get; set; }

    /// <summary>Gets or sets the saved screen.</summary>
    public RasterPort SavedScreen { get; set; }

    public short PhotosTaken { get; set; }

    public Options Status { get; set; }

    public short LevelDone { get; set; }

    /// <summary>
    /// Shared code's Quit is stored in LevelDone, so writing either one changes both.
    /// </summary>
    short ILibraryState.Quit
    {
        get => this.LevelDone;
        set => this.LevelDone = value;
    }

    public RasterPort RpSprite { get; set; }

    /// <summary>Gets or sets the base X for text blocks.</summary>
    public short BaseX { get; set; }

    /// <summary>Gets or sets the base Y for text blocks.</summary>
    public short BaseY { get; set; }

    public bool PaletteDirty { get; set; }

    /// <summary>Gets or sets the sound effect.</summary>
    public short SoundMode { get; set; }

    /// <summary>Gets or sets the sound effect variant.</summary>
    public short SoundVariant { get; set; }

    public short Equip { get; set; }

    /// <summary>Gets or sets the grenade/gas type.</summary>
    public short Gtype { get; set; }

    public short Bullets { get; set; }

    public short Clips { get; set; }

    public short Bugs { get; set; }

    public short Wounds { get; set; }

    public short ThrowTimer { get; set; }

    public short BugsPlanted { get; set; }

    public short BugVal { get; set; }

    public short Willy { get; set; }

    public short WillyW { get; set; }

    public short WillyX { get; set; }

    public short ResultValue { get; set; }

    public short AlarmGuards { get; set; }

    public short AlarmGuardsPrev { get; set; }

    public short MaxSeen { get; set; }

    public short GuardsNotGone { get; set; }

    public bool GuardInRoom { get; set; }

    public short AwakeGuards { get; set; }

    public short DisguiseStare { get; set; }

    public bool PlayerActed { get; set; }

    /// <summary>Gets or sets the campaign difficulty level.</summary>
    public short CampaignDiff { get; set; }

    /// <summary>Gets or sets the last search frame index.</summary>
    public short LastSearchFrame { get; set; }

    public short OpenDoorCount { get; set; }

    /// <summary>Gets or sets the number of bodies still around.</summary>
    public short BodiesHere { get; set; }

    public short Alarm { get; set; }

    public short RandomSeed { get; set; }

    public short InCity { get; set; }

    public short TheCrime { get; set; }

    public short TheOrg1 { get; set; }

    public short TheOrg2 { get; set; }

    public short TheCity1 { get; set; }

    public short TheCity2 { get; set; }

    public short Nperson { get; set; }

    public short Nloc { get; set; }

    public short ChronTime { get; set; }

    public short MacGuffin { get; set; }

    public short TheSeed { get; set; }

    public short NACTIVITY { get; set; }

    /// <summary>Gets or sets the number of known events.</summary>
    public short NEVENT { get; set; }

    /// <summary>Gets or sets the sprung state.</summary>
    public short Sprung { get; set; }

    public sbyte GMode { get; set; }

    public bool CGA { get; set; }

    public short NextSyn { get; set; }

    /// <summary>Gets or sets the number of operatives assigned to a faction.</summary>
    public short Doubles { get; set; }

    /// <summary>Gets or sets the International Police agent level.</summary>
    public short InterPol { get; set; }

    /// <summary>Gets or sets the Skills bit flags.</summary>
    public short Skills { get; set; }

    /// <summary>Gets or sets the Alerted flag.</summary>
    public short Alerted { get; set; }

    /// <summary>Gets or sets the raid result bits.</summary>
    public RaidResults ResultBits { get; set; }

    public bool FacesOn { get; set; }

    public short PlayerState { get; set; }

    public RasterPort RpGuys { get; set; }

    public bool MuzzleOn { get; set; }

    public short MuzzleActor { get; set; }

    public short MuzzleX { get; set; }

    public short MuzzleY { get; set; }

    /// <summary>Gets or sets the sword recoil gesture remaining.</summary>
    public short LungeTimer { get; set; }

    public short SneakSteps { get; set; }

    public bool PlayerMoving { get; set; }

    public short BuildingColor { get; set; }

    public short WantedFacing { get; set; }

    public short GameSpeed { get; set; }

    public short WalkHold { get; set; }

    public short LastKey { get; set; }

    public short PlayerPose { get; set; }

    public bool DisguiseShown { get; set; }

    public short GasShown { get; set; }

    public bool SirenSounded { get; set; }

    public short RoomLeft { get; set; }

    public short RoomTop { get; set; }

    public short RoomRight { get; set; }

    public short RoomBottom { get; set; }

    public short PhotoVal { get; set; }

    /// <summary>
    /// These views hand out the same arrays, not copies, so edits made through this class show at
    /// once.
    /// </summary>
    IReadOnlyList<Person> ICampaignTables.Ps => Ps;

    /// <summary>
    /// The interface's Orgs maps to the Org array.
    /// </summary>
    IReadOnlyList<Org> ICampaignTables.Orgs => Org;

    IReadOnlyList<City> ICampaignTables.Ct => Ct;

    IReadOnlyList<Clue> ICampaignTables.Cl => Cl;

    IReadOnlyList<Synopsis> ICampaignTables.Sn => Sn;

    IReadOnlyList<Event> ICampaignTables.Ev => Ev;

    IReadOnlyList<Activity> ICampaignTables.Ac => Ac;

    /// <summary>
    /// Arrays exposed as IList allow element writes but keep a fixed size. Add or Remove throw
    /// NotSupportedException.
    /// </summary>
    IList<short> ICampaignTables.Active => this.Active;

    IList<short> ICampaignTables.OrgCounters => this.OrgCounters;

    /// <summary>
    /// A new Synopsis is built on each read, so setting its members does not change this state.
    /// Time uses room slot 22 of 24. Loc2 keeps only the high byte of GameMode. That byte is 0 for
    /// the mode values 1 to 3, while 0x0203 would give 2.
    /// </summary>
    public Synopsis MessageBeforeFirst => new()
    {
        Time = this.RoomLastVisit[22],
        Clues = this.OpenDoorCount,
        Loc2 = (sbyte)(this.GameMode >> 8),
    };

    /// <summary>
    /// Both lists wrap seven-entry arrays whose entries start null. Names are read-only to callers,
    /// while values can be written.
    /// </summary>
    IReadOnlyList<string> ILibraryTextState.VariableNames => this.VariableNameTexts;

    IList<string> ILibraryTextState.VariableValues => this.VariableValueTexts;

    /// <summary>
    /// Shared screen code's Sprite list is IconHandles, 120 entries, rather than the 176
    /// SpriteHandles.
    /// </summary>
    IReadOnlyList<Image> ILibraryScreenState.Sprite => this.IconHandles;

    /// <summary>Gets or sets the Balloon window X coordinate.</summary>
    public short BalloonX { get; set; }

    /// <summary>Gets or sets the Balloon window Y coordinate.</summary>
    public short BalloonY { get; set; }

    /// <summary>Gets or sets the Balloon page buffer selector.</summary>
    public short PageBuffer { get; set; }

    /// <summary>Gets or sets the clock hour.</summary>
    public short Hour { get; set; }
}
/// <summary>Screen point used for HUD icon and label anchors.</summary>
public sealed class ScreenPoint
{
    /// <summary>Gets or sets the horizontal coordinate of the point in pixels.</summary>
    public short X { get; set; }

    /// <summary>Gets or sets the vertical coordinate of the point in pixels.</summary>
    public short Y { get; set; }
}
/// <summary>Screen region with inclusive X1..X2 and Y1..Y2 corners.</summary>
public sealed class ScreenArea
{
    /// <summary>Gets or sets the horizontal coordinate of the left corner of the region in pixels.</summary>
    public short X1 { get; set; }

    /// <summary>Gets or sets the vertical coordinate of the top corner of the region in pixels.</summary>
    public short Y1 { get; set; }

    /// <summary>Gets or sets the horizontal coordinate of the right corner of the region in pixels.</summary>
    public short X2 { get; set; }

    /// <summary>Gets or sets the vertical coordinate of the bottom corner of the region in pixels.</summary>
    public short Y2 { get; set; }

    /// <summary>Gets the inclusive region width in pixels.</summary>
    public int Width => this.X2 - this.X1 + 1;

    /// <summary>Gets the inclusive region height in pixels.</summary>
    public int Height => this.Y2 - this.Y1 + 1;
}
