/*
 * Names four pixel operations, valued 0 to 3.
 */
namespace CovertAction.Drivers;

public enum PixelOperation
{
    Replace = 0,
    And = 1,
    Or = 2,
    Xor = 3
}
