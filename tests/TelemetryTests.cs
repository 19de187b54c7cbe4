/*
 * Telemetry is followed from the user plug-in, over the named pipe, into the agent's upload queue
 * and out to the example server. The tests start the agent with a fast upload queue and push
 * payloads in with Send. Posts() returns the uploads the example server received, each with the
 * status it answered and the JSON payload. Setting Example.Server.StatusCode decides whether
 * uploads fail and stay queued. The checks read those posts, the log, the telemetry_dump_* files
 * and the saved queue file in the data directory.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.Genoa.Agent.Plugin.Performance;
using Xunit;

namespace Performance.Tests
{
    /// <summary>
    /// Telemetry from the user plug-in over the pipe to the agent, its queue and the upload, through the example host.
    /// </summary>
    public sealed class TelemetryTests : HostTest
    {
        /// <summary>
        /// The user name is what the queue compares between records. Payload("a", "u", "s1") gives
        /// {"Endpoint":{"MachineName":"m"},"User":{"Name":"u"},"Batch":"a","Samples":[{"SampleId":"s1"}]}.
        /// </summary>
        private static string Payload(string batch, string user, params string[] sampleIds) => new JObject
        {
            ["Endpoint"] = new JObject { ["MachineName"] = "m" },
            ["User"] = new JObject { ["Name"] = user },
            ["Batch"] = batch,
            ["Samples"] = new JArray(sampleIds.Select(id => new JObject { ["SampleId"] = id }))
        }.ToString();

        /// <summary>
        /// The sample ids are joined in payload order, so a merged upload whose newer record came
        /// first reads "s2,s1".
        /// </summary>
        private static string Ids(JObject payload) => string.Join(",", payload["Samples"].Select(s => (string)s["SampleId"]));

        /// <summary>
        /// A one-hour flush keeps the periodic flush from adding posts of its own. With a
        /// one-second upload interval, retries come quickly, and the watermarks default to 100 and
        /// 80.
        /// </summary>
        private void StartQueue(int highWatermark = 100, int lowWatermark = 80) => StartConfigured(p =>
        {
            p["SecondsPerFlush"] = 3600;
            p["SamplesUploadQueue"]["UploadIntervalSeconds"] = 1;
            p["SamplesUploadQueue"]["Watermark"] = new JObject { ["HighWatermark"] = highWatermark, ["LowWatermark"] = lowWatermark };
        });

        /// <summary>
        /// The wait of 2.5 seconds spans more than two upload intervals, so equal counts mean the
        /// queue sent nothing further and holds no record it still retries.
        /// </summary>
        private bool NoMorePosts()
        {
            int count = Posts().Count;
            Thread.Sleep(2500);
            return Posts().Count == count;
        }

        [Fact]
        public void Flush_SendsCleanedAndEnrichedSamplesOverThePipe_AndTheAgentQueuesThem()
        {
            StartQueue();
            Thread.Sleep(5500);

            // Request 2 is FlushSamples, as the log line in the no-server test shows.
            Assert.Contains("<Result>Success</Result>", Example.Execute("request 2"));

            Assert.True(Log.Has("Performance Agent Plugin - Received"));
            Assert.True(Log.Has("GenoaQueue: enqueued"));
            // The sender disconnects from the agent's pipe once the batch is delivered.
            Assert.True(Eventually(() => Log.Has("RPCClient got Disconnected")), Log.Text);
            Assert.True(Eventually(() => Posts().Any()), Log.Text);
            // The flush delivered exactly one sample; its disk entries carry a diskUniqueId and it
            // has a Cpu section.
            var sample = Posts()[0].Payload["Samples"].Single();
            Assert.NotNull(sample["Drives"][0]["diskUniqueId"]);
            Assert.NotNull(sample["PhysicalDisks"][0]["diskUniqueId"]);
            Assert.NotNull(sample["Cpu"]);
        }

        [Fact]
        public void Delivery_WrongHashOrNotJson_IsDumpedAndNotQueued()
        {
            StartQueue();

            // The hash sent is that of other text, so the agent rejects the payload.
            Send(Payload("a", "u", "s1"), Hash("something else"));
            Send("not json");

            Assert.True(Log.Has("Payload hashes do not match"));
            Assert.True(Log.Has("Failed to parse telemetry data"));
            // Each of the two rejected deliveries is written to its own dump file.
            Assert.Equal(2, Directory.GetFiles(DataDirectory, "telemetry_dump_*").Length);
            Assert.False(Log.Has("GenoaQueue: enqueued"));
        }

        [Fact]
        public void Flush_WithNoServerOnThePipe_AnswersSendToAgentFailed()
        {
            // Nothing answers on port 1, and the plug-ins are built directly without the example
            // host.
            var host = new AgentHost("http://127.0.0.1:1", Log);
            using var plugin = new PerformanceUserPlugin(host);
            // A fresh GUID pipe name ensures that no server listens on it.
            var config = new Torritix.Genoa.Agent.Plugin.Performance.Implementations.PerformanceUserPluginConfiguration
            {
                EnableCpu = true,
                TelemetryPipeName = Guid.NewGuid().ToString(),
                TelemetryPipeEntropyBase64 = "AAAA"
            };
            plugin.OnAgentRequestReceived((int)PerfCtrCommand.ProcessUpdatedConfigAndRestart, XmlHelper.SerializeObject(config), null);
            Thread.Sleep(5500);

            var result = (string)plugin.OnAgentRequestReceived((int)PerfCtrCommand.FlushSamples, null, null);

            // The flush fails only after the client's 10-second connect timeout, which the log
            // line records.
            Assert.Contains("SendToAgentFailed", result);
            Assert.True(Log.Has("Time out (10 seconds)"));
            // A new agent plug-in, given the result, logs the failure under command number 2.
            new PerformanceAgentPlugin(host).OnUserProcessRequestComplete((int)PerfCtrCommand.FlushSamples, result);
            Assert.True(Log.Has("PerfCtrCommand 2: User process returned failed with error SendToAgentFailed"));
        }

        [Fact]
        public async Task Connect_RetriedAfterATimeout_FreesTheOldPipe_AndAServerThatDropsTheClientGivesATimeout()
        {
            string name = Guid.NewGuid().ToString();
            // Both instances share one name. Only the instance waiting for a connection accepts a
            // client, so which one is waiting decides where each connect lands.
            NamedPipeServerStream Server() => new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            using var silent = Server();
            using var dropping = Server();
            using var client = new RPCSenderClient(null, name);
            // Only silent is waiting, so the first connect reaches it, and it never answers.
            _ = silent.WaitForConnectionAsync();

            Assert.Contains("Time out", (await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectToRPCServerAsync(CancellationToken.None))).Message);

            // This time dropping is waiting, and it ends the connection as soon as the client
            // arrives.
            _ = dropping.WaitForConnectionAsync().ContinueWith(_ => dropping.Disconnect());
            var retry = client.ConnectToRPCServerAsync(CancellationToken.None);
            var buffer = new byte[4096];
            // The first connection's pipe ends; left open, the read times out.
            while (await silent.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(3)) > 0)
            {
            }
            // A server that drops the client also ends in the timeout error.
            Assert.Contains("Time out", (await Assert.ThrowsAnyAsync<Exception>(() => retry)).Message);
        }

        [Fact]
        public void Upload_MergesNewestFirst_RetriesOnError_AndLetsGoOn200Or413()
        {
            StartQueue();
            // A 500 answer makes each upload fail, so the records stay queued and are retried.
            Example.Server.StatusCode = 500;

            Send(Payload("older", "u", "s1"));
            Send(Payload("newer", "u", "s2"));

            // The two records go out merged, newest first, in at least two failed attempts.
            Assert.True(Eventually(() => Posts().Count(p => p.Status == 500 && Ids(p.Payload) == "s2,s1") >= 2), Log.Text);
            // The merged upload takes its Batch from the newest record.
            Assert.Equal("newer", (string)Posts().Last().Payload["Batch"]);
            Example.Server.StatusCode = 200;
            Assert.True(Eventually(() => Posts().Any(p => p.Status == 200)), Log.Text);
            // After the first 200 nothing more is posted, so the merged records were removed from
            // the queue.
            Assert.True(NoMorePosts());

            // A 413 answer also releases the record instead of retrying it.
            Example.Server.StatusCode = 413;
            Send(Payload("big", "u", "s3"));
            Assert.True(Eventually(() => Posts().Any(p => p.Status == 413)), Log.Text);
            Assert.True(NoMorePosts());
        }

        [Fact]
        public void Upload_DropsRecordsWithoutJsonOrSamples_AndHoldsBackAnotherUsersRecord()
        {
            StartQueue();
            Example.Server.StatusCode = 500;
            // The saved queue holds one record whose payload is not JSON; resume loads the saved
            // file.
            File.WriteAllText(Path.Combine(DataDirectory, "TelemetryUploadQueue.json"), "[{\"Payload\":\"not json\"}]");
            Example.Execute("resume");
            // This record has header objects but no samples.
            Send(new JObject { ["Endpoint"] = new JObject(), ["User"] = new JObject() }.ToString());
            Send(Payload("other user", "someone else", "x1"));
            Send(Payload("root", "u", "y1"));

            // The root user's y1 goes out alone: the corrupted and empty records are dropped, and
            // the other user's record is not merged in.
            Assert.True(Eventually(() => Posts().Any(p => Ids(p.Payload) == "y1")), Log.Text);
            Assert.True(Log.Has("has corrupted data, dropping record"));
            // Only the corrupted record is dumped; the one without samples is dropped without a
            // dump.
            Assert.Single(Directory.GetFiles(DataDirectory, "telemetry_dump_*"));
            Assert.True(Log.Has("has no samples, dropping record"));
            Assert.True(Log.Has("header info doesn't match root"));

            Example.Server.StatusCode = 200;
            // The other user's record is held back, not lost: it goes out once uploads succeed.
            Assert.True(Eventually(() => Posts().Any(p => p.Status == 200 && Ids(p.Payload) == "x1")), Log.Text);
        }

        [Fact]
        public void Upload_TrimsToTheLowWatermark_AndStopsAtTheMemoryThreshold()
        {
            // With a high watermark of 3 and a low of 2, four queued records overflow the queue.
            StartQueue(highWatermark: 3, lowWatermark: 2);
            Example.Server.StatusCode = 500;

            foreach (string id in new[] { "r1", "r2", "r3", "r4" })
            {
                Send(Payload(id, "u", id));
            }

            // The queue is cut down to the low watermark, keeping the two newest records, r4 and
            // r3.
            Assert.True(Eventually(() => Posts().Any(p => Ids(p.Payload) == "r4,r3")), Log.Text);
            Thread.Sleep(2500);
            // From that post on, every post carries exactly r4 and r3, so r1 and r2 were
            // discarded.
            Assert.All(Posts().SkipWhile(p => Ids(p.Payload) != "r4,r3"), p => Assert.Equal("r4,r3", Ids(p.Payload)));

            // The same queue settings are sent as policy iteration 2, now with a 1-byte memory
            // threshold.
            Example.Execute($"policy 2 {PolicyFile(p => p["SamplesUploadQueue"] = new JObject { ["Api"] = "/api/telemetry", ["Watermark"] = new JObject { ["HighWatermark"] = 3, ["LowWatermark"] = 2 }, ["MemoryThresholdInBytes"] = 1, ["UploadIntervalSeconds"] = 1 })}");
            // With the threshold at 1 byte, a merge stops after the first record, so only r4 is
            // posted.
            Assert.True(Eventually(() => Ids(Posts().Last().Payload) == "r4"), Log.Text);
            Example.Server.StatusCode = 200;
            // Once uploads succeed, r3 goes out in a post of its own.
            Assert.True(Eventually(() => Posts().Any(p => p.Status == 200 && Ids(p.Payload) == "r3")), Log.Text);
        }

        [Fact]
        public void SuspendAndResume_EndTheUserProcess_AndKeepTheQueueOnDisk()
        {
            StartQueue();
            Example.Server.StatusCode = 500;
            Send(Payload("kept", "u", "k1"));
            string saved = Path.Combine(DataDirectory, "TelemetryUploadQueue.json");

            // Suspend writes the queue, with its unsent k1 record, to disk and ends the user
            // process.
            Example.Execute("suspend");
            Assert.Contains("k1", File.ReadAllText(saved));
            Assert.True(Log.Has("Ending the user process; starting a new one"));

            Example.Execute("resume");
            // Resume reads the saved file and deletes it; k1 is then uploaded once the server
            // answers 200.
            Assert.False(File.Exists(saved));
            Example.Server.StatusCode = 200;
            Assert.True(Eventually(() => Posts().Any(p => p.Status == 200 && Ids(p.Payload) == "k1")), Log.Text);
        }
    }
}
