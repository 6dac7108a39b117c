namespace CovertAction.Platform
{
    /// <summary>
    /// A non-blocking view of the host keyboard.
    /// <para>
    /// <see cref="Pump"/> is called once per frame; <see cref="TryReadKey"/> then
    /// hands queued presses out one at a time.
    /// </para>
    /// </summary>
    public interface IInput
    {
        /// <summary>
        /// Call before TryReadKey each frame, or no new presses are queued.
        /// </summary>
        void Pump();

        bool QuitRequested { get; }

        /// <summary>
        /// Returns false once the queue is empty.
        /// </summary>
        bool TryReadKey(out int key);

        /// <summary>
        /// Hosts without a pointer keep this null default.
        /// </summary>
        IPointer Pointer => null;

        /// <summary>
        /// Selects the keyboard's repeat rate. Hosts without a keyboard repeat
        /// of their own accept the call and keep their settings.
        /// </summary>
        void SetTypematic(bool raidRate)
        {
        }

        /// <summary>
        /// Reads the joystick's switches and two resistor counts. A host with no
        /// joystick reports <see cref="JoystickReading.None"/>.
        /// </summary>
        JoystickReading ReadJoystick() => JoystickReading.None;
    }
}
