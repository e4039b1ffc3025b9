// Stand-in for the co-op mod CardShopCoop (its Net namespace), which cannot be had here: a small
// working session over TCP on this machine's loopback address, with a host that answers requests
// through [MessageHandler] methods and a client that joins it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using CardShopCoop.Api;
using CardShopCoop.Attributes;

namespace CardShopCoop.Net
{
    /// <summary>Marks a type that may travel between host and client.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkMessageAttribute : Attribute
    {
    }

    public sealed class ActionOutcome
    {
        internal string Reason;
        internal ActionResponseMessage Response;

        /// <summary>A rejection without a response message still answers with a rejected ActionResponseMessage.</summary>
        public static ActionOutcome Reject(string reason)
        {
            return Reject(reason, new ActionResponseMessage());
        }

        public static ActionOutcome Reject(string reason, ActionResponseMessage response)
        {
            response.Rejected = true;
            return new ActionOutcome { Reason = reason, Response = response };
        }

        public static ActionOutcome Applied(ActionResponseMessage response)
        {
            return new ActionOutcome { Response = response };
        }
    }

    public sealed class CoopMessageContext
    {
    }

    /// <summary>
    /// One TCP connection. Each message is a line: its type's name and assembly, a tab, and its
    /// public fields as JSON; only [NetworkMessage] types are read.
    /// </summary>
    public sealed class CoopConnection : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        private readonly TcpClient _tcp;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        internal CoopConnection(TcpClient tcp)
        {
            _tcp = tcp;
            _reader = new StreamReader(tcp.GetStream());
            _writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        }

        internal ActionResponseMessage Request(ActionMessage message)
        {
            Write(message);
            return Read() as ActionResponseMessage ?? throw new IOException("The host closed the connection.");
        }

        internal void Write(object message)
        {
            Type type = message.GetType();
            _writer.WriteLine(type.FullName + ", " + type.Assembly.GetName().Name + "\t" + JsonSerializer.Serialize(message, type, Json));
        }

        /// <summary>The next message, or null when the other side has closed the connection.</summary>
        internal object Read()
        {
            string line = _reader.ReadLine();
            if (line == null)
            {
                return null;
            }

            string[] parts = line.Split('\t', 2);
            Type type = Type.GetType(parts[0], false);
            if (type == null || parts.Length < 2 || !type.IsDefined(typeof(NetworkMessageAttribute), false))
            {
                throw new InvalidDataException("Not a network message: " + parts[0]);
            }

            return JsonSerializer.Deserialize(parts[1], type, Json);
        }

        public void Dispose()
        {
            _tcp.Dispose();
        }
    }

    /// <summary>
    /// Listens on the loopback address, creates every [ServerBehaviour] of the plug-in and answers
    /// each request through the [MessageHandler] whose second parameter has the request's type.
    /// </summary>
    public sealed class CoopHost : IDisposable
    {
        private readonly TcpListener _listener;
        /// <summary>Each handler by the type of request it answers: its second parameter's.</summary>
        private readonly Dictionary<Type, KeyValuePair<CoopBehaviour, MethodInfo>> _handlers = new Dictionary<Type, KeyValuePair<CoopBehaviour, MethodInfo>>();
        private readonly object _gate = new object();

        public CoopHost(int port, Assembly plugin)
        {
            foreach (CoopBehaviour behaviour in CoopBehaviour.CreateAll(plugin, typeof(ServerBehaviourAttribute), new CoopContext { InGame = true }))
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.IsDefined(typeof(MessageHandlerAttribute), false))
                    {
                        _handlers[method.GetParameters()[1].ParameterType] = new KeyValuePair<CoopBehaviour, MethodInfo>(behaviour, method);
                    }
                }
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    CoopConnection connection = new CoopConnection(_listener.AcceptTcpClient());
                    new Thread(() => Serve(connection)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(CoopConnection connection)
        {
            using (connection)
            {
                try
                {
                    for (object message = connection.Read(); message != null; message = connection.Read())
                    {
                        connection.Write(Dispatch(message));
                    }
                }
                catch (Exception ex)
                {
                    CoopLog.Warn("A client connection was dropped: " + ex.Message);
                }
            }
        }

        private ActionResponseMessage Dispatch(object message)
        {
            ActionOutcome outcome;
            if (_handlers.TryGetValue(message.GetType(), out KeyValuePair<CoopBehaviour, MethodInfo> handler))
            {
                // One request at a time, as on the game's main thread.
                lock (_gate)
                {
                    outcome = (ActionOutcome)handler.Value.Invoke(handler.Key, new[] { new CoopMessageContext(), message });
                }
            }
            else
            {
                outcome = ActionOutcome.Reject("no handler for " + message.GetType().Name);
            }

            if (outcome.Reason != null)
            {
                CoopLog.Info(message.GetType().Name + " rejected: " + outcome.Reason);
            }

            return outcome.Response;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>
    /// A client of the session: creates every [ClientBehaviour] of the plug-in (not in game yet),
    /// joins the host on the loopback address and leaves again.
    /// </summary>
    public sealed class CoopClient : IDisposable
    {
        private readonly int _port;
        private readonly Assembly _plugin;
        private CoopContext _context;
        private List<CoopBehaviour> _behaviours;

        public CoopClient(int port, Assembly plugin)
        {
            _port = port;
            _plugin = plugin;
            Create();
        }

        private void Create()
        {
            _context = new CoopContext();
            _behaviours = CoopBehaviour.CreateAll(_plugin, typeof(ClientBehaviourAttribute), _context);
        }

        /// <summary>Connects to the host; after a Leave the behaviours are created again first.</summary>
        public void Join()
        {
            if (_behaviours == null)
            {
                Create();
            }

            if (_context.Host == null)
            {
                _context.Host = new CoopConnection(new TcpClient(IPAddress.Loopback.ToString(), _port));
            }

            _context.InGame = true;
        }

        /// <summary>Disconnects and destroys the behaviours.</summary>
        public void Leave()
        {
            if (_context.Host != null)
            {
                _context.Host.Dispose();
                _context.Host = null;
            }

            _context.InGame = false;
            if (_behaviours != null)
            {
                _behaviours.ForEach(behaviour => behaviour.SendMessage("OnDestroy"));
                _behaviours = null;
            }
        }

        public void Dispose()
        {
            Leave();
        }
    }
}
