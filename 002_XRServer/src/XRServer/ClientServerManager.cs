/*
 * Process-wide access point that forwards verbosity, behaviour creation and behaviour-type lookup
 * to one IClientServer implementation chosen at startup. CreateInstance must run before Instance
 * is read; calling it again keeps the same instance but swaps its implementation.
 */
using System;
using Assets.Scripts.Interaction;
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    public class ClientServerManager
    {
        public static ClientServerManager Instance { get; private set; }
        private IClientServer _implementation;

        private ClientServerManager(IClientServer implementation)
        {
            Debug.Log($"Created {nameof(ClientServerManager)}");
            _implementation = implementation;
        }
        
        public static void CreateInstance(IClientServer implementation)
        {
            if (Instance == null)
            {
                Instance = new ClientServerManager(implementation);
            }
            else
            {
                Instance._implementation = implementation;
            }
        }

        public bool IsVerbose => _implementation.IsVerbose;

        /// <summary>
        /// Forwards to the implementation; for example, CADModelNetworkBehaviour gets its ICADModel
        /// this way.
        /// </summary>
        public T CreateBehaviour<T>(NetworkBehaviour owner)
        {
            return _implementation.CreateBehaviour<T>(owner);
        }

        public Type GetBehaviourType(NetworkedActionType actionType)
        {
            return _implementation.GetNetworkBehaviour(actionType);
        }
    }
}
