/*
 * Reassembles a waypoints XML string that arrives in numbered segments, and returns the joined
 * string as state. Segment 0 allocates a slot array for the announced total, later segments fill
 * their slots, and GetState concatenates whichever slots are filled.
 */
using System;
using System.IO;
using System.Text;

using UnityEngine;

using XRServer;

public class NetworkedServerWaypoints : XRServer.BaseNetworkedBehaviour
{
    string[] _waypointStateStringSegments;

    /// <summary>
    /// Returns empty when nothing has been received. Unfilled slots are null, and
    /// StringBuilder.Append adds nothing for them.
    /// </summary>
    private string GetWaypointsXMLStateString()
    {
        if (_waypointStateStringSegments == null)
        {
            return string.Empty;
        }

        StringBuilder stateStringBuilder = new StringBuilder();
        for (int idx = 0; idx < _waypointStateStringSegments.Length; idx++)
        {
            stateStringBuilder.Append(_waypointStateStringSegments[idx]);
        }
        return stateStringBuilder.ToString();
    }

    public override void ClearState()
    {
        _waypointStateStringSegments = null;
    }

    public override byte[] GetState()
    {
        string waypointsXMLString = GetWaypointsXMLStateString();
        
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("WaypointsServerExperience:GetState() [waypoints XML string length = {0}]", waypointsXMLString.Length);
        }

        byte[] data = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                // A single length-prefixed string, so with no waypoints the state is just a
                // one-byte length of zero.
                binaryWriter.Write(waypointsXMLString);
                binaryWriter.Flush();
                data = memoryStream.ToArray();
            }
        }

        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("WaypointsServerExperience:GetState() -> {0}", (data != null) ? data.Length.ToString() : "null");
        }

        return data;
    }

    /// <summary>
    /// x is not read; the action-id slot carries the total and the value slot the index. For a
    /// total of 3, segment 0 creates three slots, and segments 1 and 2 are kept only while the
    /// announced total still reads 3. A mismatched total or an out-of-range index is dropped.
    /// </summary>
    public override void PerformIntStringAction(int x, int totalSegments, int segmentIndex, string waypointsXMLString)
    {
        // Segment 0 always starts over and discards any earlier array. A non-positive total leaves
        // the old array in place.
        if (segmentIndex == 0)
        {
            if (totalSegments <= 0)
            {
                return;
            }
            _waypointStateStringSegments = new string[totalSegments];
        }
        if (_waypointStateStringSegments == null ||
            segmentIndex < 0 ||
            segmentIndex >= _waypointStateStringSegments.Length ||
            totalSegments != _waypointStateStringSegments.Length)
        {
            return;
        }
        _waypointStateStringSegments[segmentIndex] = waypointsXMLString;
    }
}
