/*
 * Tracks which configuration URIs of each model are outlined and what colour each outline has, so
 * the state can be replayed to clients. Outline switches arrive through PerformBoolStringAction,
 * colours through PerformAnyAction, and removal of a whole model through PerformBoolAction; all
 * are keyed by the integer model reference. GetState writes all outline records first and all
 * colour records after them. A model's colour map is created when its first outline is switched
 * on, and colours are accepted only while that map exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

using XRServer;

using UnityEngine;

public class NetworkedServerProductStructure : XRServer.BaseNetworkedBehaviour
{
    /// <summary>
    /// Values are cast from actionId and written as each record's tag byte, so they must match the
    /// numbering clients use.
    /// </summary>
    private enum ProductStructureCommandType
    {
        None = 0,
        OutlineStateChange = 1,
        OutlineColour = 2,
        RemoveInstance = 3
    }

    /// <summary>
    /// Maps a model reference to the URIs outlined on it. Because this is a List, a URI switched on
    /// twice is held twice.
    /// </summary>
    Dictionary<int, List<string>> _activeOutlines
        = new Dictionary<int, List<string>>();

    /// <summary>
    /// Maps a model reference to a map from configuration URI to colour string. A model whose map
    /// is empty still accepts colour updates.
    /// </summary>
    Dictionary<int, Dictionary<string, string>> _activeOutlineColours
        = new Dictionary<int, Dictionary<string, string>>();

    public override void ClearState()
    {
        _activeOutlines.Clear();
        _activeOutlineColours.Clear();
    }

    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerProductStructure:GetState() [outlinedModels={0}, colouredModels={1}]",
                _activeOutlines.Count, _activeOutlineColours.Count);
        }

        byte[] data = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                // Send outlines
                foreach (KeyValuePair<int, List<string>> keyValuePair in _activeOutlines)
                {
                    int modelRef = keyValuePair.Key;
                    foreach (var configurationUri in keyValuePair.Value)
                    {
                        // Writes one record per outlined URI: a tag byte, the model reference as a
                        // two-byte short, and the URI as a length-prefixed string. A model with
                        // three outlined URIs yields three records that repeat the model
                        // reference.
                        binaryWriter.Write((byte)ProductStructureCommandType.OutlineStateChange);
                        binaryWriter.Write((short)modelRef);
                        binaryWriter.Write(configurationUri);
                    }
                }

                // Send colours
                foreach (KeyValuePair<int, Dictionary<string, string>> kp1 in _activeOutlineColours)
                {
                    int modelRef = kp1.Key;
                    foreach (KeyValuePair<string, string> kp2 in kp1.Value)
                    {
                        string configurationUri = kp2.Key;
                        string colour = kp2.Value;
                        // Colour records add the colour as a second length-prefixed string after
                        // the URI.
                        binaryWriter.Write((byte)ProductStructureCommandType.OutlineColour);
                        binaryWriter.Write((short)modelRef);
                        binaryWriter.Write(configurationUri);
                        binaryWriter.Write(colour);
                    }
                }

                binaryWriter.Flush();

                data = memoryStream.ToArray();
            }
        }

        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerProductStructure:GetState() -> {0}", (data != null) ? data.Length.ToString() : "null");
        }

        return data;
    }

    /// <summary>
    /// Only OutlineColour is handled: strings[0] is the URI and strings[1] the colour, and the
    /// bools, ints and vector3s arrays are not read. The URI is not checked against the outlined
    /// list, so a colour can be stored for a URI that has no outline.
    /// </summary>
    public override void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, UnityEngine.Vector3[] vector3s)
    {
        ProductStructureCommandType actionType = (ProductStructureCommandType)actionId;
        switch (actionType)
        {
            case ProductStructureCommandType.OutlineColour:
                if (_activeOutlineColours.ContainsKey(modelRef))
                {
                    string uri = strings[0];
                    string colour = strings[1];

                    if (!_activeOutlineColours[modelRef].ContainsKey(uri))
                    {
                        _activeOutlineColours[modelRef].Add(uri, colour);
                    }
                    else
                    {
                        _activeOutlineColours[modelRef][uri] = colour;
                    }
                }
                else
                {
                    // A colour sent before any outline of the model was switched on is dropped,
                    // leaving only a console line.
                    Console.WriteLine(string.Format("NetworkedServerProductStructure.PerformAnyAction() outline {0} not active", modelRef));
                }
                break;
        }
    }

    public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        ProductStructureCommandType actionType = (ProductStructureCommandType)actionId;
        switch (actionType)
        {
            // Drops both the outlines and the colours of the model. value is not read, and an
            // unknown model reference does nothing.
            case ProductStructureCommandType.RemoveInstance:
                if (_activeOutlines.ContainsKey(modelRef))
                {
                    _activeOutlines.Remove(modelRef);
                }
                if (_activeOutlineColours.ContainsKey(modelRef))
                {
                    _activeOutlineColours.Remove(modelRef);
                }
                break;
        }
    }

    public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
    {
        ProductStructureCommandType actionType = (ProductStructureCommandType)actionId;
        switch (actionType)
        {
            case ProductStructureCommandType.OutlineStateChange:
                if (bValue)
                {
                    if (!_activeOutlines.ContainsKey(modelRef))
                    {
                        _activeOutlines.Add(modelRef, new List<string>());
                        // The colour map is created only together with the model's first outline
                        // list; an existing map is kept as it is.
                        if (!_activeOutlineColours.ContainsKey(modelRef))
                        {
                            _activeOutlineColours.Add(modelRef, new Dictionary<string, string>());
                        }
                    }

                    // No duplicate check is made. Adding a URI already in the list stores a second
                    // copy, and each later switch-off removes one copy.
                    _activeOutlines[modelRef].Add(sValue);
                }
                else
                {
                    // Remove outline for this component
                    if (_activeOutlines.ContainsKey(modelRef))
                    {
                        if (_activeOutlines[modelRef].Contains(sValue))
                        {
                            _activeOutlines[modelRef].Remove(sValue);
                            // A model whose last outline is removed is dropped from the
                            // dictionary, so GetState writes nothing for it.
                            if (_activeOutlines[modelRef].Count == 0)
                            {
                                _activeOutlines.Remove(modelRef);
                            }
                        }
                    }

                    // Switching off also removes that URI's colour. The model's colour map is then
                    // dropped whenever it is empty, whether or not sValue had a colour.
                    if (_activeOutlineColours.ContainsKey(modelRef))
                    {
                        if (_activeOutlineColours[modelRef].ContainsKey(sValue))
                        {
                            _activeOutlineColours[modelRef].Remove(sValue);
                            if (_activeOutlineColours[modelRef].Count == 0)
                            {
                                _activeOutlineColours.Remove(modelRef);
                            }
                        }
                        else
                        {
                            if (_activeOutlineColours[modelRef].Count == 0)
                            {
                                _activeOutlineColours.Remove(modelRef);
                            }
                        }
                    }
                }
                break;
        }
    }
}
