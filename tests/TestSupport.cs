using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AgentHostExample;
using Newtonsoft.Json.Linq;
using Torritix.Genoa.Agent.Plugin.Performance;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Performance.Tests
{
    /// <summary>
    /// Collects the lines the host's logs and the upload server write.
    /// </summary>
    public sealed class LogRecorder : TextWriter
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string value) => lines.Enqueue(value);
        public string Text => string.Join("\n", lines);
        public int Count(string text) => lines.Count(l => l.Contains(text));
        public bool Has(string text) => Count(text) > 0;
        public List<string> Lines(string text) => lines.Where(l => l.Contains(text)).ToList();
    }

    /// <summary>
    /// Each test gets its own data root (and with it the registry root) and runs the example host on a free port.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("perf-tests").FullName;
        protected readonly LogRecorder Log = new LogRecorder();
        protected ExampleHost Example;

        protected HostTest()
        {
            Environment.SetEnvironmentVariable("AGENT_DATA_ROOT", Root);
        }

        protected string DataDirectory => Path.Combine(Root, "Torritix", "Torritix Insights");

        protected ExampleHost StartHost()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return Example = new ExampleHost(port, Log);
        }

        /// <summary>
        /// The example's policy file with the given changes, written to the test's folder.
        /// </summary>
        protected string PolicyFile(Action<JObject> change = null)
        {
            var policy = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "policy.json")));
            change?.Invoke(policy);
            string path = Path.Combine(Root, Guid.NewGuid() + ".json");
            File.WriteAllText(path, policy.ToString());
            return path;
        }

        /// <summary>
        /// Waits for the condition, waking the agent's loop meanwhile so its cycles come at once.
        /// </summary>
        protected bool Eventually(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Example?.Agent.WakeUpEvent.Set();
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Starts the host, applies the policy and waits until the user plug-in has its config.
        /// </summary>
        protected void StartConfigured(Action<JObject> change = null)
        {
            StartHost();
            Assert.Equal("IsValid True", Example.Execute($"policy 1 {PolicyFile(change)}"));
            Assert.True(Eventually(() => Log.Has("ProcessUpdatedConfigAndRestart processing has completed")), Log.Text);
        }

        protected string PipeName => Regex.Match(Log.Text, "<TelemetryPipeName>(.*?)</TelemetryPipeName>").Groups[1].Value;

        protected static string Hash(string payload) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

        /// <summary>
        /// Sends a payload to the agent's telemetry pipe as the user plug-in does.
        /// </summary>
        protected void Send(string payload, string hash = null)
        {
            using var client = new RPCSenderClient(null, PipeName);
            Assert.True(client.ConnectToRPCServerAsync(CancellationToken.None).Result);
            client.RPCProcessTelemetryMessageAsync(new TelemetryMessage { PayloadId = Guid.NewGuid().ToString(), PayloadHash = hash ?? Hash(payload), PayloadMessage = payload }).Wait();
        }

        /// <summary>
        /// What the upload server received: status answered and the telemetry payload posted.
        /// </summary>
        protected List<(int Status, JObject Payload)> Posts() => Log.Lines("SERVER POST").Select(line =>
        {
            var match = Regex.Match(line, @"-> (\d+): (.*)$", RegexOptions.Singleline);
            var post = JObject.Parse(match.Groups[2].Value);
            return (int.Parse(match.Groups[1].Value), JObject.Parse((string)post["DataList"][0]["EventData"]));
        }).ToList();

        public virtual void Dispose()
        {
            Example?.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
