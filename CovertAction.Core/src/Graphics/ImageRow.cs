/*
 * One Image row: a Skip value and pixel bytes, compared by array reference.
 */
namespace CovertAction.Core.Graphics;

public readonly record struct ImageRow(int Skip, byte[] Pixels);
