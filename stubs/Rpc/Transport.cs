// Stand-in for the RPC library's transport (Torritix.RPC.Transport): real named pipes through System.IO.Pipes.
// Windows code signing and pipe ACLs do not exist here: the security settings carry their values and the local
// peer is accepted.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.RPC.Transport.Interfaces;
using Torritix.RPC.Transport.Security;

namespace Torritix.RPC.Transport.Interfaces
{
    /// <summary>
    /// Hands connected pipe streams to the RPC management layer.
    /// </summary>
    public interface IPipeStreamProvider
    {
        bool IsStarted { get; }
        event EventHandler<Stream> StreamConnected;
        void Start();
    }
}

namespace Torritix.RPC.Transport
{
    /// <summary>
    /// Accepts connections on the named pipe until stopped, each on a new server instance.
    /// </summary>
    public sealed class PipeServer : IPipeStreamProvider, IDisposable
    {
        private readonly string pipeName;
        private readonly TraceSource traceSource;
        private readonly int maxInstances;
        private CancellationTokenSource stopSource;
        private NamedPipeServerStream listening;

        public PipeServer(string pipeName, PipeSecuritySettings securitySettings, TraceSource traceSource, int maxInstances)
        {
            this.pipeName = pipeName;
            this.traceSource = traceSource;
            this.maxInstances = maxInstances;
        }

        public bool IsStarted { get; private set; }
        public event EventHandler<Stream> StreamConnected;

        private NamedPipeServerStream NewInstance() =>
            new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        public void Start()
        {
            if (IsStarted)
            {
                return;
            }
            // The first instance is made here, so the pipe exists once Start returns and a failure throws.
            listening = NewInstance();
            stopSource = new CancellationTokenSource();
            CancellationToken token = stopSource.Token;
            IsStarted = true;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    NamedPipeServerStream pipe = listening;
                    try
                    {
                        await pipe.WaitForConnectionAsync(token);
                    }
                    catch (Exception ex)
                    {
                        pipe.Dispose();
                        if (!token.IsCancellationRequested)
                        {
                            traceSource?.TraceEvent(TraceEventType.Error, 0, $"PipeServer {pipeName}: accept failed: {ex.Message}");
                        }
                        return;
                    }
                    listening = NewInstance();
                    StreamConnected?.Invoke(this, pipe);
                }
            });
        }

        /// <summary>
        /// Stops accepting and frees the pipe; connections already handed on stay open.
        /// </summary>
        public void Stop()
        {
            stopSource?.Cancel();
            listening?.Dispose();
            IsStarted = false;
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// Connects to the named pipe on Start, trying for up to ConnectTimeoutMilliseconds.
    /// </summary>
    public sealed class PipeClient : IPipeStreamProvider, IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 10 * 1000;
        private readonly NamedPipeClientStream pipe;
        private readonly string pipeName;
        private readonly TraceSource traceSource;
        private readonly CancellationTokenSource disposeSource = new CancellationTokenSource();

        public PipeClient(string pipeName, PipeSecuritySettings securitySettings, TraceSource traceSource)
        {
            this.pipeName = pipeName;
            this.traceSource = traceSource;
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public bool IsStarted => pipe.IsConnected;
        public event EventHandler<Stream> StreamConnected;

        public void Start()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await pipe.ConnectAsync(ConnectTimeoutMilliseconds, disposeSource.Token);
                }
                catch (Exception ex)
                {
                    traceSource?.TraceEvent(TraceEventType.Error, 0, $"PipeClient {pipeName}: connect failed: {ex.Message}");
                    return;
                }
                StreamConnected?.Invoke(this, pipe);
            });
        }

        public void Dispose()
        {
            disposeSource.Cancel();
            pipe.Dispose();
        }
    }
}

namespace Torritix.RPC.Transport.Security
{
    [Flags]
    public enum NamedPipeTransportSecurity
    {
        None = 0,
        VerifyClient = 1,
        Impersonation = 2
    }

    /// <summary>
    /// Which callers the pipe's ACL lets in; here only a value, there are no pipe ACLs.
    /// </summary>
    public sealed class PipeSecurityFilter
    {
        public bool ElevatedOnly { get; init; }
    }

    /// <summary>
    /// Verifies the peer process's signing certificate against the thumbprints; nothing is signed here, so the
    /// local peer is accepted.
    /// </summary>
    public sealed class ThumbprintVerifier : IFileSigningVerifier
    {
        public ThumbprintVerifier(ThumbprintHashes thumbprints)
        {
            Thumbprints = thumbprints;
        }

        public ThumbprintHashes Thumbprints { get; }
    }

    public sealed class PipeSecuritySettings
    {
        public PipeSecuritySettings(IFileSigningVerifier verifier, PipeSecurityFilter filter, NamedPipeTransportSecurity transportSecurity, object context)
        {
            Verifier = verifier;
            Filter = filter;
            TransportSecurity = transportSecurity;
            Context = context;
        }

        public IFileSigningVerifier Verifier { get; }
        public PipeSecurityFilter Filter { get; }
        public NamedPipeTransportSecurity TransportSecurity { get; }
        public object Context { get; }

        public static IFileSigningVerifier CreateProcessVerifier_BasicThumbprintValidation(ThumbprintHashes thumbprints) =>
            new ThumbprintVerifier(thumbprints);

        public static PipeSecurityFilter CreateElevatedPipeSecurity() => new PipeSecurityFilter { ElevatedOnly = true };
    }
}
