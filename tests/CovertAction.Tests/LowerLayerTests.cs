/*
 * Tests for the lower layers: turning integers into text in a fixed byte buffer, resolving keypad
 * and arrow key codes, reading an MZ executable's data segment, and decoding a picture's packed
 * codes. Most tests check a good result and then an input that must be refused.
 */
using CovertAction.Content;
using CovertAction.Msc;
using CovertAction.Platform;

namespace CovertAction.Tests;

public class LowerLayerTests
{
    /// <summary>
    /// Reads the ASCII text up to the first zero byte, which is where the written string ends.
    /// </summary>
    static string Text(byte[] buffer) => System.Text.Encoding.ASCII.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));

    [Fact]
    public void ItoaWritesLikeMicrosoftC()
    {
        var buffer = new byte[18];
        CStr.Itoa(-123, buffer, 10);
        Assert.Equal("-123", Text(buffer));
        // Only base 10 has a sign: -1 in base 16 is the unsigned word.
        CStr.Itoa(-1, buffer, 16);
        Assert.Equal("ffff", Text(buffer));
        CStr.Itoa(0, buffer, 10);
        Assert.Equal("0", Text(buffer));
        // "12345" and its ending zero need six bytes, one more than the buffer holds.
        Assert.Throws<MemoryOverrunException>(() => CStr.Itoa(12345, new byte[5], 10));
    }

    [Fact]
    public void KeypadAndArrowsResolve()
    {
        int home = HostKeys.Home | HostKeys.Keypad;
        // With Num Lock on, keypad Home becomes the digit 7 with its scan code in the high byte;
        // with it off, plain Home.
        Assert.Equal((0x47 << 8) | '7', HostKeys.ResolveKeypad(home, numLock: true));
        Assert.Equal(HostKeys.Home, HostKeys.ResolveKeypad(home, numLock: false));
        int grey = HostKeys.Up | HostKeys.GreyArrow;
        Assert.Equal(HostKeys.Up, HostKeys.ResolveArrow(grey, arrowsWalk: false));
        Assert.Equal(HostKeys.Up | HostKeys.Keypad, HostKeys.ResolveArrow(grey, arrowsWalk: true));
        // Shift held keeps the grey arrow a plain arrow even when arrows walk.
        Assert.Equal(HostKeys.Up, HostKeys.ResolveArrow(grey | HostKeys.ShiftHeld, arrowsWalk: true));
        Assert.Equal((0x1E << 8) | 'a', HostKeys.ForCharacter('a'));
    }

    [Fact]
    public void ExecutableGivesTheDataSegmentItsStartUpNames()
    {
        // Header of 2 paragraphs, entry at 0, then the start-up code naming paragraph 2.
        var image = new byte[64];
        new byte[] { 0xb4, 0x30, 0xcd, 0x21, 0x3c, 0x02, 0x73, 0x02, 0xcd, 0x20, 0xbf, 2, 0 }.CopyTo(image, 0);
        image[32] = 0x5A;
        var file = new byte[32 + image.Length];
        file[0] = (byte)'M'; file[1] = (byte)'Z';
        // The file is 96 bytes, so one page whose last 96 bytes are used, with a 2-paragraph
        // (32-byte) header before the image.
        file[2] = (byte)(file.Length % 512); file[4] = 1; file[8] = 2;
        image.CopyTo(file, 32);
        byte[] data = Executable.Read(file).DataSegment();
        Assert.Equal(0x10000, data.Length);
        // Paragraph 2 of the image starts at its byte 32, where 0x5A was put.
        Assert.Equal(0x5A, data[0]);
        // Forty zero bytes lack the MZ mark.
        Assert.Throws<InvalidDataException>(() => Executable.Read(new byte[40]));
    }

    [Fact]
    public void PictureDecodesItsCodes()
    {
        // Format 7, 2 x 1, code width 9, one 9-bit code for the byte 0x21: pixels 1 then 2.
        var picture = PictureFile.Read(new byte[] { 7, 0, 2, 0, 1, 0, 9, 0x21, 0 });
        Assert.Equal(new byte[] { 1, 2 }, picture.Pixels);
        // Only format 7 is read; format 8 is refused.
        Assert.Throws<InvalidDataException>(() => PictureFile.Read(new byte[] { 8, 0, 2, 0, 1, 0, 9, 0x21, 0 }));
    }
}
