/*
 * Forwards the floor height and world origin set on the server to clients, through client RPCs on
 * the AnchorNetworkBehaviour attached to the same object.
 */
using System;

using UnityEngine;

using XRServer;

class ServerAnchor : MonoBehaviour, IAnchorBehaviour
{
    AnchorNetworkBehaviour _anchorNetworkBehaviour;

    public void SetClientSharedFloorLevel(float height)
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine(string.Format("ServerAnchor.SetClientSharedFloorLevel({0})", height));
        }
        _anchorNetworkBehaviour.ShareFloorHeightClientRpc(height);
    }

    public void SetClientSharedWorldOrigin(Vector3 position, Vector3 rotation)
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine(string.Format("ServerAnchor.SetClientSharedWorldOrigin({0}, {1})", position, rotation));
        }
        _anchorNetworkBehaviour.ShareWorldOriginClientRpc(position, rotation);
    }

    /// <summary>
    /// The behaviour is looked up once here, so calling either Set method before Start has run
    /// would find the field null.
    /// </summary>
    private void Start()
    {
        _anchorNetworkBehaviour = GetComponent<AnchorNetworkBehaviour>();
    }

    private void OnDestroy()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerAnchor:OnDestroy()");
        }
    }
}
