using System;
using CovertAction.Core.Animation;
using CovertAction.Core.Graphics;
using CovertAction.Core.Menus;
using CovertAction.Core.Shared;
using CovertAction.Core.Crypto;
using CovertAction.Msc;

namespace CovertAction.Presentation.Library;

/// <summary>
/// The library's menu boxes and the animation that may run behind them. A
/// box is measured and drawn into the shared graphics and read through the
/// menu state. Keys and the pointer move the highlight, option keys toggle
/// settings, and a confirmed quit calls <see cref="LeaveTheGame"/>.
/// Drawing, sound, key reading and animation go through replaceable seams,
/// so none of it needs a window.
/// </summary>
public sealed class LibraryMenus
{
	private readonly ILibraryState state;
	private readonly SharedState shared;
	private readonly Boundaries world;
	private readonly LibraryOutput output;
	private readonly LibraryInput input;
	private readonly Action<int>? doSound;
	private readonly Func<int>? readKey;
	private readonly Action? refreshAnimationArea;
	private readonly LibraryAnimation? player;
	private readonly Action<int, int, int>? drawBackdropFace;
	/// <summary>
	/// One request object is reused for every start, so the player sees the fields as they were
	/// last written here.
	/// </summary>
	private readonly AnimationParams _request = new AnimationParams();

	private const int ScreenWidth = 320;
	private const int ScreenHeight = 200;
	private const int LineHeight = 8;
	private const int BoxBottomLimit = 192;
	private const int Black = 0;
	private const int BoxColor = 5;
	private const int ItemColor = 7; // Grey for an unselected visible choice
	private const int DarkGrey = 8;
	private const int OkButtonColor = 11; // Light Cyan, the Ok button's outline
	private const int BarColor = 14; // Yellow, the lit choice bar
	private const int White = 15;
	private const int OnlyLook = 0; // CheckForDisk modes
	private const int AskUntilThere = 1;
	private const int AskOnceAnyway = -1;

	public LibraryMenus(ILibraryState state, SharedState shared, Boundaries world, LibraryOutput output,
		LibraryInput input, Action<int>? doSound = null, Func<int>? readKey = null,
		Action? refreshAnimationArea = null, LibraryAnimation? player = null,
		Action<int, int, int>? drawBackdropFace = null)
	{
		this.state = state;
		this.shared = shared;
		this.world = world;
		this.output = output;
		this.input = input;
		this.doSound = doSound;
		this.readKey = readKey;
		this.refreshAnimationArea = refreshAnimationArea;
		this.player = player;
		this.drawBackdropFace = drawBackdropFace;
	}

	/// <summary>
	/// Called when quitting is confirmed; when unset, the game's goodbye
	/// runs instead. Either way the program then exits.
	/// </summary>
	public Action? LeaveTheGame { get; set; }

	// The seams: the animation player or the local fallbacks, and the
	// DoSound / ReadKey a caller may substitute.
	private void BeginBoxAnimation()
	{
		if (this.player == null)
		{
			this.AnimationBegin();
			return;
		}
		AnimationState animation = this.state.Animation;
		this._request.File = animation.AnimationFile.Text;
		this._request.U02 = 0;
		this._request.Screen = 0;
		this._request.Speed = animation.AnimationSpeed;
		this._request.X = animation.AnimationX;
		this._request.Y = animation.AnimationY;
		this._request.FrameLength = animation.AnimationFrameLength;
		this.player.StartAnimation(this._request);
	}

	/// <summary>
	/// Null means there is no player. True means the player's step returned nonzero, and
	/// WaitForInput takes that as finished.
	/// </summary>
	private bool? StepBoxAnimation()
	{
		if (this.player == null)
		{
			this.AnimationStep();
			return null;
		}
		return this.player.AnimationStep() != 0;
	}

	private void EndBoxAnimation()
	{
		if (this.player == null) this.AnimationEnd();
		else this.player.StopAnimation();
	}

	private void RefreshArea()
	{
		(this.refreshAnimationArea ?? this.RefreshAnimationArea)();
	}

	private int ReadKey()
	{
		return (this.readKey ?? this.input.ReadKey)();
	}

	private void DoSound(int effect)
	{
		(this.doSound ?? this.output.DoSound)(effect);
	}

