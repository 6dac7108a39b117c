/*
 * Three pointer inputs (move, press, release) each carry X and Y coordinates under a shared
 * abstract base.
 */
namespace CovertAction.Settings;

internal abstract record LauncherInput;

internal sealed record PointerMoved(int X, int Y) : LauncherInput;

internal sealed record PointerPressed(int X, int Y) : LauncherInput;

internal sealed record PointerReleased(int X, int Y) : LauncherInput;
