/*
 * Holds a hierarchy as two name-keyed tables. Instances point at an object name and carry
 * placement. Objects list the instance names they contain. The tree alternates object, child
 * instance, that instance's object, starting from the root object, which is the first object
 * added. A definition built from a name has null tables until SetCapacities runs, so that call
 * must come before any Add or Set method. The BinaryReader constructor fills the tables itself,
 * reading fields in the order BinarySave writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using CalraTor;

namespace ValneLia
{
    public class AssemblyDefinition
    {
        private readonly string _name;
        private Dictionary<string, InstanceDefinition> _instances;
        private Dictionary<string, ObjectDefinition> _objects;
        private string _rootName;
        /// <summary>
        /// Stays 1 unless SetUnits or a loaded stream sets it.
        /// </summary>
        private float _units = 1f;

        /// <summary>
        /// Scratch vectors that every SetTransform call overwrites; outside that call their values
        /// mean nothing.
        /// </summary>
        private Vector3 _scale, _x, _y, _z;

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
            // A missing objectName throws KeyNotFoundException; childName is an instance name and
            // is not checked against _instances here.
            _objects[objectName].AddChild(childName);
        }

        public void AddInstance(string instanceName, string objectName)
        {
            _instances.Add(instanceName, new InstanceDefinition(objectName));
        }

        public void AddObject(string name)
        {
            // Only the first object added becomes root; later additions never change it.
            if (_rootName == null)
            {
                _rootName = name;
            }
            if (_objects.ContainsKey(name))
            {
                throw new Exception("Duplicate object: " + name);
            }
            _objects.Add(name, new ObjectDefinition());
        }

        public InstanceDefinition GetInstance(string name)
        {
            // Unlike the other lookups, a missing name prints a warning and returns null instead
            // of throwing.
            if (!_instances.ContainsKey(name))
            {
                Console.Out.WriteLine("Warning: Invalid instance name: " + name);
                return null;
            }
            return _instances[name];
        }

        public IList<string> GetInstances(string name)
        {
            // The key is an object name, and the result lists instance names.
            return _objects[name].Children;
        }

        public int GetInstanceCount()
        {
            // The +1 counts the root itself. Root R has instances a and b; a's object holds
            // instance c; the objects of b and c have no children: 2 + 1 + 0 + 0 + 1 = 4.
            return GetInstanceCount(_rootName) + 1;
        }

        public bool HasChildren(string name)
        {
            // Unknown names give false rather than throwing.
            return _objects.ContainsKey(name) && _objects[name].HasChildren;
        }

        public void SetCapacities(int instances, int objects)
        {
            _instances = new Dictionary<string, InstanceDefinition>(instances);
            _objects = new Dictionary<string, ObjectDefinition>(objects);
        }

        public void SetPosition(string instanceName, float[] position)
        {
            // Only the first three elements are read; a shorter array throws
            // IndexOutOfRangeException.
            _instances[instanceName].Position = new Vector3(position[0], position[1], position[2]);
        }

        public void SetScale(string instanceName, float scale)
        {
            _instances[instanceName].Scale = scale;
        }

        public void SetTransform(string instanceName, float[] values)
        {
            // Arrays of any other length leave the instance untouched.
            if (values.Length == 9)
            {
                _x.Set(values[0], values[1], values[2]);
                _y.Set(values[3], values[4], values[5]);
                _z.Set(values[6], values[7], values[8]);
                // Sarrus' rule on the 3x3 matrix whose rows are the three triples; a negative
                // value means the axes are mirrored.
                var det =   values[0] * values[4] * values[8] + values[1] * values[5] * values[6] +
                            values[2] * values[3] * values[7] - values[2] * values[4] * values[6] -
                            values[1] * values[3] * values[8] - values[0] * values[5] * values[7];
                // Each scale component is the length of one row, e.g. row (0,3,4) gives 5.
                _scale.Set(_x.magnitude, _y.magnitude, _z.magnitude);
                if (det < 0f)
                {                    
                    // The mirror is folded into the sign of x, and the vector form is always
                    // stored. The matrix diag(-1,1,1) has det -1 and stores Scales (-1,1,1).
                    _scale.x = -_scale.x;
                    _instances[instanceName].Scales = _scale;
                }
                else if (!Mathf.Approximately(_scale.x, 1f) || !Mathf.Approximately(_scale.y, 1f) || !Mathf.Approximately(_scale.z, 1f))
                {
                    // Equal components collapse to one scalar: diag(2,2,2) stores Scale 2. Unit
                    // scale stores nothing.
                    if (Mathf.Approximately(_scale.x, _scale.y) && Mathf.Approximately(_scale.x, _scale.z))
                    {
                        _instances[instanceName].Scale = _scale.x;
                    }
                    else
                    {
                        _instances[instanceName].Scales = _scale;
                    }
                }
                // Only the y and z rows are passed on; the x row contributes only through its
                // length and the determinant sign.
                _instances[instanceName].SetTransform(_y, _z);
            }
        }

        public void SetUnits(float units)
        {
            _units = units;
        }

        private int GetInstanceCount(string objectName)
        {
            // Start with the direct children, then add everything beneath each child instance's
            // object. Every child must be a key in _instances and its object a key in _objects, or
            // the indexers throw.
            int result = _objects[objectName].Children.Count;
            for (int i = result - 1; i >= 0; --i)
            {
                result += GetInstanceCount(_instances[_objects[objectName].Children[i]].ObjectName);
            }
            return result;
        }
        
        public void BinarySave(BinaryWriter writer)
        {
            // Stream layout: root name, units, instance count, then each name with its instance
            // data, then object count, then each name with its object data.
            writer.WriteText(_rootName);          
            writer.Write(_units);
            writer.Write(_instances.Count);
            foreach (string name in _instances.Keys)
            {
                writer.WriteText(name);
                _instances[name].BinarySave(writer);
            }
            writer.Write(_objects.Count);
            foreach (string name in _objects.Keys)
            {
                writer.WriteText(name);
                _objects[name].BinarySave(writer);                
            }
        }

        public AssemblyDefinition(BinaryReader reader)
        {
            // _name is never assigned on this path, so Name is null for definitions read from a
            // stream.
            _rootName = reader.ReadText();
            _units = reader.ReadSingle();
            int count = ReadCount(reader);
            _instances = new Dictionary<string, InstanceDefinition>(count);
            for (int i = 0; i < count; ++i)
            {
                // Each entry's name is read before its body, matching BinarySave. A repeated name
                // makes Dictionary.Add throw ArgumentException.
                _instances.Add(reader.ReadText(), new InstanceDefinition(reader));
            }
            count = ReadCount(reader);
            _objects = new Dictionary<string, ObjectDefinition>(count);
            for (int i = 0; i < count; ++i)
            {
                _objects.Add(reader.ReadText(), new ObjectDefinition(reader));
            }
        }

        // Each entry starts with at least a 4 byte name length, so the count cannot exceed the remaining bytes / 4.
        private static int ReadCount(BinaryReader reader)
        {
            // With 40 bytes left, any count above 10 is rejected.
            int count = reader.ReadInt32();
            var stream = reader.BaseStream;
            if (count < 0 || (stream.CanSeek && count > (stream.Length - stream.Position) / 4))
            {
                throw new InvalidDataException("Invalid entry count: " + count);
            }
            return count;
        }        
    }
}
