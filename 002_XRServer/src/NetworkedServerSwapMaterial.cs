/*
 * Keeps an ordered log of material changes so they can be replayed to clients in the order they
 * were made. Each action method either appends a MaterialSwapCommand or removes some. GetState
 * writes the log from oldest to newest, using a different layout for each command type. Resetting
 * one material is stored as a command of its own rather than deleting earlier changes, while
 * ResetMaterials and RemoveChanges shrink the log.
 */
using System;
using System.Collections.Generic;
using System.IO;

using XRServer;

public class NetworkedServerSwapMaterial : XRServer.BaseNetworkedBehaviour
{
    private enum SwapMaterialType
    {
        None = 0,
        ResetMaterials = 1,
        ResetMaterial = 2,
        ChangeMaterial = 3,
        ChangeConfiguration = 4,
        RemoveChanges = 5
    }

    /// <summary>
    /// A single log entry. Fields that a command type does not use keep their defaults, so a
    /// ChangeConfiguration entry has ModelRef 0 and a null Part.
    /// </summary>
    private struct MaterialSwapCommand
    {
        public SwapMaterialType SwapMaterialType;
        public int ModelRef;
        public string Part;
        public int SelectionMode;
        public string AdditionalProperties;
    }

    /// <summary>
    /// The log itself, held in arrival order, which GetState keeps.
    /// </summary>
    List<MaterialSwapCommand> _materialSwapCommands
        = new List<MaterialSwapCommand>();

    public override void ClearState()
    {
        _materialSwapCommands.Clear();
    }

    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerManipulation:GetState()");
        }

        byte[] data = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                for (int idx = 0; idx < _materialSwapCommands.Count; idx++)
                {
                    SwapMaterialType cmdType = _materialSwapCommands[idx].SwapMaterialType;
                    binaryWriter.Write((byte)cmdType);
                    // ChangeConfiguration records carry only the tag and the selection mode as a
                    // short. Every other type writes the model reference as a short, the part as a
                    // length-prefixed string, and the selection mode as a short.
                    if (cmdType == SwapMaterialType.ChangeConfiguration)
                    {
                        binaryWriter.Write((short)_materialSwapCommands[idx].SelectionMode);
                    }
                    else
                    {
                        binaryWriter.Write((short)_materialSwapCommands[idx].ModelRef);
                        binaryWriter.Write(_materialSwapCommands[idx].Part);
                        binaryWriter.Write((short)_materialSwapCommands[idx].SelectionMode);
                    }
                    // Only ChangeMaterial appends the provider data string, so a change record is
                    // one string longer than a reset record.
                    if (cmdType == SwapMaterialType.ChangeMaterial)
                    {
                        binaryWriter.Write(_materialSwapCommands[idx].AdditionalProperties);
                    }
                }
                binaryWriter.Flush();
                data = memoryStream.ToArray();
            }
        }

        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerManipulation:GetState() -> {0}", (data != null) ? data.Length.ToString() : "null");
        }

        return data;
    }

    /// <summary>
    /// ResetMaterials empties the whole log whatever modelRef is. For ChangeConfiguration, value
    /// becomes the selection mode and modelRef is not stored.
    /// </summary>
    public override void PerformIntAction(int modelRef, int actionId, int value)
    {
        SwapMaterialType actionType = (SwapMaterialType)actionId;
        switch (actionType)
        {
            case SwapMaterialType.ResetMaterials:
                _materialSwapCommands.Clear();
                break;

            case SwapMaterialType.ChangeConfiguration:
                _materialSwapCommands.Add(new MaterialSwapCommand()
                {
                    SwapMaterialType = SwapMaterialType.ChangeConfiguration,
                    SelectionMode = value
                });
                break;

            // Matches are gathered first and removed in a second pass, so the first loop never
            // indexes a list that is shrinking. ChangeConfiguration entries have ModelRef 0, so a
            // call with modelRef 0 removes them too.
            case SwapMaterialType.RemoveChanges:
                List<MaterialSwapCommand> procList = new List<MaterialSwapCommand>();
                for (int idx = 0; idx < _materialSwapCommands.Count; idx++)
                {
                    if (_materialSwapCommands[idx].ModelRef == modelRef)
                    {
                        procList.Add(_materialSwapCommands[idx]);
                    }
                }
                for (int idx = 0; idx < procList.Count; idx++)
                {
                    // List.Remove compares structs field by field and removes the first equal
                    // entry. Identical duplicates were each collected, so all of them are removed.
                    _materialSwapCommands.Remove(procList[idx]);
                }
                break;
        }
    }

    /// <summary>
    /// Only ResetMaterial is handled: text names the part and value is the selection mode.
    /// </summary>
    public override void PerformIntStringAction(int modelRef, int actionId, int value, string text)
    {
        SwapMaterialType actionType = (SwapMaterialType)actionId;
        switch (actionType)
        {
            case SwapMaterialType.ResetMaterial:
                string part = text;
                int selectionMode = value;

                _materialSwapCommands.Add(new MaterialSwapCommand()
                {
                    SwapMaterialType = SwapMaterialType.ResetMaterial,
                    ModelRef = modelRef,
                    Part = part,
                    SelectionMode = selectionMode
                });
                break;
        }
    }

    /// <summary>
    /// Only ChangeMaterial is handled: sValue1 is the part, iValue1 the selection mode, and sValue2
    /// the provider data written last in its record.
    /// </summary>
    public override void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
    {
        SwapMaterialType actionType = (SwapMaterialType)actionId;
        switch (actionType)
        {
            case SwapMaterialType.ChangeMaterial:
                string part = sValue1;
                int selectionMode = iValue1;
                string providerData = sValue2;

                _materialSwapCommands.Add(new MaterialSwapCommand()
                {
                    SwapMaterialType = SwapMaterialType.ChangeMaterial,
                    ModelRef = modelRef,
                    Part = part,
                    SelectionMode = selectionMode,
                    AdditionalProperties = providerData
                });
                break;
        }
    }
}
