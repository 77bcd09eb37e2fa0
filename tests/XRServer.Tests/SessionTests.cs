/*
 * Checks the session server's handling of connects, disconnects and user RPCs. Host.Server
 * connects the requested number of clients, with ids counting up from 1, and records every client
 * RPC from then on. Tests call server RPCs directly, then check server-side state and what was
 * sent, filtered by method name and target client. Engine.Run advances simulated time so delayed
 * work, such as chunked state sends and shutdown, takes place. The last test runs the host
 * executable under mono as its own process and reads its console output.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using XRServer;
using Xunit;

// The session server's jobs, from the NetworkManager's connect and disconnect events and the users' RPCs.
public class SessionTests
{
    [Fact]
    public void FirstUserBecomesHostAndSharedObjectsAreSpawnedForThem()
    {
        var n = Host.Server(2);
        // Of two users, only the first to connect holds the host role.
        Assert.Equal(new ulong[] { 1 }, n.Hosts());
        var pointers = Object.FindObjectsOfType<PointerNetworkBehaviour>();
        // Each user gets a pointer, and only the first user's pointer is primary.
        Assert.Equal(new[] { true, false }, pointers.Select(p => p.IsPrimaryPointer.Value));
        Assert.Equal(1UL, Host.Find<CADModelNetworkBehaviour>().OwnerClientId);
        // The second client receives exactly one state message when it joins.
        Assert.Single(n.Sent("TargetStateClientRpc", 2));
        // The most recent client transform message carries the position (2, 0, 0).
        Assert.Equal(new Vector3(2, 0, 0), (Vector3)n.Sent("ClientTransformClientRpc").Last().Args[0]);
    }

    [Fact]
    public void HostRoleMovesWhenTheHostLeavesOrHandsItOnAndTheLastLeaverEndsTheSession()
    {
        var n = Host.Server(3);
        // User 2 is not host, so its request to hand the role to 3 is ignored.
        n.User(2).SetHostServerRpc(3);
        Assert.Equal(new ulong[] { 1 }, n.Hosts());
        // The host hands the role on, and the model's ownership follows it.
        n.User(1).SetHostServerRpc(2);
        Assert.Equal(new ulong[] { 2 }, n.Hosts());
        Assert.Equal(2UL, Host.Find<CADModelNetworkBehaviour>().OwnerClientId);

        // When host 2 leaves, the role and the model's ownership move to client 1.
        n.DisconnectClient(2);
        Assert.Equal(new ulong[] { 1 }, n.Hosts());
        Assert.Equal(1UL, Host.Find<CADModelNetworkBehaviour>().OwnerClientId);
        // A non-host leaving changes nothing about the host.
        n.DisconnectClient(3);
        Assert.Equal(new ulong[] { 1 }, n.Hosts());
        // With one user still connected, the server keeps running after a second of time.
        Engine.Run(1f);
        Assert.True(n.IsServer);
        // The last user leaving stops the server and asks the application to quit once a second
        // has passed.
        n.DisconnectClient(1);
        Engine.Run(1f);
        Assert.False(n.IsServer);
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void LateJoinerGetsEveryActionStateWithLargeOnesInChunks()
    {
        var n = Host.Server(1);
        n.User(1).RequestStateServerRpc();
        // Before a model is loaded there is no action manager, so none of its state is sent.
        Assert.DoesNotContain(n.Sent("TargetStateClientRpc", 1), m => m.Sender is NetworkedBehaviourManager);
        var actions = n.Load();
        // A hundred three-vector transforms make the Layout state large enough to be chunked;
        // Animation stays small.
        for (int i = 0; i < 100; i++)
            actions.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, (int)LayoutAction.TransformComponent, i, new[] { Vector3.one, Vector3.one, Vector3.one });
        actions.IntIntActionServerRpc((int)NetworkedActionType.Animation, 3, 0, 1, 2);

        ulong late = n.ConnectClient();
        n.User(late).RequestStateServerRpc();
        // Small states go out whole, one message per action type, keyed by that type.
        var small = n.Sent("TargetStateClientRpc", late).Where(m => m.Sender == actions).ToDictionary(m => (int)m.Args[0], m => (byte[])m.Args[1]);
        Assert.Equal(actions.State(NetworkedActionType.Animation), small[(int)NetworkedActionType.Animation]);
        // Layout is missing from the whole-state messages because it goes in chunks, and HideShow
        // is missing because no action set it.
        Assert.False(small.ContainsKey((int)NetworkedActionType.Layout));
        Assert.False(small.ContainsKey((int)NetworkedActionType.HideShow));
        // Ceiling division into 1300-byte chunks, e.g. 2600 bytes gives (2600 + 1299) / 1300 = 2
        // and 2601 gives 3.
        int count = (actions.State(NetworkedActionType.Layout).Length + 1299) / 1300;
        Assert.Equal(new object[] { 2, count }, n.Sent("TargetPrepareForStateSegmentsClientRpc", late).Single().Args);

        // Chunks go out over time, so 1.5 seconds are run before collecting them.
        Engine.Run(1.5f);
        var chunks = n.Sent("TargetSendChunkClientRpc", late).Select(m => (byte[])m.Args[1]).ToArray();
        Assert.Equal(count, chunks.Length);
        Assert.Equal(1300, chunks[0].Length);
        // The chunks are sent only to the late joiner, in order, and joined they equal the Layout
        // state exactly.
        Assert.Equal(actions.State(NetworkedActionType.Layout), chunks.SelectMany(c => c));
        Assert.Empty(n.Sent("TargetSendChunkClientRpc", 1));
    }

    [Fact]
    public void UserRpcsReachTheServerAndGoOutToTheClients()
    {
        var n = Host.Server(2);
        var user = n.User(1);
        user.LoadServerRpc("model-9", ExperienceType.DesignReview, "exp-2", true, new[] { new NGOString("extra") });
        var load = n.Sent("LoadModelClientRpc");
        // The load reaches both clients. Its arguments are compared with index 1 left out, because
        // that array is checked separately.
        Assert.Equal(2, load.Length);
        Assert.Equal(new object[] { ExperienceType.DesignReview, "model-9", "exp-2", true }, load[0].Args.Where((a, i) => i != 1));
        Assert.Equal("extra", ((NGOString[])load[0].Args[1]).Single().ToString());
        Assert.NotNull(Host.Find<NetworkedBehaviourManager>());

        user.SetAnchorIdServerRpc("anchor-1");
        Assert.True(user.HasSharedAnchor);
        user.SetDefaultCommentsPermissionsServerRpc(CommentsPermissions.Edit);
        Assert.All(new ulong[] { 1, 2 }, id => Assert.Equal(CommentsPermissions.Edit, n.User(id).DefaultCommentsPermissions));
        // The default permission is applied to every current user and to a client that joins
        // afterwards.
        Assert.Equal(CommentsPermissions.Edit, n.User(n.ConnectClient()).DefaultCommentsPermissions);

        user.SetClientTransformServerRpc(Vector3.one, Vector3.up);
        user.SetClientControllerTransformServerRpc(Vector3.one, Vector3.one, Vector3.one, Vector3.one);
        user.SetClientPointerServerRpc(true, Vector3.one, Vector3.one, 2f);
        user.CreateClientPointerPinServerRpc("mesh", 1, Vector3.one, Vector3.one, 7);
        user.DeleteClientPointerPinServerRpc(1);
        user.LoadDocumentServerRpc("doc", 10, "Doc");
        user.HostViewRequestServerRpc(2);
        user.HostViewResponseServerRpc(2, true, "conn", 640, 480);
        user.NotifyCommentsChangedServerRpc();
        user.NotifyCommentsChangedServerRpc(2, true);
        // Lets the relayed RPCs go out before they are counted.
        Engine.Run(0.2f);
        foreach (var rpc in new[] { "ClientControllerTransformClientRpc", "ClientPointerClientRpc", "CreateClientPointerPinClientRpc", "DeleteClientPointerPinClientRpc", "LoadDocumentClientRpc", "HostViewRequestClientRpc", "HostViewResponseClientRpc" })
            Assert.Equal(3, n.Sent(rpc).Count(m => m.Sender == user));
        Assert.Equal(Vector3.up, (Vector3)n.Sent("ClientTransformClientRpc").Last(m => m.Sender == user).Args[1]);
        // Each call tells every user's object, and each of those goes to all three clients.
        Assert.Equal(18, n.Sent("NotifyCommentsChangedClientRpc").Length);
        // The second notify call passes 2 and true, which the last message carries.
        Assert.Equal(new object[] { 2UL, true }, n.Sent("NotifyCommentsChangedClientRpc").Last().Args);
    }

    [Fact]
    public void ModelPointerAndAnchorRpcsAreSharedWithTheClients()
    {
        var n = Host.Server(2);
        n.User(1).SetAnchorCreatorServerRpc(1.5f, Vector3.one, Vector3.zero);
        // The step lets the anchor spawn, owned by the user who created it.
        Engine.Step();
        var anchor = Host.Find<AnchorNetworkBehaviour>();
        Assert.Equal(1UL, anchor.OwnerClientId);
        anchor.SetFloorLevelServerRpc(2.5f);
        Assert.Equal(new object[] { 2.5f }, n.Sent("ShareFloorHeightClientRpc").Last().Args);

        var model = Host.Find<CADModelNetworkBehaviour>();
        model.SetTransformServerRpc(Vector3.one, Vector3.zero, 3f);
        model.ComponentSelectServerRpc("part");
        // Selecting the same component twice still sends two messages.
        model.ComponentSelectServerRpc("part");
        Object.FindObjectsOfType<PointerNetworkBehaviour>()[0].SetClientTransformServerRpc(Vector3.up, Vector3.zero, 4f);
        Engine.Run(0.2f);
        Assert.Equal(3f, n.Sent("ModelTransformClientRpc").Last().Args[2]);
        Assert.Equal(2, n.Sent("ComponentSelectClientRpc").Length);
        Assert.Equal(4f, n.Sent("PointerTransformClientRpc").Last().Args[2]);
        // A client joining afterwards gets the selected component in its state.
        Assert.Equal("part", n.Sent("TargetStateClientRpc", n.ConnectClient()).Single().Args[0]);
    }

    [Fact]
    public void ExampleRunsTheSessionFromTheCommandLine()
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(XRServerHost.Program).Assembly.Location), "XRServerHost.exe");
        var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" -port 7777") { RedirectStandardOutput = true, UseShellExecute = false });
        // Reading the output to its end before waiting keeps the child from blocking on a full
        // output pipe.
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Contains("Listening on port: 7777", output);
        Assert.Contains("Host: client 2", output);
        Assert.Contains("state sent -> client 3: NetworkedBehaviourManager.TargetSendChunkClientRpc", output);
        Assert.Contains("Session ended: server listening=False, application quit=True", output);
    }
}
