/*
 * Supplies a verbose flag, behaviours created for an owner, and behaviour types per action type.
 */
using System;
using Unity.Netcode;

namespace XRServer {
    public interface IClientServer {
        bool IsVerbose { get; }

        T CreateBehaviour<T>(NetworkBehaviour owner);
        Type GetNetworkBehaviour(NetworkedActionType actionType);
    }
}
