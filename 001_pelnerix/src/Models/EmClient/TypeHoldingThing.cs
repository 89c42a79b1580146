/*
 * Declares nullable slots for a related serialized object and its binary, primitive or class type
 * information.
 */
namespace pelnerix.Models.EmClient;

public interface TypeHoldingThing
{
    SerialObject? RelevantObject { get; set; }

    BinaryTypeEnumeration? BinaryType { get; set; }

    PrimitiveTypeEnumeration? PrimitiveType { get; set; }

    ClassTypeInfo? TypeInfo { get; set; }
}
