using CovertAction.Core.Graphics;

namespace CovertAction.Platform;

/// <summary>
/// The graphics driver's contract. Every implementation — production or recording — satisfies it,
/// so a host boundary tests by checking the exact sequence of graphics calls a driver receives.
/// </summary>
public interface IGraphicsDriver
{
    /// <summary>
    /// A recording driver checks the exact call sequence, so reordering or merging these calls
    /// changes what a host test sees.
    /// </summary>
    void FillRect(RasterPort port, int x, int y, int width, int height, int color);

    void CopyRect(RasterPort source, int x, int y, int width, int height, RasterPort target, int targetX, int targetY);

    void RecolorRect(RasterPort port, int x, int y, int width, int height, int from, int to);

    // Returns the advance: the x position after the drawn text.
    int DrawString(RasterPort port, int x, int y, string text);

    void DrawLinePort(RasterPort port, int x1, int y1, int x2, int y2, int color);

    int CharWidth(int font, char character);

    void SetColorMaps(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second);

    void SetPalette(ReadOnlySpan<byte> palette);

    // Sets one palette entry (SetPalEntry).
    void SetPaletteEntry(int index, int colour);

    void ShowPage(int page);

    void ResetScreen(int flags);

    void SelectDisplayPage(int page);

    int GetPixel(int page, int x, int y);

    void PutPicLine(ReadOnlySpan<byte> line, int page, int y, int x, int count);

    void FillPage(int page, int color);

    int PageFlipActive(int what);

    int AllocPageBuffer(int wanted);

    void SetPageBuffer(int page, int buffer);

    void FreePageBuffer(int page);

    void DissolvePageOntoScreen(int page);

    bool BeginImageCuts();

    void EndImageCuts();

    int ImageMemoryFree();

    /// <summary>
    /// Opens a build: AddImageRow then supplies each row in turn, and FinishImageBuild returns the
    /// image.
    /// </summary>
    void BeginImageBuild(int width, int height);

    void AddImageRow(ReadOnlySpan<byte> pixels);

    Image FinishImageBuild();

    Image CutImage(int page, int x, int y, int width, int height);

    void DrawImagePort(RasterPort port, int x, int y, Image image);

    ImageArea DrawImageUntracked(RasterPort port, int x, int y, Image image);

    /// <summary>
    /// Records the drawn area so RestoreTrackedSpans can repaint it later; the untracked draw
    /// returns the area instead.
    /// </summary>
    void DrawImageTracked(RasterPort port, int x, int y, Image image);

    void DrawImageToBackground(RasterPort port, int x, int y, Image image);

    // Repaints every tracked area from one page to another.
    void RestoreTrackedSpans(int sourcePage, int targetPage);

    /// <summary>
    /// Drops the tracked areas, so a later RestoreTrackedSpans repaints none of them.
    /// </summary>
    void ClearSpanTracking();
}
