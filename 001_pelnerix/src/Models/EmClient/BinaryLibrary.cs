/*
 * Parses class records of a binary-serialized object graph and can swap System.Guid values while
 * the stream is copied. A ClassInfo reads its id, name and member names, then ReadTypeInfo reads
 * each member's type, then ReadValueInfo reads the values through TypeHelper.GetTypeValue.
 * Primitive values go to MemberInfo.Value. Every other kind is handed to
 * SerializationAnalyzer.ParseRecord with the owning object as parent, and the returned id goes to
 * ValueRefID. A System.Guid member named signatureForNew, signatureForReplies or
 * signatureForForwards passes the analyzer's matching Guid down, and that Guid's ClassInfo writes
 * the new Guid's private fields to reader.Output as each stored field is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace pelnerix.Models.EmClient
{
    /// <summary>
    /// Plain holder for a library record's id, name and record length; it has no reading logic.
    /// </summary>
    public class BinaryLibrary
    {
        public int LibraryID;
        public string Name;
        public long recordLength;
        public BinaryLibrary()
        {
        }
    }

/// <summary>
/// The constructor, ReadTypeInfo and one ReadValueInfo overload must run in that order, because
/// each reads the next part of the record from analyzer.reader.
/// </summary>
public class ClassInfo : SerialObject, ICloneable
{
    public int ObjectID { get; set; }
    public long? ParentObjectID { get; set; }
    public long recordLength { get; set; }

    public int? LibraryID;
    public int? ReferencedObject;
    public string Name;
    /// <summary>
    /// Members keep the stream's order, and the type and value reads walk this list in that same
    /// order, so it must not be reordered between them.
    /// </summary>
    public List<MemberInfo> Members;
    public int ReferenceCount;

    internal ClassInfo()
    {
    }

    internal ClassInfo(SerializationAnalyzer analyzer)
    {
        ObjectID = analyzer.reader.ReadInt32();
        Name = analyzer.reader.ReadString();
        // The read count sizes the list, and the loop runs to Capacity, which equals that count
        // for a new list. A count of 0 adds no members; a negative count makes the List
        // constructor throw.
        Members = new List<MemberInfo>(analyzer.reader.ReadInt32());
        for (var i = 0; i < Members.Capacity; i++)
        {
            Members.Add(new MemberInfo());
            Members[i].Name = analyzer.reader.ReadString();
            // GetTypeValue passes this class as the parent of any record that the member refers
            // to.
            Members[i].RelevantObject = this;
        }
    }

    /// <summary>
    /// The stream holds every member's type byte before any member's extra info, so two passes are
    /// needed. For members of types Primitive and Class, it reads two type bytes, then one
    /// primitive-type byte, then a type name and an Int32 library id.
    /// </summary>
    internal void ReadTypeInfo(SerializationAnalyzer analyzer)
    {
        foreach (var member in Members)
        {
            member.BinaryType = (BinaryTypeEnumeration)analyzer.reader.ReadByte();
        }
        foreach (var member in Members)
        {
            TypeHelper.GetTypeAdditionalInfo(member, analyzer);
        }
    }

    /// <summary>
    /// Looks up the first MailClient.Accounts.MailAccountConfiguration class found so far and
    /// returns the record id that memberName refers to. It returns 0 when the class, the member or
    /// its reference is missing, so callers compare with ObjectID only for a non-zero id.
    /// </summary>
    private int GetObjectId(SerializationAnalyzer analyzer, string memberName)
    {
        var target = analyzer.SerialObjectsFound.Select(r => r.Value).OfType<ClassInfo>().FirstOrDefault(r => r.Name.Equals("MailClient.Accounts.MailAccountConfiguration", StringComparison.InvariantCultureIgnoreCase));
        if (target != null)
        {
            var memberInfo = target.Members.FirstOrDefault(r => r.Name.Equals(memberName, StringComparison.InvariantCultureIgnoreCase));
            if (memberInfo != null && memberInfo.ValueRefID != null)
                return (int)memberInfo.ValueRefID;

        }
        return 0;
    }

    /// <summary>
    /// Checks this object's id against the signature members in the order new, replies, forwards.
    /// It returns the analyzer's Guid for the first match, or Guid.Empty.
    /// </summary>
    private Guid GetReplacement(SerializationAnalyzer analyzer)
    {
        var idSignatureForNew = GetObjectId(analyzer, "signatureForNew");
        if (idSignatureForNew != 0 && idSignatureForNew == ObjectID)
            return analyzer.SignatureForNew;
        var idSignatureForReplies = GetObjectId(analyzer, "signatureForReplies");
        if (idSignatureForReplies != 0 && idSignatureForReplies == ObjectID)
            return analyzer.SignatureForReplies;
        var idSignatureForForwards = GetObjectId(analyzer, "signatureForForwards");
        if (idSignatureForForwards != 0 && idSignatureForForwards == ObjectID)
            return analyzer.SignatureForForwards;
        return Guid.Empty;
    }

    /// <summary>
    /// Reads a private instance field of a Guid, using a serialized member name as the field name.
    /// If no field has that name, GetField returns null and GetValue throws.
    /// </summary>
    private object GetFieldValue(string name, Guid newValue)
    {
        return typeof(Guid).GetField(name, BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance).GetValue(newValue);
    }

    /// <summary>
    /// Only a System.Guid class with a non-empty newValue is handled here; in every other case
    /// nothing is read. Between BlockCopy and UnBlockCopy, each stored field is consumed by
    /// GetTypeValue and the same-named field of newValue is written to reader.Output. The dynamic
    /// cast picks the Write overload for the field's runtime type.
    /// </summary>
    public void ReadValueInfo(SerializationAnalyzer analyzer, Guid newValue)
    {
        if (Name.Equals("System.Guid") && newValue != Guid.Empty)
        {
            foreach (var member in Members)
            {
                var fieldValue = GetFieldValue(member.Name, newValue);
                analyzer.reader.BlockCopy();
                TypeHelper.GetTypeValue(member, member, analyzer);
                analyzer.reader.Output.Write((dynamic)fieldValue);
                analyzer.reader.UnBlockCopy();
            }
        }
    }

    public void ReadValueInfo(SerializationAnalyzer analyzer)
    {
        foreach (var member in Members)
        {
            TypeHelper.GetTypeValue(member, member, analyzer);
        }
    }

    /// <summary>
    /// The member list is copied and each member cloned, so the clone's list can change on its own.
    /// Cloned members are shallow copies, so they still point through RelevantObject to this
    /// original and share Value and TypeInfo.
    /// </summary>
    public object Clone()
    {
        var clone = (ClassInfo)MemberwiseClone();
        clone.Members = new List<MemberInfo>(Members.Count);
        for (var i = 0; i < Members.Count; i++)
        {
            clone.Members.Add((MemberInfo)Members[i].Clone());
        }
        return clone;
    }


}

public class MemberInfo : TypeHoldingThing, ValueHoldingThing, ICloneable
{
    public string Name;
    // Members of TypeHoldingThing:
    public SerialObject RelevantObject { get; set; }
    public BinaryTypeEnumeration? BinaryType { get; set; }
    public PrimitiveTypeEnumeration? PrimitiveType { get; set; }
    public ClassTypeInfo TypeInfo { get; set; }
    // Members of ValueHoldingThing:
    public object Value { get; set; }
    public object ValueRefID { get; set; }

    public object Clone()
    {
        return this.MemberwiseClone();
    }
}
public class ClassTypeInfo
{
    public string TypeName;
    public int? LibraryID;
}

/// <summary>
/// String record: only String carries data, and both ReadValueInfo overloads throw because a string
/// has no member values.
/// </summary>
public class ObjectString : SerialObject
{
    public int ObjectID { get; set; }
    public long? ParentObjectID { get; set; }
    public long recordLength { get; set; }

    public string String;

    public void ReadValueInfo(SerializationAnalyzer analyzer)
    {
        throw new NotSupportedException();
    }

    public void ReadValueInfo(SerializationAnalyzer analyzer, Guid guid)
    {
        throw new NotSupportedException();
    }
}


internal static class TypeHelper
{
    /// <summary>
    /// Reads the extra info that follows the type bytes: one byte for primitives and primitive
    /// arrays, and a type name for system classes. A class also gets an Int32 library id after its
    /// name. Strings, objects and their arrays read nothing, as does any unlisted type.
    /// </summary>
    internal static void GetTypeAdditionalInfo(TypeHoldingThing typeHolder, SerializationAnalyzer analyzer)
    {

        switch (typeHolder.BinaryType)
        {
            case BinaryTypeEnumeration.String:
            case BinaryTypeEnumeration.Object:
            case BinaryTypeEnumeration.ObjectArray:
            case BinaryTypeEnumeration.StringArray:
                break;
            case BinaryTypeEnumeration.Primitive:
            case BinaryTypeEnumeration.PrimitiveArray:
                typeHolder.PrimitiveType = (PrimitiveTypeEnumeration)analyzer.reader.ReadByte();
                break;
            case BinaryTypeEnumeration.SystemClass:
                typeHolder.TypeInfo = new ClassTypeInfo();
                typeHolder.TypeInfo.TypeName = analyzer.reader.ReadString();
                break;
            case BinaryTypeEnumeration.Class:
                typeHolder.TypeInfo = new ClassTypeInfo();
                typeHolder.TypeInfo.TypeName = analyzer.reader.ReadString();
                typeHolder.TypeInfo.LibraryID = analyzer.reader.ReadInt32();
                break;
        }
    }

    /// <summary>
    /// Maps a member name, ignoring case, to the analyzer's Guid for that signature slot; any other
    /// name gives Guid.Empty.
    /// </summary>
    private static Guid GetReplacement(SerializationAnalyzer analyzer, string name)
    {
        if (name.Equals("signatureForNew", StringComparison.InvariantCultureIgnoreCase))
            return analyzer.SignatureForNew;
        if (name.Equals("signatureForReplies", StringComparison.InvariantCultureIgnoreCase))
            return analyzer.SignatureForReplies;
        if (name.Equals("signatureForForwards", StringComparison.InvariantCultureIgnoreCase))
            return analyzer.SignatureForForwards;
        return Guid.Empty;
    }

    /// <summary>
    /// Primitives are read inline into Value. Every other type is parsed as its own record by
    /// ParseRecord, and only the returned id is kept in ValueRefID.
    /// </summary>
    internal static void GetTypeValue(TypeHoldingThing typeHolder, ValueHoldingThing valueHolder, SerializationAnalyzer analyzer)
    {
        switch (typeHolder.BinaryType)
        {
            case BinaryTypeEnumeration.Primitive:
                switch (typeHolder.PrimitiveType)
                {
                    case PrimitiveTypeEnumeration.Boolean:
                        valueHolder.Value = analyzer.reader.ReadBoolean();
                        break;
                    case PrimitiveTypeEnumeration.Byte:
                        valueHolder.Value = analyzer.reader.ReadByte();
                        break;
                    case PrimitiveTypeEnumeration.Char:
                        valueHolder.Value = analyzer.reader.ReadChar();
                        break;
                    case PrimitiveTypeEnumeration.DateTime:
                        valueHolder.Value = DateTime.FromBinary(analyzer.reader.ReadInt64());
                        break;
                    case PrimitiveTypeEnumeration.Decimal:
                        // Decimal is stored as text and parsed with invariant culture, so a '.'
                        // separator works under any local culture.
                        valueHolder.Value = decimal.Parse(analyzer.reader.ReadString(), CultureInfo.InvariantCulture);
                        break;
                    case PrimitiveTypeEnumeration.Double:
                        valueHolder.Value = analyzer.reader.ReadDouble();
                        break;
                    case PrimitiveTypeEnumeration.Int16:
                        valueHolder.Value = analyzer.reader.ReadInt16();
                        break;
                    case PrimitiveTypeEnumeration.Int32:
                        valueHolder.Value = analyzer.reader.ReadInt32();
                        break;
                    case PrimitiveTypeEnumeration.Int64:
                        valueHolder.Value = analyzer.reader.ReadInt64();
                        break;
                    // A Null primitive has no bytes in the stream, so nothing is read.
                    case PrimitiveTypeEnumeration.Null:
                        valueHolder.Value = null;
                        break;
                    case PrimitiveTypeEnumeration.SByte:
                        valueHolder.Value = analyzer.reader.ReadSByte();
                        break;
                    case PrimitiveTypeEnumeration.Single:
                        valueHolder.Value = analyzer.reader.ReadSingle();
                        break;
                    case PrimitiveTypeEnumeration.String:
                        valueHolder.Value = analyzer.reader.ReadString();
                        break;
                    case PrimitiveTypeEnumeration.TimeSpan:
                        valueHolder.Value = TimeSpan.FromTicks(analyzer.reader.ReadInt64());
                        break;
                    case PrimitiveTypeEnumeration.UInt16:
                        valueHolder.Value = analyzer.reader.ReadUInt16();
                        break;
                    case PrimitiveTypeEnumeration.UInt32:
                        valueHolder.Value = analyzer.reader.ReadUInt32();
                        break;
                    case PrimitiveTypeEnumeration.UInt64:
                        valueHolder.Value = analyzer.reader.ReadUInt64();
                        break;
                }
                break;
            case BinaryTypeEnumeration.String:
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
            case BinaryTypeEnumeration.Object:
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
            case BinaryTypeEnumeration.SystemClass:
                // Only a Guid held directly by a MemberInfo gets a replacement, chosen by the
                // member's name; any other holder falls through to the plain call below. For
                // example, member signatureForReplies passes analyzer.SignatureForReplies, while a
                // member with another name passes Guid.Empty.
                if (typeHolder.TypeInfo.TypeName.Equals("System.Guid", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (valueHolder is MemberInfo memberInfoHolder)
                    {
                        var newGuid = GetReplacement(analyzer, memberInfoHolder.Name);
                        valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, newGuid);
                        break;
                    }
                }
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
            case BinaryTypeEnumeration.Class:
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
            case BinaryTypeEnumeration.ObjectArray:
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
            case BinaryTypeEnumeration.StringArray:
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
            case BinaryTypeEnumeration.PrimitiveArray:
                valueHolder.ValueRefID = analyzer.ParseRecord(typeHolder.RelevantObject, null);
                break;
        }
    }
}
}
