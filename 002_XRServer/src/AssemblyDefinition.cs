/*
 * Parses the assembly section of a binary model stream into two name-keyed tables. In the first,
 * each instance names the object it is built from. In the second, each object lists its child
 * instance names. The constructor reads a flags word (version 3 and later), the root object name
 * and a units value, then each table as a count followed by that many name and entry pairs. Each
 * count is checked against the bytes left before anything is allocated. The lookups walk this
 * graph from the root: an object's children are instance names, and each instance points back to
 * an object, which is how the instance count recurses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Bits read as a UInt32 from v3 files; earlier versions assume every v1 flag. An assembly can have
/// instances, objects, both or neither.
/// </summary>
[Flags]
public enum AssemblyDefProps : uint
{
    None = 0x0,
    // v1
    HasInstances = 0x1,
    HasObjects = 0x2,
    // v3
}

public static class AssemblyDefPropsHelpers
{
    /// <summary>
    /// Versions before 3 carry no flags word, so the constructor falls back to this set and reads
    /// both tables; the V2 and V3 sets equal it because no later flag is defined.
    /// </summary>
    public static AssemblyDefProps AllBinaryV1Flags = AssemblyDefProps.HasInstances | AssemblyDefProps.HasObjects;
    public static AssemblyDefProps AllBinaryV2Flags = AssemblyDefPropsHelpers.AllBinaryV1Flags;
    public static AssemblyDefProps AllBinaryV3Flags = AssemblyDefPropsHelpers.AllBinaryV2Flags;
}

/// <summary>
/// Defines the content of a Universal Assembly file.
/// </summary>
public class AssemblyDefinition
{
    public static AssemblyDefinition instance;

    private readonly string _rootName;
    private readonly float _units;

    public Dictionary<string, InstanceDefinition> _instances;
    public Dictionary<string, ObjectDefinition> _objects;

    public AssemblyDefinition(BinaryReader reader, Byte version)
    {
        // When a version 3 file clears a bit, that table is left empty rather than null, so
        // callers can enumerate either table without a null check.
        AssemblyDefProps props = AssemblyDefPropsHelpers.AllBinaryV1Flags;
        if (version >= 3)
        {
            props = (AssemblyDefProps)reader.ReadUInt32();
        }

        _rootName = reader.ReadText();
        _units = reader.ReadSingle();

        if (props.HasFlag(AssemblyDefProps.HasInstances))
        {
            int count = reader.ReadInt32();
            // Rejects a negative count before it becomes the dictionary capacity; Dictionary.Add
            // later throws on a repeated name, which aborts the whole read.
            CheckRemaining(reader, count);
            _instances = new Dictionary<string, InstanceDefinition>(count);
            for (int i = 0; i < count; i++)
            {
                _instances.Add(reader.ReadText(), new InstanceDefinition(reader));
            }
        }
        else
        {
            _instances = new Dictionary<string, InstanceDefinition>(0);
        }

        if (props.HasFlag(AssemblyDefProps.HasObjects))
        {
            int count = reader.ReadInt32();
            CheckRemaining(reader, count);
            _objects = new Dictionary<string, ObjectDefinition>(count);
            for (int i = 0; i < count; i++)
            {
                _objects.Add(reader.ReadText(), new ObjectDefinition(reader, version));
            }
        }
        else
        {
            _objects = new Dictionary<string, ObjectDefinition>(0);
        }
    }

    private static void CheckRemaining(BinaryReader reader, long count)
    {
        Stream stream = reader.BaseStream;
        // A non-seekable stream has no usable Length, so only the sign check applies to it.
        if (count < 0 || (stream.CanSeek && count > stream.Length - stream.Position))
        {
            throw new EndOfStreamException();
        }
    }

    public Dictionary<string, InstanceDefinition> Instances { get { return _instances; } }
    public Dictionary<string, ObjectDefinition> Objects { get { return _objects; } }

    public string RootName { get { return _rootName; } }
    public float Units     { get { return _units; } }

    public InstanceDefinition GetInstance(string name)
    {
        if (!_instances.ContainsKey(name))
        {
            Debug.LogWarning("Invalid instance name: " + name);
            return null;
        }

        return _instances[name];
    }

    public IList<string> GetInstances(string name)
    {
        // Throws KeyNotFoundException for an unknown object name, unlike GetInstance, which logs
        // and returns null.
        return _objects[name].Children;
    }

    public int GetInstanceCount()
    {
        // Example: a root object with two child instances, each built from a childless object,
        // gives 2 + 0 + 0 from the helper, and 3 once the root itself is added.
        return GetInstanceCount(_rootName) + 1;  // Base object instance + children
    }

    public bool HasChildren(string name)
    {
        return _objects.ContainsKey(name) && _objects[name].HasChildren;
    }

    private int GetInstanceCount(string objectName)
    {
        // Starts from the direct child count and adds each child's own total, following child
        // instance name to instance, then to its object name.
        int count = _objects[objectName].Children.Count;
        int i = 0;
        try
        {
            for (i = count - 1; i >= 0; i--)
            {
                count += GetInstanceCount(_instances[_objects[objectName].Children[i]].ObjectName);
            }
        }
        catch (Exception e)
        {
            // A child instance or object missing from the tables throws KeyNotFoundException; it
            // is logged here and the total gathered so far is returned instead of failing the
            // load.
            Debug.Log(e.Message);
        }
        
        return count;
    }
}
