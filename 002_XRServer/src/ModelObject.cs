using System;
using System.IO;
using UnityEngine;
using Extensions;

public static class VertPropsHelpers
{
    /// <summary> Flags that are binary defined in V1 files, the default flags for V1 </summary>
    public static VertProps AllBinaryV1Flags = VertProps.HasCoords | VertProps.HasNorms | VertProps.HasFaces;
    /// <summary> Flags that are binary defined in V2 files, the default flags for V2 </summary>
    public static VertProps AllBinaryV2Flags = AllBinaryV1Flags | VertProps.HasUVs;
    /// <summary> Flags that are binary defined in V3 files, the default flags for V3 </summary>
    public static VertProps AllBinaryV3Flags = AllBinaryV2Flags | VertProps.HasRGBA;
}

/// <summary>
/// A part of a model; essentially a mesh with an explicit material
/// </summary>
public class ModelObject
{
    #region Member Variables
    private readonly string _name;
    private readonly string _material;
    private readonly Vector3[] _vertices;
    private readonly Vector3[] _normals;
    private readonly Vector2[] _textures;
    private readonly Color32[] _vertexColours;
    private readonly int[] _faces;
    #endregion Member Variables

    #region Constructors
    /// <summary>
    /// Constructs a Model object from a BinaryReader stream
    /// </summary>
    /// <param name="reader">The stream containing model data</param>
    /// <param name="version">The version of the OBJ format to use to interpret the contents of the reader</param>
    public ModelObject(BinaryReader reader, byte version)
    {
        // Versions 1 and 2 have fixed layouts; from version 3 the flags word in the stream decides
        // which arrays follow.
        var props = VertPropsHelpers.AllBinaryV1Flags;
        if (version >= 2) props = VertPropsHelpers.AllBinaryV2Flags;
        if (version >= 3) props = (VertProps)reader.ReadUInt32();
        // Name and material come before all arrays, and the arrays must be read in this exact
        // order: coordinates, normals, UVs, colours, faces.
        _name = reader.ReadText();
        _material = reader.ReadText();
        int count;
        if (props.HasFlag(VertProps.HasCoords))
        {
            // 12 is three floats of 4 bytes each per vertex; for example 1000 vertices need 12000
            // bytes left in the stream.
            count = ReadCount(reader, 12);
            _vertices = new Vector3[count];
            for (var i = 0; i < count; i++)
                _vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        if (props.HasFlag(VertProps.HasNorms))
        {
            count = ReadCount(reader, 12);
            _normals = new Vector3[count];
            for (var i = 0; i < count; i++)
                _normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        if (props.HasFlag(VertProps.HasUVs))
        {
            count = ReadCount(reader, 8);
            _textures = new Vector2[count];
            for (var i = 0; i < count; i++)
                _textures[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }

        if (props.HasFlag(VertProps.HasRGBA))
        {
            // Colours are stored as four floats (16 bytes) and converted from Color to Color32,
            // which clamps each channel to 0..255.
            var count1 = ReadCount(reader, 16);
            _vertexColours = new Color32[count1];
            for (var index = 0; index < count1; ++index)
                _vertexColours[index] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle());
        }

        // Without faces the method returns early and _faces stays null, which HasFaces reports as
        // false.
        if (!props.HasFlag(VertProps.HasFaces))
            return;
        count = ReadCount(reader, 4);
        _faces = new int[count];
        for (var i = 0; i < count; ++i)
            _faces[i] = reader.ReadInt32();
    }

    private static int ReadCount(BinaryReader reader, int elementSize)
    {
        var count = reader.ReadInt32();
        if (count < 0)
            throw new InvalidDataException("Negative element count in model data");
        var stream = reader.BaseStream;
        // The product is widened to long so a large count times the element size cannot overflow
        // int and slip past the check.
        if (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position)
            throw new InvalidDataException("Element count exceeds remaining model data");
        return count;
    }
    #endregion Constructors

    #region Properties
    /// <summary>
    /// The name of this object
    /// </summary>
    public string Name { get { return _name; } }
    /// <summary>
    /// Does this object have vertex face decomposition
    /// </summary>
    public bool HasFaces { get { return _faces != null && _faces.Length > 0; } }
    /// <summary>
    /// Array of vertices for this object
    /// </summary>
    public Vector3[] VertexArray { get { return _vertices; } }
    /// <summary>
    /// Array of normals for this object
    /// </summary>
    public Vector3[] NormalsArray { get { return _normals; } }
    /// <summary>
    /// Array of faces for this object
    /// </summary>
    public int[] FaceArray { get { return _faces; } }
    /// <summary>
    /// The name of the material assigned to this ModelObject in the MaterialLibrary
    /// </summary>
    public string Material { get { return _material; } }
    #endregion Properties
}
