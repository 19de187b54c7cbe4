/*
 * The agent plug-in is driven by the text commands typed into the example host (info, policy,
 * request, lock, unlock, quit), and each test checks what that leaves behind: the host's log, the
 * state shown by info, the plug-in's JSON file in the data directory and the named-pipe files in
 * the temp folder. Each fact starts its own host through the HostTest helpers, StartHost or
 * StartConfigured. The plug-in works on its own cycle, so most checks poll with Eventually instead
 * of reading the log once, and they pass Log.Text as the message so that a failure prints the
 * whole log.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Performance.Tests
{
    /// <summary>
    /// The agent plug-in's jobs, run through the example host as a user types them.
    /// </summary>
    public sealed class AgentPluginTests : HostTest
    {
        /// <summary>
        /// On Linux, .NET creates a named pipe as a socket file called "CoreFxPipe_" plus the pipe
        /// name in the temp path. Only names whose rest parses as a Guid are kept, so "CoreFxPipe_"
        /// followed by a GUID counts and a pipe with a readable name does not. Comparing a snapshot
        /// taken before the host starts with one taken after shows which pipes the host made or
        /// removed.
        /// </summary>
        private static string[] TelemetryPipes() =>
            Directory.GetFiles(Path.GetTempPath(), "CoreFxPipe_*").Where(p => Guid.TryParse(Path.GetFileName(p).Substring("CoreFxPipe_".Length), out _)).ToArray();

        [Fact]
        public void Start_GoesFromStartingToNoPolicy_ListensOnNewPipe_AndInfoShowsThePlugin()
        {
            // The snapshot is taken before the host starts, so pipes that already exist drop out
            // of the Except below.
            var before = TelemetryPipes();
            StartHost();

            // The inventory line is the last step of start-up that this test waits for; the checks
            // that follow read the log only once.
            Assert.True(Eventually(() => Log.Has("Inventory BaseData")), Log.Text);
            // This compares the first occurrences of the two lines, so Starting has to appear in
            // the log before No policy.
            Assert.True(Log.Text.IndexOf("state: Starting") < Log.Text.IndexOf("state: No policy"));
            Assert.True(Log.Has("Successfully started telemetry rpc server"));
            // Exactly one new GUID-named pipe must appear, the one the telemetry rpc server
            // listens on.
            Assert.Single(TelemetryPipes().Except(before));
            Assert.Equal("Performance Agent Plugin 1.0.0.0: Collects system performance telemetry and uploads it. State: No policy", Example.Execute("info"));
        }

        [Fact]
        public void Policy_IsAppliedOnTheNextCycle_AndItsIterationSaved()
        {
            StartHost();

            // The number after "policy" is the policy iteration. The answer only reports whether
            // the file is valid; the new state is applied later.
            Assert.Equal("IsValid True", Example.Execute($"policy 7 {PolicyFile()}"));

            Assert.True(Eventually(() => Example.Execute("info").EndsWith("State: Active")), Log.Text);
            // The applied iteration is stored in the plug-in's JSON file. It is read as a long
            // because a JSON number converts to long.
            Assert.Equal(7, (long)JObject.Parse(File.ReadAllText(Path.Combine(DataDirectory, "Performance Agent Plugin.json")))["PolicyIteration"]);
        }

        [Fact]
        public void Policy_SameIterationEmptyOrUnparsable_IsRefused()
        {
            StartHost();
            Example.Execute($"policy 1 {PolicyFile()}");
            Assert.True(Eventually(() => Example.Execute("info").EndsWith("State: Active")), Log.Text);

            // A second policy with the same iteration 1 is skipped even though its content differs
            // (SecondsPerFlush 5); the log line names both iterations.
            Example.Execute($"policy 1 {PolicyFile(p => p["SecondsPerFlush"] = 5)}");
            Assert.True(Eventually(() => Log.Has("Skipping policy change current PolicyIteration 1 received PolicyIteration 1")), Log.Text);

            string empty = Path.Combine(Root, "empty.json");
            File.WriteAllText(empty, "");
            // An empty file gives IsValid False, and the log gives the null-or-empty reason.
            Assert.Equal("IsValid False", Example.Execute($"policy 2 {empty}"));
            Assert.True(Eventually(() => Log.Has("ProcessPluginPolicy - Policy is null or empty unable to process")), Log.Text);

            string broken = Path.Combine(Root, "broken.json");
            // Truncated JSON is also refused; this time the log says the policy was dropped at
            // validation.
            File.WriteAllText(broken, "{ \"Enabled\": ");
            Assert.Equal("IsValid False", Example.Execute($"policy 3 {broken}"));
            Assert.True(Eventually(() => Log.Has("Failed to validate/migrate policy, dropping policy.")), Log.Text);
            // None of the refused policies changes the state, so the first policy stays in force.
            Assert.EndsWith("State: Active", Example.Execute("info"));
        }

        [Fact]
        public void Policy_NotEnabled_GivesDisabled()
        {
            StartHost();

            Example.Execute($"policy 1 {PolicyFile(p => p["Enabled"] = false)}");

            Assert.True(Eventually(() => Example.Execute("info").EndsWith("State: Disabled")), Log.Text);
            // A disabled policy never sends a configuration to the user process.
            Assert.False(Log.Has("ProcessUpdatedConfigAndRestart command received"));
        }

        [Fact]
        public void Cycle_DeliversConfigOnce_ChecksDependencies_ThenMarksQuietCycles()
        {
            StartConfigured();

            // The system-info capture only appears after the configuration has reached the user
            // plug-in.
            Assert.True(Log.Has("TelemetryCaptureWrapper: capturing IncludeCounters_SystemInfo"));
            Assert.True(Eventually(() => Log.Has("GetDependencyStatus processing has completed")), Log.Text);
            Assert.True(Log.Has("CheckDependencies: WMI is available"));
            // Three or more lines with command 10 show that several cycles ran after the setup
            // with nothing else to send.
            Assert.True(Eventually(() => Log.Count("unknown command received - 10") >= 3), Log.Text);
            // The configuration and the dependency check are each sent once, not on every cycle.
            Assert.Equal(1, Log.Count("ProcessUpdatedConfigAndRestart command received"));
            Assert.Equal(1, Log.Count("GetDependencyStatus command received"));
            Assert.False(Log.Has("Flushing samples..."));
        }

        [Fact]
        public void Cycle_FlushesOnceTheRegistryIntervalHasPassed()
        {
            // Through the registry stub, this writes a value file named SecondsBetweenFlushes
            // holding the text "1".
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix\Torritix Insights\Performance"))
            {
                key.SetValue("SecondsBetweenFlushes", 1);
            }

            // The policy asks for one flush an hour, so a flush within the wait can only come from
            // the 1-second registry value.
            StartConfigured(p => p["SecondsPerFlush"] = 3600);

            Assert.True(Eventually(() => Log.Has("FlushSamples processing has completed")), Log.Text);
            Assert.True(Log.Has("Sample flush requested."));
        }

        [Fact]
        public void Results_FailuresAreLogged_AndInvalidCaptureInterfaceSchedulesReconfiguration()
        {
            StartConfigured();

            Assert.Contains("UnknownCommand", Example.Execute("request 4"));
            // The log names the command number (4) and the error the user process returned.
            Assert.True(Eventually(() => Log.Has("PerfCtrCommand 4: User process returned failed with error UnknownCommand")), Log.Text);

            Example.Execute("request 3");
            // After request 3, request 2 answers InvalidCaptureInterface, and the agent then
            // schedules re-initialization.
            Assert.Contains("InvalidCaptureInterface", Example.Execute("request 2"));
            Assert.True(Eventually(() => Log.Has("Capture interface is invalid! Scheduling re-initialization...")), Log.Text);
            // A count of two means the first configuration plus the one sent for
            // re-initialization.
            Assert.True(Eventually(() => Log.Count("ProcessUpdatedConfigAndRestart processing has completed") == 2), Log.Text);
            // Once reconfigured, request 8 succeeds again.
            Assert.Contains("<Result>Success</Result>", Example.Execute("request 8"));
        }

        [Fact]
        public void Session_LockStopsCaptureAndPauses_UnlockResumesWithTheConfig()
        {
            StartConfigured();

            Example.Execute("lock");
            Assert.True(Eventually(() => Log.Has("Plugin has PAUSED sending User Process requests.")), Log.Text);
            Assert.True(Eventually(() => Log.Has("StopCapture processing has completed")), Log.Text);
            // The request count at pause time; the next check fails if any new request is received
            // during the short wait given as 2.
            int requests = Log.Count("command received");
            Assert.False(Eventually(() => Log.Count("command received") > requests, 2));

            Example.Execute("unlock");
            // Unlock sends the configuration again, which makes the second completed
            // ProcessUpdatedConfigAndRestart.
            Assert.True(Eventually(() => Log.Count("ProcessUpdatedConfigAndRestart processing has completed") == 2), Log.Text);
            Assert.True(Log.Has("Plugin has RESUMED sending User Process requests."));
        }

        [Fact]
        public void Quit_StopsTheAgentPlugin_AndEndsTheUserPlugin()
        {
            var before = TelemetryPipes();
            StartConfigured();

            Assert.Equal("Stopped", Example.Execute("quit"));

            Assert.EndsWith("State: Stopped", Example.Execute("info"));
            Assert.True(Log.Has("Performance User Plugin - StopCapture (end)"));
            Assert.True(Log.Has("GenoaNativeMethods: unregistering power callback"));
            // After quit, no GUID-named pipe is left beyond those that existed before, so the
            // agent's server pipe is gone.
            Assert.Empty(TelemetryPipes().Except(before));
        }
    }
}
