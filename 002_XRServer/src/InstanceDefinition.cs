using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A specialised mesh (part name) with properties.
/// </summary>
public class InstanceDefinition
{
    /// <summary>
    /// Flag byte deciding which optional fields follow; fields are read in order rotation,
    /// position, scale.
    /// </summary>
    [Flags]
    private enum Properties : byte
    {
        None         = 0x00,
        HasPosition  = 0x01,
        HasScale     = 0x02,
        HasTransform = 0x04,
        HasScales    = 0x08
    }

    private readonly String _name;
    private readonly Quaternion _transform;
    private readonly Vector3 _position;
    private readonly Vector3 _scale;

    public InstanceDefinition(BinaryReader reader)
    {
        _name = reader.ReadText();
        Properties props = (Properties)reader.ReadByte();

        if ((props & Properties.HasTransform) == Properties.HasTransform)
        {
            Vector3 up = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            Vector3 forward = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // The stored up and forward vectors are turned into a rotation; a zero forward vector
            // gives identity.
            _transform = Quaternion.LookRotation(forward, up);
        }
        else
        {
            _transform = Quaternion.identity;
        }

        if ((props & Properties.HasPosition) == Properties.HasPosition)
        {
            _position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        else
        {
            _position = Vector3.zero;
        }

        // Per-axis scale takes precedence over uniform scale when both bits are set.
        if ((props & Properties.HasScales) == Properties.HasScales)
        {
            _scale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        else if ((props & Properties.HasScale) == Properties.HasScale)
        {
            float scale = reader.ReadSingle();
            _scale = new Vector3(scale, scale, scale);
        }
        else
        {
            _scale = new Vector3(1, 1, 1);
        }
    }

    /// <summary>
    /// Get the name of the Object describing this instance.
    /// </summary>
    public string ObjectName { get { return _name; } }

    /// <summary>
    /// Get the base transform of this instance.
    /// </summary>
    public Quaternion Transform { get { return _transform; } }

    /// <summary>
    /// Get the position of this instance.
    /// </summary>
    public Vector3 Position { get { return _position; } }

    /// <summary>
    /// Get the scale of this instance.
    /// </summary>
    public Vector3 Scale { get { return _scale; } }
}
