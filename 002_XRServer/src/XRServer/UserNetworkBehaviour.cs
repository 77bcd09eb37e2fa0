/*
 * Represents one connected user as a Netcode for GameObjects network object. Replicated
 * NetworkVariables carry the user's transform, avatar data, active-host flag, shared anchor id and
 * comment permissions, and this code writes them only on the server. On spawn the component asks
 * ClientServerManager for an IUserBehaviour bound to itself. Every ServerRpc and ClientRpc
 * afterwards forwards its arguments to that behaviour, so this layer holds the networked state and
 * the behaviour does the work. Owners push their pose up through SetClientTransformServerRpc, and
 * other clients follow it through change callbacks on the position and rotation variables.
 */
using Unity.Netcode;
using UnityEngine;
using XRMediation;

namespace XRServer
{
    public class UserNetworkBehaviour : NetworkBehaviour
    {
        /// <summary>
        /// Each variable is written only on the server, either behind an IsServer check or inside a
        /// ServerRpc, and the values replicate to the clients.
        /// </summary>
        private NetworkVariable<Vector3> _position = new NetworkVariable<Vector3>(default);
        private NetworkVariable<Vector3> _rotation = new NetworkVariable<Vector3>(default);
        private NetworkVariable<AvatarData> _avatarData = new NetworkVariable<AvatarData>(default);
        private NetworkVariable<bool> _isActiveHost = new NetworkVariable<bool>(false);
        private NetworkVariable<NGOString> _anchorId = new NetworkVariable<NGOString>();
        private NetworkVariable<CommentsPermissions> _commentsPermissions = new NetworkVariable<CommentsPermissions>(CommentsPermissions.None);
        private NetworkVariable<CommentsPermissions> _defaultPermissions = new NetworkVariable<CommentsPermissions>(CommentsPermissions.None);

        /// <summary>
        /// This is null until OnNetworkSpawn runs Initialise, and every RPC and callback below
        /// dereferences it, so they rely on spawn having happened first.
        /// </summary>
        private IUserBehaviour _userBehaviour;
        private bool _isVerbose;

        public ulong ClientID => OwnerClientId;
        public AvatarData AvatarData => _avatarData.Value;
        /// <summary>
        /// A null or empty userName counts as no avatar, so the default AvatarData reads as absent.
        /// </summary>
        public bool HasAvatarData => !string.IsNullOrEmpty(_avatarData.Value.userName);
        public bool IsActiveHost => _isActiveHost.Value;
        public string AnchorId => _anchorId.Value.ToString();
        /// <summary>
        /// This reads false after a dedicated server's spawn clears the id, until the owner sends
        /// one through SetAnchorIdServerRpc.
        /// </summary>
        public bool HasSharedAnchor => _anchorId.Value.hasText;
        /// <summary>
        /// Permissions nest: Edit implies Write, and the active host gets both whatever its stored
        /// value. For example, Write without host gives write true and edit false, while None as
        /// host gives both true.
        /// </summary>
        public bool CanWriteComments => CanEditComments || _commentsPermissions.Value == CommentsPermissions.Write;
        public bool CanEditComments => _isActiveHost.Value || _commentsPermissions.Value == CommentsPermissions.Edit;
        public CommentsPermissions UserCommentsPermissions => _commentsPermissions.Value;
        public CommentsPermissions DefaultCommentsPermissions => _defaultPermissions.Value;

        public void SetActiveHost()
        {
            // Calls on a client return with no effect, since only the server writes these
            // variables.
            if (!IsServer)
                return;

            if (_isVerbose) Log($"UserNetworkBehaviour.SetActiveHost() [ID={OwnerClientId}]");
            _isActiveHost.Value = true;
        }

        public void Initialise(Vector3 position, Vector3 rotation)
        {
            if (!IsServer)
                return;
            
            if (_isVerbose) Log($"UserNetworkBehaviour.Initialise({position}, {rotation}) [ID={OwnerClientId}]");
            // The variables replicate for later readers, while the ClientRpc applies the pose at
            // once on every client, including the owner, which never subscribes to the position
            // and rotation change events.
            _position.Value = position;
            _rotation.Value = rotation;
            ClientTransformClientRpc(_position.Value, _rotation.Value);
        }

