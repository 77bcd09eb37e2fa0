/*
 * Supplies the server-side implementations behind IClientServer. CreateBehaviour takes the
 * interface a caller asks for, adds the matching server component to the owning network object's
 * GameObject and returns it as that interface. GetNetworkBehaviour maps each networked action type
 * to the Type of its server-side NetworkBehaviour. IsVerbose reads its value from MainNS.Instance.
 */
using System;
using UnityEngine;
using Unity.Netcode;
using XRServer;

public class ServerManager : IClientServer {
    public bool IsVerbose {
        get {
            return MainNS.Instance.IsVerbose;
        }
    }

    /// <summary>
    /// Matches typeof(T) exactly, so T must be the interface itself, since a derived or concrete
    /// type falls through to the warning. Each call adds a new component, so asking twice for the
    /// same type attaches two components.
    /// </summary>
    public T CreateBehaviour<T>(NetworkBehaviour owner) {
        Type typeofT = typeof(T);

        if (typeofT is not null) {
            if (typeofT == typeof(IUserBehaviour)) {
                ServerUser user = owner.gameObject.AddComponent<ServerUser>();
                // Only the user component is given the owner's client id, which it later uses when
                // logging and when calling MainNS for host and state requests.
                user.SetConnection(owner.OwnerClientId);
                // The cast goes through object because the compiler cannot convert ServerUser
                // straight to an unconstrained T.
                return (T)(object)user;
            } else if (typeofT == typeof(ICADModel)) {
                ServerCADModel cadModel = owner.gameObject.AddComponent<ServerCADModel>();
                return (T)(object)cadModel;
            } else if (typeofT == typeof(IPointerBehaviour)) {
                ServerPointer pointer = owner.gameObject.AddComponent<ServerPointer>();
                return (T)(object)pointer;
            } else if (typeofT == typeof(INetworkedActionManager)) {
                NetworkedActionManager actionManager = owner.gameObject.AddComponent<NetworkedActionManager>();
                return (T)(object)actionManager;
            } else if (typeofT == typeof(IAnchorBehaviour)) {
                ServerAnchor anchor = owner.gameObject.AddComponent<ServerAnchor>();
                return (T)(object)anchor;
            }
        }

        Debug.LogWarning("[ServerManager] CreateBehaviour - unknown type: " + typeof(T).Name);
        return default(T);
    }

    /// <summary>
    /// Action types that are not listed return null, so callers must handle a missing mapping.
    /// </summary>
    public Type GetNetworkBehaviour(NetworkedActionType actionType) {
        if (actionType == NetworkedActionType.Layout) {
            return typeof(NetworkedServerLayout);
        } else if (actionType == NetworkedActionType.Snapshot) {
            return typeof(NetworkedServerExperience);
        } else if (actionType == NetworkedActionType.Animation) {
            return typeof(NetworkedServerAnimation);
        } else if (actionType == NetworkedActionType.Measurement) {
            return typeof(NetworkedServerMeasurement);
        } else if (actionType == NetworkedActionType.HideShow) {
            return typeof(NetworkedServerHideShow);
        } else if (actionType == NetworkedActionType.Manipulation) {
            return typeof(NetworkedServerManipulation);
        } else if (actionType == NetworkedActionType.SwapMaterial) {
            return typeof(NetworkedServerSwapMaterial);
        } else if (actionType == NetworkedActionType.ProductStructure) {
            return typeof(NetworkedServerProductStructure);
        } else if (actionType == NetworkedActionType.Waypoints) {
            return typeof(NetworkedServerWaypoints);
        } else if (actionType == NetworkedActionType.SwapComponent) {
            return typeof(NetworkedServerSwapComponent);
        } else if (actionType == NetworkedActionType.Undo) {
            return typeof(NetworkedServerUndo);
        }

        return null;
    }
}
