/*
 * Describes one placement of an object: its name, a position, either a uniform Scale or per-axis
 * Scales, and optional up and forward axes for orientation. A private flags field marks which
 * optional parts are present; SetTransform and BinarySave add flags, and the BinaryReader
 * constructor restores them from the saved byte. GetTransform, get_scale and GetTransformSS turn
 * these values into System.Numerics matrices or a Unity quaternion, with GetTransform negating z
 * components.
 */
using System;
using System.IO;
using CalraTor;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using NumericsVector3 = System.Numerics.Vector3;
using NumericsQuaternion = System.Numerics.Quaternion;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace ValneLia
{
    public class InstanceDefinition
    {
        /// <summary>
        /// Up and forward axes, used only while the HasTransform flag is set.
        /// </summary>
        public Vector3 _y { get; set; }
        public Vector3 _z { get; set; }

        private Properties _properties;

        public InstanceDefinition(string objectName)
        {
            ObjectName = objectName;
            Position = Vector3.zero;
            Scale = 1.0f;
            // A zero Scales means per-axis scaling is unset, and get_scale falls back to the
            // uniform Scale.
            Scales = Vector3.zero;
        }

        public string ObjectName { get; private set; }

        public Vector3 Position { get; set; }

        public float Scale { get; set; }
        public Vector3 Scales { get; set; }

        public void SetTransform(Vector3 y, Vector3 z)
        {
            // An up-and-forward pair equal to Unity's defaults is treated as no rotation and
            // leaves the flag clear.
            if (!y.Equals(Vector3.up) || !z.Equals(Vector3.forward))
            {
                _properties |= Properties.HasTransform;
                _y = y;
                _z = z;
            }
        }

        public Matrix4x4 GetTransform()
        {
            Matrix4x4 m;
            if ((_properties & Properties.HasTransform) == Properties.HasTransform)
            {
                // The z components are negated before building the matrix, and the position below
                // is too.
                var z = new NumericsVector3(_z.x, _z.y, -_z.z);
                var y = new NumericsVector3(_y.x, _y.y, -_y.z);

                m = Matrix4x4.CreateLookAt(new NumericsVector3{X = 0, Y = 0, Z = 0}, z, y);
                // With the eye at the origin the view matrix has no translation, so transposing it
                // inverts the rotation.
                m = Matrix4x4.Transpose(m);
            }
            else
                m = Matrix4x4.Identity;

            // Translation goes in the fourth row, e.g. position (1,2,3) gives M41=1, M42=2,
            // M43=-3.
            m.M41 = Position.x;
            m.M42 = Position.y; 
            m.M43 = -Position.z;

            // The last column is reset to (0,0,0,1) so the result is an affine transform.
            m.M14 = 0;
            m.M24 = 0;
            m.M34 = 0;
            m.M44 = 1;            

            return m;
        }
        public Matrix4x4 get_scale()
        {
            var s = new NumericsVector3(Scales.x, Scales.y, Scales.z);
            // E.g. Scales zero and Scale 2 give diagonal (2,2,2,1).
            if (Scales == Vector3.zero)
            {
                s = Scale * NumericsVector3.One;
            }

            return  new Matrix4x4(
                s.X, 0, 0, 0,
                0, s.Y, 0, 0,
                0, 0, s.Z, 0,
                0, 0, 0, 1);
        }


        public Quaternion GetTransformSS()
        {
            if ((_properties & Properties.HasTransform) == Properties.HasTransform)
            {
                // Unlike GetTransform, this looks along the negated forward axis without mirroring
                // z.
                var q = Matrix4x4.CreateLookAt(NumericsVector3.Zero, -1 * new NumericsVector3(_z.x, _z.y, _z.z), new NumericsVector3(_y.x, _y.y, _y.z));
                q = Matrix4x4.Transpose(q);
                var x = NumericsQuaternion.CreateFromRotationMatrix( q);
                return new Quaternion {w = x.W, x = x.X, y = x.Y, z = x.Z};
            }
            else
                return Quaternion.identity;
        }

        public void BinarySave(BinaryWriter writer)
        {
            writer.WriteText(ObjectName);

            // Flags are only added here, never cleared, so a field once flagged keeps being
            // written by later saves.
            if (!Position.Equals(Vector3.zero))
                _properties |= Properties.HasPosition;

            if (Scale != 1)
                _properties |= Properties.HasScale;
            if(!Scales.Equals(Vector3.zero))
                _properties |= Properties.HasScales;

            // Layout after the name: flag byte, then transform axes, position, uniform scale and
            // per-axis scales, each only if flagged; the reader constructor follows the same
            // order.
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
                writer.Write(Scale);

            if(_properties.HasFlag(Properties.HasScales))
            {
                writer.Write(Scales.x);
                writer.Write(Scales.y);
                writer.Write(Scales.z);
            }
        }

        public InstanceDefinition(BinaryReader reader)
        {
            ObjectName = reader.ReadText();
            _properties = (Properties) reader.ReadByte();

            if (_properties.HasFlag(Properties.HasTransform))
            {
                _y = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                _z = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            // Absent fields get the same defaults as the name-only constructor.
            if (_properties.HasFlag(Properties.HasPosition))
                Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            else
                Position = Vector3.zero;

            if (_properties.HasFlag(Properties.HasScale))
                Scale = reader.ReadSingle();
            else
                Scale = 1;
            
            if (_properties.HasFlag(Properties.HasScales))
                Scales = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            else
                Scales = Vector3.zero;
        }

        [Flags]
        private enum Properties
        {
            /// <summary>
            /// Values must fit the single byte written by BinarySave.
            /// </summary>
            None = 0, HasPosition = 1 << 0, HasScale = 1 << 1, HasTransform = 1 << 2, HasScales = 1 << 3
        }
    }
}
