/*
 * Holds the lighting colours and factors of one material and stores them compactly. BinarySave
 * sets one header flag for each value that differs from the constructor's defaults, writes the
 * header byte, then writes only the flagged values. The BinaryReader constructor first applies the
 * defaults through this() and overwrites only what the header marks. The values are written in the
 * order diffuse, alpha, specular with exponent, emissive, ambient, shininess; this differs from
 * the bit order, and reader and writer must keep the same sequence.
 */
using System;
using System.IO;
using UnityEngine;

namespace ValneLia
{
    public class MaterialDefinition
    {
        public MaterialDefinition()
        {
            Diffuse = Color.white;
            Alpha = 1;
            Ambient = Color.black;
            Specular = Color.black;
            Emissive = Color.black;
            // -1 marks the exponent and the shininess as unset, so BinarySave leaves them out.
            SpecularExponent = -1;
            Shininess = -1;
        }

        public Color Ambient { get; set; }
        public Color Diffuse { get; set; }
        public Color Emissive { get; set; }
        public Color Specular { get; set; }
        public float Alpha { get; set; }
        public short SpecularExponent { get; set; }
        public float Shininess { get; set; }

        #region Binary Reader/Writer

        public void BinarySave(BinaryWriter writer)
        {
            Properties headerData = Properties.None;
            if (Diffuse != Color.white)
            {
                headerData |= Properties.HasDiffuse;
            }
            if (Alpha != 1)
            {
                headerData |= Properties.HasAlpha;
            }
            if (Shininess >= 0)
            {
                headerData |= Properties.HasShininess;
            }
            // A specular colour with no exponent gets 1000. This assignment changes the object
            // itself, not just the output.
            if (SpecularExponent == -1 && Specular != Color.black)
            {
                SpecularExponent = 1000;
            }
            // An exponent of zero or below drops the whole specular block, colour included, so the
            // reader then gets black specular.
            if (SpecularExponent > 0)
            {
                headerData |= Properties.HasSpecular;
            }
            if (Ambient != Color.black)
            {
                headerData |= Properties.HasAmbient;
            }
            if (Emissive != Color.black)
            {
                headerData |= Properties.HasEmissive;
            }

            writer.Write((byte)headerData);

            if (headerData.HasFlag(Properties.HasDiffuse))
            {
                // Only RGB is written. The reader builds colours with alpha 1, and opacity travels
                // separately as Alpha.
                writer.Write(Diffuse.r);
                writer.Write(Diffuse.g);
                writer.Write(Diffuse.b);
            }
            if (headerData.HasFlag(Properties.HasAlpha))
            {
                writer.Write(Alpha);
            }
            if (headerData.HasFlag(Properties.HasSpecular))
            {
                writer.Write(Specular.r);
                writer.Write(Specular.g);
                writer.Write(Specular.b);
                writer.Write(SpecularExponent);
            }
            if (headerData.HasFlag(Properties.HasEmissive))
            {
                writer.Write(Emissive.r);
                writer.Write(Emissive.g);
                writer.Write(Emissive.b);
            }
            if (headerData.HasFlag(Properties.HasAmbient))
            {
                writer.Write(Ambient.r);
                writer.Write(Ambient.g);
                writer.Write(Ambient.b);
            }
            if (headerData.HasFlag(Properties.HasShininess))
            {
                writer.Write(Shininess);
            }
        }

        /// <summary>
        /// Chaining to the default constructor is what gives absent values their defaults.
        /// </summary>
        public MaterialDefinition(BinaryReader reader)
            : this()
        {
            Properties headerData = (Properties)reader.ReadByte();

            if (headerData.HasFlag(Properties.HasDiffuse))
            {
                Diffuse = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (headerData.HasFlag(Properties.HasAlpha))
            {
                Alpha = reader.ReadSingle();
            }
            if (headerData.HasFlag(Properties.HasSpecular))
            {
                Specular = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // Read as Int16 to match the short written by BinarySave.
                SpecularExponent = reader.ReadInt16();
            }
            if (headerData.HasFlag(Properties.HasEmissive))
            {
                Emissive = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (headerData.HasFlag(Properties.HasAmbient))
            {
                Ambient = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            if (headerData.HasFlag(Properties.HasShininess))
            {
                Shininess = reader.ReadSingle();
            }
        }

        [Flags]
        private enum Properties
        {
            None = 0,
            HasDiffuse = 1,
            HasAlpha = 2,
            HasSpecular = 4,
            HasEmissive = 8,
            HasAmbient = 16,
            HasShininess = 32
        }
        #endregion

    }
}
