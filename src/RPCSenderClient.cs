/*
 * Client end of a named-pipe JSON-RPC link that sends TelemetryMessage objects to a server
 * publishing IRpcTelemetryMessage. ConnectToRPCServerAsync first tears down any earlier
 * connection. It then builds a pipe client with thumbprint-checked security, starts it and waits
 * on an AutoResetEvent. OnInterfacePublished sets that event once it has fetched the server proxy.
 * Sends read that proxy under _syncProxy and await the call outside the lock. A disconnect drops
 * the proxy and transports, so a new connect is required. Dispose cancels a shared token, which
 * stops queued proxy fetches from starting and makes later sends throw.
 */
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.RPC.Management.JsonRPC.Client;
using Torritix.RPC.Management.JsonRPC.Server;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Torritix.RPC.Transport.Security;
using System;
using System.Diagnostics;
using System.Threading;
using System.IO.Pipes;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.Genoa.Agent.Plugin.Performance.Interfaces;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Management;


namespace Torritix.Genoa.Agent.Plugin.Performance
{
    public class RPCSenderClient : IDisposable
    {
        #region Variables
        /// <summary>
        /// May be null; every use goes through a null-conditional call.
        /// </summary>
        private Torritix.Client.Framework.Common.ILog log = null;
        private JsonRpcClientManagement clientManagement = null;
        private PipeClient pipeClient = null;
        /// <summary>
        /// Replaced on each connect attempt and set by OnInterfacePublished once the proxy is
        /// stored.
        /// </summary>
        private AutoResetEvent serverConnectionEvent = null;
        private readonly string pipeName;
        private TraceSource traceSource = null;
        /// <summary>
        /// Passed to each proxy-fetch task and checked before every send; Dispose cancels it, then
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource _clientDisposalCancellationSource = new();
        /// <summary>
        /// Multiplied by 1000 to give the WaitOne timeout, so 10 becomes 10000 ms.
        /// </summary>
        private const int rpcServerConnectTimeoutSeconds = 10;
        private IRpcTelemetryMessage serverProxy = null;
        public int TimeDelayMSecAfterFalult { get; set; }
        private bool _disposed = false;
        // proxy can be accessed by mutliple thread
        private  object _syncProxy = new object();
        #endregion

        #region constructor  &Properties

