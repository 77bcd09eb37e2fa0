using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using XRServer;
using XRServerHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Each test is a fresh run of the engine: a new scene, and the scripts' singletons as a new process has them.
static class Host
{
    // What the server sent to clients since the server was built.
    static readonly List<ClientRpcMessage> sent = new List<ClientRpcMessage>();

    public static void Fresh()
    {
        Engine.Reset();
        foreach (var t in typeof(MainNS).Assembly.GetTypes().Where(typeof(Component).IsAssignableFrom))
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.FieldType == t))
                f.SetValue(null, null);
    }

    // The session server started as with "-port 7777", with the given users connected.
    public static NetworkManager Server(int users)
    {
        Fresh();
        var main = Scene.BuildSessionServer();
        sent.Clear();
        NetworkManager.Singleton.ClientRpcSent += sent.Add;
        typeof(MainNS).GetProperty("Port").SetValue(main, (ushort)7777);
        Engine.Step();
        for (int i = 0; i < users; i++) NetworkManager.Singleton.ConnectClient();
        Engine.Step();
        return NetworkManager.Singleton;
    }

    public static UserNetworkBehaviour User(this NetworkManager n, ulong id) => n.ConnectedClients[id].PlayerObject.GetComponent<UserNetworkBehaviour>();

    public static ulong[] Hosts(this NetworkManager n) => n.ConnectedClientsIds.Where(id => n.User(id).IsActiveHost).ToArray();

    public static ClientRpcMessage[] Sent(this NetworkManager n, string method, ulong? to = null) =>
        sent.Where(m => m.Method == method && (to == null || m.TargetClientId == to)).ToArray();

    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    // A user loads a model, which spawns the shared actions' manager.
    public static NetworkedBehaviourManager Load(this NetworkManager n, ulong user = 1)
    {
        n.User(user).LoadServerRpc("model-1", ExperienceType.Layout, "exp-1", false, new NGOString[0]);
        Engine.Step();
        return Find<NetworkedBehaviourManager>();
    }

    public static byte[] State(this NetworkedBehaviourManager m, NetworkedActionType type) =>
        m.GetComponent<NetworkedActionManager>().GetController(type).GetState();
}
