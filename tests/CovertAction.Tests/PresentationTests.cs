using CovertAction.Content;
using CovertAction.Drivers;
using CovertAction.Platform;

namespace CovertAction.Tests;

public class PresentationTests
{
    /// <summary>A host with a queue of keys and a still clock.</summary>
    sealed class KeyHost : IHost, IInput, IVideo, IClock
    {
        public readonly Queue<int> Keys = new();
        public IVideo Video => this;
        public IInput Input => this;
        public IPcmOutput Audio => null!;
        public IClock Clock => this;
        public void Pump() { }
        public bool QuitRequested => false;
        public bool TryReadKey(out int key) => Keys.TryDequeue(out key);
        public void Present(ReadOnlySpan<byte> pixels, ReadOnlySpan<uint> palette) { }
        public void PresentText(TextScreen screen) { }
        public long Milliseconds => 0;
        public long UnixSeconds => 0;
        public void Sleep(int milliseconds) { }
    }

    [Fact]
    public void KeyboardKeepsTheWaitingKeyAndResolvesTheHostsArrowsAndKeypad()
    {
        var host = new KeyHost();
        var link = new HostLink(new McgaGraphicsDriver(new FontSet(new byte[2]), new byte[768]), host);
        var keyboard = new KeyboardDriver(link) { ArrowKeysWalk = true };
        Assert.True(keyboard.NoKeyWaiting());
        host.Keys.Enqueue(HostKeys.Up | HostKeys.GreyArrow);
        host.Keys.Enqueue(HostKeys.Home | HostKeys.Keypad);
        host.Keys.Enqueue(HostKeys.Left);
        // Asking again leaves the waiting key where it is.
        Assert.False(keyboard.NoKeyWaiting());
        Assert.False(keyboard.NoKeyWaiting());
        // A walking grey arrow is a keypad key, a digit while Num Lock is on.
        Assert.Equal(0x48 << 8 | '8', keyboard.ReadKeyRaw());
        keyboard.SetNumLock(false);
        Assert.Equal(HostKeys.Home, keyboard.ReadKeyRaw());
        // An extended key reads as nought, then its scan code.
        Assert.Equal(0, keyboard.Getch());
        Assert.Equal(0x4B, keyboard.Getch());
        Assert.True(keyboard.NoKeyWaiting());
    }
}