	/// <summary>
	/// The area refresh used when no refresh callback is supplied; does
	/// nothing.
	/// </summary>
	public void RefreshAnimationArea()
	{
	}

	/// <summary>
	/// The backdrop face drawing used when no callback is supplied; does
	/// nothing.
	/// </summary>
	public void DrawBackdropFace(int code, int argB, int argC)
	{
	}

	/// <summary>
	/// The animation start used when no player is supplied; does nothing.
	/// </summary>
	public void AnimationBegin()
	{
	}

	/// <summary>
	/// The animation step used when no player is supplied; does nothing.
	/// </summary>
	public void AnimationStep()
	{
	}

	/// <summary>
	/// The animation stop used when no player is supplied; does nothing.
	/// </summary>
	public void AnimationEnd()
	{
	}

	/// <summary>
	/// Prepares an animation behind the next box; returns <c>false</c>
	/// (after filling the screen with the box colour) when the option is
	/// not set or the animation's disk is missing.
	/// </summary>
	public bool StartAnimation(string name, int x, int y)
	{
		AnimationState animation = this.state.Animation;
		// The briefing pan skips the disk check. Any other name needs disk 4's file, and a miss
		// also makes CheckForDisk prompt for the default disk before this returns false.
		bool use = this.state.Status.HasFlag(Options.Animation) &&
			(name == animation.BriefingPanName || this.CheckForDisk(4, 0) != 0);
		if (!use)
		{
			this.world.Graphics.FillRect(this.state.Rp1, 0, 0, ScreenWidth, ScreenHeight, BoxColor);
			animation.AnimationX = (short)x;
			this.state.Rp1.BPen = BoxColor;
			return false;
		}
		animation.AnimationFile.Text = name;
		// Only the first three characters are compared, and a shorter name is compared whole. The
		// flag is never cleared here; it lasts until SaveScreenArea clears it.
		if ((name.Length > 3 ? name.Substring(0, 3) : name) == animation.BldPrefix)
		{
			animation.BldAnimationFlag = true;
		}
		animation.AnimationActive = true;
		animation.AnimationRecordNamed = true;
		animation.AnimationSpeed = -1;
		animation.AnimationX = (short)x;
		animation.AnimationY = (short)y;
		animation.AnimationFrameLength = -1;
		return true;
	}

	/// <summary>
	/// Copies the left part of the display into the back store, and once
	/// more the top strip for a flagged animation.
	/// </summary>
	public void SaveScreenArea(int unusedArg)
	{
		this.world.Graphics.CopyRect(this.state.Rp1, 0, 0, this.state.Animation.SaveWidth, ScreenHeight,
			this.state.RpBack, 0, 0);
		// The flag is cleared after one copy, so the top strip is copied only on the first save
		// after a matching start.
		if (this.state.Animation.BldAnimationFlag)
		{
			this.world.Graphics.CopyRect(this.state.Rp1, 0, 0, 160, 30, this.state.RpBack, 0, 0);
			this.state.Animation.BldAnimationFlag = false;
		}
	}

	/// <summary>
	/// Repaints the strip the animation draws into.
	/// </summary>
	public void ClearAnimationArea()
	{
		this.world.Graphics.FillRect(this.state.Rp1, 0, 0, this.state.Animation.SaveWidth, ScreenHeight, BoxColor);
		this.RefreshArea();
		this.state.Rp1.BPen = BoxColor;
	}

