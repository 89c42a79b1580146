namespace pelnerix.Models.EmClient;

/// <summary>
/// Member type codes; the numbers are read from serialized data, so they must stay as they are.
/// </summary>
public enum BinaryTypeEnumeration
{
    Primitive = 0,
    String = 1,
    Object = 2,
    SystemClass = 3,
    Class = 4,
    ObjectArray = 5,
    StringArray = 6,
    PrimitiveArray = 7
}
