/*
 * Contract for carrying typed actions over the network. Each Perform call names an integer action
 * type, a model reference and an action id, then passes a payload of one fixed shape, while
 * PerformAnyAction takes parallel arrays of every kind instead. Separately, state is handled per
 * action type as byte arrays, which can be set whole, sent in chunks with a separate alert
 * carrying a segment count, and read back for the whole session.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace XRServer {
    public interface INetworkedActionManager {
        void Initialise();
        void ClearStates();
        /// <summary>
        /// The arrays carry mixed payloads that the fixed-shape overloads below cannot express.
        /// </summary>
        void PerformAnyAction(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s);

        void PerformBoolAction(int actionType, int modelRef, int actionId, bool value);
        void PerformBoolStringAction(int actionType, int modelRef, int actionId, bool bValue, string sValue);
        void PerformByteArrayAction(int actionType, int modelRef, int actionId, byte[] value);
        void PerformIntAction(int actionType, int modelRef, int actionId, int value);
        void PerformIntBoolAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue);
        void PerformIntBoolTextAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text);
        void PerformIntBoolTextTextArrayAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts);
        void PerformIntIntAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2);
        void PerformIntIntTextAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text);
        void PerformIntIntVectorAction(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue);
        void PerformIntStringAction(int actionType, int modelRef, int actionId, int intValue, string text);
        void PerformIntStringVector3StructArrayAction(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs);
        void PerformIntVectorAction(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue);
        void PerformIntVectorArrayAction(int actionType, int modelRef, int actionId, int value, Vector3[] vectors);
        void PerformStringIntStringAction(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2);
        void PerformStringStringBoolAction(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue);

        /// <summary>
        /// Chunk and alert calls take only the action type, with no model reference or action id.
        /// </summary>
        void SendChunk(int actionType, byte[] chunk);
        void SendStateAlert(int actionType, int numberSegments);
        /// <summary>
        /// SetState takes a whole state in one array, unlike the pieces passed to SendChunk.
        /// </summary>
        void SetState(int actionType, byte[] state);

        Dictionary<int, byte[]> GetStatesOfSession();
    }
}