	/// <summary>
	/// Checks for a disk. In <c>OnlyLook</c> mode it returns 1 when the
	/// disk's file is found and 0 otherwise; in the other modes it prompts
	/// until the file is there.
	/// </summary>
	public int CheckForDisk(int disk, int mode)
	{
		DiskPromptState d = this.state.Disk;
		// Disks are numbered from 1, so disk 1 uses entry 0.
		string name = d.DiskFileNames[disk - 1];
		if (mode == OnlyLook)
		{
			if (this.world.Files.FindFileOnDisk(name, 0))
			{
				return 1;
			}
			// On a miss the default disk is asked for until it is there, and only then does 0 come
			// back.
			this.CheckForDisk(d.DefaultDisk, 1);
			return 0;
		}
		// AskOnceAnyway prompts at least once even when the file is present. After that pass it
		// acts as AskUntilThere, so both asking modes return 1.
		while (!this.world.Files.FindFileOnDisk(name, 0) || mode == AskOnceAnyway)
		{
			this.world.Graphics.ShowPage(this.state.Rp1.PageNr);
			if (mode == AskOnceAnyway) mode = AskUntilThere;
			this.world.Graphics.FillRect(this.state.Rp1, 0, 0, ScreenWidth, ScreenHeight, Black);
			this.state.MessageText.Text = InsertDiskPrompt(disk);
			// NoHi makes the prompt a plain message with no bar, so the box gives -1. ShowBox
			// clears NoHi again on return.
			this.state.Menu.NoHi = true;
			this.QuitPrompt(this.state.MessageText, 100, 80);
			this.world.Graphics.FillRect(this.state.Rp1, 0, 0, ScreenWidth, ScreenHeight, Black);
		}
		return mode;
	}

	private string InsertDiskPrompt(int disk)
	{
		DiskPromptState d = this.state.Disk;
		// Letters count from A, so disk 4 asks for D. From disk 3 up a second letter two lower is
		// added, which is B for disk 4.
		string text = d.StrPleaseInsertDisk + (char)('A' + disk - 1);
		if (disk >= 3)
		{
			text += d.StrIf35InsertDisk + (char)('A' + disk - 3) + d.StrCloseParen;
		}
		return text + d.StrPressReturn;
	}

	/// <summary>
	/// On the first draw measures the multi-line text and draws the box
	/// background (and the Ok button); then draws the text lines. Returns
	/// the selected choice.
	/// </summary>
	public int DrawMenuBox(string text, int x, int y, int selected)
	{
		MenuState m = this.state.Menu;
		m.MenuLineStart[0] = 0;
		// Only the first draw measures and paints the background. Later draws reuse the stored
		// sizes and redraw only the lines near the choice.
		if (m.MenuFirstDraw)
		{
			MeasureBox(text, x, y);
			DrawBoxBackground(x, y);
			if (m.MenuOkButton)
			{
				// The Ok button sits in the bottom right corner: a 20 by 10 outline, with its text
				// 17 px in and 8 px up.
				this.output.DrawText(m.StrOk, m.MenuRight - 17, m.MenuBottom - LineHeight, OkButtonColor);
				this.output.DrawRectOutline(m.MenuRight - 20, m.MenuBottom - 10, 20, 10, OkButtonColor);
			}
		}
		DrawBoxLines(text, x, y, selected);
		return selected;
	}

	private void MeasureBox(string text, int x, int y)
	{
		MenuState m = this.state.Menu;
		// Measurements are rebuilt from scratch. MenuFirstItem is not reset here; ShowBox sets it
		// to -1 before the first draw.
		Array.Clear(m.MenuHotkeys);
		m.MenuTextWidth = 0;
		m.MenuLineCount = 0;
		short lineWidth = 0;
		int item = 0;
		for (int ch = 0; ch < text.Length; ++ch)
		{
			if (text[ch] == '\n')
			{
				m.MenuTextWidth = Math.Max(m.MenuTextWidth, lineWidth);
				lineWidth = 0;
				m.MenuLineCount++;
				m.MenuLineStart[m.MenuLineCount] = (short)(ch + 1);
				continue;
			}
			// A line whose first character is a space is a choice. The character after the space
			// is its hotkey, or '\0' at the end of the text.
			if (lineWidth == 0 && text[ch] == ' ')
			{
				m.MenuHotkeys[item] = ch + 1 < text.Length ? text[ch + 1] : '\0';
				// This records the line of the first choice, counting lines from 0.
				if (m.MenuFirstItem == -1) m.MenuFirstItem = m.MenuLineCount;
				item++;
			}
			lineWidth += (short)this.world.Graphics.CharWidth(this.state.Rp1.FontNr, text[ch]);
		}
		// When the text has no final newline, its last line adds no line count or width, and one
		// is taken off the item count.
		if (!text.EndsWith('\n'))
		{
			item--;
		}
		m.MenuItemCount = (short)item;
		// At most (192 - y) / 8 lines are kept. For example, y = 100 allows 11, giving MenuBottom
		// 100 + 88 + 6 = 194.
		m.MenuLineCount = (short)GameLibrary.Clamp(m.MenuLineCount, 0, (BoxBottomLimit - y) / LineHeight);
		// For example, x = 100 and a widest line of 120 px give MenuRight 228.
		m.MenuRight = (short)(x + m.MenuTextWidth + 8);
		m.MenuBottom = (short)(y + m.MenuLineCount * LineHeight + 6);
	}

