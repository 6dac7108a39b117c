using CovertAction.Core;
using CovertAction.Core.Chase;
using CovertAction.Core.Graphics;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Presentation.Library;

namespace CovertAction.Presentation.Chase;

/// <summary>
/// The car chase: following a car from a building to where it goes (or losing it, or stopping
/// it), being followed and shaking the pursuers off, and the driving practice. It draws the map,
/// the street view and the gauge through the Library screens, and hands its result back on the
/// shared state.
/// </summary>
public sealed class CarChase
{
	// The part codes that start the chase, and the ones it hands on.
	private const sbyte VariantChase = 5;
	private const sbyte Followed = 6;
	private const sbyte PracticeChase = 14;
	private const sbyte CampaignPart = 0;
	private const sbyte MenusPart = 17;

	// The keys, as LibraryInput.ReadKey returns them.
	private const int KeyUp = 0x4800, KeyDown = 0x5000, KeyLeft = 0x4B00, KeyRight = 0x4D00;
	private const int PadUp = 0x4838, PadDown = 0x5032, PadLeft = 0x4B34, PadRight = 0x4D36;
	private const int KeyEnter = 0x3C00; // F2 enters the place the car is at
	private const int KeyArrest = 13;
	private const int KeySwitchCar = 32;
	private const int KeyGiveUp = 27;
	private const int AltQ = 0x1000, AltS = 0x1F00, AltP = 0x1900;

	// The effects (011 AmigaBankMap's chase bank).
	private const int FirstGearSound = 22;
	private const int TyresSound = 23;
	private const int ShiftUpSound = 24;
	private const int ShiftDownSound = 25;
	private const int EngineSound = 26;

	// The screen: the map at the left, the street view at the right, the gauge below both.
	private const int ScreenWidth = 320;
	private const int MapWidth = 160;
	private const int MapHeight = 136;
	private const int StreetX = 160;
	private const int StreetWidth = 160;
	private const int StreetHeight = 100;
	private const int WindscreenHeight = 50;
	private const int GaugeTop = 136;
	private const int GaugeHeight = 64;
	private const int LineHeight = 9;
	private const int UnitsPerPixel = 2;
	private const int TilePixels = ChaseState.TileUnits / UnitsPerPixel;
	private const int RoadHalfWidth = 2;
	private const int CarHalf = 3;
	private const int PlaceHalf = 2;

	// The pages the pictures are loaded to.
	private const int StreetPage = 1;
	private const int GroundPage = 2;

	private const int SmallFont = 2;
	private const int Black = 0;
	private const int RoadColor = 8;
	private const int PlaceColor = 14;
	private const int TextColor = 15;
	private const int CurrentCarColor = 15;

	// The street view's pictures: straight on, a crossing ahead, no road ahead, taking a turn.
	private const short StraightView = 0, CrossingView = 1, DeadEndView = 2, TurnView = 3;

	// Speeds shown on the gauge, per gear.
	private const int MphPerGear = 15;

	// The highest gear at which a car that reaches the end of a road only stops.
	private const int SafeGear = 2;

	// Frames within which the quarry must have been in view when it reaches its building.
	private const int ArrivalSight = 15;

	// The result values the campaign reads off shared.Value.
	private const sbyte LostTrack = 0, FollowedHome = 1, Stopped = 2, Captured = 1;

	// The game's speed, kept in Skills' bits 8 and 9 as the raid keeps it. A step waits as long
	// as a raid frame: 6, 4 or 2 refreshes, twice, at speeds 0 (slow), 1 and 2.
	private const int GameSpeedShift = 8, GameSpeedMask = 3;
	private const int SlowWait = 6, MediumWait = 4, FastWait = 2;

	private const int FramesPerMinute = 60;
	private const int NightFrom = 20 * 60, NightUntil = 6 * 60;

	private readonly ChaseState _state;
	private readonly SharedState _shared;
	private readonly Boundaries _world;
	private readonly OriginalBehaviour _behaviour;
	private readonly RasterPort _streetPort = new() { PageNr = StreetPage };
	private readonly RasterPort _groundPort = new() { PageNr = GroundPage };

