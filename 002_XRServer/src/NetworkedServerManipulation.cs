/*
 * Tracks a single manipulation box for the session: the item it targets, whether that item is a
 * grouped model, its transform vectors and a position for each sectioning plane id.
 * PerformIntBoolAction opens the box, the vector overloads update it, and PerformBoolAction closes
 * it and resets everything. GetState serialises the box so it can be replayed to clients.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;



public class NetworkedServerManipulation : XRServer.BaseNetworkedBehaviour
{
    /// <summary>
    /// Written first by GetState. When it is false, nothing else is written.
    /// </summary>
    bool _manipulatioBoxActive = false;
    int _index = 0;
    bool _groupedModelSelected = false;
    private Vector3[] _transformVectors;
    readonly Dictionary<int, Vector3> _sectioningPlanePositions = new Dictionary<int, Vector3>();


    public override void ClearState()
    {
        _manipulatioBoxActive = false;
        _groupedModelSelected = false;
        _index = 0;
        _sectioningPlanePositions.Clear();
        _transformVectors = null;
    }
    /// <summary>
    /// Layout: bool active, then, only if active, bool grouped, short index, a short vector count
    /// with three floats per vector, and a short plane count with a short id and three floats per
    /// plane. An inactive box produces a one-byte state.
    /// </summary>
    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose)
            System.Console.WriteLine("NetworkedServerManipulation:GetState()");
        byte[] state = null;

        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(ms)) 
        {
            writer.Write(_manipulatioBoxActive);
            if (_manipulatioBoxActive)
            {
                writer.Write(_groupedModelSelected);
                writer.Write((short)_index);

                if (_transformVectors == null)
                    writer.Write((short)0);
                else
                {
                    writer.Write((short)_transformVectors.Length);
                    for (int i = 0; i < _transformVectors.Length; ++i)
                    {
                        writer.Write(_transformVectors[i].x);
                        writer.Write(_transformVectors[i].y);
                        writer.Write(_transformVectors[i].z);
                    }
                }

                writer.Write((short)_sectioningPlanePositions.Count);
                foreach(var kvp in _sectioningPlanePositions)
                {
                    writer.Write((short)kvp.Key);
                    writer.Write(kvp.Value.x);
                    writer.Write(kvp.Value.y);
                    writer.Write(kvp.Value.z);
                }
            }

            writer.Flush();
            state = ms.ToArray();
            
        }
        if (MainNS.Instance.IsVerbose)
            System.Console.WriteLine("NetworkedServerManipulation:GetState() -> {0}", state == null ? "null" : state.Length.ToString());
        return state;
    }
         
	//All implement the function from Net, and call it
	public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        // The bool value and action id are ignored. Any bool action closes the box and resets
        // every field, exactly as ClearState does.
        _manipulatioBoxActive = false;
        _index = 0;
        _groupedModelSelected = false;
        _sectioningPlanePositions.Clear();
        _transformVectors = null;
    }

    public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
    {
        // Selecting a target discards the plane positions from the previous selection but keeps
        // _transformVectors until new vectors arrive.
        _sectioningPlanePositions.Clear();
        _manipulatioBoxActive = true;
        _index = iValue;
        _groupedModelSelected = bValue;
    }

    public override void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
    {
        // The array is reused when the length matches and reallocated otherwise. Elements are
        // copied, so later changes to the caller's array are not seen.
        if (_transformVectors == null || _transformVectors.Length != vectors.Length)
            _transformVectors = new Vector3[vectors.Length];

        for (int i = 0; i < vectors.Length; ++i)
        {
            _transformVectors[i] = vectors[i];
        }
    }


    public override void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
    {
        // The action id is ignored. Positions are upserted by plane id even while the box is
        // inactive, but GetState writes them only when it is active.
        if (_sectioningPlanePositions.ContainsKey(value))
            _sectioningPlanePositions[value] = vectorValue;
        else
            _sectioningPlanePositions.Add(value, vectorValue);
    }
}