	private void DrawBoxBackground(int x, int y)
	{
		MenuState m = this.state.Menu;
		AnimationState animation = this.state.Animation;
		RasterPort port = this.state.Rp1;
		m.MenuTextColor = White;
		m.MenuItemColor = ItemColor;
		// The chosen text keeps the item grey. The highlight comes from recolouring the bar's
		// MenuHiliteColor pixels to yellow.
		m.MenuSelectedColor = ItemColor;
		m.MenuHiliteColor = BoxColor;
		// The low bit of y picks the style. An even y gets a framed box; an odd y paints the
		// animation strip, or a plain fill in the current BPen.
		if ((y & 1) == 0)
		{
			port.BPen = BoxColor;
			this.output.DrawFramedBox(x, y, m.MenuRight - x, m.MenuBottom - y, BoxColor);
		}
		else if (animation.AnimationActive)
		{
			// The saved strip reaches at least 5 px past the box. For example, AnimationX 200 with
			// MenuRight 228 gives 233.
			animation.SaveWidth = (short)GameLibrary.Clamp(animation.AnimationX, m.MenuRight + 5, 999);
			port.BPen = BoxColor;
			// From y = 144 on, only a band from y to 198 between x 4 and 316 is painted, and no
			// refresh is made.
			if (y < 144)
			{
				this.world.Graphics.FillRect(port, 0, 0, animation.SaveWidth, ScreenHeight, BoxColor);
				this.RefreshArea();
			}
			else
			{
				this.world.Graphics.FillRect(port, 4, y, 312, 198 - y, BoxColor);
			}
		}
		else
		{
			this.world.Graphics.FillRect(port, x + 1, y + 1, m.MenuRight - x, m.MenuBottom - y, port.BPen);
			// A white fill swaps to dark text and makes white the colour that the bar replaces.
			if (port.BPen == White)
			{
				m.MenuTextColor = Black;
				m.MenuSelectedColor = DarkGrey;
				m.MenuHiliteColor = White;
			}
		}
	}

	private void DrawBoxLines(string text, int x, int y, int selected)
	{
		MenuState m = this.state.Menu;
		this.state.Rp1.APen = m.MenuTextColor;
		// item is the index of the latest choice at or above the line, or -1 before the first
		// choice.
		int item = text.StartsWith(' ') ? 0 : -1;
		for (int line = 0; line < m.MenuLineCount; ++line)
		{
			int start = m.MenuLineStart[line];
			int end = m.MenuLineStart[line + 1];
			// After the first draw, only lines whose item is within one of the choice are redrawn.
			if (m.MenuFirstDraw || Math.Abs(selected - item) < 2)
			{
				// The end index leaves out the newline that closes the line.
				string shown = text[start..(end - 1)];
				// A marked choice shows '^' in place of its leading space.
				if (item >= 0 && this.IsMarked(item)) shown = "^" + shown[1..];
				short color = item < 0 ? m.MenuTextColor : item == selected ? m.MenuSelectedColor : m.MenuItemColor;
				this.output.DrawTextFlag0(shown, x + 5, y + 5 + line * LineHeight, color);
			}
			// The next line that starts with a space begins the next choice.
			if (end < text.Length && text[end] == ' ') item++;
		}
	}

	private bool IsMarked(int choice)
	{
		return (this.state.Menu.MenuMarkedMask & C16.Shl((short)1, choice)) != 0;
	}

	/// <summary>
	/// Shows a choice box and returns the taken choice, or <c>-1</c>.
	/// </summary>
	public int QuitPrompt(string text, int x, int y)
	{
		return this.ShowBox(() => text, x, y);
	}

	/// <summary>
	/// The same box, text from a shared buffer.
	/// </summary>
	public int QuitPrompt(TextBuffer text, int x, int y)
	{
		return this.ShowBox(() => text.Text, x, y);
	}

