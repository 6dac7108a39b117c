using System;

namespace CovertAction.Platform
{
    /// <summary>
    /// What the original's game code reads of the joystick port: the switch byte
    /// and two resistor counts.
    /// </summary>
    public readonly record struct JoystickReading(int Buttons, int XCount, int YCount)
    {
        /// <summary>
        /// The count reported for a resistor that never charges.
        /// </summary>
        public const int NeverEnds = 0x7F_FF_FF_FF;

        /// <summary>
        /// The switch byte reported when no joystick is attached.
        /// </summary>
        public const int NoJoystickBits = 0xFF;

        /// <summary>
        /// The read a game treats as no joystick: every switch bit high and no
        /// resistor answering.
        /// </summary>
        public static JoystickReading None => new(NoJoystickBits, NeverEnds, NeverEnds);
        private const double TimerBaseMicroseconds = 24.2;
        private const double MicrosecondsPerOhm = 0.011;
        private const double FullResistanceOhms = 100_000;
        private const double LoopTurnCycles = 45;
        private const double ClockMegahertz = 4.772726666666666;
        /// <summary>
        /// Bits 0 and 1 stay clear, so a simulated switch byte is never NoJoystickBits' 0xFF. With
        /// nothing held it is 0xFC; with switch one held, 0xEC.
        /// </summary>
        private const int FirstJoystickPresentBits = 0x0C;
        private const int ButtonBitsShift = 4;
        private const int ButtonMask = 0x0F;

        /// <summary>
        /// An instant reading from a stick position in -1..+1, each axis turned
        /// into the number of polling-loop passes its resistor takes to charge.
        /// </summary>
        public static JoystickReading FromStick(double x, double y, int buttonsHeld)
        {
            // The register's bits four to seven are switches one to four; a
            // closed one holds its bit low.
            int buttons = FirstJoystickPresentBits | ((~buttonsHeld & ButtonMask) << ButtonBitsShift);
            // Counts fall between about 3 and 119, never NeverEnds, so a simulated stick always
            // reads as present.
            return new JoystickReading(buttons, Count(x), Count(y));
        }

        private static int Count(double position)
        {
            // Maps -1..+1 to 0..1, so 0 means half the full resistance.
            double clamped = (Math.Clamp(position, -1.0, 1.0) + 1) / 2;
            double resistance = clamped * FullResistanceOhms;
            double chargeMicroseconds = TimerBaseMicroseconds + MicrosecondsPerOhm * resistance;
            // One loop pass is about 9.43 µs. At centre, (24.2 + 550) / 9.43 ≈ 60.9, which rounds
            // to 61.
            double loopMicroseconds = LoopTurnCycles / ClockMegahertz;
            return (int)Math.Round(chargeMicroseconds / loopMicroseconds);
        }
    }
}