        public void SetInitialCommentsPermissions(CommentsPermissions permissions)
        {
            if (!IsServer)
                return;
            // The write fires CommentsPermissionsValueChanged where the change is observed, which
            // passes the value on to the behaviour.
            _commentsPermissions.Value = permissions;
        }

        public void SetDefaultCommentsPermissions(CommentsPermissions permissions)
        {
            if (!IsServer)
                return;
            _defaultPermissions.Value = permissions;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // This must run first, because it creates _userBehaviour, which every branch below
            // uses.
            Initialise();

            if (_isVerbose) Log($"UserNetworkBehaviour.OnNetworkSpawn() position={_position.Value} [ID={OwnerClientId}]");

            _isActiveHost.OnValueChanged += UpdateHostHandler;
            _commentsPermissions.OnValueChanged += CommentsPermissionsValueChanged;

            // A host is both server and client and takes this branch, so the else branch runs only
            // on a server with no local client.
            if (IsClient)
            {
                if (_isVerbose) Log($"UserNetworkBehaviour.OnStartClient() IsOwner={IsOwner} [ID={OwnerClientId}]");
                _userBehaviour.StartClient();
                // This applies the replicated pose as it stood at spawn, before any change
                // callback can fire.
                _userBehaviour.SetTransform(_position.Value, _rotation.Value);
                if (IsOwner)
                {
                    if (_isVerbose) Log($"UserNetworkBehaviour.OnStartLocalPlayer() position={_position.Value} [ID={OwnerClientId}]");
                    _userBehaviour.StartLocalPlayer();
                }
                else
                {
                    // Only remote copies follow the replicated pose; the owner drives its own
                    // transform and reports it through SetClientTransformServerRpc.
                    _position.OnValueChanged += RefreshTransform;
                    _rotation.OnValueChanged += RefreshTransform;
                }
            }
            else
            {
                if (_isVerbose) Log($"UserNetworkBehaviour.OnStartServer() [ID={OwnerClientId}]");
                // This clears any anchor so that HasSharedAnchor starts out false for this user.
                _anchorId.Value = new NGOString();
                _userBehaviour.StartServer();
            }
        }

        public override void OnNetworkDespawn()
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.OnNetworkDespawn() [ID={OwnerClientId}]");
            base.OnNetworkDespawn();

            _isActiveHost.OnValueChanged -= UpdateHostHandler;
            _commentsPermissions.OnValueChanged -= CommentsPermissionsValueChanged;
            // This matches the condition under which OnNetworkSpawn subscribed RefreshTransform,
            // so only handlers that were added are removed.
            if (IsClient && !IsOwner)
            {
                _position.OnValueChanged -= RefreshTransform;
                _rotation.OnValueChanged -= RefreshTransform;
            }
            _userBehaviour.RemoveFromSession();
        }

        [ServerRpc] public void SetClientTransformServerRpc(Vector3 position, Vector3 rotation)
        {
            // A default ServerRpc accepts calls only from the owning client, so each user moves
            // only its own object. Other clients receive the new values through RefreshTransform,
            // and the server's behaviour gets them directly.
            _position.Value = position;
            _rotation.Value = rotation;
            _userBehaviour.SetTransform(position, rotation);
        }

