namespace CovertAction.Platform
{
    /// <summary>
    /// Wall-clock access.
    /// </summary>
    public interface IClock
    {
        /// <summary>
        /// Milliseconds from an arbitrary fixed epoch.
        /// </summary>
        long Milliseconds { get; }

        /// <summary>
        /// The host's wall clock in Unix seconds, for state that must survive a
        /// restart.
        /// </summary>
        long UnixSeconds { get; }

        /// <summary>
        /// Whole milliseconds, on the same clock as Milliseconds.
        /// </summary>
        void Sleep(int milliseconds);

        /// <summary>
        /// Milliseconds with a fractional part. A clock that cannot do better
        /// repeats its whole-millisecond reading.
        /// </summary>
        double PreciseMilliseconds => Milliseconds;

        /// <summary>
        /// Sleeps until the clock reaches a deadline given in precise
        /// milliseconds. The default sleeps the whole milliseconds left on the
        /// integer clock, so it may return up to a millisecond early.
        /// </summary>
        void WaitUntil(double deadline)
        {
            // The cast truncates toward zero. A deadline of 105.7 read at 100 sleeps 5 ms.
            int remaining = (int)(deadline - Milliseconds);
            // A deadline already reached or passed returns at once without sleeping.
            if (remaining > 0)
            {
                Sleep(remaining);
            }
        }
    }
}
