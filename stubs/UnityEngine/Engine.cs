// Stand-in for the Unity engine's player loop, clock, log and application: Awake/Start/Update/OnDestroy, coroutines and Invoke run when the host calls Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's handle on the stand-in engine (not a Unity type): it plays frames.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<Behaviour> toStart = new List<Behaviour>();
        static readonly HashSet<Component> awake = new HashSet<Component>();

        internal sealed class Invocation
        {
            public readonly MonoBehaviour owner; public readonly string method; public float due; public readonly float repeat;
            public Invocation(MonoBehaviour o, string m, float d, float r) { owner = o; method = m; due = d; repeat = r; }
        }

        /// <summary>Makes a prefab: an asset the scripts may Instantiate, kept out of the scene.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        internal static void Awaken(Component c)
        {
            if (!(c is Behaviour b) || !awake.Add(c)) return;
            Call(b, "Awake");
            Call(b, "OnEnable");
            toStart.Add(b);
        }

        internal static object Call(object target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { return m.Invoke(target, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
                }
            }
            return null;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        // Runs a coroutine up to its next wait; false when it has finished.
        static bool Advance(Coroutine c)
        {
            while (true)
            {
                if (c.wait is Coroutine inner && inner.nested) { if (Advance(inner)) return true; }
                else if (c.wait is WaitForSeconds w && Time.time < w.until) return true;
                else if (c.wait is WaitUntil u && !u.predicate()) return true;
                else if (c.wait is Coroutine other && coroutines.Contains(other)) return true;
                bool more;
                try { more = c.routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; }
                if (!more) { coroutines.Remove(c); return false; }
                c.wait = c.routine.Current is IEnumerator ie ? new Coroutine(c.owner, ie) { nested = true } : c.routine.Current;
                if (c.wait is WaitForSeconds ws) ws.until = Time.time + ws.seconds;
                // Any other yielded value falls through and the routine resumes within the same
                // frame, unlike Unity, which waits one frame for any value it does not recognise.
                if (c.wait == null) return true;
            }
        }

        /// <summary>Plays one frame of the given length: Start, Update, due Invokes and coroutines.</summary>
        public static void Step(float seconds = 0.02f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            foreach (var b in toStart.ToArray())
            {
                toStart.Remove(b);
                // Start runs here whether or not the behaviour is enabled, unlike Unity, which
                // holds it back until the script is enabled.
                if (b.destroyed) continue;
                if (Call(b, "Start") is IEnumerator e && b is MonoBehaviour m) StartCoroutine(m, e);
            }
            foreach (var b in objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>()).ToArray())
                if (!b.destroyed && b.enabled && awake.Contains(b)) Call(b, "Update");
            foreach (var i in invokes.ToArray())
            {
                if (i.due > Time.time || !invokes.Contains(i)) continue;
                i.due += Math.Max(i.repeat, seconds);
                if (!i.owner.destroyed) Call(i.owner, i.method);
            }
            // Coroutines go on after their owner is destroyed or its object deactivated, unlike
            // Unity, which stops them.
            foreach (var c in coroutines.ToArray())
                if (coroutines.Contains(c)) Advance(c);
        }

        /// <summary>Plays frames until the given seconds have passed.</summary>
        public static void Run(float seconds, float frame = 0.02f)
        {
            for (float end = Time.time + seconds; Time.time < end;) Step(frame);
        }

        /// <summary>Destroys every object and forgets the loop's state, as a new scene would.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) Object.Destroy(g);
            objects.Clear(); coroutines.Clear(); invokes.Clear(); toStart.Clear(); awake.Clear();
            QuitRequested = false;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object wait;
        internal bool nested;
        internal Coroutine(MonoBehaviour o, IEnumerator r) { owner = o; routine = r; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Where the engine keeps StreamingAssets; the host may point it elsewhere.</summary>
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets");

        // Like the engine, the frame goes on; the host stops playing frames.
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output, with a text prefix for warnings, errors and exceptions,
        /// unlike Unity, which sends them to its console and log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogErrorFormat(string format, params object[] args) => Console.WriteLine("Error: " + format, args);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The header and tooltip text are dropped here, unlike Unity, which shows them in the
    /// Inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { }
}
