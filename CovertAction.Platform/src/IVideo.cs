namespace CovertAction.Platform;

/// <summary>
/// The display the game draws to. Graphics and text modes bottom out here.
///
/// Present takes 8-bit palette indices plus a 256-entry 24-bit-RGB palette. A mode-13h host forwards
/// them untouched; a truecolor host resolves each pixel to its colour right there.
/// </summary>
public interface IVideo
{
    // Copied before it returns: the caller reuses its buffers.
    void Present(ReadOnlySpan<byte> pixels, ReadOnlySpan<uint> palette);

    // Repaints the character buffer, the cursor included. Cells are (Code, Attribute) pairs;
    // attributes are the VGA's bits 0-3 foreground/bright, 4-6 background, 7 blink.
    void PresentText(TextScreen screen);
}
