/*
 * Helpers for Netcode for GameObjects. Two of them take a GameObject, find the nearest
 * NetworkObject on it or its parents, and report either whether the local peer owns it or which
 * client owns it. The other three copy a NetworkList of 64-byte fixed strings into managed
 * strings, returned as a List, a string array or an NGOString array. When the GameObject helpers
 * find no NetworkObject, they log an error and return a fallback value instead of throwing.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    public static class NetworkExtensions
    {
        /// <summary>
        /// Check whether we have network authority to manupilate this network object.
        /// </summary>
        /// <param name="networkGameObject">network game obejct</param>
        /// <returns>true if we are the owner</returns>
        public static bool HasAuthority(this GameObject networkGameObject)
        {
            // The null test comes first so that GetComponentInParent is never called on a null
            // object. GetComponentInParent checks the object itself before its ancestors, so a
            // child of a networked object answers for that parent's NetworkObject.
            if (networkGameObject ==  null || networkGameObject.GetComponentInParent<NetworkObject>() == null)
            {
                if(networkGameObject == null)
                {
                    Debug.LogError("HasAuthority not found on null object!");
                }else { 
                    Debug.LogError("HasAuthority not found on " + networkGameObject.name);
                }
                // A null object and an object with no NetworkObject above it both end here, so
                // false also means "not networked", not only "owned by someone else".
                return false;
            }

            // The parent lookup is repeated here. IsOwner is true only on the peer whose client id
            // matches the object's owner.
            return networkGameObject.GetComponentInParent<NetworkObject>().IsOwner;
        }

        public static ulong NetworkID(this GameObject networkGameObject)
        {
            if (networkGameObject == null || networkGameObject.GetComponentInParent<NetworkObject>() == null)
            {
                if (networkGameObject == null)
                {
                    Debug.LogError("NetworkID not found on null object!");
                }
                else
                {
                    Debug.LogError("NetworkID not found on " + networkGameObject.name);
                }
                // Zero is also NetworkManager.ServerClientId, so this fallback gives the same
                // value as an object owned by the server.
                return 0;
            }

            // This returns the owning client's id, not the object's NetworkObjectId.
            return networkGameObject.GetComponentInParent<NetworkObject>().OwnerClientId;
        }

        /// <summary>
        /// Convert a NetworkList[FixedString64] to a List[string].
        /// </summary>
        /// <param name="list">A NetworkList</param>
        /// <returns>A normnal C# list</returns>
        public static System.Collections.Generic.List<string> ToList(
            this NetworkList<FixedString64Bytes> list)
        {
            System.Collections.Generic.List<string> returnList = new System.Collections.Generic.List<string>();

            // List order is kept, and each FixedString64Bytes becomes a new managed string through
            // ToString.
            foreach(FixedString64Bytes item in list)
            {
                returnList.Add(item.ToString());
            }
            return returnList;
        }

        public static string[] ToArray(
            this NetworkList<FixedString64Bytes> list)
        {
            // The array is sized from Count first, so an empty NetworkList gives a zero-length
            // array, not null.
            string[] returnArray = new string[list.Count];
            for(int i = 0; i < list.Count; i++)
            {
                returnArray[i] = list[i].ToString();
            }
            return returnArray;
        }

        public static NGOString[] ToNGOArray(
            this NetworkList<FixedString64Bytes> list)
        {
            // This is the same copy as ToArray, except each string is wrapped in a new NGOString.
            NGOString[] returnArray = new NGOString[list.Count];
            for(int i = 0; i < list.Count; i++)
            {
                returnArray[i] = new NGOString(list[i].ToString());
            }
            return returnArray;
        }
    }

}