        /// <summary>
        /// The user picks a model and experience; the server loads it for the whole session.
        /// </summary>
        [ServerRpc] public void LoadServerRpc(string modelId, ExperienceType expType, string expId, bool useLayoutHeightOffset, NGOString[] additiveExperiences)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.CmdLoad({modelId}, {expType}, {expId}) [ID={OwnerClientId}]");
            _userBehaviour.Load(modelId, expType, expId, useLayoutHeightOffset, additiveExperiences.ToArray());
        }

        /// <summary>
        /// Sets the comment permissions that every user in the session starts with.
        /// </summary>
        [ServerRpc] public void SetDefaultCommentsPermissionsServerRpc(CommentsPermissions permissions)
        {
            _userBehaviour.SetDefaultCommentsPermissions(permissions);
        }

        [ServerRpc] public void SetAnchorIdServerRpc(string id)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.CmdSetAnchorId({id}) [ID={OwnerClientId}]");
            // The new id replicates to every client and shows through AnchorId and
            // HasSharedAnchor.
            _anchorId.Value = new NGOString(id);
        }

        [ServerRpc] public void SetHostServerRpc(ulong clientId)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.CmdSetHost({clientId}) [ID={OwnerClientId}]");
            // Only the current active host may hand the role on. The caller's flag is cleared
            // before the target's is set, so if clientId is the caller's own id the flag goes
            // false and then true, and the caller stays host.
            if (_isActiveHost.Value)
            {
                // If no client matches clientId, nothing changes and only a warning is logged.
                NetworkClient user = NetworkManager.Singleton.FindClient(clientId);
                if (user != null)
                {
                    UpdateHost(false);
                    // The target's component is reached through its player object, so the target
                    // needs one spawned.
                    user.PlayerObject.GetComponent<UserNetworkBehaviour>().UpdateHost(true);
                }
                else
                {
                    Log($"UserNetworkBehaviour.CmdSetHost - Warning: user not found!");
                }
            }
            else
            {
                Log($"UserNetworkBehaviour.CmdSetHost - Warning: not the active host!");
            }
        }

        [ServerRpc]
        public void SetAnchorCreatorServerRpc(float floorHeight, Vector3 position, Vector3 rotation)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetAnchorCreator({floorHeight}, {position}, {rotation}) [ID={OwnerClientId}]");
            _userBehaviour.SetAnchorCreator(floorHeight, position, rotation);
        }

        [ServerRpc] public void RequestStateServerRpc()
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.CmdRequestState() [ID={OwnerClientId}]");
            _userBehaviour.RequestState();
        }

        [ServerRpc] public void SetClientControllerTransformServerRpc(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation)
        {
            _userBehaviour.SetControllerTransform(pPosition, pRotation, sPosition, sRotation);
        }

        [ServerRpc] public void SetClientPointerServerRpc(bool transmit, Vector3 position, Vector3 rotation, float length)
        {
            if (_isVerbose) Log($"UserNetworkBehaviour.SetClientPointer({transmit}, {position}, {rotation}, {length}) [ID={OwnerClientId}]");
            _userBehaviour.SetPointerTransform(transmit, position, rotation, length);
        }

        [ServerRpc] public void CreateClientPointerPinServerRpc(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
        {
            _userBehaviour.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
        }

        [ServerRpc] public void DeleteClientPointerPinServerRpc(int index)
        {
            _userBehaviour.DeletePointerPin(index);
        }

        [ServerRpc] public void LoadDocumentServerRpc(string documentId, long filesize, string documentName)
        {
            _userBehaviour.LoadDocument(documentId, filesize, documentName);
        }

        [ServerRpc] public void HostViewRequestServerRpc(ulong clientId)
        {
            _userBehaviour.HostViewRequest(clientId);
        }

        [ServerRpc] public void HostViewResponseServerRpc(ulong clientId, bool connectionReady, string connectionString, int width, int height)
        {
            _userBehaviour.HostViewResponse(clientId, connectionReady, connectionString, width, height);
        }
        [ServerRpc] public void NotifyCommentsChangedServerRpc()
        {
            _userBehaviour.NotifyCommentsChanged();
        }
        [ServerRpc] public void NotifyCommentsChangedServerRpc(ulong clientID, bool commentsListingChanged)
        {
            _userBehaviour.NotifyCommentsChanged(clientID, commentsListingChanged);
        }
        /// <summary>
        /// This runs on the clients, owner included, and is the path Initialise uses to push the
        /// starting pose.
        /// </summary>
        [ClientRpc] public void ClientTransformClientRpc(Vector3 position, Vector3 rotation)
        {
            _userBehaviour.SetTransform(position, rotation);
        }

        [ClientRpc] public void ClientControllerTransformClientRpc(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation)
        {
            _userBehaviour.SetControllerTransform(pPosition, pRotation, sPosition, sRotation);
        }

        [ClientRpc] public void ClientPointerClientRpc(bool transmit, Vector3 position, Vector3 rotation, float length)
        {
            _userBehaviour.SetPointerTransform(transmit, position, rotation, length);
        }

        [ClientRpc] public void CreateClientPointerPinClientRpc(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
        {
            _userBehaviour.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);
        }

        [ClientRpc] public void DeleteClientPointerPinClientRpc(int index)
        {
            _userBehaviour.DeletePointerPin(index);
        }

        [ClientRpc] public void LoadDocumentClientRpc(string documentId, long filesize, string documentName)
        {
            _userBehaviour.LoadDocument(documentId, filesize, documentName);
        }

        [ClientRpc] public void HostViewRequestClientRpc(ulong clientId)
        {
            _userBehaviour.HostViewRequest(clientId);
        }

        [ClientRpc] public void HostViewResponseClientRpc(ulong clientId, bool connectionReady, string connectionString, int width, int height)
        {
            _userBehaviour.HostViewResponse(clientId, connectionReady, connectionString, width, height);
        }
        [ClientRpc] public void NotifyCommentsChangedClientRpc()
        {
            _userBehaviour.NotifyCommentsChanged();
        }
        [ClientRpc] public void NotifyCommentsChangedClientRpc(ulong clientID, bool commentsListingChanged)
        {
            _userBehaviour.NotifyCommentsChanged(clientID, commentsListingChanged);
        }

        private void UpdateHost(bool isHost)
        {
            Log($"[UserNetwork] Set host state to {isHost} for user {OwnerClientId}");
            // Writing only on a real change means that when UpdateHostHandler calls this after
            // replication, the value already matches and no write is tried. SetHostState still
            // runs on every call, so the behaviour hears of each change.
            if (_isActiveHost.Value != isHost)
            {
                // Errors from the write are logged rather than thrown, so SetHostState below still
                // runs.
                try
                {
                    _isActiveHost.Value = isHost; 
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[UserNet] Failed to set host: {ex.Message}");
                }
            }
            _userBehaviour.SetHostState(isHost);
        }

        private void UpdateHostHandler(bool previousValue, bool newValue)
        {
            Log($"[UserNetwork] Host changed from {previousValue} to {newValue} for user {OwnerClientId}");
            // This fires on each copy of the user that sees the flag change, so each copy updates
            // its own behaviour.
            UpdateHost(newValue);
        }

        private void Initialise()
        {
            if (ClientServerManager.Instance == null)
                Log("ClientServerManager is not available!");

            _isVerbose = ClientServerManager.Instance.IsVerbose;
            if (_isVerbose) Log($"UserNetworkBehaviour.Initialise() [ID={OwnerClientId}]");

            // This passes this component to the manager, which returns the behaviour that every
            // forwarding method here uses.
            _userBehaviour = ClientServerManager.Instance.CreateBehaviour<IUserBehaviour>(this);
        }

        private void RefreshTransform(Vector3 _, Vector3 __)
        {
            // Both arguments are ignored and the current pair is read instead, so a change to
            // either position or rotation reapplies the full pose.
            _userBehaviour.SetTransform(_position.Value, _rotation.Value);
        }

        private void UpdateCommentsPermissions(CommentsPermissions permissions)
        {
            _commentsPermissions.Value = permissions;
        }

        private void CommentsPermissionsValueChanged(CommentsPermissions previousValue, CommentsPermissions newValue)
        {
            // Only the new value is used, and it is handed to this copy's behaviour.
            _userBehaviour.SetUserCommentsPermissions(newValue);
        }

        private void Log(string message)
        {
            // Clients log through Unity's Debug.Log, while a process that is only a server writes
            // to standard output instead.
            if (IsClient) Debug.Log(message); else System.Console.WriteLine(message);
        }
    }
}
