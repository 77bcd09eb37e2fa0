/*
 * Routes networked actions and session state for one item to controller components, one per action
 * type. Initialise adds one component per handled NetworkedActionType, using the type that
 * ClientServerManager.Instance supplies, and caches it by action type. Every other method takes an
 * action type, mostly as an int cast to the enum, and then either forwards the call to that one
 * controller or loops over all controllers to clear, read or toggle their state. Initialise must
 * run first: until then the cache is empty, so forwarding calls do nothing and GetController
 * throws.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace XRServer
{
    public class NetworkedActionManager : MonoBehaviour, INetworkedActionManager
    {
        /// <summary>
        /// The keys of this dictionary decide which action types can be routed. An action type with
        /// no entry here is ignored by the int-based forwarding methods below.
        /// </summary>
        private Dictionary<NetworkedActionType, INetworkedBehaviour> _networkedControllers =
                             new Dictionary<NetworkedActionType, INetworkedBehaviour>();

        /// <summary>
        /// Add the correct controller for this NGO NetworkActionManager.
        /// For now it is just added.
        /// </summary>
        public void Initialise()
        {
            // The empty check makes later calls do nothing, so components are added only once.
            // Without it, a second call would pass a duplicate key to Dictionary.Add, which
            // throws.
            if (_networkedControllers.Count == 0)
            {
                //Dictionary is empty, so make new NGO controllers and
                //cache them.
                ClientServerManager clientServerManager = ClientServerManager.Instance;

                // AddComponent attaches a new component of the mapped type to this GameObject. The
                // explicit cast throws InvalidCastException if that type does not implement
                // INetworkedBehaviour.
                _networkedControllers.Add(NetworkedActionType.Layout,
                         (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Layout)));
                _networkedControllers.Add(NetworkedActionType.Snapshot,
                         (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Snapshot)));
                _networkedControllers.Add(NetworkedActionType.Measurement,
                         (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Measurement)));
                _networkedControllers.Add(NetworkedActionType.HideShow,
                         (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.HideShow)));
                _networkedControllers.Add(NetworkedActionType.Animation,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Animation)));
                _networkedControllers.Add(NetworkedActionType.Manipulation,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Manipulation)));
                _networkedControllers.Add(NetworkedActionType.SwapMaterial,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.SwapMaterial)));
                _networkedControllers.Add(NetworkedActionType.Waypoints,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Waypoints)));
                _networkedControllers.Add(NetworkedActionType.SwapComponent,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.SwapComponent)));
                _networkedControllers.Add(NetworkedActionType.ProductStructure,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.ProductStructure)));
                // Eleven action types are registered in all. Any NetworkedActionType member not
                // listed here has no controller.
                _networkedControllers.Add(NetworkedActionType.Undo,
                        (INetworkedBehaviour)gameObject.AddComponent(
                             clientServerManager.GetBehaviourType(NetworkedActionType.Undo)));


            }

        }

        /// <summary>
        /// Set the state for this NetworkActionType to a RAW byte array.
        /// </summary>
        public void SetState(int actionType, byte[] state)
        {
            // The int is cast to the enum with no range check, so a value with no matching member
            // just fails ContainsKey. A key whose cached value is null is also rejected and
            // reaches the error log.
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType) &&
                _networkedControllers[(NetworkedActionType)actionType] != null)
            {
                _networkedControllers[(NetworkedActionType)actionType].SetState(state);
            }
            else
            {
                // Of the per-type forwarding methods, only this one logs a miss. SendChunk,
                // SendStateAlert and every Perform method drop an unknown action type silently.
                Debug.LogError(string.Format("[NetworkedActionManager] No controller for action {0}", actionType));
            }
        }

        /// <summary>
        /// Update the SessionState controllers via the NGO equivilent of NetworkBehaviours.
        /// </summary>
        public void SendChunk(int actionType, byte[] chunk)
        {
            // The chunk array is handed over as is: the controller receives the caller's array,
            // not a copy.
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].ReceiveChunk(chunk);
            }
        }

        /// <summary>
        /// numberSegments goes through unchanged, with no check for zero or negative counts.
        /// </summary>
        public void SendStateAlert(int actionType, int numberSegments)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].ReceiveStateAlert(numberSegments);
            }
        }

        /// <summary>
        /// Clear any state registered for the NetworkedActionTypes.
        /// </summary>
        public void ClearStates()
        {
            // Calls ClearState on every cached controller. Before Initialise the dictionary is
            // empty and this loop does nothing.
            foreach (KeyValuePair<NetworkedActionType, INetworkedBehaviour> controllerEntry in _networkedControllers)
            {
                controllerEntry.Value.ClearState();
            }
        }

        /// <summary>
        /// A new user the session joins is retrieved the correct NGO NetworkedBehaviour for that
        /// particular NetworkActionType.
        /// </summary>
        /// <param name="actionType">the NetworkActionType</param>
        /// <returns>The INetworkedBehaviour</returns>
        public INetworkedBehaviour GetController(NetworkedActionType actionType)
        {
            // This uses the indexer, not TryGetValue, so a type with no controller throws
            // KeyNotFoundException instead of returning null. That includes any call made before
            // Initialise.
            return _networkedControllers[actionType];
        }

        /// <summary>
        /// Return the state of all the NGO NetworkActionTypes controllers for
        /// an item in this session.
        /// </summary>
        /// <returns>State of the session so far (of an item as an item has a manager)</returns>
        public Dictionary<int, byte[]> GetStatesOfSession()
        {
            // Capacity is set to the controller count, which is the most entries the result can
            // hold. Keys are stored as the enum's int value, matching the int that SetState takes.
            Dictionary<int, byte[]> sessionStates = new Dictionary<int, byte[]>(_networkedControllers.Count);

            byte[] state;
            foreach (KeyValuePair<NetworkedActionType, INetworkedBehaviour> controllerEntry in _networkedControllers)
            {
                state = controllerEntry.Value.GetState();
                // Controllers that return null are left out, so the result can be smaller than the
                // controller count. For example, with all eleven registered and one returning
                // null, the dictionary has ten entries.
                if (state != null)
                {
                    sessionStates.Add((int)controllerEntry.Key, state);
                }
                else
                {
                    Debug.Log(string.Format("In GetStatesOfSession, GetState() for {0}, returned null - not including in sessionStates", controllerEntry.Key));
                }
            }

            return sessionStates;

        }

        /// <summary>
        /// The same flag goes to every cached controller.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            foreach (INetworkedBehaviour controller in _networkedControllers.Values)
            {
                // A null entry is logged and skipped, so the controllers after it in the loop are
                // still updated.
                if (controller != null)
                {
                    controller.SetActiveState(isActive);
                }
                else
                {
                    Debug.LogError("[NetworkedActionManager] null controller found");
                }
            }
        }

        /// <summary>
        /// All Perform methods share one pattern. The int is cast to NetworkedActionType, and if a
        /// controller is cached for it, modelRef, actionId and the payload go through unchanged in
        /// the same order; otherwise the call is dropped with no log. Array arguments are
        /// references, so the controller sees the caller's arrays.
        /// </summary>
        public void PerformAnyAction(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformAnyAction(modelRef, actionId, bools, ints, strings, vector3s);
            }
        }

        /// <summary>
        /// A single int payload, following the shared lookup-and-drop rule described at
        /// PerformAnyAction.
        /// </summary>
        public void PerformIntAction(int actionType, int modelRef, int actionId, int value)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntAction(modelRef, actionId, value);
            }
        }

        public void PerformBoolAction(int actionType, int modelRef, int actionId, bool value)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformBoolAction(modelRef, actionId, value);
            }
        }

        public void PerformByteArrayAction(int actionType, int modelRef, int actionId, byte[] value)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformByteArrayAction(modelRef, actionId, value);
            }
        }

        public void PerformIntBoolAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntBoolAction(modelRef, actionId, intValue, boolValue);
            }
        }

        /// <summary>
        /// "Text" in this method's name corresponds to the controller's PerformIntBoolStringAction.
        /// </summary>
        public void PerformIntBoolTextAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntBoolStringAction(modelRef, actionId, intValue, boolValue, text);
            }
        }


        /// <summary>
        /// Both the single text and the text array are forwarded; the array is the caller's own,
        /// not a copy.
        /// </summary>
        public void PerformIntBoolTextTextArrayAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntBoolStringStringArrayAction(modelRef, actionId, intValue, boolValue, text, texts);
            }
        }

        /// <summary>
        /// intValue1 and intValue2 reach the controller in the same positions, and the text comes
        /// last.
        /// </summary>
        public void PerformIntIntTextAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntIntStringAction(modelRef, actionId, intValue1, intValue2, text);
            }
        }

        /// <summary>
        /// Takes an int plus a Vector3 array. Compare PerformIntVectorAction, whose single Vector3
        /// is a struct and so is copied into the call.
        /// </summary>
        public void PerformIntVectorArrayAction(int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntVectorArrayAction(modelRef, actionId, value, vectors);
            }
        }

        public void PerformIntVectorAction(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntVectorAction(modelRef, actionId, intValue, vectorValue);
            }
        }

        public void PerformIntStringAction(int actionType, int modelRef, int actionId, int intValue, string text)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntStringAction(modelRef, actionId, intValue, text);
            }
        }

        public void PerformIntIntAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntIntAction(modelRef, actionId, intValue1, intValue2);
            }
        }

        /// <summary>
        /// intValueA and intValueB keep their order in the forwarded call.
        /// </summary>
        public void PerformIntIntVectorAction(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntIntVectorAction(modelRef, actionId, intValueA, intValueB, vectorValue);
            }
        }

        public void PerformBoolStringAction(int actionType, int modelRef, int actionId, bool bValue, string sValue)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformBoolStringAction(modelRef, actionId, bValue, sValue);
            }
        }
        
        /// <summary>
        /// The StringVector3Struct array is passed by reference, like the other array payloads.
        /// </summary>
        public void PerformIntStringVector3StructArrayAction(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformIntStringVector3StructArrayAction(modelRef, actionId, value, structs);
            }
        }

        public void PerformStringStringBoolAction(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformStringStringBoolAction(modelRef, actionId, sValue1, sValue2, bValue);
            }
        }

        /// <summary>
        /// The string, int, string order is kept in the forwarded call.
        /// </summary>
        public void PerformStringIntStringAction(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
        {
            if (_networkedControllers.ContainsKey((NetworkedActionType)actionType))
            {
                _networkedControllers[(NetworkedActionType)actionType].PerformStringIntStringAction(modelRef, actionId, sValue1, iValue1, sValue2);
            }
        }
    }
}
