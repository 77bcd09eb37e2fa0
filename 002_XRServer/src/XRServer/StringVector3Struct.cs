using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Network payload pairing a string with a Vector3 that serializes itself.
    /// </summary>
    public struct StringVector3Struct : INetworkSerializable
    {
        public string StringValue;
        public Vector3 VectorValue;
        
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // A null string cannot be written, so it is replaced with "" before serializing.
            if (StringValue == null)
            {
                Debug.Log("[NETCODE] Null string for StringVector3Struct");
                StringValue = string.Empty;
            }
            // Writes characters two bytes wide, so characters beyond single-byte range survive the
            // transfer.
            serializer.SerializeValue(ref StringValue, oneByteChars:false);
            serializer.SerializeValue(ref VectorValue);
        }
    }
}