	private int ShowBox(Func<string> boxText, int x, int y)
	{
		MenuState m = this.state.Menu;
		AnimationState animation = this.state.Animation;
		// NoHi boxes and pause boxes start with no choice lit.
		int selected = m.NoHi || m.MenuPauseMode ? -1 : m.MenuStartItem;
		int last = -1;
		// The animation is prepared before the box is drawn, so the back store copy holds the
		// screen without the box.
		bool switched = this.PrepareAnimation();
		// MeasureBox records the first choice line only while this is -1.
		m.MenuFirstItem = -1;
		m.MenuFirstDraw = true;
		// The backdrop code serves one box only, and PrepareAnimation has already used it.
		animation.BackdropCode = -1;
		this.world.Graphics.SetColorMaps(this.state.ColorMapA, this.state.ColorMapB);
		this.DrawMenuBox(boxText(), x, y, selected);
		// The starting bar is lit only when the box has a choice line.
		if (m.MenuFirstItem != -1 && !m.MenuPauseMode && !m.NoHi)
		{
			this.RecolorChoice(x, y, m.MenuStartItem, m.MenuHiliteColor, BarColor);
			last = m.MenuStartItem;
		}
		if (animation.AnimationActive)
		{
			this.SaveScreenArea(x);
		}
		// Keys pressed before the box appeared are dropped.
		this.input.FlushInput();
		// A pause box returns right after drawing and skips every closing step below. The
		// animation keeps running and the menu settings stay for the next box.
		if (m.MenuPauseMode)
		{
			m.MenuPauseMode = false;
			return -1;
		}
		this.input.BeginPointer();
		bool done = false;
		do
		{
			m.MenuFirstDraw = false;
			// This is kept so SwitchOption can tell whether the toggled bit was set or cleared.
			Options before = this.state.Status;
			PointerEvent pointed;
			int key = this.WaitForInput(x, y, out pointed);
			// A joystick or polled key wins; otherwise the pointer is turned into a key.
			int ch = key != -1 ? key : this.PointerKey(pointed, ref selected);
			// When the pointer gives no key, a waiting keyboard key is read here. A bare pointing
			// move skips the switch.
			if (!this.world.Input.NoKeyWaiting() || ch != -1)
			{
				switch (ch == -1 ? this.ReadKey() : ch)
				{
					case Keys.Down:
						// Up and Down stop at the ends and never wrap.
						if (selected < m.MenuItemCount - 1) ++selected;
						break;
					case Keys.Up:
						if (selected > 0) --selected;
						break;
					case Keys.AltA:
						this.SwitchOption(Options.Animation, before);
						break;
					case Keys.AltS:
						this.SwitchOption(Options.Sound, before);
						break;
					case Keys.AltJ:
						this.SwitchOption(Options.Joystick, before);
						break;
					case Keys.AltQ:
						this.AskToQuit(x, y);
						// This is reached only when quitting is declined, because a confirmed quit
						// never returns. The box then closes with -1.
						selected = -1;
						done = true;
						break;
					case Keys.Esc:
						selected = -1;
						done = true;
						break;
					case Keys.Return:
					case Keys.Space:
					case Keys.F1:
						done = true;
						break;
				}
			}
			// Out-of-range choices, Ok-button boxes and NoHi boxes never return a choice.
			if (selected < 0 || selected >= m.MenuItemCount || m.MenuOkButton || m.NoHi)
			{
				selected = -1;
			}
			if (selected != last)
			{
				this.MoveHighlight(x, y, last, selected);
				last = selected;
				// Only key moves wait 15 frames; pointer moves show at once.
				if (key != -1) this.output.WaitVsync(15);
			}
			// The back store is refreshed on every pass so that it holds the current bar.
			if (animation.AnimationActive)
			{
				this.SaveScreenArea(x);
			}
		} while (!done);
		if (selected != -1)
		{
			// The taken choice shows a white bar for 20 frames.
			this.RecolorChoice(x, y, selected, BarColor, White);
			if (animation.AnimationActive) this.SaveScreenArea(x);
			this.output.WaitVsync(20);
		}
		if (animation.AnimationActive)
		{
			this.EndBoxAnimation();
			animation.AnimationActive = false;
		}
		// After an animated box, drawing and display both return to page 0.
		if (switched)
		{
			this.state.Rp1.PageNr = 0;
			this.world.Graphics.ShowPage(0);
		}
		// These settings last for one box. A caller that wants a start choice, marks, NoHi or an
		// Ok button must set them before every box.
		m.MenuStartItem = 0;
		m.MenuMarkedMask = 0;
		m.NoHi = false;
		m.MenuOkButton = false;
		return selected;
	}

