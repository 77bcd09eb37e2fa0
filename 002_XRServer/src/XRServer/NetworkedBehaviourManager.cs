/*
 * Relays model actions between a Netcode for GameObjects server and its clients, and pushes stored
 * session state to clients that join. A client calls one of the typed ServerRpc methods. The
 * server applies the action through its INetworkedActionManager, then broadcasts the matching
 * ClientRpc, which each non-owner client applies through its own manager. For a joining client,
 * the server reads every stored state and sends each one to that client alone, splitting states
 * over 1340 bytes into 1300-byte chunks that a coroutine sends one per frame. OnNetworkSpawn has
 * to run first, because it creates the action manager and fetches the NetworkObject that the RPC
 * handlers rely on.
 */
using Unity.Netcode;

namespace XRServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// Needs a NetworkObject on the same GameObject, because OnNetworkSpawn fetches it with
    /// GetComponent and every ClientRpc handler reads its IsOwner.
    /// </summary>
    public class NetworkedBehaviourManager : NetworkBehaviour
    {
        /// <summary>
        /// Reads the global NetworkManager.Singleton rather than the inherited IsClient that the
        /// rest of this class uses; nothing inside the class reads this property.
        /// </summary>
        public bool isClient
        {
            get { return NetworkManager.Singleton.IsClient; }
        }

        /// <summary>
        /// Assigned only in OnNetworkSpawn and only when this process is a client, so the ClientRpc
        /// handlers depend on spawn having already run.
        /// </summary>
        private NetworkObject _networkIdentity;
        /// <summary>
        /// Copied from ClientServerManager in Initialise. Every log call sits behind this flag, so
        /// the interpolated message strings are only built when verbose logging is on.
        /// </summary>
        private bool _isVerbose;


        /// <summary>
        /// Created on the first spawn and reused on later spawns, where its states are cleared
        /// instead. Only ClearStates checks it for null, so every other method assumes Initialise
        /// has already run.
        /// </summary>
        private INetworkedActionManager _networkedActionManager;

        #region Public methods

        // Called from server if it wants to clear all the model states
        public void ClearStates()
        {
            // The null check means calling this before the object has spawned does nothing instead
            // of throwing.
            if (_networkedActionManager != null) _networkedActionManager.ClearStates();
        }

        // Called from server to return all the model states to a newly connected client
        public void SetStatesForUser(ulong clientId)
        {
            // Only the server reads the session states and sends them from here; on a pure client
            // the call returns at once.
            if (!IsServer) return;

            if (_isVerbose) Log($"[NetworkManager] SetStatesForUser({clientId}) [ID={OwnerClientId}]");

            // Keyed by action type; each value is the stored byte state for that action and may be
            // null.
            var states = _networkedActionManager.GetStatesOfSession();

            // A null or empty collection sends nothing, so the joining client gets no state
            // messages at all.
            if (states == null || states.Count == 0)
            {
                if (_isVerbose) Log($"[NetworkManager] No state data available");
                return;
            }

            // One params object that targets only the joining client is shared by every state,
            // prepare and chunk message below, so none of them reach other clients.
            ClientRpcParams clientParams = new ClientRpcParams();

            clientParams.Send.TargetClientIds = new ulong[] { clientId };

            foreach (var state in states)
            {
                // A null state goes out as a zero-length array, so the client's SetState receives
                // an empty array rather than null.
                if (state.Value == null)
                {
                    if (_isVerbose) Log($"[NetworkManager] Sending state (action={state.Key}, bytes=null)");
                    TargetStateClientRpc(state.Key, new byte[0], clientParams);
                }
                else
                {
                    if (_isVerbose) Log($"[NetworkManager] Sending state (action={state.Key}, bytes={state.Value.Length})");

                    // Check if we need to split the state up into chunks
                    if (state.Value.Length <= 1340)
                    {
                        // No, we can do it in a single message
                        TargetStateClientRpc(state.Key, state.Value, clientParams);
                    }
                    else
                    {
                        // Yes, we need to split it up due to the message size limit
                        var stateSplits = GetSplitArrays(state.Value);

                        // The chunk count is sent at once, in the same frame, before SendStates
                        // sends any chunk. For example, a 1341-byte state is just over the 1340
                        // limit and splits into a 1300-byte chunk and a 41-byte chunk, so 2 is
                        // sent here.
                        TargetPrepareForStateSegmentsClientRpc(state.Key, stateSplits.Count, clientParams);
                        // Each oversized state starts its own coroutine, and the coroutines run
                        // side by side. Chunks of different states can therefore be sent
                        // interleaved, each tagged with its own action type. The foreach ends
                        // before any chunk has gone out.
                        StartCoroutine(SendStates(clientParams, state.Key, stateSplits));
                    }
                }
            }

        }

        /// <summary>
        /// Sends the chunks that were already split, in list order, and relies on the caller having
        /// sent the segment count first. If Unity stops the coroutine, for example because the
        /// behaviour is destroyed, the remaining chunks are never sent.
        /// </summary>
        System.Collections.IEnumerator SendStates(ClientRpcParams clientParams, int actionType, List<byte[]> chunks)
        {
            // On anything but the server the coroutine ends at once without sending.
            if (IsServer)
            {
                // Wait a little while to make sure the message clears the queue first
                yield return new WaitForSeconds(1f);

                // Send one chunk per frame
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Each chunk uses the same single-client params and action type as the prepare
                    // message, so the client can match it to that state.
                    TargetSendChunkClientRpc(actionType, chunks[i], clientParams);

                    // Yielding null resumes on the next frame, so a state of N chunks takes N
                    // frames after the one-second wait.
                    yield return null;
                }

                yield return null;
            }
        }
        #endregion

        #region Client to Server RPCs
        /// <summary>
        /// Runs on the server. With the default ServerRpc attribute, Netcode accepts the call only
        /// from the object's owning client. The server applies the action to its own manager first
        /// and then relays the same arguments to all clients. Every ServerRpc below follows this
        /// apply-then-relay order.
        /// </summary>
        [ServerRpc]
        public void AnyActionServerRpc(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, NGOString[] strings, Vector3[] vector3s)
        {
            if (_isVerbose) Log($"[NetworkManager Server] AnyAction({actionType}, {modelRef}, {actionId}, ...) [ID={OwnerClientId}]");

            // The manager gets a copy of the strings array made by ToArray, while the original
            // NGOString array is what is relayed to clients.
            _networkedActionManager.PerformAnyAction(actionType, modelRef, actionId, bools, ints, strings.ToArray(), vector3s);

            AnyActionClientRpc(actionType, modelRef, actionId, bools, ints, strings, vector3s);
        }

        [ServerRpc]
        public void IntActionServerRpc(int actionType, int modelRef, int actionId, int value)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntAction({actionType}, {modelRef}, {actionId}, {value}) [ID={OwnerClientId}]");

            // The server's own state changes before any client hears of the action, so a client
            // that joins later gets the result through SetStatesForUser.
            _networkedActionManager.PerformIntAction(actionType, modelRef, actionId, value);

            IntActionClientRpc(actionType, modelRef, actionId, value);
        }

        [ServerRpc]
        public void BoolActionServerRpc(int actionType, int modelRef, int actionId, bool value)
        {
            if (_isVerbose) Log($"[NetworkManager Server] BoolAction({actionType}, {modelRef}, {actionId}, {value}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformBoolAction(actionType, modelRef, actionId, value);

            BoolActionClientRpc(actionType, modelRef, actionId, value);
        }

        [ServerRpc]
        public void ByteArrayActionServerRpc(int actionType, int modelRef, int actionId, byte[] value)
        {
            // value may be null; the null-conditional in the log turns a null array into an empty
            // length instead of throwing.
            if (_isVerbose) Log($"[NetworkManager Server] ByteArrayAction({actionType}, {modelRef}, {actionId}, {value?.Length}) [ID={OwnerClientId}]");

            // The byte array is relayed whole; unlike SetStatesForUser, nothing here splits large
            // arrays into chunks.
            _networkedActionManager.PerformByteArrayAction(actionType, modelRef, actionId, value);
            ByteArrayActionClientRpc(actionType, modelRef, actionId, value);
        }

        [ServerRpc]
        public void IntBoolActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntBoolAction({actionType}, {modelRef}, {actionId}, {intValue}, {boolValue}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntBoolAction(actionType, modelRef, actionId, intValue, boolValue);

            IntBoolActionClientRpc(actionType, modelRef, actionId, intValue, boolValue);
        }

        [ServerRpc]
        public void IntBoolTextActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntBoolTextAction({actionType}, {modelRef}, {actionId}, {intValue}, {boolValue}, {text}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntBoolTextAction(actionType, modelRef, actionId, intValue, boolValue, text);

            IntBoolTextActionClientRpc(actionType, modelRef, actionId, intValue, boolValue, text);
        }

        [ServerRpc]
        public void IntBoolTextTextArrayActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, NGOString[] texts)
        {
            // The texts array is joined into the log line only when verbose logging is on.
            if (_isVerbose) Log($"[NetworkManager Server] IntBoolTextTextArrayAction({actionType}, {modelRef}, {actionId}, {intValue}, {boolValue}, {text}, {string.Join(",", texts.ToArray())}) [ID={OwnerClientId}]");

            // As in AnyAction, the manager gets a copied array and clients get the original
            // NGOString array.
            _networkedActionManager.PerformIntBoolTextTextArrayAction(actionType, modelRef, actionId, intValue, boolValue, text, texts.ToArray());

            IntBoolTextTextArrayActionClientRpc(actionType, modelRef, actionId, intValue, boolValue, text, texts);
        }
        
        [ServerRpc]
        public void IntIntTextActionServerRpc(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntIntTextAction({actionType}, {modelRef}, {actionId}, {intValue1}, {intValue2}, {text}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntIntTextAction(actionType, modelRef, actionId, intValue1, intValue2, text);

            IntIntTextActionClientRpc(actionType, modelRef, actionId, intValue1, intValue2, text);
        }

        [ServerRpc]
        public void IntVectorArrayActionServerRpc(int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
        {
            // string.Join formats each Vector3 with its own ToString, separated by commas, and
            // only in verbose mode.
            if (_isVerbose) Log($"[NetworkManager Server] IntVectorArrayAction({actionType}, {modelRef}, {actionId}, {value}, {string.Join(",", vectors)}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntVectorArrayAction(actionType, modelRef, actionId, value, vectors);

            IntVectorArrayActionClientRpc(actionType, modelRef, actionId, value, vectors);
        }

        [ServerRpc]
        public void IntVectorActionServerRpc(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntVectorAction({actionType}, {modelRef}, {actionId}, {intValue}, {vectorValue}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntVectorAction(actionType, modelRef, actionId, intValue, vectorValue);

            IntVectorActionClientRpc(actionType, modelRef, actionId, intValue, vectorValue);
        }

        [ServerRpc]
        public void IntStringActionServerRpc(int actionType, int modelRef, int actionId, int intValue, string text)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntStringAction({actionType}, {modelRef}, {actionId}, {intValue}, {text}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntStringAction(actionType, modelRef, actionId, intValue, text);

            IntStringActionClientRpc(actionType, modelRef, actionId, intValue, text);
        }

        [ServerRpc]
        public void IntIntActionServerRpc(int actionType, int modelRef, int actionId, int intValue1, int intValue2)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntIntAction({actionType}, {modelRef}, {actionId}, {intValue1}, {intValue2}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntIntAction(actionType, modelRef, actionId, intValue1, intValue2);

            IntIntActionClientRpc(actionType, modelRef, actionId, intValue1, intValue2);
        }

        [ServerRpc]
        public void IntIntVectorActionServerRpc(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue)
        {
            if (_isVerbose) Log($"[NetworkManager Server] IntIntVectorAction({actionType}, {modelRef}, {actionId}, {intValueA}, {intValueB}, {vectorValue}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntIntVectorAction(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);

            IntIntVectorActionClientRpc(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);
        }
        
        [ServerRpc]
        public void BoolStringActionServerRpc(int actionType, int modelRef, int actionId, bool bValue, string sValue)
        {
            if (_isVerbose) Log($"[NetworkManager Server] BoolStringAction({actionType}, {modelRef}, {actionId}, {bValue}, {sValue}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformBoolStringAction(actionType, modelRef, actionId, bValue, sValue);

            BoolStringActionClientRpc(actionType, modelRef, actionId, bValue, sValue);
        }

        [ServerRpc]
        public void IntStringVector3StructArrayActionServerRpc(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs)
        {
            // Only the struct count is logged, not the contents.
            if (_isVerbose) Log($"[NetworkManager Server] IntStringVector3StructArrayAction({actionType}, {modelRef}, {actionId}, {value}, {structs.Length}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformIntStringVector3StructArrayAction(actionType, modelRef, actionId, value, structs);

            IntStringVector3StructArrayActionClientRpc(actionType, modelRef, actionId, value, structs);
        }

        [ServerRpc]
        public void StringStringBoolActionServerRpc(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue)
        {
            if (_isVerbose) Log($"[NetworkManager Server] StringStringBoolAction({actionType}, {modelRef}, {actionId}, {sValue1}, {sValue2}, {bValue}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformStringStringBoolAction(actionType, modelRef, actionId, sValue1, sValue2, bValue);

            StringStringBoolActionClientRpc(actionType, modelRef, actionId, sValue1, sValue2, bValue);
        }
        
        [ServerRpc]
        public void StringIntStringActionServerRpc(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
        {
            if (_isVerbose) Log($"[NetworkManager Server] StringIntStringAction({actionType}, {modelRef}, {actionId}, {sValue1}, {iValue1}, {sValue2}) [ID={OwnerClientId}]");

            _networkedActionManager.PerformStringIntStringAction(actionType, modelRef, actionId, sValue1, iValue1, sValue2);

            StringIntStringActionClientRpc(actionType, modelRef, actionId, sValue1, iValue1, sValue2);
        }
        #endregion

        #region Server to Client RPCs
        /// <summary>
        /// Runs on each client that has this object spawned. The owning client skips the action, so
        /// the server and every non-owner client apply it, but the owner does not apply it again
        /// through this path. Every ClientRpc below makes the same owner check.
        /// </summary>
        [ClientRpc]
        public void AnyActionClientRpc(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, NGOString[] strings, Vector3[] vector3s)
        {
            if (_isVerbose) Log($"[NetworkManager Client] AnyAction({actionType}, {modelRef}, {actionId}, ...) [ID={OwnerClientId}]");

            // Ownership is read from the NetworkObject fetched in OnNetworkSpawn, so this line
            // needs spawn to have run on this client.
            if (!_networkIdentity.IsOwner)
            {
                // The manager gets a copied strings array, as on the server side.
                _networkedActionManager.PerformAnyAction(actionType, modelRef, actionId, bools, ints, strings.ToArray(), vector3s);
            }
        }

        [ClientRpc]
        public void IntActionClientRpc(int actionType, int modelRef, int actionId, int value)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntAction({actionType}, {modelRef}, {actionId}, {value}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntAction(actionType, modelRef, actionId, value);
            }
        }

        [ClientRpc]
        public void BoolActionClientRpc(int actionType, int modelRef, int actionId, bool value)
        {
            if (_isVerbose) Log($"[NetworkManager Client] BoolAction({actionType}, {modelRef}, {actionId}, {value}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformBoolAction(actionType, modelRef, actionId, value);
            }
        }

        [ClientRpc]
        public void ByteArrayActionClientRpc(int actionType, int modelRef, int actionId, byte[] value)
        {
            if (_isVerbose) Log($"[NetworkManager Client] ByteArrayAction({actionType}, {modelRef}, {actionId}, {value?.Length}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                // value may arrive null, and it is passed on to the manager unchanged.
                _networkedActionManager.PerformByteArrayAction(actionType, modelRef, actionId, value);
            }
        }

        [ClientRpc]
        public void IntBoolActionClientRpc(int actionType, int modelRef, int actionId, int iValue, bool bValue)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntBoolAction({actionType}, {modelRef}, {actionId}, {iValue}, {bValue}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntBoolAction(actionType, modelRef, actionId, iValue, bValue);
            }
        }

        [ClientRpc]
        public void IntBoolTextActionClientRpc(int actionType, int modelRef, int actionId, int iValue, bool bValue, string text)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntBoolTextAction({actionType}, {modelRef}, {actionId}, {iValue}, {bValue}, {text}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntBoolTextAction(actionType, modelRef, actionId, iValue, bValue, text);
            }
        }

        [ClientRpc]
        public void IntBoolTextTextArrayActionClientRpc(int actionType, int modelRef, int actionId, int iValue, bool bValue, string text, NGOString[] texts)
        {
            // This log line also reports whether this client is the owner, which decides whether
            // the action below runs.
            if (_isVerbose) Log($"[NetworkManager Client] IntBoolTextTextArrayAction({actionType}, {modelRef}, {actionId}, {iValue}, {bValue}, {text}, ...) owner={_networkIdentity.IsOwner} [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                // ToArray gives the manager its own array, separate from the one Netcode
                // delivered.
                _networkedActionManager.PerformIntBoolTextTextArrayAction(actionType, modelRef, actionId, iValue, bValue, text, texts.ToArray());
            }
        }
        
        [ClientRpc]
        public void IntIntTextActionClientRpc(int actionType, int modelRef, int actionId, int iValue1, int iValue2, string text)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntIntTextAction({actionType}, {modelRef}, {actionId}, {iValue1}, {iValue2}, {text}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntIntTextAction(actionType, modelRef, actionId, iValue1, iValue2, text);
            }
        }

        [ClientRpc]
        public void IntVectorArrayActionClientRpc(int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntVectorArrayAction({actionType}, {modelRef}, {actionId}, {value}, ...) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntVectorArrayAction(actionType, modelRef, actionId, value, vectors);
            }
        }

        [ClientRpc]
        public void IntVectorActionClientRpc(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntVectorAction({actionType}, {modelRef}, {actionId}, {intValue}, {vectorValue}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntVectorAction(actionType, modelRef, actionId, intValue, vectorValue);
            }
        }

        [ClientRpc]
        public void IntStringActionClientRpc(int actionType, int modelRef, int actionId, int intValue, string text)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntIntAction({actionType}, {modelRef}, {actionId}, {intValue}, {text}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntStringAction(actionType, modelRef, actionId, intValue, text);
            }
        }

        [ClientRpc]
        public void IntIntActionClientRpc(int actionType, int modelRef, int actionId, int intValue1, int intValue2)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntIntAction({actionType}, {modelRef}, {actionId}, {intValue1}, {intValue2}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntIntAction(actionType, modelRef, actionId, intValue1, intValue2);
            }
        }

        [ClientRpc]
        public void BoolStringActionClientRpc(int actionType, int modelRef, int actionId, bool bValue, string sValue)
        {
            if (_isVerbose) Log($"[NetworkManager Client] BoolStringAction({actionType}, {modelRef}, {actionId}, {bValue}, {sValue}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformBoolStringAction(actionType, modelRef, actionId, bValue, sValue);
            }
        }
        
        [ClientRpc]
        public void IntIntVectorActionClientRpc(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntIntVectorAction({actionType}, {modelRef}, {actionId}, {intValueA}, {intValueB}, {vectorValue}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntIntVectorAction(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);
            }
        }
        
        [ClientRpc]
        public void IntStringVector3StructArrayActionClientRpc(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs)
        {
            if (_isVerbose) Log($"[NetworkManager Client] IntStringVector3StructArrayAction({actionType}, {modelRef}, {actionId}, {value}, ...) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformIntStringVector3StructArrayAction(actionType, modelRef, actionId, value, structs);
            }
        }

        [ClientRpc]
        public void StringStringBoolActionClientRpc(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue)
        {
            if (_isVerbose) Log($"[NetworkManager Client] StringStringBoolAction({actionType}, {modelRef}, {actionId}, {sValue1}, {sValue2}, {bValue}) [ID={OwnerClientId}]");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformStringStringBoolAction(actionType, modelRef, actionId, sValue1, sValue2, bValue);
            }
        }
        
        [ClientRpc]
        public void StringIntStringActionClientRpc(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
        {
            // IsOwner at the end of the log is the inherited NetworkBehaviour property, while the
            // check below reads ownership from _networkIdentity.
            if (_isVerbose) Log($"[NetworkManager Client] StringIntStringAction({actionType}, {modelRef}, {actionId}, {sValue1}, {iValue1}, {sValue2}) [ID={OwnerClientId}] {IsOwner}");

            if (!_networkIdentity.IsOwner)
            {
                _networkedActionManager.PerformStringIntStringAction(actionType, modelRef, actionId, sValue1, iValue1, sValue2);
            }
        }
        #endregion

        #region Overridden methods

        /// <summary>
        /// Netcode calls this on each peer when the object spawns. Initialise runs first, so the
        /// verbose flag and the action manager are set before the log below and before any RPC
        /// handler uses them.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            Initialise();

            if (_isVerbose) Log($"[NetworkManager] OnStartClient() [ID={OwnerClientId}]");

            // Only ClientRpc handlers read ownership, so only clients fetch the NetworkObject; on
            // a dedicated server the field stays null.
            if (IsClient)
            {
                _networkIdentity = GetComponent<NetworkObject>();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Targeted through ClientRpcParams by SetStatesForUser, so only the joining client runs
        /// it. The whole state reaches the manager in one call, as a zero-length array when the
        /// server's value was null.
        /// </summary>
        [ClientRpc]
        void TargetStateClientRpc(int actionType, byte[] state, ClientRpcParams clientParams = default)
        {
            _networkedActionManager.SetState(actionType, state);
        }

        #region Sending state data in chunks

        /// <summary>
        /// Called once per chunk from SendStates, one frame apart. Each piece reaches the manager
        /// with its action type, in the order the server sent it.
        /// </summary>
        [ClientRpc]
        void TargetSendChunkClientRpc(int actionType, byte[] chunk, ClientRpcParams clientParams = default)
        {
            _networkedActionManager.SendChunk(actionType, chunk);
        }

        /// <summary>
        /// Sent before any chunk of this action type, with the number of chunks that will follow
        /// for it.
        /// </summary>
        [ClientRpc]
        void TargetPrepareForStateSegmentsClientRpc(int actionType, int numberOfSegments, ClientRpcParams clientParams = default)
        {
            _networkedActionManager.SendStateAlert(actionType, numberOfSegments);
        }


        /// <summary>
        /// Cuts a state into 1300-byte pieces, with a shorter or equal last piece. For example,
        /// 3000 bytes gives Math.Ceiling(3000 / 1300f) = 3 chunks of 1300, 1300 and 400 bytes. The
        /// only caller passes states over 1340 bytes, so at least two chunks come back. An empty
        /// array would give no chunks.
        /// </summary>
        private List<byte[]> GetSplitArrays(byte[] state)
        {
            var chunks = new List<byte[]>();
            int size = 1300;
            // Dividing as a float before Ceiling counts a partial last piece; plain integer
            // division would drop it.
            int numberOfChunks = (int)Math.Ceiling(state.Length / (float)size);
            int position = 0;

            for (int i = 0; i < numberOfChunks; i++)
            {
                if (i < numberOfChunks - 1)
                {
                    // If this isn't the last chunk then create an array of size 1300
                    byte[] arr = new byte[size];

                    // Copy 1300 bytes into the new array
                    Array.Copy(state, position, arr, 0, size);

                    // Each chunk is a new array, so changes to the chunks do not touch the source
                    // state.
                    chunks.Add(arr);

                    position += size;
                }
                else
                {
                    // This is the last chunk so create an array of whatever size is remaining
                    int remaining = state.Length - (((numberOfChunks - 1) * size));
                    // remaining is between 1 and 1300. For example, 2600 bytes gives exactly 2
                    // chunks and remaining = 2600 - 1300 = 1300, so the last chunk is full size.
                    byte[] arr = new byte[remaining];
                    Array.Copy(state, position, arr, 0, remaining);

                    chunks.Add(arr);
                    // After the last chunk, position equals state.Length, so every byte has been
                    // copied exactly once.
                    position += remaining;
                }
            }

            return chunks;
        }

        #endregion

        /// <summary>
        /// Clients log through Unity's Debug.Log. A process that is not a client, such as a
        /// dedicated server, writes to standard output instead.
        /// </summary>
        private void Log(string message)
        {
            if (IsClient)
            {
                Debug.Log(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Runs on every spawn. A later spawn keeps the existing manager and only clears its
        /// states, so the manager's own Initialise runs once for each instance of this behaviour.
        /// </summary>
        private void Initialise()
        {

            // Read once here, so a change to IsVerbose after spawn takes effect only at the next
            // spawn.
            _isVerbose = ClientServerManager.Instance.IsVerbose;

            if (_isVerbose) Log($"[NetworkManager] Initialise(...) [ID={OwnerClientId}]");

            if (_networkedActionManager != null)
            {
                _networkedActionManager.ClearStates();
            }
            else
            {
                // ClientServerManager builds the manager and is given this behaviour. The new
                // manager is stored before its Initialise runs, so it is already in the field
                // during that call.
                _networkedActionManager = ClientServerManager.Instance.CreateBehaviour<INetworkedActionManager>(this);
                _networkedActionManager.Initialise();
            }
        }

        #endregion
    }

}
