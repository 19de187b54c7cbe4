/*
 * Drives the performance user plug-in through its constructor that takes doubles for the capture
 * engine and WMI, sending it numbered commands and checking what the doubles recorded and what
 * reached a telemetry pipe. Each test builds plug-ins with NewPlugin, usually configures them with
 * serialized XML through Configured, and sends commands with Request, which reads the XML reply
 * back as a PerformanceCommandResult. All plug-ins in a test share one FakeCapture and one
 * FakeWmi, so call logs and stored values carry over from one plug-in to the next. A pipe receiver
 * started in the constructor collects what the plug-in sends, and Flush compares the received
 * count before and after a flush to tell whether anything went out. The power test instead runs
 * the full example host through the base class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Host;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Interop;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.Performance;
using Torritix.Genoa.Agent.Plugin.Performance.Implementations;
using Xunit;

namespace Performance.Tests
{
    /// <summary>
    /// The user plug-in's commands, through its test constructor with doubles for the capture engine and WMI.
    /// </summary>
    public sealed class UserPluginTests : HostTest
    {
        /// <summary>
        /// Records each call as a string in Calls, with Configure as "name=value", so tests can
        /// check both the settings given and the order of the start, stop and release calls.
        /// </summary>
        private sealed class FakeCapture : ITelemetryCaptureWrapper
        {
            public readonly List<string> Calls = new List<string>();
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            public string Json = string.Empty;

            public void Configure(string name, string value) => Calls.Add($"{name}={value}");
            public void StartCapture() => Calls.Add(nameof(StartCapture));
            public void StopCapture() => Calls.Add(nameof(StopCapture));
            public void FlushSamples() => Calls.Add(nameof(FlushSamples));
            /// <summary>
            /// The tuple swap gives the caller the current Json and resets the field to empty in
            /// the same step, so each telemetry text is handed out once: for Json "{...}" the ref
            /// argument gets "{...}" and a second call gets an empty string.
            /// </summary>
            public void GetCachedJson(ref string json) => (json, Json) = (Json, string.Empty);
            /// <summary>
            /// Names a test has not put in Values answer "0".
            /// </summary>
            public string Retrieve(string name) => Values.GetValueOrDefault(name, "0");
            public void StartScreenLock() => Calls.Add(nameof(StartScreenLock));
            public void StopScreenLock() => Calls.Add(nameof(StopScreenLock));
            /// <summary>
            /// Always Available, which is why the dependency status test expects
            /// PerformanceCounters to be true.
            /// </summary>
            public DependencyStatus.Value GetPerfCtrStatus() => DependencyStatus.Value.Available;
            public void Release() => Calls.Add(nameof(Release));
        }

        private sealed class FakeWmi : IWMI
        {
            public List<IWMIDriveRelationship> Drives = new List<IWMIDriveRelationship>();
            public List<string> Cpus = new List<string>();
            public List<MonitorInfo> Monitors = new List<MonitorInfo>();
            /// <summary>
            /// Counts calls to the drive query; the first test expects exactly one read per
            /// configuration.
            /// </summary>
            public int DriveReads;

            public bool IsAvailable() => true;
            /// <summary>
            /// Returns the Drives list itself, so tests fill it before configuring.
            /// </summary>
            public List<IWMIDriveRelationship> GetPhysicalDiskLogicalDriveRelationship() { DriveReads++; return Drives; }
            public List<string> GetAdditionalCPUs() => Cpus;
            public List<MonitorInfo> GetMonitorInfo() => Monitors;
        }

        /// <summary>
        /// Minimal mounted-folder volume for the drive test; a Capacity of 42 comes back as sizeGb
        /// 42.0.
        /// </summary>
        private sealed class Volume : IVolume
        {
            public string Label { get; set; }
            public double Capacity { get; set; }
        }

        private readonly AgentHost host;
        private readonly FakeCapture capture = new FakeCapture();
        private readonly FakeWmi wmi = new FakeWmi();
        /// <summary>
        /// A new pipe name per test instance; Config passes it as TelemetryPipeName so the plug-in
        /// sends to this test's receiver.
        /// </summary>
        private readonly string pipe = Guid.NewGuid().ToString();
        /// <summary>
        /// The receiver's handler adds to this list under a lock.
        /// </summary>
        private readonly List<string> received = new List<string>();
        private readonly RPCServerReceiver receiver;
        /// <summary>
        /// Keeps every plug-in made so Dispose can dispose each one, including plug-ins a test
        /// leaves running.
        /// </summary>
        private readonly List<PerformanceUserPlugin> plugins = new List<PerformanceUserPlugin>();

        public UserPluginTests()
        {
            host = new AgentHost("http://127.0.0.1:1", Log);
            receiver = new RPCServerReceiver(null, pipe);
            // Subscribed and started in the constructor, before any plug-in exists, so sends made
            // during a test have a server to reach.
            receiver.RecieveMessage += (s, message) => { lock (received) { received.Add(message.PayloadMessage); } };
            receiver.Start();
        }

        public override void Dispose()
        {
            // Plug-ins go first, then the receiver, then the base class, which disposes the
            // example host and deletes the data root holding the telemetry cache.
            plugins.ForEach(p => p.Dispose());
            receiver.Dispose();
            base.Dispose();
        }

        private PerformanceUserPlugin NewPlugin()
        {
            // Every plug-in shares the same capture and WMI doubles, which the display-info test
            // depends on.
            var plugin = new PerformanceUserPlugin(host, capture, wmi);
            plugins.Add(plugin);
            return plugin;
        }

        private string Config(Action<PerformanceUserPluginConfiguration> change = null)
        {
            // CPU, disk, drive and display are on and GPU and network off unless change sets them,
            // which is why the first test sees a GPU setting only after enabling it and never a
            // network one.
            var config = new PerformanceUserPluginConfiguration
            {
                SecondsBetweenSamples = 15,
                EnableCpu = true,
                EnableDisk = true,
                EnableDrive = true,
                EnableDisplay = true,
                TelemetryPipeName = pipe,
                TelemetryPipeEntropyBase64 = "AAAA"
            };
            change?.Invoke(config);
            // The plug-in takes its configuration as an XML string in param1.
            return XmlHelper.SerializeObject(config);
        }

        /// <summary>
        /// Sends the command number with param1, casts the reply to string and parses it as a
        /// PerformanceCommandResult.
        /// </summary>
        private static PerformanceCommandResult Request(PerformanceUserPlugin plugin, PerfCtrCommand command, object param1 = null) =>
            (PerformanceCommandResult)XmlHelper.DeserializeObject(typeof(PerformanceCommandResult), (string)plugin.OnAgentRequestReceived((int)command, param1, null));

        private PerformanceUserPlugin Configured()
        {
            var plugin = NewPlugin();
            // Asserting Success here means every test using Configured starts from a running
            // capture.
            Assert.Equal(PerformanceResult_ApiResults.Success, Request(plugin, PerfCtrCommand.ProcessUpdatedConfigAndRestart, Config()).Result);
            return plugin;
        }

        private static JObject Sample(string id, int seconds, JObject content = null)
        {
            // The end second is written with two digits, so seconds 5 gives "10:00:05Z" and the
            // sample lasts exactly that many seconds; this holds for 0 to 59.
            var sample = new JObject { ["SampleId"] = id, ["start"] = "2026-01-01T10:00:00Z", ["end"] = $"2026-01-01T10:00:{seconds:00}Z" };
            // Adds extra properties such as Drives, PhysicalDisks or Displays to the sample.
            sample.Merge(content);
            return sample;
        }

        private static string Telemetry(params JObject[] samples) => new JObject
        {
            ["Endpoint"] = new JObject { ["MachineName"] = "m" },
            ["User"] = new JObject { ["Name"] = "u" },
            ["Samples"] = new JArray(samples)
        }.ToString();

        /// <summary>
        /// Flushes the telemetry through the plug-in; what reached the pipe, or null when nothing was sent.
        /// </summary>
        private JObject Flush(PerformanceUserPlugin plugin, string telemetry)
        {
            int before = received.Count;
            capture.Json = telemetry;
            Assert.Equal(PerformanceResult_ApiResults.Success, Request(plugin, PerfCtrCommand.FlushSamples).Result);
            // Returns null when the pipe got no new message during the flush, otherwise the newest
            // one parsed.
            return received.Count == before ? null : JObject.Parse(received.Last());
        }

        [Fact]
        public void ProcessUpdatedConfigAndRestart_StartsTheConfiguredCapture_AndReadsTheDrives()
        {
            NewPlugin().OnAgentRequestReceived((int)PerfCtrCommand.ProcessUpdatedConfigAndRestart, Config(c => c.EnableGPU = true), null);

            Assert.Contains("SecondsBetweenSamples=15", capture.Calls);
            // Enabled counter groups are configured with an empty value, so the whole call string
            // ends in "=".
            Assert.Contains("IncludeCounters_Cpu=", capture.Calls);
            Assert.Contains("IncludeCounters_GPU=", capture.Calls);
            Assert.DoesNotContain("IncludeCounters_Network=", capture.Calls);
            // Every setting must be configured before the capture is started.
            Assert.Equal("StartCapture", capture.Calls.Last());
            Assert.Equal(1, wmi.DriveReads);
        }

        [Fact]
        public void Config_MissingOrUnreadable_AnswersInvalidConfig_UnlessAnEarlierOneIsKept()
        {
            var plugin = NewPlugin();

            // With no configuration yet, both a start and an unreadable configuration answer
            // InvalidConfig and the capture is never started.
            Assert.Equal(PerformanceResult_ApiResults.InvalidConfig, Request(plugin, PerfCtrCommand.StartCapture).Result);
            Assert.Equal(PerformanceResult_ApiResults.InvalidConfig, Request(plugin, PerfCtrCommand.ProcessUpdatedConfigAndRestart, "not xml").Result);
            Assert.DoesNotContain("StartCapture", capture.Calls);

            Request(plugin, PerfCtrCommand.ProcessUpdatedConfigAndRestart, Config());
            // Once a valid configuration is held, an unreadable one answers Success and the
            // earlier one stays in use.
            Assert.Equal(PerformanceResult_ApiResults.Success, Request(plugin, PerfCtrCommand.ProcessUpdatedConfigAndRestart, "not xml").Result);
        }

        [Fact]
        public void StartCapture_WithAConfig_RestartsTheCapture()
        {
            var plugin = Configured();
            capture.Calls.Clear();

            Assert.Equal(PerformanceResult_ApiResults.Success, Request(plugin, PerfCtrCommand.StartCapture).Result);

            // Dropping the "name=value" calls and flushes leaves the restart sequence: stop,
            // release, then start.
            Assert.Equal(new[] { "StopCapture", "Release", "StartCapture" }, capture.Calls.Where(c => !c.Contains('=') && c != "FlushSamples"));
        }

        [Fact]
        public void StopCapture_KeepsDisplayInfoForTheNextPlugin_AndUnsentJsonUntilTheNextStart()
        {
            var plugin = Configured();
            capture.Values["InternalDisplayIsPresent"] = "1";
            capture.Values["InternalDisplaySizeInInches"] = "13.3";
            capture.Json = Telemetry(Sample("unsent", 30));
            string cache = Path.Combine(DataDirectory, "Performance", "telemetry_cache.bin");

            var culture = CultureInfo.CurrentCulture;
            // A German culture writes decimals with a comma; the later check for "13.3" shows the
            // stored value does not depend on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(PerformanceResult_ApiResults.Success, Request(plugin, PerfCtrCommand.StopCapture).Result);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(File.Exists(cache));
            // Stopping writes the unsent telemetry to the cache file instead of the pipe.
            Assert.Empty(received);

            // A start before any config has arrived keeps the cache for a later start.
            Assert.Equal(PerformanceResult_ApiResults.InvalidConfig, Request(NewPlugin(), PerfCtrCommand.StartCapture).Result);
            Assert.True(File.Exists(cache));

            // The next start on a configured plug-in sends the cached sample through the pipe and
            // deletes the file.
            Request(plugin, PerfCtrCommand.StartCapture);
            Assert.Equal("unsent", (string)JObject.Parse(Assert.Single(received))["Samples"][0]["SampleId"]);
            Assert.False(File.Exists(cache));

            plugin.Dispose();
            capture.Calls.Clear();
            // A new plug-in configured after the old one is disposed passes the display values on,
            // with "1" becoming True.
            Configured();
            Assert.Contains("InternalDisplayIsPresent=True", capture.Calls);
            Assert.Contains("InternalDisplaySizeInInches=13.3", capture.Calls);
        }

        [Fact]
        public void StatusCommands_NeedACapture_AndRetiredOrUnknownCommandsAreRefused()
        {
            var plugin = NewPlugin();
            var status = new[] { PerfCtrCommand.StartScreenLock, PerfCtrCommand.StopScreenLock, PerfCtrCommand.GetCaptureStatus, PerfCtrCommand.GetDependencyStatus };
            // Before any configuration there is no capture, so each status command answers
            // InvalidCaptureInterface.
            Assert.All(status, c => Assert.Equal(PerformanceResult_ApiResults.InvalidCaptureInterface, Request(plugin, c).Result));

            Request(plugin, PerfCtrCommand.ProcessUpdatedConfigAndRestart, Config());

            Assert.All(status, c => Assert.Equal(PerformanceResult_ApiResults.Success, Request(plugin, c).Result));
            Assert.Contains("StartScreenLock", capture.Calls);
            Assert.Contains("StopScreenLock", capture.Calls);
            Assert.True((bool)JObject.Parse(Request(plugin, PerfCtrCommand.GetDependencyStatus).Content)["PerformanceCounters"]);
            // Both system-info commands and an undefined number 99 are all answered
            // UnknownCommand.
            foreach (var command in new[] { PerfCtrCommand.SetSystemInfo, PerfCtrCommand.GetSystemInfo, (PerfCtrCommand)99 })
            {
                Assert.Equal(PerformanceResult_ApiResults.UnknownCommand, Request(plugin, command).Result);
            }
        }

        [Fact]
        public void Power_SuspendStopsTheCaptureAndTellsTheAgent_ResumeStartsIt()
        {
            // Runs the full example host, since the power events are delivered through the native
            // methods instance rather than a test double.
            StartConfigured();

            GenoaNativeMethods.Instance.DeliverPowerEvent(4);
            Assert.True(Log.Has("Power state: Suspended"));
            // After the first event the log reports Suspended and this request is refused; after
            // the second it reports Resumed and the same request answers Success.
            Assert.Contains("InvalidCaptureInterface", Example.Execute("request 8"));

            GenoaNativeMethods.Instance.DeliverPowerEvent(18);
            Assert.True(Log.Has("Power state: Resumed"));
            Assert.Contains("<Result>Success</Result>", Example.Execute("request 8"));
        }

        [Fact]
        public void FlushSamples_DropsSamplesShorterThanFiveSeconds()
        {
            var plugin = Configured();

            // The limit is inclusive: the 5-second sample is kept and the 4-second one dropped.
            Assert.Equal("long", (string)Flush(plugin, Telemetry(Sample("long", 5), Sample("short", 4)))["Samples"].Single()["SampleId"]);
            // When every sample is dropped, nothing is sent and Flush returns null.
            Assert.Null(Flush(plugin, Telemetry(Sample("short", 1))));
            var open = new JObject { ["SampleId"] = "open", ["start"] = "2026-01-01T10:00:00Z" };
            // With a sample that has no end also present, the 1-second sample is sent too, giving
            // two samples.
            Assert.Equal(2, Flush(plugin, Telemetry(Sample("short", 1), open))["Samples"].Count());
        }

        [Fact]
        public void FlushSamples_AddsAdditionalCpusOnlyWhenThereIsMoreThanOne()
        {
            var plugin = Configured();

            wmi.Cpus = new List<string> { "cpu0", "cpu1" };
            // Two CPUs are listed under AdditionalCpus; with one the property is left out.
            Assert.Equal(new[] { "cpu0", "cpu1" }, Flush(plugin, Telemetry(Sample("s", 10)))["Endpoint"]["AdditionalCpus"].Values<string>());
            wmi.Cpus = new List<string> { "cpu0" };
            Assert.Null(Flush(plugin, Telemetry(Sample("s", 10)))["Endpoint"]["AdditionalCpus"]);
        }

        [Fact]
        public void FlushSamples_GivesMatchedMonitorsTheirUniqueId_AndDropsMonitorIds()
        {
            var plugin = Configured();
            wmi.Monitors.Add(new MonitorInfo { InstanceName = "DISPLAY1", MonitorId = "MON-1" });
            var displays = JObject.Parse("{ \"Displays\": [ { \"MonitorId\": \"DISPLAY1\" }, { \"MonitorId\": \"DISPLAY9\" } ] }");

            var sent = Flush(plugin, Telemetry(Sample("s", 10, displays)));

            // DISPLAY1 matches a monitor and gets its UniqueId; DISPLAY9 matches none; both lose
            // MonitorId, so the second entry becomes empty.
            Assert.Equal("[{\"UniqueId\":\"MON-1\"},{}]", sent["Samples"][0]["Displays"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void FlushSamples_AddsDriveAndDiskData_AndDropsWhatMatchesNoDisk()
        {
            // C: carries its own size and sits on disk 0, a 500 SSD; F: has a mounted folder
            // labelled "data" of capacity 42 on disk 1.
            wmi.Drives.Add(new WMIDriveRelationship { DriveLetter = "C:", LogicalDiskSize = 100, UniqueID = "disk-0", DiskIndex = 0, PhysicalDiskSize = 500, PhysicalDiskType = "SSD" });
            wmi.Drives.Add(new WMIDriveRelationship { DriveLetter = "F:", UniqueID = "disk-1", DiskIndex = 1, MountedFolders = { new Volume { Label = "data", Capacity = 42 } } });
            // Drives are added before configuring because the drive relationships are read once
            // during configuration.
            var plugin = Configured();
            var content = JObject.Parse(@"{ ""Drives"": [ { ""name"": ""C:"" }, { ""name"": ""D:\\mnt\\data"" }, { ""name"": ""E:"" } ],
                ""PhysicalDisks"": [ { ""name"": ""0 C:"" }, { ""name"": ""5 Z:"" } ] }");

            var sample = Flush(plugin, Telemetry(Sample("s", 10, content)))["Samples"][0];

            // C: gets size 100 and disk-0; "D:\mnt\data" matches the mounted folder labelled
            // "data" and gets 42 and disk-1; E: matches nothing and is dropped.
            Assert.Equal(@"[{""name"":""C:"",""sizeGb"":100.0,""diskUniqueId"":""disk-0""},{""name"":""D:\\mnt\\data"",""sizeGb"":42.0,""diskUniqueId"":""disk-1""}]",
                sample["Drives"].ToString(Newtonsoft.Json.Formatting.None));
            // "0 C:" matches disk 0 and gets its size, type and id, while "5 Z:" matches no disk
            // and is dropped.
            Assert.Equal(@"[{""name"":""0 C:"",""sizeGb"":500.0,""type"":""SSD"",""diskUniqueId"":""disk-0""}]",
                sample["PhysicalDisks"].ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