	private bool _practice;
	private bool _warned;
	private bool _shaken;
	private sbyte _value;
	private int _stick = Directions.None;

	public CarChase(ChaseState state, SharedState shared, Boundaries world, OriginalBehaviour behaviour)
	{
		_state = state;
		_shared = shared;
		_world = world;
		_behaviour = behaviour;
		Output = new LibraryOutput(state, world);
		Input = new LibraryInput(state, world);
		Menus = new LibraryMenus(state, shared, world, Output, Input, null, null, null, null, null);
		Pictures = new LibraryPictures(world);
	}

	/// <summary>A chase the menus started on its own, outside practice and campaign.</summary>
	public bool Standalone { get; init; }

	public LibraryOutput Output { get; }

	public LibraryInput Input { get; }

	public LibraryMenus Menus { get; }

	public LibraryPictures Pictures { get; }

	private Car Mine => _state.Cars[_state.CurCar];

	private Car Quarry => _state.Cars[0];

	private bool Fleeing => _state.ChaseMode == ChaseMode.Flee;

	// Every place shown and open to enter: the free chase, outside the campaign.
	private bool Bare => !_state.CampaignMode && _behaviour.CutContent.StandaloneChase;

	/// <summary>Plays one chase to its end, hands the result back and leaves the part.</summary>
	public void Main()
	{
		StartChase();
		do
		{
			ChaseTick();
		} while (_state.DoneFlag == ChaseState.Running);
		EndChase();
	}

	private void StartChase()
	{
		sbyte module = _shared.NextModule;
		_practice = module == PracticeChase;
		_state.ChaseMode = module switch
		{
			VariantChase => ChaseMode.Variant,
			Followed => ChaseMode.Flee,
			_ => ChaseMode.Tail,
		};
		_state.CampaignMode = !Standalone && !_practice;
		// Stays -1 until the chase ends and a next part is chosen.
		_shared.NextModule = -1;
		ChaseRules.ImportSharedState(_state, _shared);
		_state.GameSpeed = (short)(_state.Skills >> GameSpeedShift & GameSpeedMask);
		_state.RandomSeed = LibraryRandom.SeedRandom(_state.Random, _world.Timer);

		// A city keeps its streets through a campaign; outside one each chase has a new map.
		short seed = _state.CampaignMode ? (short)(_state.TheSeed + _state.InCity) : _state.RandomSeed;
		ChaseMap.Build(_state, seed, _behaviour.CutContent.ChaseGrounds);
		if (_state.CampaignMode)
		{
			// The car leaves the building shared.Value names; a quarry heads for the
			// organisation the campaign handed over.
			_state.StartLoc = _shared.Value;
			_state.DestLoc = Fleeing ? _state.StartLoc : _state.AtLoc;
			_state.Night = _state.Gtime >= NightFrom || _state.Gtime < NightUntil;
		}
		else
		{
			_state.StartLoc = (short)(1 + GameLibrary.RandomBelow(_state.Random, ChaseState.Locations - 1));
			_state.DestLoc = (short)(1 + ((_state.StartLoc + GameLibrary.RandomBelow(_state.Random, ChaseState.Locations - 2)) % (ChaseState.Locations - 1)));
		}
		ChaseRules.InitCars(_state);
		_state.CurCar = (short)(Fleeing ? 0 : 1);
		_state.DoneFlag = ChaseState.Running;
		_state.Frame = 0;
		_state.WatchCount = 0;
		_state.ShownViewFrame = -1;
		_state.MessageText.Text = "";

		LoadPictures();
		Input.FlushInput();
		Input.BeginPointer();
	}

	private void LoadPictures()
	{
		_world.Graphics.ResetScreen(0);
		_world.Graphics.SetColorMaps(_state.ColorMapA, _state.ColorMapB);
		_world.Graphics.SetPalette(_state.PaletteChase);
		// The gauge sheet's cars are cut first, since the grounds are loaded over the same page.
		_world.Graphics.BeginImageCuts();
		Pictures.LoadPictureSwapped(_state.CarsPicName, GroundPage);
		for (int i = 0; i < _state.GaugeRects.Length; i++)
		{
			SheetRect rect = _state.GaugeRects[i];
			_state.GaugeImages[i] = _world.Graphics.CutImage(GroundPage, rect.X1, rect.Y1,
				rect.X2 - rect.X1 + 1, rect.Y2 - rect.Y1 + 1);
		}
		_world.Graphics.EndImageCuts();
		Pictures.LoadPictureSwapped(_state.StrChasePic, GroundPage);
		Pictures.LoadPictureSwapped(_state.StrStreetPic, StreetPage);
		_state.Rp1.FontNr = SmallFont;
	}

