namespace CovertAction.Presentation.Library;

using CovertAction.Core.Graphics;
using CovertAction.Core.Shared;
using CovertAction.Msc;

// The set-pieces: agent faces and portraits, the framed title screen, the title bar, panels, the
// film border, the shape-list pictures, the news bulletin and the key/button waiter.
public sealed class LibraryScreens
{
    private readonly ILibraryState state;
    private readonly ILibraryScreenState screen;
    private readonly Boundaries world;
    private readonly LibraryOutput output;
    private readonly LibraryInput input;
    private readonly LibraryText text;
    private readonly Func<int>? readKey;

    private const int ScreenWidth = 320, ScreenHeight = 200, RightEdge = 319, BottomEdge = 199;

    // The palette indices these screens use.
    private const int Black = 0, DarkCyan = 3, BlueGrey = 5, Brown = 6, Grey = 7, DarkGrey = 8, LightCyan = 11, White = 15;

    // The colour the title bar's images are drawn in, recoloured to the bar's own.
    private const int TitleBarImageColor = 13;

    // The graphics mode value that marks CGA.
    private const sbyte CgaMode = 67;

    // The frame's field colour under CGA.
    private const int CgaFieldColor = 2;

    // The sprite images capping the title bar's two ends.
    private const int TitleBarLeftEnd = 109, TitleBarRightEnd = 110;

    // The title bar's size and the panel's width.
    private const int TitleBarWidth = 160, TitleBarHeight = 8, PanelWidth = 304;

    private const int FemaleFaces = 0, MaleFaces = 40, FaceWidth = 32, FaceHeight = 35;

    private const int PhotoSize = 50;

    // The sprite images of the portrait's clothing, male and female.
    private const int MaleClothes = 104, FemaleClothes = 112;

    private const int JoystickButton = 1;

    public LibraryScreens(ILibraryState state, ILibraryScreenState screen, Boundaries world, LibraryOutput output, LibraryInput input, LibraryText text, Func<int>? readKey = null)
    {
        this.state = state;
        this.screen = screen;
        this.world = world;
        this.output = output;
        this.input = input;
        this.text = text;
        this.readKey = readKey;
    }

    // A face built from five sprite layers picked out of `look` (bit 0 picks the male block), then,
    // outside CGA, the hair recoloured by bits 2-3.
    public void DrawFace(int look, int x, int y)
    {
        int male = (look & 1) != 0 ? MaleFaces : 0;
        // Bit 1 adds 4 to the first layer. Bits 4-6, 7-9, 10-12 and 13-15 each pick one of eight
        // images in the blocks 24, 16, 8 and 0 past the base. For example, look 0x32 (female, bit
        // 1 set, 3 in bits 4-6) gives 36, 27, 16, 8, 0.
        int[] image = [((look & 2) << 1) + male + FaceWidth, ((look >> 4) & 7) + male + 24, ((look >> 7) & 7) + male + 16, ((look >> 10) & 7) + male + 8, ((look >> 13) & 7) + male];
        foreach (int id in image)
        {
            // Layers draw in array order one pixel in from (x, y), each over the one before.
            output.DrawImage(screen.Sprite, id, x + 1, y + 1);
        }

        if (screen.GMode != CgaMode)
        {
            // Bits 2-3 pick the hair. Colour 11 becomes 14, 6 or 5, and case 3 also turns 12 into
            // 6. Under CGA the sprite colours stay as drawn.
            switch ((look >> 2) & 3)
            {
                case 0:
                    Recolor(x, y, FaceWidth, FaceHeight, LightCyan, 14);
                    break;
                case 1:
                    Recolor(x, y, FaceWidth, FaceHeight, LightCyan, 6);
                    break;
                case 3:
                    Recolor(x, y, FaceWidth, FaceHeight, 12, 6);
                    Recolor(x, y, FaceWidth, FaceHeight, LightCyan, 5);
                    break;
                case 2:
                    Recolor(x, y, FaceWidth, FaceHeight, LightCyan, 5);
                    break;
            }
        }

        screen.Picface = -1;
    }

