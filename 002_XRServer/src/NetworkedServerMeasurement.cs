/*
 * Keeps the server's copy of the measurement annotations shared in a session, so they can be sent
 * as one block of state. Updates arrive through PerformIntStringVector3StructArrayAction. It adds,
 * replaces or deletes one entry in one of four dictionaries, chosen by the action id and keyed by
 * the integer in its value argument. GetState walks the four dictionaries in a fixed order and
 * writes every entry as a tagged binary record. ClearState empties all four. The numbers of
 * MeasurementType both pick the dictionary on input and tag each record on output.
 */
using System;
using System.Collections.Generic;
using System.IO;

using XRServer;

public class NetworkedServerMeasurement : XRServer.BaseNetworkedBehaviour
{
    /// <summary>
    /// Point-to-point measurements. Each entry holds the whole array the client sent, and the first
    /// two elements decide whether the entry still exists.
    /// </summary>
    private readonly Dictionary<int, XRServer.StringVector3Struct[]> _pointToPoint = new Dictionary<int, XRServer.StringVector3Struct[]>();
    /// <summary>
    /// Point-to-floor measurements keep only the first element of the array sent, so each key has
    /// one label and one vector.
    /// </summary>
    private readonly Dictionary<int, XRServer.StringVector3Struct> _pointToFloor = new Dictionary<int, XRServer.StringVector3Struct>();
    private readonly Dictionary<int, XRServer.StringVector3Struct[]> _offset = new Dictionary<int, XRServer.StringVector3Struct[]>();
    private readonly Dictionary<int, XRServer.StringVector3Struct> _position = new Dictionary<int, XRServer.StringVector3Struct>();

    /// <summary>
    /// These values are the contract in both directions: they are cast from actionId on input and
    /// written as the leading tag byte of each record in GetState.
    /// </summary>
    private enum MeasurementType
    {
        None = 0,
        PointToPoint = 1,
        Offset = 2,
        Floor = 3,
        Position = 4
    }