	/// <summary>One frame: the player's input, the cars' moves, who sees whom, and the screen.</summary>
	public void ChaseTick()
	{
		_state.ViewFrame = StraightView;
		TakeInput();
		if (_state.DoneFlag != ChaseState.Running)
		{
			return;
		}
		DriveCars();
		_state.Frame++;
		bool seen = ChaseDriving.Watch(_state);
		Judge(seen);
		Draw();
		Output.WaitVsync(2 * (_state.GameSpeed == 0 ? SlowWait : _state.GameSpeed == 1 ? MediumWait : FastWait));
	}

	private void TakeInput()
	{
		while (!_world.Input.NoKeyWaiting() && _state.DoneFlag == ChaseState.Running)
		{
			TakeKey(Input.ReadKey());
		}
		if (_state.DoneFlag != ChaseState.Running)
		{
			return;
		}
		int dx = 0, dy = 0;
		if (Input.ReadJoystickDir(ref dx, ref dy) != -1)
		{
			int dir = dy < 0 ? Directions.Up : dy > 0 ? Directions.Down
				: dx > 0 ? Directions.Right : dx < 0 ? Directions.Left : Directions.None;
			// A held stick acts once, as a key pressed once.
			if (dir != _stick && dir != Directions.None)
			{
				Steer(dir);
			}
			_stick = dir;
			if (Input.JoystickButtonDown(0))
			{
				TakeKey(KeyArrest);
			}
		}
		if (Input.ChasePointerOn && Input.ReadPointerClick() is { } click)
		{
			TakePointer(click);
		}
	}

	/// <summary>Does one key: steering and gears, the car switch, entering a place, stopping the
	/// quarry, giving up, and the sound, pause and quit keys.</summary>
	public void TakeKey(int key)
	{
		switch (key)
		{
			case KeyUp or PadUp: Steer(Directions.Up); break;
			case KeyDown or PadDown: Steer(Directions.Down); break;
			case KeyLeft or PadLeft: Steer(Directions.Left); break;
			case KeyRight or PadRight: Steer(Directions.Right); break;
			case KeySwitchCar:
				if (!Fleeing)
				{
					_state.CurCar = (short)(3 - _state.CurCar);
					_state.ShownViewFrame = -1;
				}
				break;
			case KeyArrest:
				if (!Fleeing && _state.RamReady)
				{
					Stop(Pronoun(_state.StrHePullsOver, _state.StrShePullsOver) + _state.StrPullsOver);
				}
				break;
			case KeyEnter: EnterPlace(); break;
			case KeyGiveUp:
				_value = LostTrack;
				if (Fleeing && _state.CampaignMode)
				{
					_shared.OrgOut = (sbyte)_state.StartLoc;
				}
				_state.DoneFlag = ChaseState.DoneEscaped;
				break;
			case AltS: _state.Status ^= Options.Sound; break;
			case AltP: Input.ReadKey(); break;
			case AltQ: AskToQuit(); break;
		}
	}

	// A click stands for a key: on the map the arrow of that side of the car, on the street view
	// the windscreen shifts up and the bonnet down, and a right click is the arrest key.
	private void TakePointer(PointerClick click)
	{
		if (click.Right)
		{
			TakeKey(KeyArrest);
		}
		else if (click.X >= StreetX && click.Y < StreetHeight)
		{
			Steer(click.Y < WindscreenHeight ? Mine.Dir : ChaseDriving.Opposite(Mine.Dir));
		}
		else if (click.X < MapWidth && click.Y < MapHeight)
		{
			int dir = PointerHit.Direction4(click.X - MapWidth / 2, click.Y - MapHeight / 2);
			if (dir != Directions.None)
			{
				Steer(dir);
			}
		}
	}