	/// <summary>
	/// Starts the animation behind the box and draws the backdrop face into
	/// the spare page; returns whether the drawing was moved off the shown
	/// page.
	/// </summary>
	private bool PrepareAnimation()
	{
		AnimationState animation = this.state.Animation;
		// && binds first. Preparation is skipped when there is no animation, in pause mode, or
		// when SubtitlesOff is clear and there is no backdrop face.
		if (!animation.AnimationActive || this.state.Menu.MenuPauseMode ||
			!this.state.Status.HasFlag(Options.Animation) && animation.BackdropCode == -1)
		{
			return false;
		}
		// The whole screen goes into the back store before the animation starts.
		this.world.Graphics.CopyRect(this.state.Rp1, 0, 0, ScreenWidth, ScreenHeight, this.state.RpBack, 0, 0);
		// The drive is asked for once and then cached.
		if (animation.CurrentDrive == -1) animation.CurrentDrive = (short)this.world.Files.CurrentDrive();
		// AnimationX is read unsigned, so a negative X fails the 200 test; -1 reads as 65535.
		if (animation.CurrentDrive <= 2 && (ushort)animation.AnimationX <= ScreenHeight)
		{
			this.output.DrawText(this.state.Menu.StrOneMoment, animation.AnimationX + 2, 1, ItemColor);
		}
		this.BeginBoxAnimation();
		animation.CachedCity = -1;
		this.world.Graphics.SetPalette(animation.EgaPaletteAnim);
		// The disk prompt's own box must not prepare this animation again, and it must not
		// drop this box's backdrop code.
		var backdrop = animation.BackdropCode;
		animation.AnimationActive = false;
		this.CheckForDisk(this.state.Disk.DefaultDisk, 1);
		animation.AnimationActive = true;
		animation.BackdropCode = backdrop;
		if (animation.BackdropCode != -1)
		{
			// Having both bits 2 and 3 set selects the other palette. For example, code 12 gives
			// (12 >> 2) & 3 = 3.
			if ((animation.BackdropCode >> 2 & 3) == 3)
			{
				this.world.Graphics.SetPalette(animation.EgaPaletteAnimAlt);
			}
			// The face is drawn to page 2, and then drawing returns to page 0.
			this.state.Rp1.PageNr = 2;
			(this.drawBackdropFace ?? this.DrawBackdropFace)(animation.BackdropCode, animation.BackdropArgB, animation.BackdropArgC);
			this.state.Rp1.PageNr = 0;
		}
		this.StepBoxAnimation();
		this.StepBoxAnimation();
		return true;
	}

	/// <summary>
	/// Waits for a key, a joystick key or a pointer event, stepping the
	/// animation on every poll and ending it when it finishes.
	/// </summary>
	private int WaitForInput(int x, int y, out PointerEvent pointed)
	{
		int key = -1;
		pointed = PointerEvent.Nothing;
		while (this.world.Input.NoKeyWaiting() && key == -1 && pointed.Action == PointerAction.None)
		{
			// A null result from the no-player fallback counts as finished, so without a player
			// the flag drops on the first poll.
			if (this.state.Animation.AnimationActive && this.StepBoxAnimation() != false)
			{
				this.state.Animation.AnimationActive = false;
			}
			key = this.input.PollJoystickKey();
			// The pointer is read only when no joystick key came.
			if (key == -1) pointed = this.input.ReadPointer((px, py) => this.ChoiceAt(x, y, px, py));
		}
		return key;
	}

