/*
 * Declares the contract for an object whose state can be read out as bytes, replaced from bytes or
 * cleared, and switched active or inactive. It also receives actions, each addressed by a model
 * reference and an action id and carrying a payload in one of many fixed shapes. The segment count
 * and the byte chunks arrive through separate calls.
 */
using UnityEngine;
using Unity.Netcode;

namespace XRServer
{
    public interface INetworkedBehaviour
    {

        /// <summary>
        /// Takes no input, unlike SetState, which replaces the state from a byte array.
        /// </summary>
        void ClearState();

        byte[] GetState();

        /// <summary>
        /// Carries bools, ints, strings and vectors together in four arrays, where the other
        /// Perform methods each take one fixed combination of values.
        /// </summary>
        void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s);

        void PerformIntAction(int modelRef, int actionId, int value);

        void PerformBoolAction(int modelRef, int actionId, bool value);

        void PerformByteArrayAction(int modelRef, int actionId, byte[] value);

        void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue);

        void PerformIntBoolStringAction(int modelRef, int actionId, int iValue, bool bValue, string text);

        void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string text, string[] texts);

        void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text);

        void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors);

        void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue);

        void PerformIntStringAction(int modelRef, int actionId, int value, string text);

        void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2);

        void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue);

        void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue);

        void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value, StringVector3Struct[] structs);

        void PerformStringStringBoolAction(int modelRef, int actionId, string sValue1, string sValue2, bool bValue);

        void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2);

        /// <summary>
        /// Receives only a count of segments; the chunk bytes themselves come through ReceiveChunk,
        /// one array per call.
        /// </summary>
        void ReceiveStateAlert(int numberSegments);

        void ReceiveChunk(byte[] chunk);

        void SetActiveState(bool isActive);

        /// <summary>
        /// Takes the same byte array type that GetState returns.
        /// </summary>
        void SetState(byte[] state);

    }
}
