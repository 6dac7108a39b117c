namespace CovertAction.Platform
{
    /// <summary>
    /// A PCM output that produces no sound, for hosts that cannot attach one.
    /// It reports no frames played.
    /// </summary>
    public sealed class SilentPcmOutput : IPcmOutput
    {
        /// <summary>
        /// A fixed nonzero rate, even though nothing is played.
        /// </summary>
        public int SampleRate => 44100;

        /// <summary>
        /// Always zero: nothing is played.
        /// </summary>
        public long FramesPlayed => 0;

        public int LatencyFrames => 0;

        /// <summary>
        /// The source is never read from.
        /// </summary>
        public void Start(IPcmSource source)
        {
        }

        public void Dispose()
        {
        }
    }
}