	/// <summary>
	/// The pointer in terms of keys: pointing selects, accepting over a
	/// choice is Return (and anywhere, when no choice can be taken),
	/// cancelling is Escape.
	/// </summary>
	private int PointerKey(PointerEvent pointed, ref int selected)
	{
		switch (pointed.Action)
		{
			case PointerAction.Point:
				selected = pointed.Choice;
				return -1;
			case PointerAction.Accept:
				if (pointed.Choice >= 0)
				{
					selected = pointed.Choice;
					return Keys.Return;
				}
				// In a box with choices, a click away from every choice is ignored. In a box
				// without choices it closes the box as Return would.
				return this.HasChoiceToTake() ? -1 : Keys.Return;
			case PointerAction.Cancel:
				return Keys.Esc;
			default:
				return -1;
		}
	}

	/// <summary>
	/// Whether the box has choices to take: not a NoHi or Ok-button box.
	/// </summary>
	private bool HasChoiceToTake()
	{
		MenuState m = this.state.Menu;
		return m.MenuFirstItem != -1 && m.MenuItemCount > 0 && !m.NoHi && !m.MenuOkButton;
	}

	/// <summary>
	/// The choice under the cursor, or <c>-1</c>.
	/// </summary>
	private int ChoiceAt(int x, int y, int px, int py)
	{
		if (!this.HasChoiceToTake()) return -1;
		// Rows are 8 px apart, matching the line height.
		return PointerHit.Row(px, py, this.ChoiceBar(x, y, 0), LineHeight,
			this.state.Menu.MenuItemCount);
	}

	// A choice bar: 3px in from the box, 4px down, rows 8px apart, each
	// bar 9px tall.
	private HitArea ChoiceBar(int x, int y, int choice)
	{
		int item = this.state.Menu.MenuFirstItem + choice;
		return new HitArea(x + 3, y + 4 + item * LineHeight,
			this.state.Menu.MenuTextWidth + 3, 9);
	}

	private void SwitchOption(Options option, Options before)
	{
		// Exactly one bit flips, so comparing the old and new flags tells set from cleared. A set
		// bit plays OptionOn and a cleared bit plays OptionOff.
		this.state.Status ^= option;
		// Calibration runs only when the JoystickOff bit ends up set.
		if (option == Options.Joystick && this.state.Status.HasFlag(Options.Joystick))
		{
			this.world.Input.CalibrateJoystick();
		}
		// The sound goes through DoSound after the toggle, so it follows the new SoundOff state.
		this.DoSound(before < this.state.Status ? Sounds.OptionOn : Sounds.OptionOff);
	}

	private void AskToQuit(int x, int y)
	{
		AnimationState animation = this.state.Animation;
		bool animate = animation.AnimationActive;
		// Clearing the flag keeps the confirm box from preparing or stepping the running
		// animation. The flag is restored when quitting is declined.
		animation.AnimationActive = false;
		this.state.Menu.NoHi = false;
		this.world.Graphics.ShowPage(0);
		// y & 254 forces an even y, so the confirm always gets a framed box. Choice 1 confirms.
		if (this.QuitPrompt(this.state.Menu.StrQuitConfirm, x, y & 254) == 1)
		{
			this.state.Quit = -1;
			if (animate)
			{
				this.EndBoxAnimation();
			}
			// NextModule receives Quit as -1.
			this.shared.NextModule = (sbyte)this.state.Quit;
			if (this.LeaveTheGame != null) this.LeaveTheGame();
			else CryptoRules.GoodBye(this.shared, false);
			// The exit throw follows either goodbye, so no caller code runs after a confirmed
			// quit.
			throw new ProgramExitException(0);
		}
		animation.AnimationActive = animate;
	}

	private void MoveHighlight(int x, int y, int from, int to)
	{
		short hilite = this.state.Menu.MenuHiliteColor;
		// A value of -1 on either side means there is no bar to clear or to light.
		if (from != -1)
		{
			this.RecolorChoice(x, y, from, BarColor, hilite);
		}
		if (to != -1)
		{
			this.RecolorChoice(x, y, to, hilite, BarColor);
		}
	}

	/// <summary>
	/// Repaints one choice bar: every pixel of one colour in it turns into
	/// another.
	/// </summary>
	private void RecolorChoice(int x, int y, int choice, int from, int to)
	{
		HitArea bar = this.ChoiceBar(x, y, choice);
		// Only pixels of the from colour change, so the choice's text in other colours stays as
		// drawn.
		this.world.Graphics.RecolorRect(this.state.Rp1, bar.X, bar.Y, bar.Width, bar.Height, from, to);
	}
}
