// Stand-in for the SignalR 2 server (Microsoft.AspNet.SignalR.Core and .SelfHost), which needs the
// Owin package: hubs at /signalr over the long-polling transport of the SignalR 2 protocol only
// (negotiate, connect, start, poll, send, abort), JSON through Newtonsoft.Json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
    }

    /// <summary>
    /// This Hub has only Context and the two lifetime methods. SignalR's Hub also has Clients and
    /// Groups.
    /// </summary>
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }
    }

    public class HostConfiguration
    {
        // messages kept for a connection until its next poll
        public int DefaultMessageBufferSize { get; set; } = 1000;
    }

    public class HubContextManager
    {
        public HubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(typeof(T).Name);
        }
    }

    public class HubContext
    {
        public HubContext(string hubName)
        {
            Clients = new HubClients(hubName);
        }

        public HubClients Clients { get; }
    }

    public class HubClients
    {
        private readonly string _hubName;

        public HubClients(string hubName)
        {
            _hubName = hubName;
        }

        public dynamic All => new ClientProxy(_hubName, null);

        public dynamic Client(string connectionId) => new ClientProxy(_hubName, connectionId);
    }

    // a method called on it is queued for the connection (or for all, when connectionId is null)
    internal class ClientProxy : DynamicObject
    {
        private readonly string _hubName;
        private readonly string _connectionId;

        public ClientProxy(string hubName, string connectionId)
        {
            _hubName = hubName;
            _connectionId = connectionId;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var message = new JObject { ["H"] = _hubName, ["M"] = binder.Name, ["A"] = JArray.FromObject(args) };
            // A message is queued for every long-polling connection, or for the one with this id,
            // whether or not that connection subscribed to the hub. SignalR delivers hub messages
            // only to connections that joined that hub.
            foreach (var connection in LongPolling.Connections.Values)
            {
                if (_connectionId == null || connection.Id == _connectionId)
                    connection.Queue(message);
            }
            result = Task.FromResult(0);
            return true;
        }
    }

    public static class GlobalHost
    {
        public static HostConfiguration Configuration { get; } = new HostConfiguration();
        public static HubContextManager ConnectionManager { get; } = new HubContextManager();
    }

    internal class LongPollingConnection
    {
        private readonly List<JToken> _pending = new List<JToken>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private int _cursor;

        public LongPollingConnection(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string[] Hubs { get; set; } = new string[0];

        public void Queue(JToken message)
        {
            lock (_pending)
            {
                _pending.Add(message);
                if (_pending.Count > GlobalHost.Configuration.DefaultMessageBufferSize)
                    _pending.RemoveAt(0);
            }
            _signal.Release();
        }

        public async Task<JObject> Take(int timeout)
        {
            await _signal.WaitAsync(timeout);
            lock (_pending)
            {
                var reply = new JObject { ["C"] = (++_cursor).ToString(), ["M"] = new JArray(_pending) };
                _pending.Clear();
                return reply;
            }
        }
    }

    internal static class LongPolling
    {
        public static readonly ConcurrentDictionary<string, LongPollingConnection> Connections = new ConcurrentDictionary<string, LongPollingConnection>();

        public static async Task<JToken> Process(string command, HttpListenerRequest request)
        {
            var query = request.QueryString;
            if (command == "negotiate")
            {
                var id = Guid.NewGuid().ToString();
                Connections[id] = new LongPollingConnection(id);
                // ProtocolVersion echoes the client's clientProtocol, whereas SignalR answers with
                // the server's own version.
                return new JObject
                {
                    ["Url"] = "/signalr", ["ConnectionToken"] = id, ["ConnectionId"] = id,
                    // answered in the protocol version the client asks for
                    ["ProtocolVersion"] = query["clientProtocol"], ["DisconnectTimeout"] = 30, ["TransportConnectTimeout"] = 5,
                };
            }

            LongPollingConnection connection;
            if (!Connections.TryGetValue(query["connectionToken"] ?? "", out connection))
                return null;

            switch (command)
            {
                case "connect":
                    connection.Hubs = JArray.Parse(query["connectionData"] ?? "[]")
                        .Select(hub => (string)((JObject)hub).GetValue("Name", StringComparison.OrdinalIgnoreCase)).ToArray();
                    foreach (var hub in connection.Hubs)
                        await CreateHub(hub, connection.Id).OnConnected();
                    return new JObject { ["C"] = "0", ["S"] = 1, ["M"] = new JArray() };
                case "start":
                    return new JObject { ["Response"] = "started" };
                case "poll":
                case "reconnect":
                    // Polls end after 20 s, and reconnect is treated as a plain poll with no
                    // OnReconnected call. SignalR holds a poll for up to its ConnectionTimeout,
                    // 110 s by default, and raises OnReconnected.
                    return await connection.Take(20000);
                case "send":
                    return Invoke(connection.Id, ReadForm(request, "data"));
                case "abort":
                    // OnDisconnected runs only on abort, and a client that just stops polling
                    // stays in Connections. SignalR calls OnDisconnected(false) once
                    // DisconnectTimeout passes.
                    Connections.TryRemove(connection.Id, out _);
                    foreach (var hub in connection.Hubs)
                        await CreateHub(hub, connection.Id).OnDisconnected(true);
                    return new JObject();
            }
            return null;
        }

        private static string ReadForm(HttpListenerRequest request, string name)
        {
            return new StreamReader(request.InputStream).ReadToEnd().Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && p[0] == name).Select(p => WebUtility.UrlDecode(p[1])).FirstOrDefault();
        }

        // runs the hub method on a new hub instance; its return value or error goes back to the caller
        private static JObject Invoke(string connectionId, string data)
        {
            var invocation = JObject.Parse(data);
            var reply = new JObject { ["I"] = invocation["I"] };
            try
            {
                var hub = CreateHub((string)invocation["H"], connectionId);
                var args = (JArray)invocation["A"] ?? new JArray();
                var method = hub.GetType().GetMethods().FirstOrDefault(m =>
                    m.Name.Equals((string)invocation["M"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
                if (method == null)
                    throw new MissingMethodException((string)invocation["H"], (string)invocation["M"]);
                var result = method.Invoke(hub, method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
                if (result != null)
                    reply["R"] = JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                // The exception's own message goes back to the caller. SignalR sends a generic
                // error instead unless detailed errors are enabled.
                reply["E"] = (ex is TargetInvocationException ? ex.InnerException : ex).Message;
            }
            return reply;
        }

        private static readonly ConcurrentDictionary<string, Type> HubTypes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        private static Hub CreateHub(string name, string connectionId)
        {
            var type = HubTypes.GetOrAdd(name, _ => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly =>
                {
                    try { return assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
                })
                .FirstOrDefault(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (type == null)
                throw new InvalidOperationException("'" + name + "' Hub could not be resolved.");
            var instance = (Hub)Activator.CreateInstance(type);
            instance.Context = new HubCallerContext(connectionId);
            return instance;
        }
    }
}

namespace Owin
{
    public static class SignalRExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                const string prefix = "/signalr/";
                var path = context.Request.Url.AbsolutePath;
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    await next();
                    return;
                }
                var reply = await LongPolling.Process(path.Substring(prefix.Length).ToLowerInvariant(), context.Request);
                if (reply == null)
                    context.Response.StatusCode = 400;
                else
                    context.Response.WriteJson(reply.ToString(Newtonsoft.Json.Formatting.None));
            });
        }
    }
}
