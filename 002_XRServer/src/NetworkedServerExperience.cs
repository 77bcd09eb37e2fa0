using UnityEngine;
using XRServer;

/*
 * Requests (server side behaviour).
 * 
 * There are no prefabs used in requests that would normally be pressed for experiences such
 * as zoom to layer, select layer, zoom to reference
 * 
 */
class NetworkedServerExperience : BaseNetworkedBehaviour
{
    /// <summary>
    /// Only logs; this type keeps no state of its own.
    /// </summary>
    void OnDestroy() {
        if (MainNS.Instance.IsVerbose) {
            System.Console.WriteLine("ServerExperience:OnDestroy()");
        }
    }
}