	// An arrow the way the car faces shifts up, the other way shifts down (and, standing, turns the
	// car round); a side arrow is the turn taken at the next crossing that allows it.
	private void Steer(int dir)
	{
		Car car = Mine;
		if (dir == car.Dir)
		{
			GearUp(car);
		}
		else if (dir != ChaseDriving.Opposite(car.Dir))
		{
			car.Turn = (short)dir;
		}
		else if (car.Gear > 0)
		{
			car.Gear--;
			Output.DoSound(ShiftDownSound);
			Engine(car);
		}
		else
		{
			car.Dir = (short)dir;
			car.Turn = Directions.None;
			AnimateTurn();
		}
	}

	private void GearUp(Car car)
	{
		if (car.Gear >= car.TopGear)
		{
			return;
		}
		car.Gear++;
		Output.DoSound(car.Gear == 1 ? FirstGearSound : ShiftUpSound);
		Engine(car);
	}

	// The engine's note follows the gear; each pursuer has its own.
	private void Engine(Car car)
	{
		if (_state.Status.HasFlag(Options.Sound))
		{
			_world.Sound.PlaySound(EngineSound + Math.Max(0, _state.CurCar - 1), car.Gear);
		}
	}

	private void AnimateTurn()
	{
		Output.DoSound(TyresSound);
		_state.ViewFrame = TurnView;
	}

	private void AskToQuit()
	{
		if (Menus.QuitPrompt(_state.StrQuitConfirm2, 80, 80) == 1)
		{
			ChaseRules.SetLeaveGame(_shared, true);
			throw new ProgramExitException(0);
		}
		_state.ShownViewFrame = -1;
	}

	// F2: the car at a place that is shown enters it, and the chase ends there.
	private void EnterPlace()
	{
		if (!Fleeing && !Bare)
		{
			return;
		}
		Car car = Mine;
		if (ChaseRules.CheckLocationEntry(_state, _shared, car.X, car.Y, _behaviour))
		{
			_value = LostTrack;
			_state.DoneFlag = ChaseState.DoneNormal;
		}
	}

	private void DriveCars()
	{
		for (int i = 0; i < ChaseState.CarCount; i++)
		{
			Car car = _state.Cars[i];
			if (i == _state.CurCar)
			{
				DrivePlayer(car);
			}
			else if (i == 0)
			{
				DriveQuarry(car);
			}
			else
			{
				DrivePursuer(car);
			}
		}
	}

	private void DrivePlayer(Car car)
	{
		DriveResult result = ChaseDriving.Drive(_state, car);
		if (result == DriveResult.Turned)
		{
			AnimateTurn();
		}
		else if (result == DriveResult.Blocked)
		{
			_state.ViewFrame = DeadEndView;
			if (car.Gear > SafeGear)
			{
				car.Gear = 0;
				Say(_state.StrCarOffRoad);
			}
		}
	}

	// The quarry drives its shortest road to its building.
	private void DriveQuarry(Car car)
	{
		if (ChaseDriving.AtNode(car))
		{
			car.Turn = (short)ChaseDriving.RouteTowards(_state, car, _state.DestX, _state.DestY);
		}
		bool inView = ChaseRules.SightDistance(_state, _state.CurCar) > 0;
		if (ChaseDriving.Drive(_state, car) == DriveResult.Turned && inView)
		{
			Say(Pronoun(_state.StrHeTurns, _state.StrSheTurns) + _state.StrTurnsCorner);
		}
	}

	// A pursuer the player doesn't drive heads for where it last saw car 0. Tailing, it hangs
	// back out of the quarry's notice; it stops where the trail ends.
	private void DrivePursuer(Car car)
	{
		if (car.MarkX < 0 || (Fleeing && _shaken))
		{
			car.Gear = 0;
			return;
		}
		if (ChaseDriving.AtNode(car))
		{
			car.Turn = (short)ChaseDriving.RouteTowards(_state, car, car.MarkX, car.MarkY);
		}
		bool holdBack = !Fleeing && ChaseDriving.Distance(car, Quarry) <= ChaseDriving.NoticeRange + ChaseState.TileUnits;
		car.Gear = (short)(car.Turn == Directions.None && ChaseDriving.AtNode(car) || holdBack
			? 0
			: Fleeing ? Math.Min(car.TopGear, 1 + Math.Min(1, _state.Diff / 2)) : Quarry.Gear);
		ChaseDriving.Drive(_state, car);
	}

