// Stand-in for the RPC library's management layer (Torritix.RPC.Management): JSON-RPC over the pipe streams,
// handed to StreamJsonRpc. A client registers with the server, the server publishes interfaces to it and tells
// it their full names, and the client makes proxies for them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using StreamJsonRpc;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Management.Interfaces
{
    public interface IClientContext
    {
        Guid ClientId { get; }
    }
}

namespace Torritix.RPC.Management
{
    public sealed class ClientContext : IClientContext
    {
        internal ClientContext(Guid clientId, JsonRpc rpc)
        {
            ClientId = clientId;
            Rpc = rpc;
        }

        public Guid ClientId { get; }
        internal JsonRpc Rpc { get; }
    }

    internal static class RpcMethods
    {
        public const string Register = "Register";
        public const string InterfacePublished = "InterfacePublished";
    }
}

namespace Torritix.RPC.Management.JsonRPC.Server
{
    /// <summary>
    /// One JsonRpc per accepted connection; a connection becomes a client when it calls Register.
    /// </summary>
    public sealed class JsonRpcServerManagement : IDisposable
    {
        private readonly IPipeStreamProvider pipeServer;
        private readonly TraceSource traceSource;
        private readonly List<JsonRpc> connections = new List<JsonRpc>();

        public JsonRpcServerManagement(IPipeStreamProvider pipeServer, TraceSource traceSource)
        {
            this.pipeServer = pipeServer;
            this.traceSource = traceSource;
            pipeServer.StreamConnected += OnStreamConnected;
        }

        public event EventHandler<IClientContext> RemoteClientRegisteredEvent;
        public event EventHandler<IClientContext> RemoteClientLostEvent;
        public event EventHandler<string> InterfacePublishedEvent;
        public event EventHandler RpcDisconnectedEvent;

        public bool RpcSystemAvailable => pipeServer.IsStarted;

        private void OnStreamConnected(object sender, Stream stream)
        {
            var rpc = new JsonRpc(stream) { TraceSource = traceSource, AllowModificationWhileListening = true };
            ClientContext context = null;
            rpc.AddLocalRpcMethod(Management.RpcMethods.Register, new Action<Guid>(clientId =>
            {
                context = new ClientContext(clientId, rpc);
                RemoteClientRegisteredEvent?.Invoke(this, context);
            }));
            rpc.Disconnected += (s, e) =>
            {
                lock (connections)
                {
                    connections.Remove(rpc);
                }
                if (context != null)
                {
                    RemoteClientLostEvent?.Invoke(this, context);
                }
                RpcDisconnectedEvent?.Invoke(this, EventArgs.Empty);
                rpc.Dispose();
            };
            lock (connections)
            {
                connections.Add(rpc);
            }
            rpc.StartListening();
        }

        /// <summary>
        /// Serves the target's members of the interface on the client's connection and tells the client.
        /// </summary>
        public async Task PublishInterfaceAsync(Type interfaceType, object target, IClientContext context)
        {
            JsonRpc rpc = ((ClientContext)context).Rpc;
            rpc.AddLocalRpcTarget(interfaceType, target, null);
            await rpc.NotifyAsync(Management.RpcMethods.InterfacePublished, interfaceType.FullName);
            InterfacePublishedEvent?.Invoke(this, interfaceType.FullName);
        }

        public void Dispose()
        {
            pipeServer.StreamConnected -= OnStreamConnected;
            List<JsonRpc> open;
            lock (connections)
            {
                open = new List<JsonRpc>(connections);
            }
            open.ForEach(c => c.Dispose());
        }
    }
}

namespace Torritix.RPC.Management.JsonRPC.Client
{
    /// <summary>
    /// Start connects the pipe; once connected the client registers, then waits for published interfaces.
    /// </summary>
    public sealed class JsonRpcClientManagement : IDisposable
    {
        private readonly Guid clientId;
        private readonly string pipeName;
        private readonly IPipeStreamProvider pipeClient;
        private readonly TraceSource traceSource;
        private JsonRpc rpc;

        public JsonRpcClientManagement(Guid clientId, string pipeName, IPipeStreamProvider pipeClient, TraceSource traceSource)
        {
            this.clientId = clientId;
            this.pipeName = pipeName;
            this.pipeClient = pipeClient;
            this.traceSource = traceSource;
        }

        public bool Registered { get; private set; }
        public event EventHandler RpcConnectedEvent;
        public event EventHandler RpcDisconnectedEvent;
        public event EventHandler<string> InterfacePublishedEvent;

        public void Start()
        {
            pipeClient.StreamConnected += OnStreamConnected;
            pipeClient.Start();
        }

        private async void OnStreamConnected(object sender, Stream stream)
        {
            rpc = new JsonRpc(stream) { TraceSource = traceSource };
            // The server publishes only to registered clients.
            rpc.AddLocalRpcMethod(Management.RpcMethods.InterfacePublished, new Action<string>(name =>
            {
                Registered = true;
                InterfacePublishedEvent?.Invoke(this, name);
            }));
            rpc.Disconnected += (s, e) => RpcDisconnectedEvent?.Invoke(this, EventArgs.Empty);
            rpc.StartListening();
            RpcConnectedEvent?.Invoke(this, EventArgs.Empty);
            try
            {
                await rpc.InvokeAsync(Management.RpcMethods.Register, clientId);
                Registered = true;
            }
            catch (Exception ex)
            {
                traceSource?.TraceEvent(TraceEventType.Error, 0, $"JsonRpcClientManagement {pipeName}: register failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A proxy for a published interface.
        /// </summary>
        public Task<object> GetInterfaceAsync(Type interfaceType) => Task.FromResult(rpc.Attach(interfaceType));

        public void Dispose()
        {
            pipeClient.StreamConnected -= OnStreamConnected;
            rpc?.Dispose();
        }
    }
}
