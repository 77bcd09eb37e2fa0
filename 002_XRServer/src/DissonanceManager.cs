/*
 * Waits, as a coroutine Start, until the NetworkManager singleton reports running as server, then
 * activates the serialized setup object.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;

public class DissonanceManager : MonoBehaviour
{
    [SerializeField]
    GameObject dissonanceSetup; 

    IEnumerator Start()
    {
        System.Console.WriteLine($"[DissonanceManager] waiting for server... ({NetworkManager.Singleton.IsServer})");
        // Checked once per frame; if the server never starts, the setup object stays inactive.
        yield return new WaitUntil(() => { return NetworkManager.Singleton.IsServer; });
        System.Console.WriteLine($"[DissonanceManager] activating dissonance");
        dissonanceSetup.SetActive(true);
    }
}
