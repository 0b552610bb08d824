// Stand-in for ASP.NET SignalR 2 (Microsoft.AspNet.SignalR): hubs, and the server side of the
// SignalR 2 protocol over the long-polling transport, to which real clients fall back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// HubConfiguration has no settings in this stub, while SignalR's carries options such as
    /// EnableDetailedErrors and Resolver.
    /// </summary>
    public class HubConfiguration
    {
    }

    /// <summary>
    /// Unlike SignalR 2's Hub, this one has no Groups, no OnReconnected and is not disposable.
    /// </summary>
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }

        /// <summary>
        /// Clients here has only Caller, typed IClientProxy so calls go through Invoke; in SignalR
        /// 2 Clients also reaches All, Others and groups, and Caller is dynamic.
        /// </summary>
        public HubConnectionContext Clients { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }

    public interface IClientProxy
    {
        Task Invoke(string method, params object[] args);
    }

    /// <summary>
    /// This context gives only ConnectionId; SignalR's also gives User, Headers, QueryString and
    /// Request.
    /// </summary>
    public class HubCallerContext
    {
        public string ConnectionId { get; internal set; }
    }

    public class HubConnectionContext
    {
        public IClientProxy Caller { get; internal set; }
    }

    internal class ClientProxy : IClientProxy
    {
        readonly ClientConnection _connection;
        readonly string _hubName;

        public ClientProxy(ClientConnection connection, string hubName)
        {
            _connection = connection;
            _hubName = hubName;
        }

        public Task Invoke(string method, params object[] args)
        {
            _connection.Enqueue(JObject.FromObject(new { H = _hubName, M = method, A = args }));
            return Task.FromResult(0);
        }
    }

    internal class ClientConnection
    {
        readonly List<JObject> _messages = new List<JObject>();
        int _cursor;
        int _polls;

        public ClientConnection(string id, IEnumerable<Type> hubs)
        {
            Id = id;
            Hubs = hubs.ToList();
            LastSeen = DateTime.UtcNow;
        }

        public string Id { get; private set; }

        public List<Type> Hubs { get; private set; }

        public bool Closed { get; private set; }

        public DateTime LastSeen { get; private set; }

        public bool Polling
        {
            get { return _polls > 0; }
        }

        public void Enqueue(JObject message)
        {
            lock (this)
            {
                _messages.Add(message);
                Monitor.PulseAll(this);
            }
        }

        public void Close()
        {
            lock (this)
            {
                Closed = true;
                Monitor.PulseAll(this);
            }
        }

        public object Poll(TimeSpan timeout)
        {
            lock (this)
            {
                _polls++;
                if (_messages.Count == 0 && !Closed)
                {
                    Monitor.Wait(this, timeout);
                }
                JObject[] messages = _messages.ToArray();
                _messages.Clear();
                _cursor += messages.Length;
                _polls--;
                LastSeen = DateTime.UtcNow;
                return new { C = _cursor.ToString(), M = messages };
            }
        }
    }

    /// <summary>
    /// Serves the SignalR 2 protocol under one path: negotiate, connect, start, send, poll, abort.
    /// </summary>
    internal class HubDispatcher
    {
        static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(110);
        static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
        readonly ConcurrentDictionary<string, ClientConnection> _connections = new ConcurrentDictionary<string, ClientConnection>();
        readonly string _path;
        readonly Timer _sweeper;

        public HubDispatcher(string path)
        {
            _path = path;
            _sweeper = new Timer(state =>
            {
                foreach (ClientConnection connection in _connections.Values.Where(c => !c.Polling && DateTime.UtcNow - c.LastSeen > DisconnectTimeout))
                {
                    try
                    {
                        Disconnect(connection, false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }, null, 1000, 1000);
        }

        public void ProcessRequest(HttpListenerContext context, string action)
        {
            HttpListenerRequest request = context.Request;
            string token = request.QueryString["connectionToken"];
            ClientConnection connection = null;
            if (token != null)
            {
                _connections.TryGetValue(token, out connection);
            }
            object response;
            if (action == "/negotiate")
            {
                string id = Guid.NewGuid().ToString();
                // Negotiation here always answers TryWebSockets false, and only longPolling is
                // served below, whereas SignalR also offers WebSockets, server-sent events and
                // forever frame.
                response = new
                {
                    Url = _path,
                    ConnectionToken = id,
                    ConnectionId = id,
                    KeepAliveTimeout = 20.0,
                    DisconnectTimeout = DisconnectTimeout.TotalSeconds,
                    ConnectionTimeout = ConnectionTimeout.TotalSeconds,
                    TryWebSockets = false,
                    ProtocolVersion = "1.5",
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                };
            }
            else if (action == "/ping")
            {
                response = new { Response = "pong" };
            }
            else if (token == null || request.QueryString["transport"] != "longPolling")
            {
                context.Response.StatusCode = 400;
                response = "Only the longPolling transport is served.";
            }
            else if (action == "/connect")
            {
                var hubs = JArray.Parse(request.QueryString["connectionData"] ?? "[]").Select(h => FindHub((string)((JObject)h).GetValue("name", StringComparison.OrdinalIgnoreCase)));
                // Hub names in connectionData that match no hub are silently dropped here; SignalR
                // refuses such a connection with an error that the hub could not be resolved.
                connection = new ClientConnection(token, hubs.Where(h => h != null));
                _connections[token] = connection;
                foreach (Type hub in connection.Hubs)
                {
                    CreateHub(hub, connection).OnConnected();
                }
                response = new { C = "0", S = 1, M = new object[0] };
            }
            else if (connection == null)
            {
                context.Response.StatusCode = 404;
                response = "Unknown connection.";
            }
            else if (action == "/start")
            {
                response = new { Response = "started" };
            }
            else if (action == "/poll" || action == "/reconnect")
            {
                response = connection.Poll(ConnectionTimeout);
            }
            else if (action == "/send")
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                string data = body.Split('&').Select(field => field.Split('=')).First(field => field[0] == "data")[1];
                response = Invoke(connection, JObject.Parse(Uri.UnescapeDataString(data.Replace('+', ' '))));
            }
            else if (action == "/abort")
            {
                Disconnect(connection, true);
                response = "";
            }
            else
            {
                context.Response.StatusCode = 404;
                response = "Unknown request.";
            }
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Close(Encoding.UTF8.GetBytes(response as string ?? JsonConvert.SerializeObject(response)), false);
        }

        static Type FindHub(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Hub).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract && string.Equals(HubName(t), name, StringComparison.OrdinalIgnoreCase));
        }

        static string HubName(Type hub)
        {
            HubNameAttribute attribute = hub.GetCustomAttribute<HubNameAttribute>();
            return attribute == null ? hub.Name : attribute.HubName;
        }

        static Hub CreateHub(Type type, ClientConnection connection)
        {
            var hub = (Hub)Activator.CreateInstance(type);
            hub.Context = new HubCallerContext { ConnectionId = connection.Id };
            hub.Clients = new HubConnectionContext { Caller = new ClientProxy(connection, HubName(type)) };
            return hub;
        }

        static object Invoke(ClientConnection connection, JObject invocation)
        {
            string hubName = (string)invocation["H"], methodName = (string)invocation["M"], id = (string)invocation["I"];
            JToken[] args = (invocation["A"] ?? new JArray()).ToArray();
            try
            {
                Type type = connection.Hubs.FirstOrDefault(h => string.Equals(HubName(h), hubName, StringComparison.OrdinalIgnoreCase));
                // Optional parameters may be left out here; SignalR 2 matches a hub method by name
                // and exact argument count.
                MethodInfo method = type == null ? null : type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.DeclaringType.IsSubclassOf(typeof(Hub)) && !m.IsSpecialName)
                    .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<HubMethodNameAttribute>() == null ? m.Name : m.GetCustomAttribute<HubMethodNameAttribute>().MethodName, methodName, StringComparison.OrdinalIgnoreCase)
                        && m.GetParameters().Length >= args.Length && m.GetParameters().Count(p => !p.HasDefaultValue) <= args.Length);
                if (method == null)
                {
                    return new { I = id, E = "'" + methodName + "' method could not be resolved on '" + hubName + "'." };
                }
                object[] values = method.GetParameters().Select((p, i) => i < args.Length ? args[i].ToObject(p.ParameterType) : p.DefaultValue).ToArray();
                method.Invoke(CreateHub(type, connection), values);
                return new { I = id };
            }
            catch (Exception e)
            {
                // The exception's message always goes back to the client here; SignalR 2 sends it
                // only for a HubException or with EnableDetailedErrors, otherwise a generic error.
                return new { I = id, E = (e is TargetInvocationException ? e.InnerException : e).Message };
            }
        }

        void Disconnect(ClientConnection connection, bool stopCalled)
        {
            ClientConnection removed;
            if (!_connections.TryRemove(connection.Id, out removed))
            {
                return;
            }
            connection.Close();
            foreach (Type hub in connection.Hubs)
            {
                CreateHub(hub, connection).OnDisconnected(stopCalled);
            }
        }
    }
}
