/*
 * Keeps a pointer's position, rotation, length, primary flag and laser state in Netcode network
 * variables and hands the visual work to a behaviour obtained from ClientServerManager. On spawn
 * the object first fetches that behaviour, then, on clients, applies the stored transform values
 * to it, so the pointer starts from the last values the server wrote. The server RPC both stores
 * new values in the network variables and redraws locally; the client RPC only redraws and stores
 * nothing.
 */
using Unity.Netcode;
using UnityEngine;


namespace XRServer
{
    public class PointerNetworkBehaviour : NetworkBehaviour
    {
        private readonly NetworkVariable<Vector3> _position = new();
        private readonly NetworkVariable<Vector3> _rotation = new();
        private readonly NetworkVariable<float> _length = new();
        private NetworkVariable<bool> _isPrimaryPointer = new(false);

        public NetworkVariable<bool> IsPrimaryPointer { get => _isPrimaryPointer; set => _isPrimaryPointer = value; }
        public NetworkVariable<LaserVisualState> CurrentLaserVisualState => _currentLaserVisualState;

        /// <summary>
        /// Only the server may write this value, while every peer can read it; NotSet is the
        /// starting value before any state is assigned.
        /// </summary>
        private readonly NetworkVariable<LaserVisualState> _currentLaserVisualState = new(
            LaserVisualState.NotSet,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        public enum LaserVisualState
        {
            FullLaser,
            PartialLaser,
            NoLaser,
            NotSet
        }
        
        private IPointerBehaviour _pointerBehaviour;
        private bool _isVerbose;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Initialise must run first, since the SetTransform call below uses the behaviour it
            // creates.
            Initialise();
            if(_isVerbose)
                Log($"PointerNetworkBehaviour.OnNetworkSpawn() [ID={OwnerClientId}]");
            if (IsClient)
            {
                _pointerBehaviour.SetTransform(
                    _position.Value,
                    _rotation.Value,
                    _length.Value);
            }
        }

        #region remote procedure calls

        [ServerRpc]
        public void SetClientTransformServerRpc(
            Vector3 position,
            Vector3 rotation,
            float length)
        {
            // store the networked variables
            _position.Value = position;
            _rotation.Value = rotation;
            _length.Value = length;

            // update local visuals
            _pointerBehaviour.SetTransform(position, rotation, length);
        }

        [ClientRpc]
        public void PointerTransformClientRpc(
            Vector3 position,
            Vector3 rotation,
            float length)
        {
            // update local visuals
            _pointerBehaviour.SetTransform(position, rotation, length);
        }

        #endregion

        /// <summary>
        /// Clients log to the Unity console; a process that is not a client writes to standard
        /// output instead.
        /// </summary>
        private void Log(string message)
        {
            if (IsClient) Debug.Log(message);
            else System.Console.WriteLine(message);
        }

        private void Initialise()
        {
            // Verbosity is read before the log call below so that call honours it.
            _isVerbose = ClientServerManager.Instance.IsVerbose;
            if (_isVerbose)
                Log($"PointerNetworkBehaviour.Initialise(...) [ID={OwnerClientId}]");
            _pointerBehaviour = ClientServerManager.Instance.CreateBehaviour<IPointerBehaviour>(this);
        }
    }
}