	// The frame's outcome: caught, lost, noticed, arrived, or run off the road.
	private void Judge(bool seen)
	{
		Car mine = Mine;
		if (Fleeing)
		{
			for (int i = 1; i < ChaseState.CarCount; i++)
			{
				if (!_shaken && ChaseDriving.Distance(_state.Cars[i], mine) < ChaseDriving.CatchDistance)
				{
					_value = Captured;
					_state.DoneFlag = ChaseState.DoneNormal;
					return;
				}
			}
			if (!_shaken && _state.WatchCount > ChaseDriving.LostLimit)
			{
				_shaken = true;
				Say(_state.StrLostTrack);
			}
			return;
		}

		int distance = ChaseDriving.Distance(mine, Quarry);
		_state.RamReady = seen && distance < 2 * ChaseDriving.CatchDistance;
		if (Quarry.X == _state.DestX && Quarry.Y == _state.DestY)
		{
			_state.AtLoc = _state.DestLoc;
			End(_state.WatchCount <= ArrivalSight ? FollowedHome : LostTrack,
				_state.WatchCount <= ArrivalSight ? "" : _state.StrLostTrack);
		}
		else if (_state.WatchCount > ChaseDriving.LostLimit)
		{
			End(LostTrack, _state.StrLostTrack);
		}
		else if (_state.AlertRatio >= ChaseDriving.NoticedRatio)
		{
			_state.Outcome = ChaseOutcome.Spotted;
			End(LostTrack, Pronoun(_state.StrHeTurns, _state.StrSheTurns) + _state.StrDashIntoBuilding);
		}
		else if (distance < ChaseDriving.CatchDistance && mine.Gear > Quarry.Gear)
		{
			Stop(_state.StrYouRun + Pronoun(_state.StrHis, _state.StrHer) + _state.StrRunOffRoad);
		}
		else if (!_warned && _state.AlertRatio >= ChaseDriving.WarnRatio)
		{
			_warned = true;
			Say(_state.StrLessObvious);
		}
	}

	private void Stop(string message)
	{
		_state.Outcome = ChaseOutcome.Arrest;
		End(Stopped, message);
	}

	private void End(sbyte value, string message)
	{
		_value = value;
		Say(message);
		_state.DoneFlag = ChaseState.DoneNormal;
	}

	// shared.Result carries the quarry's Face & 1: 1 for a man.
	private string Pronoun(string he, string she) => (_shared.Result & 1) != 0 ? he : she;

	private void Say(string message)
	{
		_state.MessageText.Text = message;
	}

	private void Draw()
	{
		DrawMap();
		DrawStreetView();
		DrawGauge();
	}

