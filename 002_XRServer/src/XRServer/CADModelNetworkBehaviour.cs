/*
 * Keeps one CAD model in step across a networked session: the server holds the model id,
 * experience settings and transform in replicated variables, and each client applies them to a
 * local ICADModel created through ClientServerManager. Experience settings given before the object
 * spawns are held in the _config fields and written to the network variables when Initialise runs
 * on the server. The server announces a new model with LoadModelClientRpc, while clients that
 * spawn later read the replicated values in OnNetworkSpawn. Transform changes and component
 * selection come from clients through server RPCs and are sent back out to clients.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;

namespace XRServer
{
    public partial class CADModelNetworkBehaviour : NetworkBehaviour
    {
        private NetworkVariable<bool> _useLayoutHeightOffset = new NetworkVariable<bool>(false);
        private NetworkVariable<ExperienceType> _expType = new NetworkVariable<ExperienceType>(ExperienceType.None);
        private NetworkVariable<NGOString> _expId = new NetworkVariable<NGOString>(null);
        private NetworkVariable<NGOString> _modelId = new NetworkVariable<NGOString>(null);
        private NetworkVariable<Vector3> _position = new NetworkVariable<Vector3>(Vector3.zero);
        private NetworkVariable<Vector3> _rotation = new NetworkVariable<Vector3>(Vector3.zero);
        private NetworkVariable<float> _scale = new NetworkVariable<float>(0f);
        /// <summary>
        /// Created in Awake, not here, so the list exists before the object spawns.
        /// </summary>
        private NetworkList<FixedString64Bytes> _additionalExperienceIds;

        /// <summary>
        /// One-element target buffer reused by SetStateForUser, so each targeted send does not
        /// allocate a new array.
        /// </summary>
        private ulong[] _target = new ulong[1];
        private ICADModel _cadModel;

        private bool _isVerbose;
        /// <summary>
        /// Set once by Initialise; until then ConfigureNetworkData stores values in the _config
        /// fields instead of writing the network variables.
        /// </summary>
        private bool _hasInitialised;
        
        /// <summary>
        /// Experience settings held until Initialise applies them on the server; the list field
        /// keeps the caller's list reference, not a copy.
        /// </summary>
        private string _configId = string.Empty;
        private string _selectedComponent;
        private ExperienceType _configExpType;
        private bool _configUseLayoutHeightOffset;
        private List<string> _configAdditionalExperienceIds;

        public string SelectedComponent => _selectedComponent;

        /// <summary>
        /// Applies the replicated transform values again to the local model; it needs _cadModel, so
        /// it is only valid after Initialise.
        /// </summary>
        public void RefreshTransform()
        {
            _cadModel.SetTransform(_position.Value, _rotation.Value, _scale.Value);
        }
        
        #region Network Lifecycle

        /// <summary>
        /// Clients load whatever model is already replicated; the server instead resets the model
        /// and transform variables to defaults, keeping any experience id already set, with scale 1
        /// so the model is not collapsed.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            
            // Runs before anything touches _cadModel, which Initialise creates.
            Initialise();
            
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.OnNetworkSpawn() IsServer={IsServer}, IsClient={IsClient}, IsHost={IsHost} [ID={OwnerClientId}]");
            }

            // The handler only logs; clients actually load the model through the explicit load
            // calls below and through LoadModelClientRpc.
            _modelId.OnValueChanged += LoadModel;
           
            if (IsClient)
            {
                if (_isVerbose)
                {
                    if (_modelId.Value == null)
                    {
                        Log($"[{nameof(CADModelNetworkBehaviour)}] _modelID Value is null");       
                    }
                    else
                    {
                        Log($"[{nameof(CADModelNetworkBehaviour)}] _modelID hasText={_modelId.Value.hasText}");       
                    }
                }
                
                // Also guards against a null value, so a client joining before any model is set
                // skips loading but still applies the transform.
                if (_modelId.Value is { hasText: true })
                {
                    _cadModel.LoadModel(_expType.Value, _additionalExperienceIds.ToArray(), _modelId.Value.ToString(), _expId.Value.ToString(), _useLayoutHeightOffset.Value);
                }
                
                _cadModel.SetTransform(_position.Value, _rotation.Value, _scale.Value);
            }
            else
            {
                Log($"[{nameof(CADModelNetworkBehaviour)}] initialising for server");   
                _expId.Value ??= new NGOString();
                _modelId.Value = new NGOString();
                _position.Value = Vector3.zero;
                _rotation.Value = Vector3.zero;
                // Scale starts at 1 on the server, while the variable's declared default is 0.
                _scale.Value = 1;
            }
        }

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            
            // Detaches the handler added in OnNetworkSpawn, so a respawn does not subscribe it
            // twice.
            _modelId.OnValueChanged -= LoadModel;
        }
        
        [ClientRpc]
        public void ModelTransformClientRpc(Vector3 position, Vector3 rotation, float scale)
        {
            _cadModel.SetTransform(position, rotation,scale);
        }

        #endregion

        
        /// <summary>
        /// Server-only: stores the new id for late joiners and tells the current clients to load it
        /// with the current experience settings.
        /// </summary>
        public void SetModelData(string modelID)
        {
            if (!IsServer)
            {
                return;
            }

            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.SetModelData({modelID}) [ID={OwnerClientId}]");
            }
            
            // Skips a repeat of the current non-empty id; for example, with "A" stored, calling
            // with "A" returns early, but calling with "" when "" is stored still resends the
            // load.
            if (_modelId.Value != null && modelID == _modelId.Value.ToString() && !string.IsNullOrEmpty(modelID))
            {
                if (_isVerbose)
                {
                    Log("CADModelNetworkBehaviour.SetModelData - modelID matches previous value");
                }
                return;
            }
                
            _modelId.Value = new NGOString(modelID);

            LoadModelClientRpc(_expType.Value, _additionalExperienceIds.ToNGOArray(), modelID, _expId.Value.ToString(), _useLayoutHeightOffset.Value);
        }

        public void SetModelExperienceData(ExperienceType expType, string id, bool useLayoutHeightOffset = false, 
            List<string> additionalExperienceIds = null)
        {
            if (!IsServer)
            {
                return;
            }

            ConfigureNetworkData(expType, id, useLayoutHeightOffset, additionalExperienceIds);
        }

        /// <summary>
        /// Before Initialise, the arguments are only stored and applied later by Initialise on the
        /// server; after it, they go straight into the network variables.
        /// </summary>
        private void ConfigureNetworkData(ExperienceType expType, string id, bool useLayoutHeightOffset = false,
            List<string> additionalExperienceIds = null)
        {
            if (_hasInitialised)
            {
                _useLayoutHeightOffset.Value = useLayoutHeightOffset;
                _expType.Value = expType;
                _expId.Value = new NGOString(id);
                // Cleared first, so the list ends up holding only the ids from this call, or none
                // when the argument is null.
                _additionalExperienceIds.Clear();
                if (additionalExperienceIds is not null)
                {
                    foreach (var expId in additionalExperienceIds)
                    {
                        _additionalExperienceIds.Add(expId);
                    }
                }

                Log($"{nameof(CADModelNetworkBehaviour)}.{nameof(ConfigureNetworkData)} ({_expType.Value}, {_expId.Value}, {_useLayoutHeightOffset.Value}, {_additionalExperienceIds.Count})");
                
            }
            else
            {
                _configExpType = expType;
                _configId = id;
                _configUseLayoutHeightOffset = useLayoutHeightOffset;
                _configAdditionalExperienceIds = additionalExperienceIds;
            }
        }

        /// <summary>
        /// Sends the server's current selection to the single client given, for example a newly
        /// connected one.
        /// </summary>
        public void SetStateForUser(ulong connectionID)
        {
            if (!IsServer)
            {
                return;
            }
            
            var clientRpcParams = new ClientRpcParams();
            _target[0] = connectionID;
            clientRpcParams.Send.TargetClientIds = _target;
            TargetStateClientRpc(_selectedComponent, clientRpcParams);
        }
        
        [ClientRpc]
        private void TargetStateClientRpc(string selected, ClientRpcParams clientParams = default)
        {
            // Overwrites the selection on the receiving client only; it does not call
            // ComponentSelected on the model.
            _selectedComponent = selected;
        }
        
        /// <summary>
        /// Tells every client to load the model with the given experience settings.
        /// </summary>
        [ClientRpc]
        private void LoadModelClientRpc(ExperienceType expType, NGOString[] additionalExperienceIds, string modelID, string expId, bool useLayoutHeightOffset)
        {
            _cadModel.LoadModel(expType, additionalExperienceIds.ToArray(), modelID, expId, useLayoutHeightOffset);
        }

        [ClientRpc]
        private void ComponentSelectClientRpc(string instanceName)
        {
            _cadModel.ComponentSelected(instanceName);
        }
        
        #region Commands - Messages from Client to Server
        
        /// <summary>
        /// Writes the network variables so late joiners pick up the transform, and applies it to
        /// the server's own model.
        /// </summary>
        [ServerRpc]
        public void SetTransformServerRpc(Vector3 position, Vector3 rotation, float scale)
        {
            _position.Value = position;
            _rotation.Value = rotation;
            _scale.Value = scale;
            _cadModel.SetTransform(position, rotation, scale);
        }
        
        [ServerRpc]
        public void ComponentSelectServerRpc(string instanceName)
        {
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.CmdComponentSelect({instanceName}) [ID={OwnerClientId}]");
            }
            // Broadcasts only when the selection actually changes, so clients are not told again
            // about the same component.
            if (_selectedComponent != instanceName)
            {
                _selectedComponent = instanceName;
                ComponentSelectClientRpc(instanceName);
            }
        }
        
        #endregion
        
        #region Hook Callbacks

        private void LoadModel(NGOString oldID, NGOString modelID)
        {
            if (_isVerbose)
            {
                Log($"CADModelNetworkBehaviour.LoadModel value changed from [{oldID}] to [{modelID}],  (_modelId={_modelId.Value} owner={OwnerClientId})");
            }
        }
        
        #endregion
        
        #region Utilities

        /// <summary>
        /// Runs once, on the first spawn; ClientServerManager.CreateInstance must have been called
        /// first, since this reads its Instance.
        /// </summary>
        private void Initialise()
        {
            if (!_hasInitialised)
            {
                _isVerbose = ClientServerManager.Instance.IsVerbose;
                if (_isVerbose)
                {
                    Log($"CADModelNetworkBehaviour.Initialise(...) [ID={NetworkBehaviourId}/{NetworkObjectId}/{OwnerClientId}]");
                }
                _cadModel = ClientServerManager.Instance.CreateBehaviour<ICADModel>(this);
                _hasInitialised = true;

                if (IsServer)
                {
                    // Applies any settings given before the spawn, or the defaults when none were
                    // given.
                    ConfigureNetworkData(_configExpType, _configId, _configUseLayoutHeightOffset, _configAdditionalExperienceIds);
                }
            }
        }
        
        /// <summary>
        /// On a dedicated server, IsClient is false, so messages go to standard output instead of
        /// the Unity log.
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

        private void Awake()
        {
            _additionalExperienceIds = new NetworkList<FixedString64Bytes>();
        }

        #endregion
    }
}
