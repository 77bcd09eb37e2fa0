/*
 * Records, for each model, the alternative models swapped in for it and which one is current, so
 * the swap state can be sent to clients. PerformIntStringAction registers an alternative and makes
 * it current. PerformBoolAction either clears the current choice or forgets the model entirely.
 * GetState writes one fixed-size record per registered alternative and flags the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;

using XRServer;

public class NetworkedServerSwapComponent : XRServer.BaseNetworkedBehaviour
{
    /// <summary>
    /// A value type with default field-by-field equality, which List.Contains relies on to skip
    /// duplicates: two entries match when both InstanceID and GUID match.
    /// </summary>
    struct AlternativeModelStruct
    {
        public int InstanceID;
        public Guid GUID;
    }

    /// <summary>
    /// NewConfigurationString has no case in this class; the other values are cast from actionId.
    /// </summary>
    enum SwapComponentAction
    {
        LoadAlternativeModel = 0,
        ResetModel = 1,
        RemoveModel = 2,
        NewConfigurationString = 3
    }

    // ModelRef is the ModelID of the model to replace
    // The value is the ModelID of the model to replace it with
    Dictionary<int, List<AlternativeModelStruct>> _alternativeModels
        = new Dictionary<int, List<AlternativeModelStruct>>();
    /// <summary>
    /// Maps a model reference to the InstanceID of its current alternative. No entry means no
    /// alternative is flagged active.
    /// </summary>
    Dictionary<int, int> _currentAlternativeModels
        = new Dictionary<int, int>();

    public override void ClearState()
    {
        _alternativeModels.Clear();
        _currentAlternativeModels.Clear();
    }

    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerSwapComponent:GetState()");
        }

        byte[] data = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                foreach (KeyValuePair<int, List<AlternativeModelStruct>> keyValuePair in _alternativeModels)
                {
                    for (int idx = 0; idx < keyValuePair.Value.Count; idx++)
                    {
                        bool active = false;
                        if (_currentAlternativeModels.ContainsKey(keyValuePair.Key) &&
                            _currentAlternativeModels[keyValuePair.Key] == keyValuePair.Value[idx].InstanceID)
                        {
                            active = true;
                        }

                        // Each record is 21 bytes: the model reference and instance as two-byte
                        // shorts, the 16-byte GUID, and one byte for the active flag. No count or
                        // tag is written, so the stream length alone gives the number of records.
                        binaryWriter.Write((short)keyValuePair.Key);
                        binaryWriter.Write((short)keyValuePair.Value[idx].InstanceID);
                        binaryWriter.Write(keyValuePair.Value[idx].GUID.ToByteArray());
                        binaryWriter.Write(active);
                    }
                }
                binaryWriter.Flush();
                data = memoryStream.ToArray();
            }
        }

        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerSwapComponent:GetState() -> {0}", (data != null) ? data.Length.ToString() : "null");
        }

        return data;
    }

    public override void PerformBoolAction(int modelRef, int actionId, bool value)
    {
        SwapComponentAction actionType = (SwapComponentAction)actionId;
        switch (actionType)
        {
            // Keeps the registered alternatives, so GetState still lists them, but each with
            // active set to false.
            case SwapComponentAction.ResetModel:
                if (_currentAlternativeModels.ContainsKey(modelRef))
                {
                    _currentAlternativeModels.Remove(modelRef);
                }
                break;

            // Forgets both the alternatives and the current choice; value is not read.
            case SwapComponentAction.RemoveModel:
                if (_alternativeModels.ContainsKey(modelRef))
                {
                    _alternativeModels.Remove(modelRef);
                }
                if (_currentAlternativeModels.ContainsKey(modelRef))
                {
                    _currentAlternativeModels.Remove(modelRef);
                }
                break;
        }
    }

    public override void PerformIntStringAction(int modelRef, int actionId, int value, string text)
    {
        SwapComponentAction actionType = (SwapComponentAction)actionId;
        switch (actionType)
        {
            // value is the alternative's InstanceID and text its GUID string. For example, loading
            // instance 7 for model 3 twice with the same GUID stores one list entry and leaves 7
            // as current.
            case SwapComponentAction.LoadAlternativeModel:
                int alternativeModelRef = value;

                if (!_alternativeModels.ContainsKey(modelRef))
                {
                    _alternativeModels.Add(modelRef, new List<AlternativeModelStruct>());
                }

                AlternativeModelStruct currModel = default(AlternativeModelStruct);
                currModel.InstanceID = alternativeModelRef;
                // new Guid throws on a string that is not a GUID. By then the list for modelRef
                // has already been created, so it can be left empty.
                currModel.GUID = new Guid(text);

                if (!_alternativeModels[modelRef].Contains(currModel))
                {
                    _alternativeModels[modelRef].Add(currModel);
                }

                if (!_currentAlternativeModels.ContainsKey(modelRef))
                {
                    _currentAlternativeModels.Add(modelRef, alternativeModelRef);
                }
                else
                {
                    _currentAlternativeModels[modelRef] = alternativeModelRef;
                }
                break;
        }
    }
}
