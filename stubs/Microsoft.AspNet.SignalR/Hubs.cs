// Stand-in for the Microsoft.AspNet.SignalR server: hubs run in-process; connections are made with LocalHubConnection, and calls to clients reach the connections' handlers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public interface IRequest
    {
        Uri Url { get; }
        IPrincipal User { get; }
        NameValueCollection QueryString { get; }
        NameValueCollection Headers { get; }
        IDictionary<string, object> Environment { get; }
    }

    public class ServerRequest : IRequest
    {
        public ServerRequest(Uri url, IPrincipal user)
        {
            Url = url; User = user;
            QueryString = System.Web.HttpUtility.ParseQueryString(url?.Query ?? "");
        }
        public Uri Url { get; }
        public IPrincipal User { get; }
        public NameValueCollection QueryString { get; }
        public NameValueCollection Headers { get; } = new NameValueCollection();
        public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();
    }

    public interface IUserIdProvider
    {
        string GetUserId(IRequest request);
    }

    public class PrincipalUserIdProvider : IUserIdProvider
    {
        public string GetUserId(IRequest request) { return request.User?.Identity?.Name; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(IRequest request, string connectionId) { Request = request; ConnectionId = connectionId; }
        public string ConnectionId { get; }
        public IRequest Request { get; }
        public IPrincipal User => Request.User;
        public NameValueCollection QueryString => Request.QueryString;
        public NameValueCollection Headers => Request.Headers;
    }

    public interface IClientProxy
    {
        Task Invoke(string method, params object[] args);
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);
        Task Remove(string connectionId, string groupName);
    }

    /// <summary>
    /// The library's interface also has AllExcept, Clients, Groups and Users, and its caller
    /// context adds Others, OthersInGroup and CallerState. None of these exist here.
    /// </summary>
    public interface IHubConnectionContext<T>
    {
        T All { get; }
        T Client(string connectionId);
        T Group(string groupName, params string[] excludeConnectionIds);
        T User(string userId);
    }

    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
    }

    public interface IHubContext<T>
    {
        IHubConnectionContext<T> Clients { get; }
        IGroupManager Groups { get; }
    }

    /// <summary>
    /// There is no Clients property, unlike the library's Hub. Here only Hub&lt;T&gt; gets one, and
    /// it is set when a connection attaches the hub.
    /// </summary>
    public abstract class Hub : IHub
    {
        public HubCallerContext Context { get; set; }
        public IGroupManager Groups { get; set; }
        public virtual Task OnConnected() { return Task.FromResult(0); }
        public virtual Task OnReconnected() { return Task.FromResult(0); }
        public virtual Task OnDisconnected(bool stopCalled) { return Task.FromResult(0); }
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }

        void IHub.Attach(string hubName, HubCallerContext context, IGroupManager groups) { Context = context; Groups = groups; }
    }

    public abstract class Hub<T> : Hub, IHub where T : class
    {
        public IHubCallerConnectionContext<T> Clients { get; set; }

        void IHub.Attach(string hubName, HubCallerContext context, IGroupManager groups)
        {
            Context = context; Groups = groups;
            Clients = new ConnectionContext<T>(hubName, context.ConnectionId, TypedClientBuilder<T>.Build);
        }
    }

    public interface IDependencyResolver
    {
        object GetService(Type serviceType);
        void Register(Type serviceType, Func<object> activator);
    }

    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();
        public DefaultDependencyResolver() { Register(typeof(IUserIdProvider), () => new PrincipalUserIdProvider()); }
        public object GetService(Type serviceType) { return _factories.TryGetValue(serviceType, out var f) ? f() : null; }
        public void Register(Type serviceType, Func<object> activator) { _factories[serviceType] = activator; }
    }

    public interface IConnectionManager
    {
        /// <summary>
        /// The library's IConnectionManager also has the untyped GetHubContext&lt;THub&gt;() and
        /// GetHubContext(string). Only the typed form exists here.
        /// </summary>
        IHubContext<TClient> GetHubContext<THub, TClient>() where THub : IHub where TClient : class;
    }

    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; set; } = new DefaultDependencyResolver();
        public static IHubPipeline HubPipeline { get; } = new HubPipeline();
        public static IConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    internal sealed class ConnectionManager : IConnectionManager
    {
        public IHubContext<TClient> GetHubContext<THub, TClient>() where THub : IHub where TClient : class
        {
            return new HubContext<TClient>(HubRegistry.NameOf(typeof(THub)), TypedClientBuilder<TClient>.Build);
        }
    }

    internal class HubContext<T> : IHubContext<T>
    {
        public HubContext(string hubName, Func<IClientProxy, T> wrap) { Clients = new ConnectionContext<T>(hubName, null, wrap); Groups = new GroupManager(hubName); }
        public IHubConnectionContext<T> Clients { get; }
        public IGroupManager Groups { get; }
    }

    /// <summary>One client connected in-process to a hub; its Received handler gets each call the server makes to it.</summary>
    public sealed class LocalHubConnection
    {
        internal static readonly ConcurrentDictionary<string, LocalHubConnection> All = new ConcurrentDictionary<string, LocalHubConnection>();

        private LocalHubConnection(string hubName, IRequest request)
        {
            HubName = HubRegistry.Find(hubName).Name; Request = request;
            ConnectionId = Guid.NewGuid().ToString();
            var provider = GlobalHost.DependencyResolver.GetService(typeof(IUserIdProvider)) as IUserIdProvider ?? new PrincipalUserIdProvider();
            UserId = provider.GetUserId(request);
        }

        public string HubName { get; }
        public string ConnectionId { get; }
        public string UserId { get; }
        public IRequest Request { get; }
        internal HashSet<string> Groups { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Called with the client method's name and arguments for each call the server makes to this client.</summary>
        public Action<string, object[]> Received { get; set; }

        /// <summary>Connects to the hub named as its [HubName] (or class name) and runs its OnConnected.</summary>
        public static async Task<LocalHubConnection> Connect(string hubName, IRequest request, Action<string, object[]> received = null)
        {
            var connection = new LocalHubConnection(hubName, request) { Received = received };
            All[connection.ConnectionId] = connection;
            await connection.RunOnHub(h => h.OnConnected());
            return connection;
        }

        public Task Reconnect() { All[ConnectionId] = this; return RunOnHub(h => h.OnReconnected()); }

        public async Task Disconnect(bool stopCalled = true)
        {
            await RunOnHub(h => h.OnDisconnected(stopCalled));
            All.TryRemove(ConnectionId, out _);
        }

        /// <summary>Calls a hub method by its [HubMethodName] (or method name) through the hub pipeline; returns what it returns.</summary>
        public Task<object> Invoke(string method, params object[] args)
        {
            return ((HubPipeline)GlobalHost.HubPipeline).Invoke(this, method, args ?? new object[0]);
        }

        internal IHub CreateHub()
        {
            var hub = (IHub)Activator.CreateInstance(HubRegistry.Find(HubName).Type);
            hub.Attach(HubName, new HubCallerContext(Request, ConnectionId), new GroupManager(HubName));
            return hub;
        }

        private async Task RunOnHub(Func<IHub, Task> action)
        {
            var hub = CreateHub();
            try { await action(hub); }
            finally { hub.Dispose(); }
        }
    }

    internal sealed class GroupManager : IGroupManager
    {
        private readonly string _hubName;
        public GroupManager(string hubName) { _hubName = hubName; }

        public Task Add(string connectionId, string groupName)
        {
            if (LocalHubConnection.All.TryGetValue(connectionId, out var c) && c.HubName == _hubName) lock (c.Groups) c.Groups.Add(groupName);
            return Task.FromResult(0);
        }

        public Task Remove(string connectionId, string groupName)
        {
            if (LocalHubConnection.All.TryGetValue(connectionId, out var c) && c.HubName == _hubName) lock (c.Groups) c.Groups.Remove(groupName);
            return Task.FromResult(0);
        }
    }

    /// <summary>Sends a client call to each connection of the hub that its filter selects.</summary>
    internal sealed class ConnectionsProxy : IClientProxy
    {
        private readonly string _hubName;
        private readonly Func<LocalHubConnection, bool> _filter;
        public ConnectionsProxy(string hubName, Func<LocalHubConnection, bool> filter) { _hubName = hubName; _filter = filter; }

        public Task Invoke(string method, params object[] args)
        {
            // Each matching handler runs synchronously on the calling thread before the completed
            // task is returned, so a handler's exception reaches whoever called Invoke. The
            // library instead publishes the call to its message bus for the transports to deliver.
            foreach (var c in LocalHubConnection.All.Values.Where(c => c.HubName == _hubName && _filter(c)).ToList()) c.Received?.Invoke(method, args);
            return Task.FromResult(0);
        }
    }

    internal sealed class ConnectionContext<T> : IHubCallerConnectionContext<T>
    {
        private readonly string _hubName, _caller;
        private readonly Func<IClientProxy, T> _wrap;
        public ConnectionContext(string hubName, string callerConnectionId, Func<IClientProxy, T> wrap) { _hubName = hubName; _caller = callerConnectionId; _wrap = wrap; }

        private T Where(Func<LocalHubConnection, bool> filter) { return _wrap(new ConnectionsProxy(_hubName, filter)); }
        private static bool InGroup(LocalHubConnection c, string group) { lock (c.Groups) return c.Groups.Contains(group); }

        public T All => Where(c => true);
        public T Client(string connectionId) { return Where(c => c.ConnectionId == connectionId); }
        public T Group(string groupName, params string[] excludeConnectionIds) { return Where(c => InGroup(c, groupName) && !excludeConnectionIds.Contains(c.ConnectionId)); }
        public T User(string userId) { return Where(c => c.UserId == userId); }
        public T Caller => Where(c => c.ConnectionId == _caller);
    }

    /// <summary>Builds a class implementing the client interface T whose methods hand their name and arguments to an IClientProxy.</summary>
    internal static class TypedClientBuilder<T>
    {
        private static readonly Lazy<Func<IClientProxy, T>> Factory = new Lazy<Func<IClientProxy, T>>(Generate);

        public static T Build(IClientProxy proxy) { return Factory.Value(proxy); }

        private static Func<IClientProxy, T> Generate()
        {
            Type iface = typeof(T);
            if (!iface.IsInterface) throw new InvalidOperationException(iface.Name + " must be an interface.");
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("SignalR.TypedClients." + iface.Name), AssemblyBuilderAccess.Run).DefineDynamicModule("m");
            var type = module.DefineType("Proxy" + iface.Name, TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), new[] { iface });
            var field = type.DefineField("_proxy", typeof(IClientProxy), FieldAttributes.Private | FieldAttributes.InitOnly);
            var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(IClientProxy) });
            var il = ctor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stfld, field); il.Emit(OpCodes.Ret);
            MethodInfo invoke = typeof(IClientProxy).GetMethod("Invoke");
            foreach (MethodInfo m in new[] { iface }.Concat(iface.GetInterfaces()).SelectMany(i => i.GetMethods()))
            {
                if (m.ReturnType != typeof(void) && m.ReturnType != typeof(Task)) throw new InvalidOperationException($"{iface.Name}.{m.Name} must return void or Task.");
                var ps = m.GetParameters();
                var mb = type.DefineMethod(m.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                    m.ReturnType, ps.Select(p => p.ParameterType).ToArray());
                il = mb.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, field);
                il.Emit(OpCodes.Ldstr, m.Name);
                il.Emit(OpCodes.Ldc_I4, ps.Length); il.Emit(OpCodes.Newarr, typeof(object));
                for (int i = 0; i < ps.Length; i++)
                {
                    il.Emit(OpCodes.Dup); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldarg, i + 1);
                    if (ps[i].ParameterType.IsValueType) il.Emit(OpCodes.Box, ps[i].ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Callvirt, invoke);
                if (m.ReturnType == typeof(void)) il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
                type.DefineMethodOverride(mb, m);
            }
            Type built = type.CreateType();
            return proxy => (T)Activator.CreateInstance(built, proxy);
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>
    /// The library's IHub also declares Clients, which is absent here. Attach is an extra member
    /// that LocalHubConnection.CreateHub uses to fill Context and Groups, and Clients for
    /// Hub&lt;T&gt;.
    /// </summary>
    public interface IHub : IDisposable
    {
        HubCallerContext Context { get; set; }
        IGroupManager Groups { get; set; }
        Task OnConnected();
        Task OnReconnected();
        Task OnDisconnected(bool stopCalled);
        void Attach(string hubName, HubCallerContext context, IGroupManager groups);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName) { HubName = hubName; }
        public string HubName { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName) { MethodName = methodName; }
        public string MethodName { get; }
    }

    public class HubDescriptor
    {
        public string Name { get; set; }
        public Type HubType { get; set; }
    }

    public class MethodDescriptor
    {
        public string Name { get; set; }
        public HubDescriptor Hub { get; set; }
        public Type ReturnType { get; set; }
    }

    public interface IHubIncomingInvokerContext
    {
        IHub Hub { get; }
        MethodDescriptor MethodDescriptor { get; }
        IList<object> Args { get; }
    }

    internal sealed class IncomingInvokerContext : IHubIncomingInvokerContext
    {
        public IHub Hub { get; set; }
        public MethodDescriptor MethodDescriptor { get; set; }
        public IList<object> Args { get; set; }
    }

    public class ExceptionContext
    {
        public ExceptionContext(Exception error) { Error = error; }
        public Exception Error { get; set; }
        public object Result { get; set; }
    }

    /// <summary>Hook into each hub call; it sees the errors of hub methods.</summary>
    public abstract class HubPipelineModule
    {
        /// <summary>
        /// Modules here only ever see incoming errors. The library's HubPipelineModule also has
        /// before and after hooks for incoming and outgoing calls and for connect, reconnect and
        /// disconnect, and none of these are called.
        /// </summary>
        protected virtual void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext) { }

        internal void IncomingError(ExceptionContext e, IHubIncomingInvokerContext c) { OnIncomingError(e, c); }
    }

    public interface IHubPipeline
    {
        IHubPipeline AddModule(HubPipelineModule pipelineModule);
    }

    internal sealed class HubPipeline : IHubPipeline
    {
        private readonly List<HubPipelineModule> _modules = new List<HubPipelineModule>();

        public IHubPipeline AddModule(HubPipelineModule pipelineModule) { lock (_modules) _modules.Add(pipelineModule); return this; }

        public async Task<object> Invoke(LocalHubConnection connection, string methodName, object[] args)
        {
            var entry = HubRegistry.Find(connection.HubName);
            MethodInfo method = entry.Type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) && !m.IsSpecialName)
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<HubMethodNameAttribute>()?.MethodName ?? m.Name, methodName, StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Length == args.Length)
                ?? throw new InvalidOperationException($"'{methodName}' method could not be resolved on hub '{connection.HubName}'.");
            var hub = connection.CreateHub();
            var ps = method.GetParameters();
            var converted = args.Select((a, i) => Convert(a, ps[i].ParameterType)).ToArray();
            var context = new IncomingInvokerContext
            {
                Hub = hub, Args = converted,
                MethodDescriptor = new MethodDescriptor { Name = methodName, ReturnType = method.ReturnType, Hub = new HubDescriptor { Name = connection.HubName, HubType = entry.Type } },
            };
            HubPipelineModule[] modules;
            lock (_modules) modules = _modules.ToArray();
            try
            {
                object result = method.Invoke(hub, converted);
                if (result is Task task)
                {
                    await task;
                    var resultProperty = task.GetType().GetProperty("Result");
                    result = method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
                }
                return result;
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
                var exceptionContext = new ExceptionContext(error);
                foreach (var m in modules) m.IncomingError(exceptionContext, context);
                if (exceptionContext.Error == null) return exceptionContext.Result;
                throw exceptionContext.Error;
            }
            finally
            {
                hub.Dispose();
            }
        }

        /// <summary>
        /// An argument that is not already of the parameter's type goes through Convert.ChangeType,
        /// or Enum.Parse for enums, not through the JSON deserialization the library uses. So an
        /// argument of a complex type must already be an instance of that type.
        /// </summary>
        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            return target.IsEnum ? Enum.Parse(target, value.ToString()) : System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The hub classes of the loaded assemblies, by their [HubName] or class name.</summary>
    internal static class HubRegistry
    {
        internal sealed class Entry { public string Name; public Type Type; }

        public static string NameOf(Type hubType) { return hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name; }

        private static readonly ConcurrentDictionary<string, Entry> Found = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static Entry Find(string hubName)
        {
            if (Found.TryGetValue(hubName, out var known)) return known;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var match = types.FirstOrDefault(t => typeof(IHub).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(NameOf(t), hubName, StringComparison.OrdinalIgnoreCase));
                if (match != null) return Found[hubName] = new Entry { Name = NameOf(match), Type = match };
            }
            throw new InvalidOperationException($"'{hubName}' Hub could not be resolved.");
        }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        /// <summary>Hubs are reached in-process (LocalHubConnection); no HTTP transport is served.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder) { return builder; }
    }
}