        /// <summary>
        /// Rejects a null, empty or whitespace pipe name; no connection is made until
        /// ConnectToRPCServerAsync is called.
        /// </summary>
        public RPCSenderClient(Torritix.Client.Framework.Common.ILog log, string pipeName)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new ArgumentException("pipeName is null or empty.");
            }
            this.log = log;
            this.pipeName = pipeName;
            TimeDelayMSecAfterFalult = 10000;
        }

        /// <summary>
        /// Read without the lock; the value is null before any interface is published and after a
        /// disconnect.
        /// </summary>
        public IRpcTelemetryMessage ServerProxy
        {
            get { return this.serverProxy; }
        }

        #endregion
             

        /// <summary>
        /// Builds the transport but does not start it; ConnectToRPCServerAsync calls Start
        /// afterwards. The pipe demands SHA-1 thumbprint verification of the peer process together
        /// with impersonation. Any failure is logged and rethrown to the connect call.
        /// </summary>
        private void SetupClient()
        {
            try
            {
                #region RPC Server setup
                TraceSource traceSource = new TraceSource("RPCSenderClient", SourceLevels.Error);
                // Removing the default listener sends trace output only to the plugin log, and
                // only at error level.
                traceSource.Listeners.Remove("Default");
                traceSource.Listeners.Add(new CustomTraceListener(log));

                ThumbprintHashes thumbPrintSet = new ThumbprintHashes(HashType.Sha1);
                foreach (var hash in SecurityInfo.ValidHashes)
                {
                    thumbPrintSet.Add(hash.ToHexString());
                }

                IFileSigningVerifier client_verifier = PipeSecuritySettings.CreateProcessVerifier_BasicThumbprintValidation(thumbPrintSet);
                var pipeSecurityFilter = PipeSecuritySettings.CreateElevatedPipeSecurity();
                NamedPipeTransportSecurity namedPipeTransportSecurity = NamedPipeTransportSecurity.VerifyClient | NamedPipeTransportSecurity.Impersonation;

                var securitySettings = new PipeSecuritySettings(client_verifier, pipeSecurityFilter, namedPipeTransportSecurity, null);

                pipeClient = new PipeClient(pipeName, securitySettings, traceSource);
                // A new Guid is generated on every setup, so each reconnect builds a fresh
                // management object.
                clientManagement = new JsonRpcClientManagement(Guid.NewGuid(), pipeName, pipeClient, traceSource);

                clientManagement.RpcConnectedEvent += this.OnRpcConnected;
                clientManagement.RpcDisconnectedEvent += this.OnRpcDisconnected;
                clientManagement.InterfacePublishedEvent += OnInterfacePublished;

                #endregion                
            }
            catch (Exception ex)
            {
                log?.Error(ex, "RPC client setup failed");
                throw;
            }
        }

        // get server interface implementation and set proxy object
        private void OnInterfacePublished(object sender, string interfaceName)
        {
            log?.Trace($"RPCClient OnInterfacePublished Interface published Name:- {interfaceName}");
            // Only the telemetry interface, matched case-insensitively on its full type name,
            // leads to a proxy; any other name is only logged.
            if (typeof(IRpcTelemetryMessage).FullName.Equals(interfaceName, StringComparison.CurrentCultureIgnoreCase))
            {
              
                // The fetch runs on the thread pool so the event handler does not block on
                // GetInterfaceAsync. A failure is only logged, so the connect wait then times out.
                // The proxy is stored and the event signalled under one lock, so a sender sees
                // either null or the finished proxy.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var proxyObject = (IRpcTelemetryMessage)await clientManagement.GetInterfaceAsync(typeof(IRpcTelemetryMessage));
                        lock (_syncProxy)
                        {
                            this.serverProxy = proxyObject;
                            log?.Debug($"RPCClient OnInterfacePublished server proxy set");
                            serverConnectionEvent.Set();                          
                        }
                       
                    }
                    catch (Exception e)
                    {
                        log?.Error(e, "RPCClient OnInterfacePublished client RPC setup failed");
                    }
                }, _clientDisposalCancellationSource.Token);
            }
            else
            {
                log?.Warning($"RPCClient OnInterfacePublished Unknown Interface published");
            }
        }

        /// <summary>
        /// After a disconnect the pipe client, management object and proxy are dropped, so a new
        /// ConnectToRPCServerAsync call is needed to send again.
        /// </summary>
        private void OnRpcDisconnected(object sender, EventArgs e)
        {
            log?.Trace($"RPCClient OnRpcDisconnected");
            // The proxy is cleared first, under the lock, so concurrent sends fail with "not
            // connected" instead of using a proxy whose pipe is being disposed.
            lock (_syncProxy)
            {
                serverProxy = null;
            }
            pipeClient?.Dispose();
            pipeClient = null;

            if (clientManagement != null)
            {
                clientManagement.RpcConnectedEvent -= this.OnRpcConnected;
                clientManagement.RpcDisconnectedEvent -= this.OnRpcDisconnected;

                clientManagement.Dispose();
                clientManagement = null;
            }
        }

        /// <summary>
        /// Connection alone does not make the client usable; readiness is signalled only when the
        /// interface is published.
        /// </summary>
        private void OnRpcConnected(object sender, EventArgs e)
        {
            log?.Trace($"RPCClient OnRpcConnected");
            // we are not sending any interface yet when the connection is made.
        }

        /// <summary>
        /// Disposes the pipe client and the management object and detaches the connect and
        /// disconnect handlers. It leaves serverProxy unchanged; only OnRpcDisconnected clears it.
        /// </summary>
        public void Close()
        {
            log?.Trace($"RPCClient Close called");
            if (pipeClient != null)
            {
                pipeClient?.Dispose();
                pipeClient = null;
            }

            if (clientManagement != null)
            {
                clientManagement.RpcConnectedEvent -= this.OnRpcConnected;
                clientManagement.RpcDisconnectedEvent -= this.OnRpcDisconnected;

                clientManagement?.Dispose();
                clientManagement = null;
            }
        }

        /// <summary>
        /// Closes what an earlier call left, sets up and starts the client, then blocks a pool
        /// thread for up to 10 s (10 * 1000 ms) until the interface is published. It throws only
        /// when that wait times out and the client is also not registered; otherwise it returns
        /// whether the client is registered and holds the proxy.
        /// </summary>
        public async Task<bool> ConnectToRPCServerAsync(CancellationToken cancellationToken)
        {
            bool isTimedOut = false;
            // Everything runs in Task.Run because WaitOne blocks. The token can only stop the task
            // before it starts; a wait already running ends only by signal or timeout.
            await Task.Run(() =>
            {
                this.Close();
                // A fresh event per attempt means a signal left over from an earlier connection is
                // not taken as success.
                this.serverConnectionEvent?.Dispose();
                this.serverConnectionEvent = new AutoResetEvent(false);
                SetupClient();
                this.clientManagement.Start();
                isTimedOut = !this.serverConnectionEvent.WaitOne(rpcServerConnectTimeoutSeconds * 1000);
            }, cancellationToken);

            // If a disconnect ran before this check, clientManagement is null here and counts as
            // not registered.
            if (isTimedOut && !(this.clientManagement?.Registered ?? false))
            {
                throw new Exception($"{nameof(ConnectToRPCServerAsync)}: Time out ({rpcServerConnectTimeoutSeconds} seconds)");
            }

            // Both conditions must hold: for example, a client that is registered but whose proxy
            // fetch failed returns false.
            return (this.clientManagement?.Registered ?? false) && this.ServerProxy != null;
        }

        // rpc method public to call by agent
        public async Task RPCProcessTelemetryMessageAsync(TelemetryMessage msg)
        {
           
            // Once Dispose has run, this throws instead of sending.
            _clientDisposalCancellationSource.Token.ThrowIfCancellationRequested();
            ValueTask prosessTelemetryMessageTask =  default(ValueTask);
            // C# forbids await inside a lock, so the call is started under the lock and awaited
            // after release; other threads are not held up for the round trip.
            lock (_syncProxy)
            {
                log?.Debug($"RPCClient RPCProcessTelemetryMessageAsync _syncProxy: lock acquired");
                if (serverProxy == null)
                {
                    // Thrown when the client never connected or a disconnect has cleared the
                    // proxy; the caller has to reconnect.
                    throw new Exception("RPCManagement not connected.");
                }
                prosessTelemetryMessageTask = serverProxy.RPCProcessTelemetryMessage(msg);
            }
            await prosessTelemetryMessageTask;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

       
        /// <summary>
        /// A second call returns at once because of _disposed. Cancelling comes first so queued
        /// proxy-fetch tasks do not start. Close runs only while a management object still exists.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                log?.Trace($"RPCClient Dispose called");
                _clientDisposalCancellationSource.Cancel();
                if (clientManagement != null)
                {
                    this.Close();
                }

                 _clientDisposalCancellationSource?.Dispose();
                this.serverConnectionEvent?.Dispose();

                this.traceSource?.Close();
            }

            _disposed = true;
        }
    }
}
