/*
 * Drives the shared action controllers on a fresh session server. In each test, one connected user
 * loads a model, which spawns the NetworkedBehaviourManager. The tests call its action server
 * RPCs, then decode each controller's state bytes, the snapshot a late joiner receives, with a
 * BinaryReader. Read asserts that the check consumed the buffer exactly, so a missing or extra
 * byte fails the test just as a wrong value does.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using XRServer;
using Xunit;
using T = XRServer.NetworkedActionType;

// The shared actions, sent through NetworkedBehaviourManager's RPCs and read back from the state a late joiner gets.
public class ActionTests
{
    /// <summary>
    /// Fetches the state once, runs the caller's reads on it, and then requires the stream position
    /// to equal the length.
    /// </summary>
    static void Read(NetworkedBehaviourManager m, T type, Action<BinaryReader> check)
    {
        var state = m.State(type);
        using (var r = new BinaryReader(new MemoryStream(state)))
        {
            check(r);
            // Fails if the check read fewer bytes than the state holds; reading past the end
            // throws instead.
            Assert.Equal(state.Length, r.BaseStream.Position);
        }
    }

    [Fact]
    public void EachActionKeepsItsStateUntilTheNextLoadClearsIt()
    {
        var n = Host.Server(1);
        var a = n.Load();
        var types = new[] { T.Animation, T.Measurement, T.HideShow, T.Manipulation, T.SwapMaterial, T.ProductStructure, T.Waypoints, T.SwapComponent, T.Undo };
        // Each controller's state right after loading, before any action, kept to compare with
        // after the next load.
        var empty = types.ToDictionary(t => t, t => a.State(t));
        var guid = Guid.NewGuid();

        a.IntIntActionServerRpc((int)T.Animation, 3, 0, 1, 2);
        a.IntStringVector3StructArrayActionServerRpc((int)T.Measurement, 0, 1, 5, new[] { new StringVector3Struct { StringValue = "a", VectorValue = Vector3.one }, new StringVector3Struct { StringValue = "b" } });
        a.BoolStringActionServerRpc((int)T.HideShow, 0, 0, true, "Arm,Left");
        a.IntBoolActionServerRpc((int)T.Manipulation, 0, 0, 4, true);
        a.StringIntStringActionServerRpc((int)T.SwapMaterial, 6, 3, "part", 1, "provider");
        a.BoolStringActionServerRpc((int)T.ProductStructure, 8, 1, true, "uri");
        a.IntStringActionServerRpc((int)T.Waypoints, 0, 2, 0, "<wp>");
        // A second Waypoints call with the next index appends, so the state holds "<wp></wp>" as
        // one string.
        a.IntStringActionServerRpc((int)T.Waypoints, 0, 2, 1, "</wp>");
        a.IntStringActionServerRpc((int)T.SwapComponent, 9, 0, 11, guid.ToString());
        a.ByteArrayActionServerRpc((int)T.Undo, 0, 1, new byte[] { 7 });
        // An Undo call with a null array leaves the state at the six bytes read below: two shorts
        // 0 and 1, then bytes 1 and 7.
        a.ByteArrayActionServerRpc((int)T.Undo, 0, 13, null);

        // Animation state is one byte followed by three 16-bit values: 1, then 3, 1, 2.
        Read(a, T.Animation, r => Assert.Equal(new int[] { 1, 3, 1, 2 }, new int[] { r.ReadByte(), r.ReadInt16(), r.ReadInt16(), r.ReadInt16() }));
        Read(a, T.Measurement, r =>
        {
            Assert.Equal(new int[] { 1, 5 }, new int[] { r.ReadByte(), r.ReadInt16() });
            Assert.Equal("a", r.ReadString());
            Assert.Equal(new[] { 1f, 1f, 1f }, new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle() });
            Assert.Equal("b", r.ReadString());
            // The second vector's three floats (12 bytes) are consumed unchecked, so the length
            // check still passes.
            r.ReadBytes(12);
        });
        // HideShow keeps the flag and the name list joined as one string: "True,Arm,Left".
        Read(a, T.HideShow, r => Assert.Equal("True,Arm,Left", r.ReadString()));
        Read(a, T.Manipulation, r => Assert.Equal(new object[] { true, true, (short)4, (short)0, (short)0 }, new object[] { r.ReadBoolean(), r.ReadBoolean(), r.ReadInt16(), r.ReadInt16(), r.ReadInt16() }));
        Read(a, T.SwapMaterial, r => Assert.Equal(new object[] { (byte)3, (short)6, "part", (short)1, "provider" }, new object[] { r.ReadByte(), r.ReadInt16(), r.ReadString(), r.ReadInt16(), r.ReadString() }));
        Read(a, T.ProductStructure, r => Assert.Equal(new object[] { (byte)1, (short)8, "uri" }, new object[] { r.ReadByte(), r.ReadInt16(), r.ReadString() }));
        Read(a, T.Waypoints, r => Assert.Equal("<wp></wp>", r.ReadString()));
        // The Guid is stored as its 16 raw bytes, followed by a flag that reads true.
        Read(a, T.SwapComponent, r => Assert.Equal(new object[] { (short)9, (short)11, guid, true }, new object[] { r.ReadInt16(), r.ReadInt16(), new Guid(r.ReadBytes(16)), r.ReadBoolean() }));
        Read(a, T.Undo, r => Assert.Equal(new object[] { (short)0, (short)1, (byte)1, (byte)7 }, new object[] { r.ReadInt16(), r.ReadInt16(), r.ReadByte(), r.ReadByte() }));

        // A second load by user 1 is expected to return every controller to its post-load state.
        n.Load(1);
        Assert.All(types, t => Assert.Equal(empty[t], a.State(t)));
    }

    // A shorter vector array replaces a longer one in the state a late joiner gets.
    [Fact]
    public void ManipulationStateHoldsOnlyTheLatestVectors()
    {
        var a = Host.Server(1).Load();
        a.IntBoolActionServerRpc((int)T.Manipulation, 0, 0, 4, true);
        a.IntVectorArrayActionServerRpc((int)T.Manipulation, 0, 0, 0, new[] { Vector3.one, Vector3.one });
        // After two vector calls, the state reads count 1 and the single up vector (0, 1, 0); the
        // longer array is gone.
        a.IntVectorArrayActionServerRpc((int)T.Manipulation, 0, 0, 0, new[] { Vector3.up });
        Read(a, T.Manipulation, r => Assert.Equal(new object[] { true, true, (short)4, (short)1, 0f, 1f, 0f, (short)0 },
            new object[] { r.ReadBoolean(), r.ReadBoolean(), r.ReadInt16(), r.ReadInt16(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt16() }));
    }

    // Each layout action alone gives its record; the checklist records are always in the state.
    [Theory]
    [InlineData(LayoutAction.ToggleTableView, new byte[] { 0, 1, 8, 0, 0 })]
    [InlineData(LayoutAction.AddComponent, new byte[] { 1, 4, 0 })]
    [InlineData(LayoutAction.RemoveComponent, new byte[] { 2, 4, 0, 1 })]
    [InlineData(LayoutAction.TransformComponent, new byte[] { 3, 4, 0 })]
    [InlineData(LayoutAction.ChangePoseablePose, new byte[] { 14, 4, 0, 9, 0, 0, 0 })]
    [InlineData(LayoutAction.GroupingComponent, new byte[] { 18, 4, 0, 9, 0 })]
    [InlineData(LayoutAction.SealerGunLine, new byte[] { 19, 4, 0 })]
    [InlineData(LayoutAction.ChecklistLoad, new byte[] { 15, 1, 2, (byte)'c', (byte)'l', 16, 255, 255 })]
    public void LayoutActionsRecordTheirCommand(LayoutAction action, byte[] start)
    {
        var a = Host.Server(1).Load();
        // id is the layout command's enum value and layout is the Layout action type, passed as
        // ints as the RPCs take them.
        int id = (int)action, layout = (int)T.Layout;
        var v = new[] { Vector3.one };
        switch (action)
        {
            // Toggling table view also sends a container transform, so the record is checked after
            // both calls.
            case LayoutAction.ToggleTableView: a.BoolActionServerRpc(layout, 0, id, true); a.IntVectorArrayActionServerRpc(layout, 0, (int)LayoutAction.TransformComponentContainer, 0, v); break;
            case LayoutAction.AddComponent: a.IntBoolTextActionServerRpc(layout, 0, id, 4, true, Guid.NewGuid().ToString()); break;
            case LayoutAction.RemoveComponent: a.IntBoolActionServerRpc(layout, 0, id, 4, true); break;
            case LayoutAction.TransformComponent: a.IntVectorArrayActionServerRpc(layout, 0, id, 4, v); break;
            case LayoutAction.ChangePoseablePose: a.IntIntActionServerRpc(layout, 0, id, 4, 9); break;
            case LayoutAction.GroupingComponent: a.IntIntVectorActionServerRpc(layout, 0, id, 4, 9, Vector3.one); break;
            case LayoutAction.SealerGunLine: a.IntVectorArrayActionServerRpc(layout, 0, id, 4, v); break;
            case LayoutAction.ChecklistLoad: a.BoolStringActionServerRpc(layout, 0, id, true, "cl"); break;
        }
        // Records after 17 follow the 42 bytes of the checklist records (15 with the empty id, 16).
        Assert.Equal(start, a.State(T.Layout).Skip(start[0] > 17 ? 42 : 0).Take(start.Length));

        // A removed component that was added in the session is forgotten rather than recorded.
        var before = a.State(T.Layout);
        // Adding component 5 and then removing it in the same session must leave the Layout state
        // as it was before.
        a.IntBoolTextActionServerRpc(layout, 0, (int)LayoutAction.AddComponent, 5, true, Guid.NewGuid().ToString());
        a.IntBoolActionServerRpc(layout, 0, (int)LayoutAction.RemoveComponent, 5, true);
        Assert.Equal(before, a.State(T.Layout));
    }
}
