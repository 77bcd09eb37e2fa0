/*
 * Keeps a shared floor height and world origin (position and rotation) in network variables and
 * passes them to a behaviour created by ClientServerManager. Values given to SetInitialData before
 * spawn are buffered in the start fields, and the server writes them into the network variables
 * once Initialise runs from OnNetworkSpawn. Later calls write to the variables directly. The
 * server RPCs update the variables and the local behaviour, while the client RPCs only forward
 * values to the behaviour. On spawn, each client applies the current synchronised values.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    public class AnchorNetworkBehaviour : NetworkBehaviour
    {
        private IAnchorBehaviour _anchorBehaviour;
        private bool _isVerbose;

        /// <summary>
        /// Stays false until Initialise runs from OnNetworkSpawn, and it stays true after that, so
        /// the setup happens once per instance.
        /// </summary>
        private bool _hasInitialised = false;
        private float _startHeight;
        private Vector3 _startPosition = Vector3.zero;
        private Vector3 _startRotation = Vector3.zero;

        private readonly NetworkVariable<float> _floorHeight = new NetworkVariable<float>();
        private readonly NetworkVariable<Vector3> _originPosition = new NetworkVariable<Vector3>();
        private readonly NetworkVariable<Vector3> _originRotation = new NetworkVariable<Vector3>();

        /// <summary>
        /// The function to run when NetworkObject is spawned by server,
        /// note that RPCs calls wont work from Awake or Start without this.
        /// e.g. RPCs needs this with scene #1 and scene change.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            // Must come before the log and the client branch, because it sets _isVerbose and
            // creates _anchorBehaviour, which the client calls below use.
            Initialise();

            if (_isVerbose)
                Log($"[SharedAnchor] OnNetworkSpawn() floor={_floorHeight.Value}, pos={_originPosition.Value}, rot={_originRotation.Value} [ID={OwnerClientId}]");

            // update to current values once connected as clients
            if (IsClient)
            {
                // On a host, IsClient is also true, so the host's own behaviour receives the
                // synchronised values as well.
                _anchorBehaviour.SetClientSharedFloorLevel(_floorHeight.Value);
                _anchorBehaviour.SetClientSharedWorldOrigin(_originPosition.Value, _originRotation.Value);
            }
        }

        public void SetInitialData(float height, Vector3 position, Vector3 rotation)
        {
            // For example, a call with height 1.2 before spawn only fills _startHeight, and the
            // server replays it into _floorHeight during Initialise.
            if (_hasInitialised)
            {
                _floorHeight.Value = height;
                _originPosition.Value = position;
                _originRotation.Value = rotation;
            }
            else
            {
                _startHeight = height;
                _startPosition = position;
                _startRotation = rotation;
            }
        }

        [ServerRpc]
        public void SetFloorLevelServerRpc(float height)
        {
            if (_isVerbose)    
                Log($"[SharedAnchor Server] SetFloorLevel({height}) [ID={OwnerClientId}]");

            // Clients get the new value through variable sync; the direct call updates the
            // server's own behaviour, since nothing in this class listens for value changes.
            _floorHeight.Value = height;
            _anchorBehaviour.SetClientSharedFloorLevel(height);
        }

        [ServerRpc]
        public void SetWorldOriginServerRpc(Vector3 position, Vector3 rotation)
        {
            if (_isVerbose)     
                Log($"[SharedAnchor Server] SetWorldOrigin({position}, {rotation}) [ID={OwnerClientId}]");

            _originPosition.Value = position;
            _originRotation.Value = rotation;
            _anchorBehaviour.SetClientSharedWorldOrigin(position, rotation);
        }

        [ClientRpc]
        public void ShareFloorHeightClientRpc(float height)
        {
            if (_isVerbose)     
                Log($"[SharedAnchor Client] SharedFloorLevel({height}) [ID={OwnerClientId}]");

            _anchorBehaviour.SetClientSharedFloorLevel(height);
        }

        [ClientRpc]
        public void ShareWorldOriginClientRpc(Vector3 position, Vector3 rotation)
        {
            if (_isVerbose)     
                Log($"[SharedAnchor Client] ShareWorldOriginClientRpc({position},{rotation}) [ID={OwnerClientId}]");

            _anchorBehaviour.SetClientSharedWorldOrigin(position, rotation);
        }

        /// <summary>
        /// Clients log through Unity's console, and a server that isn't also a client writes to
        /// standard output.
        /// </summary>
        private void Log(string message)
        {
            if (IsClient)
                Debug.Log(message);
            else
                System.Console.WriteLine(message);
        }

        private void Initialise()
        {
            if (!_hasInitialised)
            {                
                _isVerbose = ClientServerManager.Instance.IsVerbose;
                _anchorBehaviour = ClientServerManager.Instance.CreateBehaviour<IAnchorBehaviour>(this);
                if (_isVerbose)
                    Log($"[SharedAnchor] Initialise([ID={OwnerClientId}]");
                _hasInitialised = true;

                // Only the server replays the buffered start values, since these network variables
                // are written on the server side and clients receive them through sync.
                if (IsServer)
                    SetInitialData(_startHeight, _startPosition, _startRotation);
            }
        }
    }
}