    // A framed photo portrait: the photo's colour map while it draws, wall, frame and background,
    // the face, recolouring outside CGA, the clothing, then the screen's colour maps again.
    public void DrawPortrait(int look, int x, int y)
    {
        // The photo's colour map holds until the end. There the screen's A and B maps are set, not
        // whatever map was in use before.
        world.Graphics.SetColorMaps(screen.PhotoColorMap, screen.PhotoColorMap);
        Fill(x - 2, y - 2, 54, 56, 7); // wall behind the photo
        Fill(x - 1, y - 1, 52, 54, 15); // frame
        Fill(x + 2, y + 2, 46, 45, Black); // inner frame
        int haircut = (look >> 2) & 3;
        // Outside CGA, haircut 3 gets a grey background instead of dark cyan.
        Fill(x + 3, y + 3, 44, 43, haircut == 3 && screen.GMode != CgaMode ? Grey : DarkCyan);
        DrawFace(look, x + 13, y + 3);

        if (screen.GMode != CgaMode)
        {
            (int From, int To)[] recolors = [(8, 5), (12, 7), (14, 15), (6, DarkGrey), (4, DarkGrey), (1, DarkGrey), (10, 7), (9, 7)];
            foreach ((int from, int to) in recolors)
            {
                Recolor(x, y, PhotoSize, PhotoSize, from, to);
            }
        }

        // Bit 0 picks the male set and also counts in the index, so male looks use images 105 or
        // 107 and female ones 112 or 114.
        output.DrawImage(screen.Sprite, ((look & 1) != 0 ? MaleClothes : FemaleClothes) + (look & 3), x + 3, y + 28);
        world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
    }

    // The framed screen: a brown top strip, the field (colour 2 under CGA), the title bar, the white
    // panel with its shading and the title centred at the top.
    public void DrawScreenFrame(string title, int field)
    {
        state.Animation.SaveWidth = ScreenWidth;
        if (screen.CGA)
        {
            // Under CGA the field argument is ignored.
            field = CgaFieldColor;
        }

        Fill(0, 0, ScreenWidth, 10, Brown);
        Fill(0, 10, ScreenWidth, 190, field);
        // The background pen matches the field while the title bar draws, and it is set back to
        // white for the panel.
        state.Rp1.BPen = (short)field;
        DrawTitleBar(160, 2, field);
        output.DrawLine(0, 0, 0, BottomEdge, Brown);
        output.DrawLine(RightEdge, 0, RightEdge, BottomEdge, Brown);
        Fill(8, 14, PanelWidth, 186, White);
        output.DrawLine(10, 13, 312, 13, Grey);
        output.DrawLine(312, 13, 312, BottomEdge, DarkGrey);
        int width = text.TextWidth(title);
        // The title is centred on x 240. A 100-pixel title gets a grey box from x 189, 102 wide,
        // with its text at 190.
        Fill(239 - width / 2, 3, width + 2, 9, Grey);
        output.DrawTextFlag0(title, 240 - width / 2, 4, Black);
        state.Rp1.BPen = (short)White;
    }

    // The title bar with its end caps, recoloured to `color`.
    public void DrawTitleBar(int x, int y, int color)
    {
        Fill(x + 10, y, 140, TitleBarHeight, color);
        // A bar on the top row gets no line above, since that line would fall at y -1.
        if (y != 0)
        {
            output.DrawLine(x + 10, y - 1, x + 147, y - 1, BlueGrey);
        }

        // Dark grey rules run from the screen's left edge to the bar and from the bar's end to the
        // right edge.
        output.DrawLine(0, y + 8, x, y + 8, DarkGrey);
        output.DrawLine(x + 158, y + 8, RightEdge, y + 8, DarkGrey);
        output.DrawImage(screen.Sprite, TitleBarLeftEnd, x, y);
        output.DrawImage(screen.Sprite, TitleBarRightEnd, x + 147, y);
        // Recolouring comes last so the caps' colour 13 turns into the bar's colour over the whole
        // 160 by 8 area.
        Recolor(x, y, TitleBarWidth, TitleBarHeight, TitleBarImageColor, color);
    }

    // A white panel from (x, y) to the bottom of the screen, with shaded edges.
    public void DrawPanel(int x, int y)
    {
        // The panel always reaches the bottom row: a panel at y 14 is 186 high.
        Fill(x, y, PanelWidth, ScreenHeight - y, White);
        output.DrawLine(x + 1, y, x + PanelWidth, y, Grey);
        // The right shade line sits one pixel past the fill, at x + 304.
        output.DrawLine(x + PanelWidth, y, x + PanelWidth, BottomEdge, DarkGrey);
        output.DrawLine(x, y + 1, x, BottomEdge, Grey);
    }

