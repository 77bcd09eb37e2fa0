/*
 * Holds one placement of a named object (position, uniform scale, per-axis scales and an optional
 * pair of axis vectors) and stores it in a compact binary form. BinarySave writes the name, then a
 * flag byte marking which values differ from their defaults, and then only those values. The
 * BinaryReader constructor reads the same layout and uses the defaults for any flag that is clear.
 * The optional blocks (axes, position, scale, scales) must stay in the same order in both methods.
 */
using System;
using System.IO;
using CalraTor;
using UnityEngine;

namespace ValneLia
{
    public class InstanceDefinition
    {
        /// <summary>
        /// Flag set telling which optional values are present. HasTransform is set by SetTransform;
        /// the other flags are added during BinarySave.
        /// </summary>
        private Properties _properties;

        /// <summary>
        /// Axis pair from SetTransform. It is only meaningful, and only serialized, when
        /// HasTransform is set.
        /// </summary>
        private Vector3 _y;
        private Vector3 _z;

        public InstanceDefinition(string objectName)
        {
            ObjectName = objectName;
            Position = Vector3.zero;
            // Scale 1 and the zero vectors are the defaults that BinarySave leaves out of the
            // stream.
            Scale = 1;
            Scales = Vector3.zero;
        }

        public string ObjectName { get; private set; }

        public Vector3 Position { get; set; }

        public float Scale { get; set; }

        public Vector3 Scales { get; set; }

        public void SetTransform(Vector3 y, Vector3 z)
        {
            // Axes equal to up and forward are the identity orientation, so they are not recorded
            // and cost no bytes; any other pair marks the instance as transformed.
            if (!y.Equals(Vector3.up) || !z.Equals(Vector3.forward))
            {
                _properties |= Properties.HasTransform;
                _y = y;
                _z = z;
            }
        }

        #region Binary Reader/Writer

        public void BinarySave(BinaryWriter writer)
        {
            writer.WriteText(ObjectName);
            if (!Position.Equals(Vector3.zero))
            {
                _properties |= Properties.HasPosition;
            }
            if (Scale != 1)
            {
                _properties |= Properties.HasScale;
            }
            if (!Scales.Equals(Vector3.zero))
            {
                _properties |= Properties.HasScales;
            }
            // Example: Scale 2 with everything else at its default gives flag byte 2 followed by
            // the single float 2.
            writer.Write((byte)_properties);

            if (_properties.HasFlag(Properties.HasTransform))
            {
                writer.Write(_y.x);
                writer.Write(_y.y);
                writer.Write(_y.z);
                writer.Write(_z.x);
                writer.Write(_z.y);
                writer.Write(_z.z);
            }
            if (_properties.HasFlag(Properties.HasPosition))
            {
                writer.Write(Position.x);
                writer.Write(Position.y);
                writer.Write(Position.z);
            }
            if (_properties.HasFlag(Properties.HasScale))
            {
                writer.Write(Scale);
            }
            if (_properties.HasFlag(Properties.HasScales))
            {
                writer.Write(Scales.x);
                writer.Write(Scales.y);
                writer.Write(Scales.z);
            }
        }

        /// <summary>
        /// Fields must be read in exactly the order BinarySave wrote them. Absent values get the
        /// same defaults as the name constructor.
        /// </summary>
        public InstanceDefinition(BinaryReader reader)
        {
            ObjectName = reader.ReadText();

            _properties = (Properties)reader.ReadByte();

            if (_properties.HasFlag(Properties.HasTransform))
            {
                _y = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                _z = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            if (_properties.HasFlag(Properties.HasPosition))
            {
                Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            else
            {
                Position = Vector3.zero;
            }
            
            if (_properties.HasFlag(Properties.HasScale))
            {
                Scale = reader.ReadSingle();
            }
            else
            {
                Scale = 1;
            }
            
            if (_properties.HasFlag(Properties.HasScales))
            {
                Scales = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            else
            {
                Scales = Vector3.zero;
            }
        }

        /// <summary>
        /// The flags are written as one byte, so the enum must stay within eight bits.
        /// </summary>
        [Flags]
        private enum Properties
        {
            None = 0,
            HasPosition = 1,
            HasScale = 2,
            HasTransform = 4,
            HasScales = 8
        }

        #endregion
    }
}
