namespace CovertAction.Core.Electronics;

/// <summary>
/// The sub-model of the shared electronics department.
/// </summary>
public enum ElectronicsMode : short
{
    /// <summary>
    /// Phone taps.
    /// </summary>
    PhoneTaps = 0,

    /// <summary>
    /// A car tracer.
    /// </summary>
    CarTracer = 1,
}
