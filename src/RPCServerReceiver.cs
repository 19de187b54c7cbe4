/*
 * Server end of the named-pipe JSON-RPC telemetry link. Start validates the pipe name, then opens
 * a pipe with the same thumbprint-checked security the client uses. When a client registers, the
 * server publishes itself to that client as IRpcTelemetryMessage, which lets the client fetch its
 * proxy. Each incoming call raises RecieveMessage on the calling thread. bServiceRunning makes
 * repeated Start and Stop calls do nothing. A failed Start frees what it built, and Stop detaches
 * the handlers before disposing.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Performance.Interfaces;
using Torritix.RPC.Management;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Server;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Security;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Torritix.Genoa.Agent.Plugin.Performance
{
    public class RPCServerReceiver : IDisposable, IRpcTelemetryMessage
    {

        #region Vaiables
        /// <summary>
        /// May be null; every use goes through a null-conditional call.
        /// </summary>
        private readonly ILog log = null;
        private JsonRpcServerManagement server = null;
        private PipeServer serverPipe = null;
        /// <summary>
        /// Becomes true only after SetupServer succeeds and false again in Stop; Start and Stop
        /// both check it.
        /// </summary>
        private bool bServiceRunning = false;
        private readonly string pipeName;
        private TraceSource traceSource = null;

        #endregion

        #region constructor & Properties
        public delegate void OnRequestCompleteProc(string message);
        public delegate void OnClientConnectProc(RPCSenderClient client, IClientContext context);
        public OnClientConnectProc OnClientConnected { get; set; }
        /// <summary>
        /// Raised synchronously from RPCProcessTelemetryMessage for every message received.
        /// </summary>
        public event EventHandler<TelemetryMessage> RecieveMessage;

        /// <summary>
        /// Does no validation and opens nothing; an empty pipe name is rejected only when Start
        /// runs.
        /// </summary>
        public RPCServerReceiver(ILog log, string pipeName)
        {
            this.log = log;
            this.pipeName = pipeName;
        }

        #endregion
     
               
        /// <summary>
        /// Throws if the pipe server fails to start. Event handlers are attached before the start,
        /// so a client that connects at once is not missed.
        /// </summary>
        private void SetupServer()
        {


            #region RPC Server setup

            TraceSource traceSource = new TraceSource("RPCSenderServer", SourceLevels.Error);
            // Removing the default listener sends trace output only to the plugin log, at error
            // level.
            traceSource.Listeners.Remove("Default");
            traceSource.Listeners.Add(new CustomTraceListener(this.log));

            // incoming client FileSigningVerifier (validating connected clients)
            ThumbprintHashes thumbPrintSet = new ThumbprintHashes(HashType.Sha1);
            foreach (var hash in SecurityInfo.ValidHashes)
            {
                thumbPrintSet.Add(hash.ToHexString());
            }
            IFileSigningVerifier client_verifier = PipeSecuritySettings.CreateProcessVerifier_BasicThumbprintValidation(thumbPrintSet);
            var pipeSecurityFilter = PipeSecuritySettings.CreateElevatedPipeSecurity();
            NamedPipeTransportSecurity namedPipeTransportSecurity = NamedPipeTransportSecurity.VerifyClient | NamedPipeTransportSecurity.Impersonation;
            var securitySettings = new PipeSecuritySettings(client_verifier, pipeSecurityFilter, namedPipeTransportSecurity, null);
            
            serverPipe = new PipeServer(this.pipeName, securitySettings, traceSource, -1);
            // setup server interface (incoming connections are accepted from the given pipe stream provider
            server = new JsonRpcServerManagement(serverPipe, traceSource);
            this.server.RemoteClientRegisteredEvent += this.OnClientRegistered;
            this.server.RemoteClientLostEvent += OnClientUnRegistered;
            this.server.InterfacePublishedEvent += OnInterfacePublished;
            this.server.RpcDisconnectedEvent += OnRPCDiconnected;
            // Start can return without the pipe running, so IsStarted is checked; the exception
            // makes Start's catch block free the pipe and management object.
            serverPipe.Start();
            if (!serverPipe.IsStarted)
            {
                throw new Exception("Could not start PipeServer.");
            }


            this.log?.Info($"{nameof(SetupServer)} RPC server setup completed server. RpcSystemAvailable: {this.server.RpcSystemAvailable}");


            #endregion 

        }
       
        private void OnRPCDiconnected(object sender, EventArgs e)
        {
            this.log?.Trace($"OnRPCDiconnected got Disconnected:- ");
        }
        private void OnInterfacePublished(object sender, string interfaceName)
        {
            this.log?.Trace("RPCServer Interface published Name:- " + interfaceName);
        }

        private void OnClientUnRegistered(object sender, IClientContext e)
        {
            this.log?.Trace("RPCClient got Disconnected:- " + e.ClientId.ToString());
        }
        /// <summary>
        /// A null context throws from inside the event handler. Publishing runs on the thread pool
        /// so the registration event is not blocked. The interface goes only to the client that
        /// just registered, and a publish failure is only logged.
        /// </summary>
        private void OnClientRegistered(object sender, IClientContext context)
        {
            this.log?.Trace("OnClientRegistered: " + DateTime.Now.ToString());
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    await this.server.PublishInterfaceAsync(typeof(IRpcTelemetryMessage), this, context);
                }
                catch (Exception ex)
                {
                    this.log?.Error(ex, "exception in OnClientRegistered");
                }
            });
        }


        /// <summary>
        /// Does nothing while already running; a start failure is logged, frees the pipe and
        /// management object, is rethrown and leaves the server stopped, so Start can be retried.
        /// </summary>
        public void Start()
        {
            if (!this.bServiceRunning)
            {
                try
                {
                    // Null and empty names are refused here, but a whitespace-only name passes on
                    // to SetupServer.
                    if (string.IsNullOrEmpty(this.pipeName))
                    {
                        throw new Exception("Pipename can not be null or empty");
                    }
                    SetupServer();
                    this.bServiceRunning = true;
                }
                catch (Exception ex)
                {
                    log?.Error(ex, "RCPServer start: exception starting RPCServer ");
                    serverPipe?.Dispose();
                    serverPipe = null;
                    server?.Dispose();
                    server = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// The pipe is stopped and disposed first so no new connections arrive, then the management
        /// object is detached and disposed. Clearing the flag lets Start run again. Calling Stop
        /// when not running does nothing.
        /// </summary>
        public void Stop()
        {
            if (this.bServiceRunning)
            {
                if (serverPipe != null)
                {
                    this.log?.Trace($"{typeof(RPCServerReceiver)} Stop method stopping pipe ");
                    serverPipe.Stop();
                    // even after Stop, PipeServer may clean up in parallel.
                    // via dispose, it is guaranteed that the pipe server resources are given free
                    serverPipe.Dispose();
                    serverPipe = null;
                }

                if (server != null)
                {
                    server.RemoteClientRegisteredEvent -= this.OnClientRegistered;
                    server.RemoteClientLostEvent -= OnClientUnRegistered;
                    server.InterfacePublishedEvent -= OnInterfacePublished;
                    server.RpcDisconnectedEvent -= OnRPCDiconnected;
                    this.log?.Trace($"{typeof(RPCServerReceiver)} Stop method disposing server");
                    server?.Dispose();
                    server = null;
                }

                this.bServiceRunning = false;
            }
        }

        /// <summary>
        /// Stop is called only while serverPipe exists, that is, while running, so repeated Dispose
        /// calls are harmless.
        /// </summary>
        public void Dispose()
        {
            if (serverPipe != null)
            {
                Stop();
            }

            traceSource?.Close();
        }

        /// <summary>
        /// Handlers run before the already-completed ValueTask is returned. An exception from a
        /// handler reaches the RPC caller, and with no subscriber the message is dropped.
        /// </summary>
        public ValueTask RPCProcessTelemetryMessage(TelemetryMessage msg)
        {
           
                RecieveMessage?.Invoke(this, msg);
          
            return default(ValueTask);
        }
    }
}
