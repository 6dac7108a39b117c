using CovertAction.Core.Graphics;
using CovertAction.Core.Machine;
using CovertAction.Core.Menus;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Core.Chase;

// One map edge of a block of cells: the first tile through which a road still runs, and
// the tile at which it dies.
public sealed class LineEnds
{
	public short From { get; set; }

	public short To { get; set; }
}

// One tile of a block of cells: where its separation lines begin and how long they run.
public sealed class TileSpan
{
	public short Off { get; set; }

	public short Size { get; set; }
}

// Two indexed colours for one level, one per lighting table.
public sealed class ColorPair
{
	public short ForLight { get; set; }

	public short ForDark { get; set; }
}

// One car on the gauge sheet, in the sheet's own pixels.
public sealed class SheetRect
{
	public short X1 { get; set; }

	public short Y1 { get; set; }

	public short X2 { get; set; }

	public short Y2 { get; set; }
}

// The state of one chase.
public sealed class ChaseState : ILibraryState
{
	// The map is 24 by 24 tiles.
	public const int MapTiles = 24;
	/// <summary>
	/// Car positions are in these units, so the map spans 24 * 32 = 768 units each way and a tile
	/// is position / 32.
	/// </summary>
	public const int TileUnits = 32;

	// The quarry and two pursuers.
	public const int CarCount = 3;

	// The strategy model's locations. Element 0 is never read.
	public const int Locations = 16;
	public const int Cities = 16;

	// The values of DoneFlag.
	public const short Running = 0;
	public const short DoneNormal = 1;
	public const short DoneEscaped = 2;
	public const short DoneQuit = -1;

	// Room for 32 activities and 64 events.
	public const int CastRoom = 32;
	/// <summary>
	/// ImportSharedState throws when NCast exceeds CastRoom or NEvents exceeds EventRoom.
	/// </summary>
	public const int EventRoom = 64;

	// The three cars.
	public Car[] Cars { get; } = [new Car(), new Car(), new Car()];

	// Facing directions, indexed 0..3 for up, right, down, left.
	public short[] DirDx { get; } = new short[4];

	/// <summary>
	/// InitCars scales both DirDx and DirDy to a quarter tile.
	/// </summary>
	public short[] DirDy { get; } = new short[4];

	public short[] SpeedPattern { get; } = new short[5];

	// The 24 by 24 grid of road topology.
	public byte[] MapCells { get; } = new byte[MapTiles * MapTiles];

	/// <summary>
	/// This is indexed like MapCells, through CellIndex.
	/// </summary>
	public bool[] HighGround { get; } = new bool[MapTiles * MapTiles];

	// The separation lines along the top or the bottom edge of each row of cells.
	public LineEnds[] RoadXEnds { get; } = [new LineEnds(), new LineEnds(), new LineEnds(), new LineEnds()];

	public LineEnds[] RoadYEnds { get; } = [new LineEnds(), new LineEnds(), new LineEnds(), new LineEnds()];

	// Where each tile's separation lines begin and how long they run, in both directions.
	public TileSpan[] TileEdgeX { get; } = [new TileSpan(), new TileSpan(), new TileSpan(), new TileSpan()];

	public TileSpan[] TileEdgeY { get; } = [new TileSpan(), new TileSpan(), new TileSpan(), new TileSpan()];

	// Where each city and organisation lies on the finished map.
	public short[] LocX { get; } = new short[Locations];

	/// <summary>
	/// This is indexed by StartLoc, DestLoc and locations 1 to 15 during entry checks.
	/// </summary>
	public short[] LocY { get; } = new short[Locations];

	// The model's own city and organisation records, copied in from the campaign.
	public City[] Ct { get; } = [.. Enumerable.Range(0, Cities).Select(_ => new City())];

	/// <summary>
	/// This is sized by Cities, not by an organisation count, so a campaign table longer than 16
	/// makes the import throw.
	/// </summary>
	public Org[] Org { get; } = [.. Enumerable.Range(0, Cities).Select(_ => new Org())];

	public Plot Pl { get; } = new();

	// The activity and event tables.
	public Activity[] Ac { get; } = [.. Enumerable.Range(0, CastRoom).Select(_ => new Activity())];

	/// <summary>
	/// This runs parallel to Ac: both receive the first NACTIVITY records.
	/// </summary>
	public Activity2[] Ac2 { get; } = [.. Enumerable.Range(0, CastRoom).Select(_ => new Activity2())];

	public Event[] Ev { get; } = [.. Enumerable.Range(0, EventRoom).Select(_ => new Event())];

