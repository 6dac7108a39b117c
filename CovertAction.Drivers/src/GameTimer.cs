using CovertAction.Platform;

namespace CovertAction.Drivers;

public sealed class GameTimer : IGameTimer
{
    private HostLink link;

    // MS-DOS counts 1573040 BIOS ticks a day, about 18.2 a second.
    private const int TicksPerDay = 1_573_040;
    private const double MillisecondsPerTick = 86_400_000.0 / TicksPerDay;

    // Used to sniff midnight out from between two reads, since the host
    // clock never wraps.
    private int _lastTicks;

    public GameTimer(HostLink link)
    {
        this.link = link;
    }

    public int Time()
    {
        return (int) link.Host.Clock.UnixSeconds;
    }

    public void WaitForFrame()
    {
        link.WaitForFrame();
    }

    public bool ClockTicks(out int ticks)
    {
        // Polling loops on the clock still get the screen shown and quit requests read.
        link.PresentIfChangedOrDue();
        link.Pump();
        link.Host.Clock.Sleep(1);
        // A tick is 86,400,000 / 1,573,040 ≈ 54.93 ms, so 1,000 ms reads as tick 18. The count
        // wraps to nought after each day's worth.
        ticks = (int) (link.Host.Clock.Milliseconds / MillisecondsPerTick % TicksPerDay);
        bool turnedOver = ticks < _lastTicks;
        _lastTicks = ticks;
        return turnedOver;
    }
}
