using System.Collections.Generic;
using CovertAction.Core.Graphics;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Library;

/// <summary>
/// The library's direct drawing and sound effects: option sounds, page
/// selection, lines, text, images, filled and outlined boxes, and frame
/// waits.
/// </summary>
public sealed class LibraryOutput
{
	private readonly ILibraryState state;
	private readonly Boundaries world;
	private const int Grey = 7;

	public LibraryOutput(ILibraryState state, Boundaries world)
	{
		this.state = state;
		this.world = world;
	}

	/// <summary>
	/// <c>DoSound(effect)</c> — plays the effect when the sound option is
	/// set.
	/// </summary>
	public void DoSound(int effect)
	{
		// Sound plays only while the SoundOff bit is set.
		if (this.state.Status.HasFlag(Options.Sound)) this.world.Sound.PlaySound(effect);
	}

	/// <summary>
	/// Selects the display page, taking the low byte of the argument.
	/// </summary>
	public void SetDisplayPage(int page)
	{
		// Only the low byte is passed, so 258 selects page 2.
		this.world.Graphics.SelectDisplayPage(page & 255);
	}

	/// <summary>
	/// A line in the given colour on the rastport.
	/// </summary>
	public void DrawLine(int x1, int y1, int x2, int y2, int color)
	{
		this.world.Graphics.DrawLinePort(this.state.Rp1, x1, y1, x2, y2, color);
	}

	/// <summary>
	/// Text in a colour; the rastport's APen is set to the colour.
	/// </summary>
	public void DrawText(string text, int x, int y, int color)
	{
		// APen keeps this colour after the call.
		this.state.Rp1.APen = (short)color;
		this.world.Graphics.DrawString(this.state.Rp1, x, y, text);
	}

	/// <summary>
	/// Text drawn with the draw mode set to 0, then set back to 1.
	/// </summary>
	public void DrawTextFlag0(string text, int x, int y, int color)
	{
		this.state.Rp1.DrawMode = 0;
		this.DrawText(text, x, y, color);
		// Mode 1 is restored whatever the mode was before.
		this.state.Rp1.DrawMode = 1;
	}


	/// <summary>
	/// Waits for the given number of frames.
	/// </summary>
	public void WaitVsync(int frames)
	{
		// The count is taken as unsigned: 0 waits no frame, and -1 waits 65535 frames.
		ushort left = (ushort)frames;
		while (left-- > 0)
		{
			this.world.Timer.WaitForFrame();
		}
	}

	public void DrawImage(IReadOnlyList<Image> sprite, int id, int x, int y)
	{
		this.world.Graphics.DrawImagePort(this.state.Rp1, x, y, sprite[id]);
	}

	public void FillRectCorners(int x1, int y1, int x2, int y2, int color)
	{
		// Both corners are inclusive, so (10, 10) to (19, 19) fills 10 by 10.
		this.world.Graphics.FillRect(this.state.Rp1, x1, y1, x2 - x1 + 1, y2 - y1 + 1, color);
	}

	/// <summary>
	/// A filled box, then its outline in the colour with bit 3 flipped
	/// (light grey where that gives 0 or 13).
	/// </summary>
	public void DrawFramedBox(int x, int y, int width, int height, int color)
	{
		// The fill covers width + 1 by height + 1 pixels, matching the outline's inclusive edges.
		this.FillRectCorners(x, y, x + width, y + height, color);
		this.state.Rp1.BPen = (short)color;
		// BoxColor 5 gives 5 ^ 8 = 13, which is replaced by 7. Colour 8 gives 0, which also
		// becomes 7.
		int ink = color ^ 8;
		if (ink == 0 || ink == 13) ink = Grey;
		this.DrawRectOutline(x, y, width, height, ink);
	}

	/// <summary>
	/// A rectangle outline drawn as four lines.
	/// </summary>
	public void DrawRectOutline(int x, int y, int width, int height, int color)
	{
		int right = x + width;
		int bottom = y + height;
		this.DrawLine(x, y, right, y, color);
		this.DrawLine(x, bottom, right, bottom, color);
		this.DrawLine(right, y, right, bottom, color);
		this.DrawLine(x, y, x, bottom, color);
	}
}
