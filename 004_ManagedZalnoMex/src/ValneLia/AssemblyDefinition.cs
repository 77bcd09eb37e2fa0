/*
 * Holds a named assembly of objects and instances: each object lists child instance names, and
 * each instance names the object it places along with its position, scale and orientation.
 * SetCapacities or the binary constructor must run before anything is added, since both
 * dictionaries stay null until then. The first object added becomes the root, and instance counts
 * walk from it through child instances to their objects and on down. BinarySave and the
 * BinaryReader constructor share a versioned layout: versions up to 2 use the V1 form and version
 * 3 adds a flags header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalraTor;
using UnityEngine;

namespace ValneLia
{
    public class AssemblyDefinition
    {
        private readonly string _name;
        /// <summary>
        /// Keyed by instance name; each value records which object that instance places.
        /// </summary>
        private Dictionary<string, InstanceDefinition> _instances;
        /// <summary>
        /// Keyed by object name; child lists hold instance names, not object names.
        /// </summary>
        private Dictionary<string, ObjectDefinition> _objects;
        private string _rootName;
        private float _units = 1.0f;
        /// <summary>
        /// Scratch vectors reused by every SetTransform call; only their latest values matter.
        /// </summary>
        private Vector3 _scale;
        private Vector3 _x;
        private Vector3 _y;
        private Vector3 _z;

        public AssemblyDefinition(string name)
        {
            _name = name;
        }

        public Dictionary<string, InstanceDefinition> Instances
        {
            get { return _instances; }
        }

        public string Name
        {
            get { return _name; }
        }

        public Dictionary<string, ObjectDefinition> Objects
        {
            get { return _objects; }
        }

        public string RootName
        {
            get { return _rootName; }
        }

        public float Units
        {
            get { return _units; }
        }

        public void AddChild(string objectName, string childName)
        {
            // Throws KeyNotFoundException if the object was never added; the child name is not
            // checked against the instances.
            _objects[objectName].AddChild(childName);
        }

        public void AddInstance(string instanceName, string objectName)
        {
            if (_instances.ContainsKey(instanceName))
                throw new Exception("Duplicate instance: " + instanceName);

            _instances.Add(instanceName, new InstanceDefinition(objectName));
        }

        public void AddObject(string name)
        {
            // The first call always succeeds because the dictionary is still empty, so the root is
            // never a rejected name.
            if (_rootName == null)
                _rootName = name;

            if (_objects.ContainsKey(name))
                throw new Exception("Duplicate object: " + name);

            _objects.Add(name, new ObjectDefinition());
        }

        public InstanceDefinition GetInstance(string name)
        {
            if (!_instances.ContainsKey(name))
            {
                // Unknown names only print a warning and yield null, so callers must check the
                // result.
                Console.Out.WriteLine("Warning: Invalid instance name: " + name);
                return null;
            }

            return _instances[name];
        }

        public List<string> GetInstancesOfObject(string name)
        {
            var instances = new List<string>();
            foreach (var instance in _instances.Keys)
                if (_instances[instance].ObjectName == name)
                    instances.Add(instance);

            return instances;
        }

        public List<string> GetObjectsWithChildInstance(string name)
        {
            var objects = new List<string>();
            // Keys here are object names; the result lists the parents of the given instance.
            foreach (var instanceName in _objects.Keys)
                if (_objects[instanceName].Children.Contains(name))
                    objects.Add(instanceName);

            return objects;
        }

        public int GetInstanceCount()
        {
            // Add one to include the root instance in the count.
            return GetInstanceCount(_rootName) + 1;
        }

        public bool HasChildren(string name)
        {
            // Unknown names give false instead of throwing.
            return _objects.ContainsKey(name) && _objects[name].HasChildren;
        }

        public void SetCapacities(int instances, int objects)
        {
            // Replaces any existing dictionaries, discarding entries already added.
            _instances = new Dictionary<string, InstanceDefinition>(instances);
            _objects = new Dictionary<string, ObjectDefinition>(objects);
        }

        public void SetPosition(string instanceName, float[] position)
        {
            // Only the first three elements are used; fewer throw IndexOutOfRangeException.
            _instances[instanceName].Position = new Vector3(position[0], position[1], position[2]);
        }

        public void SetScale(string instanceName, float scale)
        {
            _instances[instanceName].Scale = scale;
        }

        public void SetTransform(string instanceName, float[] values)
        {
            // Rows of a 3x3 matrix give the x, y and z axes; arrays of any other length are
            // ignored.
            if (values.Length == 9)
            {
                _x.Set(values[0], values[1], values[2]);
                _y.Set(values[3], values[4], values[5]);
                _z.Set(values[6], values[7], values[8]);

                // Determinant of the 3x3 matrix; a negative value means the axes include a
                // reflection.
                float det = values[0] * values[4] * values[8] + values[1] * values[5] * values[6] + values[2] * values[3] * values[7] - values[2] * values[4] * values[6] - values[1] * values[3] * values[8] - values[0] * values[5] * values[7];

                // Axis lengths are taken before the scaling loop below, so they keep the original
                // values.
                _scale.Set(_x.magnitude, _y.magnitude, _z.magnitude);
                // Grows tiny axes by tens until each is over 0.1, e.g. length 0.05 becomes 0.5; a
                // zero-length axis leaves the axes as they are.
                while ((_x.magnitude <= 0.1 || _y.magnitude <= 0.1 || _z.magnitude <= 0.1) && _x.magnitude > 0 && _y.magnitude > 0 && _z.magnitude > 0)
                {
                    _x *= 10;
                    _y *= 10;
                    _z *= 10;
                } 

                if (det < 0) //reflection
                {
                    // Mirroring is recorded by negating the x scale, and per-axis Scales is set
                    // even if the lengths match.
                    _scale.x = -_scale.x;
                    _instances[instanceName].Scales = _scale;
                }
                else if (!Mathf.Approximately(_scale.x, 1) || !Mathf.Approximately(_scale.y, 1) || !Mathf.Approximately(_scale.z, 1))
                {
                    // Equal lengths store one uniform Scale: axes (2,0,0), (0,2,0), (0,0,2) give
                    // Scale 2, while lengths 1, 2, 1 store Scales (1,2,1); lengths all near 1
                    // store nothing.
                    if (Mathf.Approximately(_scale.x, _scale.y) && Mathf.Approximately(_scale.x, _scale.z))
                        _instances[instanceName].Scale = _scale.x;
                    else
                        _instances[instanceName].Scales = _scale;
                }

                // Only the y and z axes are passed on, still scaled rather than normalized; the
                // instance skips storing them when they equal up and forward.
                _instances[instanceName].SetTransform(_y, _z);
            }
        }

        public void SetUnits(float units)
        {
            _units = units;
        }

        /// <summary>
        /// Counts an object's child instances plus, recursively, those under each child's object;
        /// e.g. a root with two children whose object has three childless children gives 2 + 3 + 3
        /// = 8, and the public overload adds 1 for 9.
        /// </summary>
        private int GetInstanceCount(string objectName)
        {
            var count = _objects[objectName].Children.Count;
            // Recursively add all children.
            for (var index = count - 1; index >= 0; --index)
                count += GetInstanceCount(_instances[_objects[objectName].Children[index]].ObjectName);

            return count;
        }

        [Flags]
        public enum Properties
        {
            /// <summary>
            /// Bits of the int header written by BinarySaveV3; a clear bit means the matching count
            /// and entries are absent.
            /// </summary>
            None = 0, HasInstances = 1 << 0, HasObjects = 1 << 1
        }

        public void BinarySave(BinaryWriter writer, int version)
        {
            // Versions above 3 write nothing.
            if (version <= 2)
                BinarySaveV1(writer);
            else if (version == 3)
                BinarySaveV3(writer);
        }
        /// <summary>
        /// Layout: root name, units, instance count and entries, then object count and entries,
        /// each entry led by its name.
        /// </summary>
        public void BinarySaveV1(BinaryWriter writer)
        {
            // A null root is written as a zero count and reads back as an empty string.
            writer.WriteText(_rootName);
            writer.Write(_units);
            writer.Write(_instances.Count);
            foreach (var instanceName in _instances.Keys)
            {
                writer.WriteText(instanceName);
                _instances[instanceName].BinarySave(writer);
            }

            writer.Write(_objects.Count);
            foreach (var objectName in _objects.Keys)
            {
                writer.WriteText(objectName);
                // Objects use their version-2 layout even when this runs for version 1.
                _objects[objectName].BinarySave(writer, 2);
            }
        }

        public void BinarySaveV3(BinaryWriter writer)
        {
            var properties = Properties.None;
            if (_instances.Count > 0)
                properties |= Properties.HasInstances;

            if (_objects.Count > 0)
                properties |= Properties.HasObjects;

            // With no instances and some objects the header is 2 and no instance count follows.
            writer.Write((int)properties);
            writer.WriteText(_rootName);
            writer.Write(_units);

            if (properties.HasFlag(Properties.HasInstances))
            {
                writer.Write(_instances.Count);
                foreach (var instanceName in _instances.Keys)
                {
                    writer.WriteText(instanceName);
                    _instances[instanceName].BinarySave(writer);
                }
            }

            if (properties.HasFlag(Properties.HasObjects))
            {
                writer.Write(_objects.Count);
                foreach (var objectName in _objects.Keys)
                {
                    writer.WriteText(objectName);
                    _objects[objectName].BinarySave(writer, 3);
                }
            }
        }

        public AssemblyDefinition(BinaryReader reader, int version)
        {
            // Versions above 3 read nothing and leave both dictionaries null.
            if (version <= 2)
                AssemblyDefinitionV1(reader);
            else if (version == 3)
                AssemblyDefinitionV3(reader);
        }

        public void AssemblyDefinitionV3(BinaryReader reader)
        {
            // Fields are read in the same order BinarySaveV3 writes them; any change must be made
            // on both sides.
            var properties = (Properties)reader.ReadInt32();
            _rootName = reader.ReadText();
            _units = reader.ReadSingle();

            // When a flag is clear the dictionary is left empty.
            if (properties.HasFlag(Properties.HasInstances))
            {
                var count = reader.ReadInt32();
                _instances = new Dictionary<string, InstanceDefinition>(count);
                for (var i = 0; i < count; ++i)
                    _instances.Add(reader.ReadText(), new InstanceDefinition(reader));
            }
            else
                _instances = new Dictionary<string, InstanceDefinition>();

            if (properties.HasFlag(Properties.HasObjects))
            {
                var count = reader.ReadInt32();
                _objects = new Dictionary<string, ObjectDefinition>(count);
                for (var i = 0; i < count; ++i)
                    _objects.Add(reader.ReadText(), new ObjectDefinition(reader, 3));
            }
            else
                _objects = new Dictionary<string, ObjectDefinition>();
        }

        public void AssemblyDefinitionV1(BinaryReader reader)
        {
            _rootName = reader.ReadText();
            _units = reader.ReadSingle();
            var id = reader.ReadInt32();
            _instances = new Dictionary<string, InstanceDefinition>(id);
            for (var i = 0; i < id; ++i)
                _instances.Add(reader.ReadText(), new InstanceDefinition(reader));

            id = reader.ReadInt32();
            _objects = new Dictionary<string, ObjectDefinition>(id);
            for (var i = 0; i < id; ++i)
                _objects.Add(reader.ReadText(), new ObjectDefinition(reader, 2));
        }
    }
}
