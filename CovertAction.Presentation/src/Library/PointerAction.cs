/*
 * Names the kinds of pointer input; None is the enum's default value.
 */
namespace CovertAction.Presentation.Library;

public enum PointerAction { None, Point, Accept, Cancel }
