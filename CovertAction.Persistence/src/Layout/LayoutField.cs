/*
 * Names one field of a layout by its offset and length.
 */
namespace CovertAction.Persistence.Layout;

public readonly record struct LayoutField(int Offset, int Length, string Name);
