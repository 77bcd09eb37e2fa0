/*
 * Runs a scripted session server from start to finish. It builds the server scene, connects two
 * clients, calls a user's and the shared action manager's server RPCs as those clients would,
 * hands over the host role, lets a late joiner ask for state, then disconnects everyone, printing
 * the host after each step. It then resets the engine, writes a converter input file that names
 * the bin, FBX and log paths in a temporary streaming-assets folder, and builds and steps the
 * converter scene. It returns 1 when the first frame quits or the manager is not serving, and 0
 * after the converter run.
 */
using System;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using XRServer;

namespace XRServerHost
{
    /// <summary>
    /// Plays the engine's part: loads the server scene, runs frames, lets two users (and a late joiner) connect
    /// through the NetworkManager and calls their RPCs as their clients would; then runs the converter once.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var main = Scene.BuildSessionServer();
            // Start runs on this first frame, so IsServer is only checked after the step.
            Engine.Step();
            var network = NetworkManager.Singleton;
            if (Engine.QuitRequested || !network.IsServer) return 1;
            // Only client RPCs whose method name begins with Target are printed; every other RPC
            // passes silently.
            network.ClientRpcSent += m => { if (m.Method.StartsWith("Target")) Console.WriteLine($"  state sent {m}"); };

            ulong first = network.ConnectClient();
            ulong second = network.ConnectClient();
            // PrintHost comes after a step so the two connections made above are processed before
            // their users are read.
            Engine.Step();
            PrintHost(network);

            // The first user loads a model and the session's shared actions follow.
            User(network, first).LoadServerRpc("model-42", ExperienceType.Layout, "layout-7", false, new NGOString[0]);
            // The action manager is found in the scene rather than through a client, and its
            // server RPCs are called on it directly.
            var actions = UnityEngine.Object.FindObjectOfType<NetworkedBehaviourManager>();
            actions.BoolActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.ToggleTableView, true);
            // Sixty transform actions with index i; each sends position Vector3.one * i, for
            // example (5,5,5) when i is 5, followed by zero and one.
            for (int i = 0; i < 60; i++)
                actions.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.TransformComponent, i, new[] { Vector3.one * i, Vector3.zero, Vector3.one });
            actions.IntIntActionServerRpc((int)NetworkedActionType.Animation, 3, 0, 1, 2);
            actions.BoolStringActionServerRpc((int)NetworkedActionType.HideShow, 0, 0, false, "Wheel");
            // The first user hands the host role to the second client's id; PrintHost then lists
            // whichever users report IsActiveHost.
            User(network, first).SetHostServerRpc(second);
            PrintHost(network);

            Console.WriteLine("A late joiner connects and asks for the session's state:");
            ulong late = network.ConnectClient();
            User(network, late).RequestStateServerRpc();
            Engine.Run(2f);

            // Clients leave in the order second, first, late, and PrintHost only runs while
            // IsServer still holds.
            foreach (ulong id in new[] { second, first, late })
            {
                Console.WriteLine($"Client {id} leaves:");
                network.DisconnectClient(id);
                Engine.Run(1f);
                if (network.IsServer) PrintHost(network);
            }
            Console.WriteLine($"Session ended: server listening={network.IsServer}, application quit={Engine.QuitRequested}");

            Engine.Reset();
            Console.WriteLine("FBX converter:");
            Application.streamingAssetsPath = Path.Combine(Path.GetTempPath(), "XRServerHost");
            Directory.CreateDirectory(Application.streamingAssetsPath);
            string job = Path.Combine(Application.streamingAssetsPath, "job");
            // InputFile.xml names the bin input, FBX output and log paths, which all share the job
            // prefix, for example <temp>/XRServerHost/job.bin.
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "InputFile.xml"),
                $"<FBXParameters><BinFilePath>{job}.bin</BinFilePath><FbxFilePath>{job}.fbx</FbxFilePath><LogFilePath>{job}.log</LogFilePath></FBXParameters>");
            Scene.BuildConverter();
            Engine.Step();
            Console.WriteLine($"Converter quit: {Engine.QuitRequested}, FBX written: {File.Exists(job + ".fbx")}, log:");
            // The log is printed whether or not the FBX was written.
            Console.WriteLine(File.ReadAllText(job + ".log"));
            return 0;
        }

        /// <summary>
        /// Reaches a client's user script through its player object, which is spawned from the User
        /// prefab set in Scene.
        /// </summary>
        static UserNetworkBehaviour User(NetworkManager network, ulong clientId) =>
            network.ConnectedClients[clientId].PlayerObject.GetComponent<UserNetworkBehaviour>();

        /// <summary>
        /// Joins the ids of connected clients whose user reports IsActiveHost; when there are none,
        /// only "Host: client " is printed.
        /// </summary>
        static void PrintHost(NetworkManager network) =>
            Console.WriteLine("Host: client " + string.Join(", ", network.ConnectedClientsIds.Where(id => User(network, id).IsActiveHost)));
    }
}