	// The 7-character clock text.
	public char[] ClockText { get; } = new char[7];

	public string SpeedPrefix { get; set; } = "";

	// The gauge sheet's cars and their images.
	public SheetRect[] GaugeRects { get; } = [.. Enumerable.Range(0, Locations).Select(_ => new SheetRect())];

	public Image[] GaugeImages { get; } = new Image[Locations];

	public ImageRegister Images { get; } = new();

	public byte[] PaletteChase { get; } = new byte[17];

	public byte[] PalettePlain { get; } = new byte[17];

	public string StrChasePic { get; set; } = "";

	public string StrStreetPic { get; set; } = "";

	public string StrLostTrack { get; set; } = "";

	public string StrHeTurns { get; set; } = "";

	public string StrSheTurns { get; set; } = "";

	public string StrTurnsCorner { get; set; } = "";

	public string StrLessObvious { get; set; } = "";

	public string StrDashIntoBuilding { get; set; } = "";

	public string StrHePullsOver { get; set; } = "";

	public string StrShePullsOver { get; set; } = "";

	public string StrPullsOver { get; set; } = "";

	public string StrRunOffRoad { get; set; } = "";

	public string StrYouRun { get; set; } = "";

	public string StrHis { get; set; } = "";

	public string StrHer { get; set; } = "";

	public string StrCarOffRoad { get; set; } = "";

	// Indexed colours, one pair per level.
	public ColorPair[] CarLevelColors { get; } = [new ColorPair(), new ColorPair(), new ColorPair(), new ColorPair()];

	public byte[] CgaPatternCars { get; } = new byte[Locations];

	public string CarsPicName { get; set; } = "";

	// The gauge's text fields.
	public string StrTracking { get; set; } = "";

	public string StrEmpty { get; set; } = "";

	public string StrMph { get; set; } = "";

	public string StrExcellent { get; set; } = "";

	public string StrFair { get; set; } = "";

	// The gauge's phrases, selected by whether the quarry is under observation.
	public string[] StrConspicuousness { get; } = ["", "", "", ""];

	public string StrCarNo { get; set; } = "";

	public string StrLoc { get; set; } = "";

	public string StrQuitConfirm2 { get; set; } = "";

	// The libraries' display state. The library owns its ports so a standalone chase and a
	// campaign chase cannot drift apart between builds.
	public RasterPort Rp1X { get; } = new();
	public RasterPort RpBackX { get; } = new();
	public RasterPort RpSpriteX { get; } = new();
	public RasterPort RpGridX { get; } = new();
	public RasterPort GaugeSheetX { get; } = new();

	// The two colour tables.
	public byte[] ColorMapA { get; } = new byte[16];

	public byte[] ColorMapB { get; } = new byte[160];

	// The 1024 byte message buffer shared by the status line and the gauge prompts.
	public TextBuffer MessageText { get; } = new(1024);

	public MscRandom Random { get; } = new(1);

	public MenuState Menu { get; } = new();

	public AnimationState Animation { get; } = new();

	public DiskPromptState Disk { get; } = new();

	public InputState Input { get; } = new();

	/// <summary>
	/// The settable ports start on the owned ones. Assigning another port to Rp1 leaves Rp1X as it
	/// was, so the two can differ afterwards.
	/// </summary>
	public ChaseState()
	{
		Rp1 = Rp1X;
		RpBack = RpBackX;
		RpSprite = RpSpriteX;
		RpGrid = RpGridX;
		GaugeSheet = GaugeSheetX;
	}

	// Side and the libraries share one option flag record, but the model's routine
	// interfaces aggregate it under different names.
	Options ILibraryState.Status { get => Status; set => Status = value; }

	/// <summary>
	/// Library writes to Quit land in DoneFlag, so any value other than Running set here ends the
	/// chase.
	/// </summary>
	short ILibraryState.Quit { get => DoneFlag; set => DoneFlag = value; }

	/// <summary>
	/// Flee makes InitCars point the view at the quarry.
	/// </summary>
	public ChaseMode ChaseMode { get; set; }

	public short GameSpeed { get; set; }

	// The strategy model's difficulty, which InitCars adds 3 to.
	public short Diff { get; set; }

	// The day-night flag's initial value from the strategy model.
	public bool Night { get; set; }

	public bool CGA { get; set; }

	// The run's option flags.
	public Options Status { get; set; }

	public short Skills { get; set; }

	// The strategy model's Gtime, and the city and organisation the player is at.
	public short Gtime { get; set; }

