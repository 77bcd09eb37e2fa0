using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// A base class for networked behaviours that have no state info to send
    /// </summary>
    public abstract class BaseNetworkedBehaviour : MonoBehaviour, INetworkedBehaviour
    {
        /// <summary>
        /// The receiving end will either instantiate a new object,
        /// or reverts back to inactive state ready to be used again.
        /// </summary>
        public virtual void ClearState()
        { }

        /// <summary>
        /// This will always return null, the derived classes can use state data
        /// </summary>
        public virtual byte[] GetState()
        { return null; }

        /// <summary>
        /// Receive an any type of message based using references
        /// </summary>
        /// <param name="modelRef">The model being used for the table</param>
        /// <param name="actionId">An id for what type of actions being carried out</param>
        /// <param name="bools">For multiple bools in one message</param>
        /// <param name="ints">For multiple ints in one message</param>
        /// <param name="strings">Multiple strings can be passed at at once</param>
        /// <param name="vector3s">Multiple vector3s can be passed at once</param>
        public virtual void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
        { }

        /// <summary>
        /// Do something using reference with model index and boolvalue
        /// </summary>
        public virtual void PerformBoolAction(int modelRef, int actionId, bool value)
        { }
        
        /// <summary>
        /// Do something using reference with model index and boolvalue and string value
        /// </summary>
        public virtual void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
        { }

        /// <summary>
        /// Do an action with a byte array
        /// </summary>
        public virtual void PerformByteArrayAction(int modelRef, int actionId, byte[] value)
        { }
        
        /// <summary>
        /// Do something using reference with model index
        /// </summary>
        public virtual void PerformIntAction(int modelRef, int actionId, int value)
        { }

        /// <summary>
        /// Do something using reference with model index and bool
        /// </summary>
        public virtual void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
        { }

        /// <summary>
        /// Do something using reference with model index, bool and string values
        /// </summary>
        public virtual void PerformIntBoolStringAction(int modelRef, int actionId, int iValue, bool bValue, string text)
        { }

        /// <summary>
        /// Do something using reference with model index, bool, string and string array values
        /// </summary>
        public virtual void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string text, string[] texts)
        { }

        /// <summary>
        /// Do something using reference with model index, and two int values
        /// </summary>
        public virtual void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2)
        { }

        /// <summary>
        /// Do something using reference with model index and two int values and string
        /// </summary>
        public virtual void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text)
        {
        }

        /// <summary>
        /// Do something using reference with model index and two int values and a vector
        /// </summary>
        public virtual void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue)
        { }

        /// <summary>
        /// Do something using reference with values from an int and a string
        /// </summary>
        public virtual void PerformIntStringAction(int modelRef, int actionId, int value, string text)
        { }

        /// <summary>
        /// Do something using reference with values from an int, a string, vector3s and structs
        /// </summary>
        public virtual void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value, StringVector3Struct[] structs)
        { }

        /// <summary>
        /// Do something using reference with model index and vector3 value
        /// </summary>
        public virtual void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
        { }

        /// <summary>
        /// Do something using reference with model index and an array of vector3 value
        /// </summary>
        public virtual void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
        { }
        
        /// <summary>
        /// Do something using reference with string value, an int value and another string
        /// </summary>
        public virtual void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
        { }

        /// <summary>
        /// Do something using reference with two string values and a bool value
        /// </summary>
        public virtual void PerformStringStringBoolAction(int modelRef, int actionId, string sValue1, string sValue2, bool bValue)
        { }

        /// <summary>
        /// The server has sent an alert to say there's some byte array data coming
        /// </summary>
        public virtual void ReceiveStateAlert(int numberSegments)
        { }
        
        /// <summary>
        /// Receive a chunk of byte array state data
        /// </summary>
        public virtual void ReceiveChunk(byte[] chunk)
        { }

        /// <summary>
        /// Used to turn the visibility of objects on and off without pooling, so no
        /// messages will be received - no updates will be sent locally too.
        /// </summary>
        public virtual void SetActiveState(bool isActive)
        { }

        /// <summary>
        /// Update current object with state info.
        /// </summary>
        public virtual void SetState(byte[] state)
        { }
    }
}
