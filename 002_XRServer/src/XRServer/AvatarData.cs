/*
 * Packs a user's avatar appearance and device platform into a Netcode-serialisable struct. The
 * single NetworkSerialize method both writes and reads the fields in a fixed order.
 */
using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    public struct AvatarData : INetworkSerializable
    {
        public string userName;
        public bool isMale;
        public Color colour;
        public AvatarBody body;
        public AvatarHeadwear headwear;
        public AvatarEyewear eyewear;
        public DevicePlatform devicePlatform;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // userName = null when sending to a client it cannot deserialize
            if (userName == null)
            {
                // The empty string is stored back into this struct, so after serialising, userName
                // reads as empty rather than null.
                Debug.Log("[NETCODE] Null string for AvatarData");
                userName = string.Empty;
            }

            // This order is the wire layout, so sender and receiver must serialise the same fields
            // in the same order.
            serializer.SerializeValue(ref userName);
            serializer.SerializeValue(ref isMale);
            serializer.SerializeValue(ref colour);
            serializer.SerializeValue(ref body);
            serializer.SerializeValue(ref headwear);                          
            serializer.SerializeValue(ref eyewear);                          
            serializer.SerializeValue(ref devicePlatform);
        }

        public override string ToString()
        {
            return $"{userName} [{isMale}, {colour}, {body}, {headwear}, {eyewear}, {devicePlatform}]";
        }
    }
}