	/// <summary>
	/// This indexes Ct during entry checks, so it must lie within 0..15.
	/// </summary>
	public short InCity { get; set; }

	/// <summary>
	/// In a campaign chase, CheckLocationEntry overwrites this when a car reaches a known location.
	/// </summary>
	public short AtLoc { get; set; }

	/// <summary>
	/// AlertLevel + 100 is a divisor in InitCars, so this must not be -100.
	/// </summary>
	public short AlertLevel { get; set; }

	/// <summary>
	/// InitCars sets this, always to a multiple of 10.
	/// </summary>
	public short AlertLimit { get; set; }

	public short AlertRatio { get; set; }

	// The master game clock the per-frame handler advances.
	public short Frame { get; set; }

	/// <summary>
	/// InitCars resets this to Lost.
	/// </summary>
	public ChaseOutcome Outcome { get; set; }

	// The chase runs while this stays Running.
	public short DoneFlag { get; set; }

	/// <summary>
	/// This indexes Cars, where 0 is the quarry.
	/// </summary>
	public short CurCar { get; set; }

	public short ViewFrame { get; set; }

	// The picture the view last painted, not the one the clock has reached.
	public short ShownViewFrame { get; set; }

	public bool RamReady { get; set; }

	public short ArrivalTimer { get; set; }

	public short WatchCount { get; set; }

	public short WeaveToggle { get; set; }

	public short SoundParam { get; set; }

	// Whether the chase runs embedded in the campaign rather than standalone.
	public bool CampaignMode { get; set; }

	public short MapSeed { get; set; }

	public bool MarkFollowAll { get; set; }

	public bool SightFlag { get; set; }
	/// <summary>
	/// StartLoc and DestLoc index LocX and LocY.
	/// </summary>
	public short StartLoc { get; set; }

	public short DestLoc { get; set; }

	public short DestX { get; set; }

	public short DestY { get; set; }

	// The strategy model's plot, the city and the organisation the pursuit runs between, and
	// the count of the agents the chase comes against.
	public short TheCrime { get; set; }

	public short TheOrg1 { get; set; }

	public short TheOrg2 { get; set; }

	public short TheCity1 { get; set; }

	public short TheCity2 { get; set; }

	public short Nperson { get; set; }

	// The count of location links.
	public short Nloc { get; set; }

	// The strategy model's day and plot state.
	public short ChronTime { get; set; }

	public short MacGuffin { get; set; }

	/// <summary>
	/// ImportSharedState fills TheSeed from the campaign's seed; the RandomSeed property here is
	/// not written by it.
	/// </summary>
	public short TheSeed { get; set; }

	/// <summary>
	/// This must not exceed CastRoom, or the import throws.
	/// </summary>
	public short NACTIVITY { get; set; }

	/// <summary>
	/// This must not exceed EventRoom, or the import throws.
	/// </summary>
	public short NEVENT { get; set; }

	public short Sprung { get; set; }

	public short GMode { get; set; }

	public short NextSyn { get; set; }

	public short Doubles { get; set; }

	public short InterPol { get; set; }

	// The camera's position within the map.
	public short CamX { get; set; }

	public short CamY { get; set; }

	// The tile cell the camera centres on.
	public short CamTileX { get; set; }

	public short CamTileY { get; set; }

	public short ShownNeedleY { get; set; }

	public short GaugeDepth { get; set; }

	// The quarry's distance ahead at the last gauge update.
	public short GaugeDist { get; set; }

	public short NeedleX { get; set; }

	public short NeedleY { get; set; }

	// The quarry's offset from the pursuer.
	public short QuarryDx { get; set; }

	public short QuarryDy { get; set; }

	public short DashScratch { get; set; }

	/// <summary>
	/// The campaign's GfxLetter arrives in GMode, not here.
	/// </summary>
	public sbyte GfxLetter { get; set; }

	public short ChasePicBuffer { get; set; }

	public short RandomSeed { get; set; }

	public RasterPort Rp1 { get; set; }

	public RasterPort RpBack { get; set; }

	public RasterPort RpSprite { get; set; }

	public RasterPort RpGrid { get; set; }

	public RasterPort GaugeSheet { get; set; }

	/// <summary>
	/// The grid is column-major: (2, 5) is cell 2 * 24 + 5 = 53. Nothing is bounds-checked, so x
	/// and y must stay within 0..23.
	/// </summary>
	public static int CellIndex(int x, int y) => (x * MapTiles) + y;
}
