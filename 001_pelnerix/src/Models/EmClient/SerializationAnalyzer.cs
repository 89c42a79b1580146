// PLACEHOLDER (lead): replaced by the eM Client helper.
using System;
using System.Collections.Generic;
using System.IO;
namespace pelnerix.Models.EmClient
{
    public enum BinaryTypeEnumeration { Primitive = 0, String, Object, SystemClass, Class, ObjectArray, StringArray, PrimitiveArray }
    public enum PrimitiveTypeEnumeration { Boolean = 1, Byte = 2, Char = 3, Decimal = 5, Double = 6, Int16 = 7, Int32 = 8, Int64 = 9, SByte = 10, Single = 11, TimeSpan = 12, DateTime = 13, UInt16 = 14, UInt32 = 15, UInt64 = 16, Null = 17, String = 18 }
    public class SerializationAnalyzer
    {
        public BinaryReaderAndWriter reader;
        public Dictionary<int, SerialObject> SerialObjectsFound = new Dictionary<int, SerialObject>();
        public Guid SignatureForNew, SignatureForReplies, SignatureForForwards;
        public int? ParseRecord(SerialObject parent, Guid? newGuid) => throw new NotImplementedException();
        public void Read(Stream stream) => throw new NotImplementedException();
        public byte[] CopyStream(Stream stream) => throw new NotImplementedException();
    }
}
