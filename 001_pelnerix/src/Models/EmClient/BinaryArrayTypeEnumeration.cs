/*
 * Lists six array kinds, each pinned to an explicit integer from zero to five.
 */
namespace pelnerix.Models.EmClient;

public enum BinaryArrayTypeEnumeration
{
    Single = 0,
    Jagged = 1,
    Rectangular = 2,
    SingleOffset = 3,
    JaggedOffset = 4,
    RectangularOffset = 5
}
