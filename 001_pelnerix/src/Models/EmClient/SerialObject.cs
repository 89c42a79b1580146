/*
 * Describes a serialized record with an id, optional parent id and record length, read through a
 * SerializationAnalyzer, optionally with a Guid.
 */
namespace pelnerix.Models.EmClient;

using System;

public interface SerialObject
{
    int ObjectID { get; set; }

    long? ParentObjectID { get; set; }

    long recordLength { get; set; }

    void ReadValueInfo(SerializationAnalyzer analyzer);

    void ReadValueInfo(SerializationAnalyzer analyzer, Guid newGuid);
} // SerialObject
