using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Extension methods for the network manager.
    /// </summary>
    public static class NetworkManagerExtensions
    {
        /// <summary>
        /// Find the client for the given client id as the ClientDictionary is not a dictionary.
        /// </summary>
        /// <param name="networkManager">The NGO network manager.</param>
        /// <param name="clientId">the NGO cliend id.</param>
        /// <returns>The connected client or null if not found</returns>
        public static NetworkClient FindClient(this NetworkManager networkManager, ulong clientId)
        {
            // ConnectedClients is only filled on the server, so on a plain client this lookup
            // finds nothing.
            if (networkManager.ConnectedClients.TryGetValue(clientId,out NetworkClient networkClient))
            {
                return networkClient;
            }
            // Null means the client is not connected (or this is not the server); callers must
            // check for it.
            return null;
        }

       
        /// <summary>
        /// Same lookup as FindClient, for callers that need only the yes or no answer.
        /// </summary>
        public static bool HasClient(this NetworkManager networkManager, ulong clientId)
        {
            return networkManager.ConnectedClients.ContainsKey(clientId);
        }

    }
}
