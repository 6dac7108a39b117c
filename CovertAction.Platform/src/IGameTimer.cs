/*
 * Declares the game's timing calls: a time reading, a per-frame wait and a tick query.
 */
namespace CovertAction.Platform
{
    /// <summary>
    /// Game timing.
    /// </summary>
    public interface IGameTimer
    {
        int Time();
        void WaitForFrame();
        bool ClockTicks(out int ticks);
    }
}
