/*
 * Reads one material record from a binary model stream. The record is a flags byte followed by
 * only the fields whose bits are set, in a fixed order. In version 2 and later a list of embedded
 * map files follows, each with a type, a file name and raw bytes. A missing diffuse colour
 * defaults to white, while other missing colours and shininess keep their default values. The Has
 * properties report the flags byte as read, and the map-file lookups search the stored list by
 * type string and return the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

/// <summary>
/// Material properties of an object.
/// </summary>
public class MaterialDefinition
{
    /// <summary>
    /// The constructor reads fields in the order of these bits, so checks must stay in this order
    /// or every later field in the stream is misaligned.
    /// </summary>
    [Flags]
    private enum Properties : byte
    {
        None        = 0x00,
        HasDiffuse  = 0x01,
        HasAlpha    = 0x02,
        HasSpecular = 0x04,
        HasEmission = 0x08,
        HasAmbient  = 0x10,
        HasShininess = 0x20,
        HasMapFiles = 0x40 // v2
    }

    private readonly Properties _properties;

    private readonly Color _colour;
    private readonly Color _ambient;
    private readonly Color _emissive;
    private readonly Color _specular;
    private readonly float _shininess;
    private readonly List<MapFile> _mapFiles;

    private bool _alphaTextureMapPresent;
    private bool _emissionTextureMapPresent;

    public MaterialDefinition(BinaryReader reader, Byte version)
    {
        _properties = (Properties)reader.ReadByte();

        if ((_properties & Properties.HasDiffuse) == Properties.HasDiffuse)
        {
            _colour = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        else
        {
            _colour = Color.white;
        }
        if ((_properties & Properties.HasAlpha) == Properties.HasAlpha)
        {
            // Alpha is clamped to at least 0.1, so a stored 0 comes out as 0.1; without the bit,
            // alpha stays 1 from white or from the three-component Color.
            _colour.a = reader.ReadSingle();
            if (_colour.a < 0.1f)
            {
                _colour.a = 0.1f;
            }
        }
        if ((_properties & Properties.HasSpecular) == Properties.HasSpecular)
        {
            // The colour is scaled by a 16-bit integer read after it, divided by 1000: a stored
            // 500 halves it and 1000 keeps it. Unity's Color multiplication scales alpha too, so
            // alpha becomes the same factor.
            _specular = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * (reader.ReadInt16() / 1000.0f);
        }
        if ((_properties & Properties.HasEmission) == Properties.HasEmission)
        {
            _emissive = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        if ((_properties & Properties.HasAmbient) == Properties.HasAmbient)
        {
            _ambient = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        if ((_properties & Properties.HasShininess) == Properties.HasShininess)
        {
            _shininess = reader.ReadSingle();
        }

        // Below version 2 the map-file bit is ignored even if set, and _mapFiles then stays null.
        // HasMapFileType checks for that, so call it before GetMapFileTypeName or
        // GetMapFileTypeBytes.
        if (version >= 2 && (_properties & Properties.HasMapFiles) == Properties.HasMapFiles)
        {
            // The count is a single byte, so a material holds at most 255 map files.
            byte nMapFiles = reader.ReadByte();
            _mapFiles = new List<MapFile>(nMapFiles);
            for (byte i = 0; i < nMapFiles; i++ )
            {
                string type = reader.ReadText();
                string fileName = reader.ReadText();
                long nBytes = reader.ReadInt64();
                // Bounds the 64-bit length before allocating: a negative length, or on a seekable
                // stream one longer than the bytes left, throws EndOfStreamException.
                CheckRemaining(reader, nBytes);
                byte[] bytes = new byte[nBytes];
                for (int j = 0; j < nBytes; j++)
                {
                    bytes[j] = reader.ReadByte();
                }
                MapFile mapFile = new MapFile(type, fileName, bytes);
                // Type strings match exactly and case-sensitively. A TextureSpecularExponent map
                // also sets the emissive colour to white, replacing any emission colour read
                // earlier.
                if (type == "TextureAlpha")
                {
                    _alphaTextureMapPresent = true;
                }
                if (type == "TextureSpecularExponent")
                {
                    _emissionTextureMapPresent = true;
                    _emissive = Color.white;
                }
                _mapFiles.Add(mapFile);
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

    /// <summary>
    /// Get the ambient colour of the material.
    /// </summary>
    public Color Ambient { get { return _ambient; } }

    /// <summary>
    /// Get the diffuse colour of the material.
    /// </summary>
    public Color Diffuse { get { return _colour; } }

    /// <summary>
    /// Get the emisive colour of the material.
    /// </summary>
    public Color Emissive { get { return _emissive; } }

    /// <summary>
    /// Get the specular colour of the material.
    /// </summary>
    public Color Specular { get { return _specular; } }

    /// <summary>
    /// Get the shininess of the material.
    /// </summary>
    public float Shininess { get { return _shininess; } }


    /// <summary>
    /// Gets whether the material has an alpha (transparency) value.
    /// </summary>
    public bool HasAlpha { get { return (_properties & Properties.HasAlpha) == Properties.HasAlpha; } }

    /// <summary>
    /// Gets whether the material has an ambient colour value.
    /// </summary>
    public bool HasAmbient { get { return (_properties & Properties.HasAmbient) == Properties.HasAmbient; } }

    /// <summary>
    /// Gets whether the material has an emissive colour value.
    /// </summary>
    public bool HasEmisive { get { return (_properties & Properties.HasEmission) == Properties.HasEmission; } }

    /// <summary>
    /// Gets whether the material has a specular colour value.
    /// </summary>
    public bool HasSpecular { get { return (_properties & Properties.HasSpecular) == Properties.HasSpecular; } }

    /// <summary>
    /// Gets whether the material has a shininess value.
    /// </summary>
    public bool HasShininess { get { return (_properties & Properties.HasShininess) == Properties.HasShininess; } }

    /// <summary>
    /// Gets whether the material has map files
    /// </summary>
    public bool HasMapFiles
    {
        get
        {
            return (_properties & Properties.HasMapFiles) == Properties.HasMapFiles;
        }
    }

    public bool HasMapFileType(string type)
    {
        // Duplicate types are all kept in the list, but the getters below return only the first
        // match.
        return HasMapFiles && _mapFiles != null && _mapFiles.Where(a => a.Type == type).Any();
    }

    public string GetMapFileTypeName(string type)
    {
        // Returns null when no map of that type exists.
        return _mapFiles.Where(a => a.Type == type).Select(a => a.Filename).FirstOrDefault();
    }

    public byte[] GetMapFileTypeBytes(string type)
    {
        return _mapFiles.Where(a => a.Type == type).Select(a => a.Bytes).FirstOrDefault();
    }
}

public class MapFile
{
    public string Type { get; set; }
    public string Filename { get; set; }
    public byte[] Bytes { get; set; }
    public MapFile(string type, string filename, byte[] bytes)
    {
        Type = type;
        Filename = filename;
        Bytes = bytes;
    }
}
