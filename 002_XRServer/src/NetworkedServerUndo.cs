/*
 * Mirrors a session's undo and redo stacks as opaque byte payloads tagged with an action type, so
 * both can be sent to a joining client. PerformByteArrayAction either moves entries between the
 * stacks for Undo, Redo and UndoAll, or pushes any other action as a new undo entry. The end of
 * each list is its stack top, and GetState writes each list from bottom to top.
 */
using System;
using System.Collections.Generic;
using System.IO;

using XRServer;

public class NetworkedServerUndo : XRServer.BaseNetworkedBehaviour
{
    /// <summary>
    /// Members after None are numbered implicitly from 1, so inserting one shifts every later id.
    /// Ids are cast from actionId and written back as single bytes.
    /// </summary>
    private enum UndoActionType
    {
        None = 0,
        Add,
        AddPosed,
        Delete,
        DeletePosed,
        Lock,
        Unlock,
        Group,
        Ungroup,
        Move,
        MoveMulti,
        MoveScenery,
        MultiModelMove,
        Undo,
        Redo,
        UndoAll,
        AddPointCloud,
        DeletePointCloud
    }

    List<Tuple<UndoActionType, byte[]>> _undoActionStack
        = new List<Tuple<UndoActionType, byte[]>>();

    List<Tuple<UndoActionType, byte[]>> _redoActionStack
        = new List<Tuple<UndoActionType, byte[]>>();

    public override void ClearState()
    {
        _undoActionStack.Clear();
        _redoActionStack.Clear();
    }

    public override byte[] GetState()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerUndo:GetState()");
        }

        byte[] data = null;

        using (MemoryStream memoryStream = new MemoryStream())
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream))
            {
                int undoCount = _undoActionStack.Count;
                // Each list is written as a two-byte count followed by entries of a tag byte and
                // the payload. BinaryWriter writes the payload bytes as they are, with no length
                // in front.
                binaryWriter.Write((short)undoCount);
                for (int idx = 0; idx < undoCount; idx++)
                {
                    Tuple<UndoActionType, byte[]> undoCmd = _undoActionStack[idx];
                    binaryWriter.Write((byte)undoCmd.Item1);
                    binaryWriter.Write(undoCmd.Item2);
                }
                int redoCount = _redoActionStack.Count;
                binaryWriter.Write((short)redoCount);
                for (int idx = 0; idx < redoCount; idx++)
                {
                    Tuple<UndoActionType, byte[]> redoCmd = _redoActionStack[idx];
                    binaryWriter.Write((byte)redoCmd.Item1);
                    binaryWriter.Write(redoCmd.Item2);
                }
                binaryWriter.Flush();
                data = memoryStream.ToArray();
            }
        }

        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("NetworkedServerUndo:GetState() -> {0}", (data != null) ? data.Length.ToString() : "null");
        }

        return data;
    }

    public override void PerformByteArrayAction(int modelRef, int actionId, byte[] value)
    {
        UndoActionType actionType = (UndoActionType)actionId;
        switch (actionType)
        {
            case UndoActionType.Undo:
                Undo();
                break;

            case UndoActionType.Redo:
                Redo();
                break;

            case UndoActionType.UndoAll:
                UndoAll();
                break;

            // Every other id, including None and unknown values, is recorded as an undoable
            // action. An empty or null payload is ignored.
            default:
                if (value != null && value.Length > 0)
                {
                    AddUndoAction(actionType, value);
                }
                break;
        }
    }

    private void AddUndoAction(UndoActionType actionType, byte[] actionData)
    {
        _undoActionStack.Add(new Tuple<UndoActionType, byte[]>(actionType, actionData));
        // A new action empties the redo stack, so entries undone earlier can no longer be redone.
        _redoActionStack.Clear();
    }

    private void Undo()
    {
        // On an empty stack lastIdx is -1 and the call does nothing.
        int lastIdx = _undoActionStack.Count - 1;
        if (lastIdx < 0)
        {
            return;
        }
        Tuple<UndoActionType, byte[]> undoValue = _undoActionStack[lastIdx];
        _undoActionStack.RemoveAt(lastIdx);

        _redoActionStack.Add(undoValue);
    }

    private void Redo()
    {
        int lastIdx = _redoActionStack.Count - 1;
        if (lastIdx < 0)
        {
            return;
        }
        Tuple<UndoActionType, byte[]> redoValue = _redoActionStack[lastIdx];
        _redoActionStack.RemoveAt(lastIdx);

        _undoActionStack.Add(redoValue);
    }

    private void UndoAll()
    {
        // Walking down from the top moves entries one at a time, appending them to any existing
        // redo entries. For example, undo [A, B, C] becomes redo [C, B, A]; the top of redo is
        // then A, so Redo restores A first.
        for (int idx = _undoActionStack.Count - 1; idx >= 0; idx--)
        {
            Tuple<UndoActionType, byte[]> undoValue = _undoActionStack[idx];
            _undoActionStack.RemoveAt(idx);

            _redoActionStack.Add(undoValue);
        }
    }
}