    // A strip of film: white ground, side lines, sprocket holes and striped frames.
    public void DrawFilmBorder()
    {
        Fill(0, 0, ScreenWidth, ScreenHeight, White);
        output.DrawLine(8, 0, 8, BottomEdge, Grey);
        output.DrawLine(311, 0, 311, BottomEdge, Grey);
        // Holes repeat every 12 pixels from y 4, giving seventeen per side with the last at 196.
        for (int y = 4; y < BottomEdge; y += 12)
        {
            Fill(2, y, 4, 4, DarkGrey); // sprocket holes
            Fill(314, y, 4, 4, DarkGrey);
        }

        // FaceWidth (32) serves here as the first frame's top and as each frame's striped height.
        // Frames start at 32, 96 and 160, and the last reaches 191.
        for (int frameTop = FaceWidth; frameTop < BottomEdge; frameTop += 64)
        {
            output.DrawLine(23, frameTop + 1, 23, frameTop + 29, LightCyan);
            output.DrawLine(296, frameTop + 1, 296, frameTop + 29, LightCyan);
            for (int y = 0; y < FaceWidth; y += 2)
            {
                output.DrawLine(24, frameTop + y, 295, frameTop + y, LightCyan);
            }
        }
    }

    // Draws a shape list: lines, filled rectangles, outlined rectangles and repeat records that
    // shift the origin and run the preceding records again; a Kind of -1 ends the list.
    public void DrawShapeList(IReadOnlyList<Shape> shapes)
    {
        int? nextPass = null;
        int originX = 0, originY = 0, index = 0;
        do
        {
            Shape shape = shapes[index];
            switch (shape)
            {
                case { Kind: 0, X1: var x1, Y1: var y1, X2: var x2, Y2: var y2, Color: var color }:
                    output.DrawLine(x1 + originX, y1 + originY, x2 + originX, y2 + originY, color);
                    break;
                case { Kind: 1, X1: var x1, Y1: var y1, X2: var x2, Y2: var y2, Color: var color }:
                    output.FillRectCorners(x1 + originX, y1 + originY, x2 + originX, y2 + originY, color);
                    break;
                // Color doubles as the running flag: 0 starts the repeat, loads the pass count
                // from X2 and resets the origin.
                case { Kind: 2, X1: var x1, Y1: var y1, X2: var passes, Y2: var y2, Color: var started }:
                    if (started == 0)
                    {
                        originY = 0;
                        originX = 0;
                        nextPass = passes;
                        shape.Color = 1;
                    }

                    // A repeat found running with no count pending cannot continue, so it throws.
                    if (nextPass is not { } pending)
                    {
                        throw new UninitialisedReadException("the pass counter of a repeat found running");
                    }

                    // With X2 = 3 the run is drawn three times in all: unshifted, shifted by (X1,
                    // Y1), then by twice that. Y2 is how many records the run holds. Index drops
                    // by Y2 + 1 and the loop's increment lands on the run's first record, so a
                    // repeat at 10 with Y2 = 3 goes back to 7.
                    nextPass = C16.Int(pending - 1);
                    if (nextPass != 0)
                    {
                        originX += x1;
                        originY += y1;
                        index -= y2 + 1; // back to the first record of the repeated run
                    }
                    else
                    {
                        // After the last pass the flag and the origin are cleared.
                        shape.Color = 0;
                        originY = 0;
                        originX = 0;
                    }

                    break;
                case { Kind: 3, X1: var x1, Y1: var y1, X2: var x2, Y2: var y2, Color: var color }:
                    output.DrawLine(x1 + originX, y1 + originY, x1 + originX, y2 + originY, color);
                    output.DrawLine(x1 + originX, y1 + originY, x2 + originX, y1 + originY, color);
                    output.DrawLine(x2 + originX, y2 + originY, x2 + originX, y1 + originY, color);
                    output.DrawLine(x2 + originX, y2 + originY, x1 + originX, y2 + originY, color);
                    break;
                case { Kind: -1 }:
                    // The list must end with Kind -1: index -1 makes ++index reach 0 and stops the
                    // loop. Unknown kinds draw nothing.
                    index = -1;
                    break;
            }
        }
        while (++index != 0);
    }

    // Waits for a key, a joystick button (returns 1) or a pointer key; with nothing from those, the
    // key comes from the supplied reader or the keyboard. Flushes input on the way out.
    public int WaitForKey()
    {
        int answer = -1;
        input.BeginPointer();
        // The loop runs only while no key is queued, and it stops as soon as a button or the
        // pointer has answered.
        while (world.Input.NoKeyWaiting())
        {
            if (answer != -1)
            {
                break;
            }

            if (state.Status.HasFlag(Options.Joystick))
            {
                if (input.JoystickButtonDown(0) || input.JoystickButtonDown(JoystickButton))
                {
                    answer = 1;
                }
            }

            // The mouse may end the wait with no keyboard event pending; deliver it once.
            if (answer == -1)
            {
                answer = input.ReadPointerKey();
            }
        }

        // An answer still at -1 means a key is waiting. It is read from the supplied reader when
        // one was given.
        if (answer == -1)
        {
            answer = readKey is not null ? readKey() : input.ReadKey();
        }

        // Flushing keeps whatever ended this wait from answering the next one.
        input.FlushInput();
        return answer;
    }