	// The map around the player's car: the grounds of the blocks, the roads between the tiles,
	// the places shown, and the cars.
	private void DrawMap()
	{
		Car mine = Mine;
		_state.CamX = (short)(mine.X - MapWidth / 2 * UnitsPerPixel);
		_state.CamY = (short)(mine.Y - MapHeight / 2 * UnitsPerPixel);
		_state.CamTileX = (short)(mine.X / ChaseState.TileUnits);
		_state.CamTileY = (short)(mine.Y / ChaseState.TileUnits);
		FillClipped(0, 0, MapWidth, MapHeight, Black);
		int firstX = Math.Max(0, _state.CamX / ChaseState.TileUnits - 1);
		int firstY = Math.Max(0, _state.CamY / ChaseState.TileUnits - 1);
		int lastX = Math.Min(ChaseState.MapTiles - 1, firstX + MapWidth / TilePixels + 2);
		int lastY = Math.Min(ChaseState.MapTiles - 1, firstY + MapHeight / TilePixels + 2);
		for (int tx = firstX; tx <= lastX; tx++)
		{
			for (int ty = firstY; ty <= lastY; ty++)
			{
				var (px, py) = ScreenOf(tx * ChaseState.TileUnits, ty * ChaseState.TileUnits);
				CopyGround(ChaseMap.Ground(_state, tx, ty), px, py);
			}
		}
		for (int tx = firstX; tx <= lastX; tx++)
		{
			for (int ty = firstY; ty <= lastY; ty++)
			{
				var (px, py) = ScreenOf(tx * ChaseState.TileUnits, ty * ChaseState.TileUnits);
				if (ChaseRules.CanMove(_state, tx, ty, Directions.Right))
				{
					FillClipped(px - RoadHalfWidth, py - RoadHalfWidth, TilePixels + 2 * RoadHalfWidth, 2 * RoadHalfWidth, RoadColor);
				}
				if (ChaseRules.CanMove(_state, tx, ty, Directions.Down))
				{
					FillClipped(px - RoadHalfWidth, py - RoadHalfWidth, 2 * RoadHalfWidth, TilePixels + 2 * RoadHalfWidth, RoadColor);
				}
			}
		}
		for (int location = 1; location < ChaseState.Locations; location++)
		{
			if (Shown(location))
			{
				var (px, py) = ScreenOf(_state.LocX[location], _state.LocY[location]);
				FillClipped(px - PlaceHalf, py - PlaceHalf, 2 * PlaceHalf + 1, 2 * PlaceHalf + 1, PlaceColor);
			}
		}
		for (int i = 0; i < ChaseState.CarCount; i++)
		{
			Car car = _state.Cars[i];
			var (px, py) = ScreenOf(car.X, car.Y);
			ColorPair colors = _state.CarLevelColors[car.Conspicuousness];
			if (i == _state.CurCar)
			{
				FillClipped(px - CarHalf - 1, py - CarHalf - 1, 2 * CarHalf + 3, 2 * CarHalf + 3, CurrentCarColor);
			}
			FillClipped(px - CarHalf, py - CarHalf, 2 * CarHalf + 1, 2 * CarHalf + 1, _state.Night ? colors.ForDark : colors.ForLight);
		}
	}

	// A place is shown when the campaign knows it, or everywhere in the free chase.
	private bool Shown(int location)
		=> Bare || (_state.CampaignMode && (_state.Ct[_state.InCity].OrgClues & (1 << location)) != 0);

	private (int X, int Y) ScreenOf(int x, int y)
		=> ((x - _state.CamX) / UnitsPerPixel, (y - _state.CamY) / UnitsPerPixel);

	// One block's ground: a 16-pixel cell of the chase picture's row of grounds.
	private void CopyGround(int ground, int px, int py)
	{
		var (x, y, width, height) = Clip(px, py, TilePixels, TilePixels);
		if (width > 0 && height > 0)
		{
			_world.Graphics.CopyRect(_groundPort, ground * TilePixels + x - px, y - py, width, height, _state.Rp1, x, y);
		}
	}

	private void FillClipped(int px, int py, int width, int height, int color)
	{
		var (x, y, w, h) = Clip(px, py, width, height);
		if (w > 0 && h > 0)
		{
			_world.Graphics.FillRect(_state.Rp1, x, y, w, h, color);
		}
	}

	private static (int X, int Y, int Width, int Height) Clip(int x, int y, int width, int height)
	{
		int left = Math.Max(0, x), top = Math.Max(0, y);
		int right = Math.Min(MapWidth, x + width), bottom = Math.Min(MapHeight, y + height);
		return (left, top, right - left, bottom - top);
	}

	// The windscreen view of the road ahead, repainted only when it changes.
	private void DrawStreetView()
	{
		Car car = Mine;
		if (_state.ViewFrame == StraightView && ChaseDriving.AtNode(car))
		{
			int tx = car.X / ChaseState.TileUnits, ty = car.Y / ChaseState.TileUnits;
			if (!ChaseRules.CanMove(_state, tx, ty, car.Dir))
			{
				_state.ViewFrame = DeadEndView;
			}
			else if (ChaseRules.CanMove(_state, tx, ty, (car.Dir + 1) & 3) || ChaseRules.CanMove(_state, tx, ty, (car.Dir + 3) & 3))
			{
				_state.ViewFrame = CrossingView;
			}
		}
		if (_state.ViewFrame == _state.ShownViewFrame)
		{
			return;
		}
		_state.ShownViewFrame = _state.ViewFrame;
		_world.Graphics.CopyRect(_streetPort, (_state.ViewFrame & 1) * StreetWidth, (_state.ViewFrame >> 1) * StreetHeight,
			StreetWidth, StreetHeight, _state.Rp1, StreetX, 0);
		_world.Graphics.FillRect(_state.Rp1, StreetX, StreetHeight, StreetWidth, MapHeight - StreetHeight, Black);
		Output.DrawImage(_state.GaugeImages, _state.CurCar, StreetX + 4, StreetHeight + 4);
	}

