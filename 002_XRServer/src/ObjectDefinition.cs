using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Read as a UInt32 from v3 files; older files assume HasChildren. None means no children.
/// </summary>
[Flags]
public enum ObjectDefProps : uint
{
    None = 0x0,
    // v1
    HasChildren = 0x1,
    // v3
}

public static class ObjectDefPropsHelpers
{
    public static ObjectDefProps AllBinaryV1Flags = ObjectDefProps.HasChildren;
    public static ObjectDefProps AllBinaryV2Flags = ObjectDefPropsHelpers.AllBinaryV1Flags;
    public static ObjectDefProps AllBinaryV3Flags = ObjectDefPropsHelpers.AllBinaryV2Flags;
}

/// <summary>
/// Defines a object type that can be used to build a part instance.
/// </summary>
public class ObjectDefinition
{
    /// <summary>
    /// Holds instance names, which are keys in the assembly's instance table, not object names.
    /// </summary>
    private readonly List<string> _children;

    public ObjectDefinition(BinaryReader reader, Byte version)
    {
        _children = new List<string>();

        var props = ObjectDefPropsHelpers.AllBinaryV1Flags;
        if (version >= 3)
        {
            props = (ObjectDefProps)reader.ReadUInt32();
        }
        
        if (props.HasFlag(ObjectDefProps.HasChildren))
        {
            int count = reader.ReadInt32();
            // Negative or too large child counts end the read with EndOfStreamException.
            CheckRemaining(reader, count);
            _children.Capacity = count;
            for (int i = 0; i < count; i++)
            {
                _children.Add(reader.ReadText());
            }
        }
    }

    private static void CheckRemaining(BinaryReader reader, long count)
    {
        Stream stream = reader.BaseStream;
        if (count < 0 || (stream.CanSeek && count > stream.Length - stream.Position))
        {
            throw new EndOfStreamException();
        }
    }

    public IList<String> Children { get { return _children; } }

    public bool HasChildren { get { return _children.Count > 0; } }
}