    private void Fill(int x, int y, int width, int height, int color) => world.Graphics.FillRect(state.Rp1, x, y, width, height, color);

    private void Recolor(int x, int y, int width, int height, int from, int to) => world.Graphics.RecolorRect(state.Rp1, x, y, width, height, from, to);

    // A news bulletin: the picture from the shape list on top, title and caption below, the story
    // text scrolled up line by line behind a moving cursor until done or a key is hit, then a wait
    // for a key and the screen and colour maps put back.
    public void ShowBulletin(string title, RasterPort pictures, byte[] colorMap, IReadOnlyList<Shape> shapes, string caption)
    {
        RasterPort page = state.Rp1;
        // The whole screen is kept in RpBack and copied back at the end.
        world.Graphics.CopyRect(page, 0, 0, ScreenWidth, ScreenHeight, state.RpBack, 0, 0);
        world.Graphics.SetColorMaps(colorMap, colorMap);
        Fill(0, 0, ScreenWidth, 100, BlueGrey);
        DrawShapeList(shapes);
        Fill(50, 150, 220, 13, White);
        text.DrawTextCentered(title, 160, 152, 12);
        text.DrawTextCentered(caption, 64, 186, 10);
        output.DrawLine(49, 150, 49, 162, DarkGrey);
        output.DrawLine(270, 150, 270, 162, DarkGrey);
        world.Graphics.CopyRect(page, 0, 100, ScreenWidth, 100, pictures, 0, 100);
        page.PageNr = 2;
        Fill(50, 68, 220, 95, White);
        page.BPen = White;
        // DrawWrappedText returns the bottom of the story. At 8 pixels per line, a bottom of 140
        // gives (140 - 76) / 8 = 8 lines.
        int bottom = text.DrawWrappedText(25, 58, 76, 5);
        page.PageNr = 0;
        input.FlushInput();

        int column = 0;
        int line = 0;
        for (; (bottom - 76) / 8 > line; line++)
        {
            int offset = line * 8;
            // Each line moves the growing text band up 8 pixels and clears the row at 155 for the
            // next line.
            world.Graphics.CopyRect(page, 49, 150 - offset, 222, offset + 13, page, 49, 142 - offset);
            Fill(50, 155, 220, 8, White);
            output.DoSound(31);
            for (column = 52; column < 240; column++)
            {
                world.Graphics.CopyRect(pictures, column - 2, offset + 74, 2, 10, page, column - 2, 153);
                output.DrawLine(column - 1, 163, column - 1, 166, Grey);
                output.DrawImage(screen.Sprite, 111, column, 154);
                // A longer pause on every eighth column paces the cursor.
                output.WaitVsync((column & 7) != 0 ? 1 : 3);
                if (!world.Input.NoKeyWaiting())
                {
                    // A key stops the typing but stays queued, so the outer loop and the final
                    // WaitForKey also see it.
                    break;
                }
            }

            output.DoSound(32);
            output.WaitVsync(15);
            // Reveals 32 columns from the cursor on. After a full line the cursor stands at 240,
            // so this reaches the border at 270.
            world.Graphics.CopyRect(pictures, column - 2, offset + 74, 32, 10, page, column - 2, 153);
            Fill(column - 1, 163, 32, 4, Grey);
            if (!world.Input.NoKeyWaiting())
            {
                break;
            }
        }

        // Uses the number of lines shown, whether all of them or only those before a key press.
        // The last line then moves up 8 and then 6 pixels, and the cursor returns to the start.
        int scrolled = line * 8;
        world.Graphics.CopyRect(page, 49, 150 - scrolled, 222, scrolled + 13, page, 49, 142 - scrolled);
        Fill(50, 155, 220, 8, White);
        world.Graphics.CopyRect(page, 49, 142 - scrolled, 222, scrolled + 21, page, 49, 136 - scrolled);
        Fill(50, 155, 220, 8, White);
        output.DrawImage(screen.Sprite, 111, 52, 154);
        WaitForKey();
        world.Graphics.CopyRect(state.RpBack, 0, 0, ScreenWidth, ScreenHeight, page, 0, 0);
        world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
    }
}
