/*
 * Contract for applying a shared floor height and a shared world origin position and rotation.
 */
using UnityEngine;
using Unity.Netcode;

namespace XRServer {
    public interface IAnchorBehaviour {
        void SetClientSharedFloorLevel(float height);

        void SetClientSharedWorldOrigin(Vector3 position, Vector3 rotation);
    }
}