    public override void ClearState()
    {
        _pointToPoint.Clear();
        _pointToFloor.Clear();
        _offset.Clear();
        _position.Clear();
    }

    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("LayoutServerExperience:GetState() [p2p={0}, off={1}, p2f={2}, pos={3}]", 
                _pointToPoint.Count, _offset.Count, _pointToFloor.Count, _position.Count);
        }

        byte[] data = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                // Send point to point measurements
                foreach (KeyValuePair<int, XRServer.StringVector3Struct[]> keyValuePair in _pointToPoint)
                {
                    // Each record is a tag byte, then the key as a two-byte short, then for each
                    // element a length-prefixed string and three four-byte floats. No element
                    // count is written, so the tag alone has to tell a reader how many elements
                    // follow.
                    binaryWriter.Write((byte)MeasurementType.PointToPoint);
                    // The int key is narrowed to a short, so only keys from -32768 to 32767 come
                    // back out unchanged.
                    binaryWriter.Write((short)keyValuePair.Key);
                    foreach (XRServer.StringVector3Struct currString in keyValuePair.Value)
                    {
                        binaryWriter.Write(currString.StringValue);
                        binaryWriter.Write(currString.VectorValue.x);
                        binaryWriter.Write(currString.VectorValue.y);
                        binaryWriter.Write(currString.VectorValue.z);
                    }
                }
                // Send offset measurements
                foreach (KeyValuePair<int, XRServer.StringVector3Struct[]> keyValuePair in _offset)
                {
                    binaryWriter.Write((byte)MeasurementType.Offset);
                    binaryWriter.Write((short)keyValuePair.Key);
                    foreach (XRServer.StringVector3Struct currString in keyValuePair.Value)
                    {
                        binaryWriter.Write(currString.StringValue);
                        binaryWriter.Write(currString.VectorValue.x);
                        binaryWriter.Write(currString.VectorValue.y);
                        binaryWriter.Write(currString.VectorValue.z);
                    }
                }
                // Send point to floor measurements
                foreach (KeyValuePair<int, XRServer.StringVector3Struct> keyValuePair in _pointToFloor)
                {
                    // Floor and position records carry exactly one element: a tag, a short key,
                    // one string and three floats.
                    XRServer.StringVector3Struct currString = keyValuePair.Value;
                    binaryWriter.Write((byte)MeasurementType.Floor);
                    binaryWriter.Write((short)keyValuePair.Key);
                    binaryWriter.Write(currString.StringValue);
                    binaryWriter.Write(currString.VectorValue.x);
                    binaryWriter.Write(currString.VectorValue.y);
                    binaryWriter.Write(currString.VectorValue.z);
                }
                // Send positions
                foreach (KeyValuePair<int, XRServer.StringVector3Struct> keyValuePair in _position)
                {
                    XRServer.StringVector3Struct currString = keyValuePair.Value;
                    binaryWriter.Write((byte)MeasurementType.Position);
                    binaryWriter.Write((short)keyValuePair.Key);
                    binaryWriter.Write(currString.StringValue);
                    binaryWriter.Write(currString.VectorValue.x);
                    binaryWriter.Write(currString.VectorValue.y);
                    binaryWriter.Write(currString.VectorValue.z);
                }
                // Flush pushes buffered bytes into the MemoryStream before ToArray copies them.
                // With all four dictionaries empty, the result is a zero-length array, not null.
                binaryWriter.Flush();
                data = memoryStream.ToArray();
            }
        }

        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("LayoutServerExperience:GetState() -> {0}", (data != null) ? data.Length.ToString() : "null");
        }

        return data;
    }

    /// <summary>
    /// x is not read; value is the key and actionId the MeasurementType. An all-zero vector marks a
    /// deletion. For example, actionId 1 with value 5 and both of the first two vectors at zero
    /// removes key 5 if it is present and otherwise does nothing. Any nonzero vector there adds or
    /// replaces key 5 instead. Ids outside the four known types match no case and change nothing.
    /// </summary>
    public override void PerformIntStringVector3StructArrayAction(int x, int actionId, int value, XRServer.StringVector3Struct[] structs)
    {
        MeasurementType measureActionType = (MeasurementType)actionId;
        switch (measureActionType)
        {
            case MeasurementType.PointToPoint:
                {
                    // A point-to-point entry counts as empty only when both of its first two
                    // elements are zero, so structs needs at least two elements here. One nonzero
                    // end is enough to keep the entry.
                    bool bStructsEmpty = (structs[0].VectorValue == UnityEngine.Vector3.zero && structs[1].VectorValue == UnityEngine.Vector3.zero);
                    if (_pointToPoint.ContainsKey(value))
                    {
                        if (bStructsEmpty)
                        {
                            _pointToPoint.Remove(value);
                        }
                        else
                        {
                            _pointToPoint[value] = structs;
                        }
                    }
                    else if (!bStructsEmpty)
                    {
                        // Only non-empty data creates a new key, so a deletion sent for an unknown
                        // key leaves the dictionary untouched.
                        _pointToPoint.Add(value, structs);
                    }
                }
                break;

            case MeasurementType.Offset:
                {
                    bool bStructsEmpty = (structs[0].VectorValue == UnityEngine.Vector3.zero && structs[1].VectorValue == UnityEngine.Vector3.zero);
                    if (_offset.ContainsKey(value))
                    {
                        if (bStructsEmpty)
                        {
                            _offset.Remove(value);
                        }
                        else
                        {
                            _offset[value] = structs;
                        }
                    }
                    else if (!bStructsEmpty)
                    {
                        _offset.Add(value, structs);
                    }
                }
                break;

            case MeasurementType.Floor:
                {
                    // Floor and position entries are judged by the first element alone, and only
                    // that element is stored; any further elements are ignored.
                    bool bStructsEmpty = (structs[0].VectorValue == UnityEngine.Vector3.zero);
                    if (_pointToFloor.ContainsKey(value))
                    {
                        if (bStructsEmpty)
                        {
                            _pointToFloor.Remove(value);
                        }
                        else
                        {
                            _pointToFloor[value] = structs[0];
                        }
                    }
                    else if (!bStructsEmpty)
                    {
                        _pointToFloor.Add(value, structs[0]);
                    }
                }
                break;

            case MeasurementType.Position:
                {
                    bool bStructsEmpty = (structs[0].VectorValue == UnityEngine.Vector3.zero);
                    if (_position.ContainsKey(value))
                    {
                        if (bStructsEmpty)
                        {
                            _position.Remove(value);
                        }
                        else
                        {
                            _position[value] = structs[0];
                        }
                    }
                    else if (!bStructsEmpty)
                    {
                        _position.Add(value, structs[0]);
                    }
                }
                break;
        }
    }
}