	// The gauge: the car, the clock, the speed, the tracking, the conspicuousness, the place and
	// the last message.
	private void DrawGauge()
	{
		Car car = Mine;
		_world.Graphics.FillRect(_state.Rp1, 0, GaugeTop, ScreenWidth, GaugeHeight, Black);
		int y = GaugeTop + 2;
		Output.DrawText(_state.StrCarNo + _state.CurCar, 4, y, TextColor);
		Output.DrawText(ChaseRules.FormatGameTime(_state, _state.Frame), 260, y, TextColor);
		y += LineHeight;
		Output.DrawText(_state.SpeedPrefix + (car.Gear * MphPerGear) + _state.StrMph, 4, y, TextColor);
		if (!Fleeing)
		{
			string tracking = _state.WatchCount == 0 ? _state.StrExcellent
				: _state.WatchCount <= ChaseDriving.LostLimit / 2 ? _state.StrFair : _state.StrEmpty;
			Output.DrawText(_state.StrTracking + tracking, 120, y, TextColor);
			y += LineHeight;
			int level = Math.Min(_state.StrConspicuousness.Length - 1, _state.AlertRatio / 25);
			Output.DrawText(_state.StrConspicuousness[level], 4, y, TextColor);
		}
		else
		{
			y += LineHeight;
		}
		y += LineHeight;
		for (int location = 1; location < ChaseState.Locations; location++)
		{
			if (Shown(location) && Math.Abs(car.X - _state.LocX[location]) + Math.Abs(car.Y - _state.LocY[location]) <= ChaseState.TileUnits / 4)
			{
				Output.DrawText(_state.StrLoc + location, 4, y, PlaceColor);
			}
		}
		y += LineHeight;
		DrawMessage(_state.MessageText.Text, y);
	}

	// The message, broken at spaces into lines that fit the gauge's width.
	private void DrawMessage(string message, int y)
	{
		int width = 0, lineStart = 0, lastSpace = -1;
		for (int i = 0; i < message.Length; i++)
		{
			if (message[i] == ' ')
			{
				lastSpace = i;
			}
			width += _world.Graphics.CharWidth(SmallFont, message[i]);
			if (width > ScreenWidth - 8 && lastSpace > lineStart)
			{
				Output.DrawText(message[lineStart..lastSpace], 4, y, TextColor);
				y += LineHeight;
				lineStart = lastSpace + 1;
				i = lastSpace;
				width = 0;
			}
		}
		Output.DrawText(message[lineStart..], 4, y, TextColor);
	}

	// Hands the result back: shared.Value, the suspicion in shared.Result, the minutes, and the
	// next part.
	private void EndChase()
	{
		Draw();
		if (_state.MessageText.Text.Length > 0)
		{
			// The gauge's message is one line of text; a box shows the lines that end in a newline.
			Menus.QuitPrompt(_state.MessageText.Text + "\n", 40, 60);
		}
		bool toMenus = _practice || Standalone;
		_shared.Value = _value;
		_shared.Result = (sbyte)(Fleeing ? 0 : Math.Min(_state.AlertRatio / 10, sbyte.MaxValue));
		_shared.Elapsed = (sbyte)Math.Min(_state.Frame / FramesPerMinute, sbyte.MaxValue);
		_shared.NextModule = toMenus ? MenusPart : CampaignPart;
		Output.DoSound(0);
		_world.Graphics.SetPalette(_state.PalettePlain);
		Menus.CheckForDisk(toMenus ? 1 : 2, 1);
		throw new ProgramExitException(0);
	}
}
