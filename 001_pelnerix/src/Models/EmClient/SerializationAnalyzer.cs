using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace pelnerix.Models.EmClient
{
    /// <summary>
    /// Reads a .NET binary serialization stream record by record. Class records and strings are kept
    /// in SerialObjectsFound by object id; every byte read goes on to the reader's Output, so a copy
    /// of the stream comes out, with the signature guids set where ClassInfo writes them.
    /// </summary>
    public class SerializationAnalyzer
    {
        public BinaryReaderAndWriter reader;
        public Dictionary<int, SerialObject> SerialObjectsFound = new Dictionary<int, SerialObject>();
        public Dictionary<int, BinaryLibrary> LibrariesFound = new Dictionary<int, BinaryLibrary>();
        public Guid SignatureForNew;
        public Guid SignatureForReplies;
        public Guid SignatureForForwards;
        private bool messageEnd;

        /// <summary>
        /// Parses the stream only; the copy is thrown away.
        /// </summary>
        public void Read(Stream stream)
        {
            reader = new BinaryReaderAndWriter(stream, Stream.Null, Encoding.UTF8);
            ReadRecords();
        }

        public byte[] CopyStream(Stream stream)
        {
            var output = new MemoryStream();
            reader = new BinaryReaderAndWriter(stream, output, Encoding.UTF8);
            ReadRecords();
            reader.Output.Flush();
            return output.ToArray();
        }

        private void ReadRecords()
        {
            messageEnd = false;
            while (!messageEnd)
            {
                ParseRecord(null, null);
            }
        }

        /// <summary>
        /// Reads one record with everything it holds. Returns the id of the object the record holds
        /// or refers to, null for records without one (header, nulls, primitives, message end).
        /// </summary>
        public int? ParseRecord(SerialObject parent, Guid? newGuid)
        {
            return ParseRecord(parent, newGuid, out _);
        }

        /// <summary>
        /// nullCount tells array readers how many elements the record stands for.
        /// </summary>
        private int? ParseRecord(SerialObject parent, Guid? newGuid, out int nullCount)
        {
            nullCount = 1;
            var recordType = (RecordTypeEnumeration)reader.ReadByte();
            switch (recordType)
            {
                case RecordTypeEnumeration.SerializedStreamHeader:
                    // root id, header id, major and minor version
                    for (var i = 0; i < 4; i++)
                    {
                        reader.ReadInt32();
                    }
                    return null;
                case RecordTypeEnumeration.BinaryLibrary:
                    var library = new BinaryLibrary { LibraryID = reader.ReadInt32(), Name = reader.ReadString() };
                    LibrariesFound[library.LibraryID] = library;
                    // A library record stands just before the record that first names it, in that
                    // record's place.
                    return ParseRecord(parent, newGuid, out nullCount);
                case RecordTypeEnumeration.ClassWithId:
                    var objectId = reader.ReadInt32();
                    var metadata = (ClassInfo)SerialObjectsFound[reader.ReadInt32()];
                    metadata.ReferenceCount++;
                    var copy = (ClassInfo)metadata.Clone();
                    copy.ObjectID = objectId;
                    copy.ReferencedObject = metadata.ObjectID;
                    foreach (var member in copy.Members)
                    {
                        member.RelevantObject = copy;
                    }
                    return ReadValues(copy, parent, newGuid);
                case RecordTypeEnumeration.SystemClassWithMembers:
                case RecordTypeEnumeration.ClassWithMembers:
                    // Without member types every value is a record of its own.
                    var untyped = new ClassInfo(this);
                    foreach (var member in untyped.Members)
                    {
                        member.BinaryType = BinaryTypeEnumeration.Object;
                    }
                    if (recordType == RecordTypeEnumeration.ClassWithMembers)
                        untyped.LibraryID = reader.ReadInt32();
                    return ReadValues(untyped, parent, newGuid);
                case RecordTypeEnumeration.SystemClassWithMembersAndTypes:
                case RecordTypeEnumeration.ClassWithMembersAndTypes:
                    var typed = new ClassInfo(this);
                    typed.ReadTypeInfo(this);
                    if (recordType == RecordTypeEnumeration.ClassWithMembersAndTypes)
                        typed.LibraryID = reader.ReadInt32();
                    return ReadValues(typed, parent, newGuid);
                case RecordTypeEnumeration.BinaryObjectString:
                    var objectString = new ObjectString { ObjectID = reader.ReadInt32(), ParentObjectID = parent?.ObjectID };
                    objectString.String = reader.ReadString();
                    SerialObjectsFound[objectString.ObjectID] = objectString;
                    return objectString.ObjectID;
                case RecordTypeEnumeration.MemberPrimitiveTyped:
                    var primitive = new MemberInfo { BinaryType = BinaryTypeEnumeration.Primitive, PrimitiveType = (PrimitiveTypeEnumeration)reader.ReadByte() };
                    TypeHelper.GetTypeValue(primitive, primitive, this);
                    return null;
                case RecordTypeEnumeration.MemberReference:
                    return reader.ReadInt32();
                case RecordTypeEnumeration.ObjectNull:
                    return null;
                case RecordTypeEnumeration.ObjectNullMultiple256:
                    nullCount = reader.ReadByte();
                    return null;
                case RecordTypeEnumeration.ObjectNullMultiple:
                    nullCount = reader.ReadInt32();
                    return null;
                case RecordTypeEnumeration.MessageEnd:
                    messageEnd = true;
                    return null;
                case RecordTypeEnumeration.ArraySinglePrimitive:
                    {
                        var arrayId = reader.ReadInt32();
                        var length = reader.ReadInt32();
                        var element = new MemberInfo { BinaryType = BinaryTypeEnumeration.Primitive, PrimitiveType = (PrimitiveTypeEnumeration)reader.ReadByte() };
                        ReadElements(parent, element, length);
                        return arrayId;
                    }
                case RecordTypeEnumeration.ArraySingleObject:
                case RecordTypeEnumeration.ArraySingleString:
                    {
                        var arrayId = reader.ReadInt32();
                        ReadElements(parent, new MemberInfo { BinaryType = BinaryTypeEnumeration.Object }, reader.ReadInt32());
                        return arrayId;
                    }
                case RecordTypeEnumeration.BinaryArray:
                    {
                        var arrayId = reader.ReadInt32();
                        var arrayType = (BinaryArrayTypeEnumeration)reader.ReadByte();
                        var rank = reader.ReadInt32();
                        var length = 1;
                        for (var i = 0; i < rank; i++)
                        {
                            length *= reader.ReadInt32();
                        }
                        // lower bounds
                        if (arrayType == BinaryArrayTypeEnumeration.SingleOffset || arrayType == BinaryArrayTypeEnumeration.JaggedOffset || arrayType == BinaryArrayTypeEnumeration.RectangularOffset)
                        {
                            for (var i = 0; i < rank; i++)
                            {
                                reader.ReadInt32();
                            }
                        }
                        var element = new MemberInfo { BinaryType = (BinaryTypeEnumeration)reader.ReadByte() };
                        TypeHelper.GetTypeAdditionalInfo(element, this);
                        ReadElements(parent, element, length);
                        return arrayId;
                    }
                default:
                    throw new NotSupportedException("Record type " + (int)recordType + " is not supported.");
            }
        }

        /// <summary>
        /// The record is known by its id before its values are read, so records inside it can
        /// refer to it. A non-empty guid rewrites a System.Guid record's values.
        /// </summary>
        private int ReadValues(ClassInfo record, SerialObject parent, Guid? newGuid)
        {
            record.ParentObjectID = parent?.ObjectID;
            SerialObjectsFound[record.ObjectID] = record;
            if (newGuid.HasValue && newGuid.Value != Guid.Empty)
                record.ReadValueInfo(this, newGuid.Value);
            else
                record.ReadValueInfo(this);
            return record.ObjectID;
        }

        /// <summary>
        /// Primitive elements are stored inline; any other element is a record, and a null record
        /// may stand for several elements.
        /// </summary>
        private void ReadElements(SerialObject parent, MemberInfo element, int length)
        {
            for (var i = 0; i < length;)
            {
                if (element.BinaryType == BinaryTypeEnumeration.Primitive)
                {
                    TypeHelper.GetTypeValue(element, element, this);
                    i++;
                }
                else
                {
                    ParseRecord(parent, null, out var count);
                    i += count;
                }
            }
        }
    }
}
