/*
 * Runs the performance agent plug-in, the performance user plug-in and a local upload server
 * inside one agent host, and drives them from console lines. The constructor starts the server
 * first, because the host is built from its URL. The agent plug-in is registered before
 * Host.Start, so that call starts it together with the user plug-in. Execute takes the first word
 * of a line and chooses an action: apply a policy file, raise a session or power event, send a
 * user-process request, report plug-in info or stop the host. Main feeds it lines until input ends
 * or a line reads quit.
 */
using System;
using System.IO;
using System.Linq;
using Torritix.Client.Framework.Host;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.Interop;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Performance;

namespace AgentHostExample
{
    /// <summary>
    /// The host with both performance plug-ins and the upload server stand-in, driven by typed commands.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        /// <summary>
        /// Usage is printed once at startup, and again for any unknown command, including an empty
        /// or all-space line.
        /// </summary>
        public const string Usage = "Commands: policy <iteration> <file>, logon, logoff, lock, unlock, suspend, resume, request <command number>, info, quit";

        public ExampleHost(int serverPort, TextWriter output)
        {
            Server = new UploadServer(serverPort, output);
            Server.Start();
            Host = new AgentHost(Server.Url, output);
            Agent = new PerformanceAgentPlugin(Host);
            Host.AddAgentPlugin(Agent);
            // Host.Start calls the factory with the host as the IUserProcess, and a forced end of
            // the user process calls it again.
            Host.SetUserPlugin(PerformanceUserPlugin.PluginGuid, userProcess => new PerformanceUserPlugin(userProcess));
            Host.Start();
        }

        public UploadServer Server { get; }
        public AgentHost Host { get; }
        public PerformanceAgentPlugin Agent { get; }

        public string Execute(string line)
        {
            // Because empty entries are dropped, extra spaces are ignored. A blank line gives an
            // empty array, so the switch sees null and falls to Usage. A missing argument makes
            // words[1] or words[2] throw, and Main catches that and prints it.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case "policy":
                    // For "policy 3 p.json", PolicyIteration is 3 and Policy holds the whole text
                    // of p.json. The file path cannot contain spaces, because the line is split on
                    // them.
                    var policy = new PluginPolicy { PolicyVersion = "2", PolicyIteration = long.Parse(words[1]), Policy = File.ReadAllText(words[2]) };
                    bool valid = Agent.IsValid(policy);
                    // The policy goes to OnSetPolicies whatever IsValid returned, so the reply
                    // only reports the check, and the policy is applied without forcing.
                    Agent.OnSetPolicies(policy, false);
                    return $"IsValid {valid}";
                case "logon":
                    return Session(SessionChangeEventType.SessionLogon);
                case "logoff":
                    return Session(SessionChangeEventType.SessionLogoff);
                case "lock":
                    return Session(SessionChangeEventType.SessionLock);
                case "unlock":
                    return Session(SessionChangeEventType.SessionUnlock);
                case "suspend":
                    // Suspend tells the native layer before raising the host event, and resume
                    // raises the host event before telling the native layer.
                    GenoaNativeMethods.Instance.DeliverPowerEvent(4);
                    Host.RaiseEvent(AgentHost.PowerBroadcastEvent, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMSUSPEND });
                    return "Suspended";
                case "resume":
                    Host.RaiseEvent(AgentHost.PowerBroadcastEvent, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.PBT_APMRESUMESUSPEND });
                    GenoaNativeMethods.Instance.DeliverPowerEvent(18);
                    return "Resumed";
                case "request":
                    // The request waits behind any earlier ones, and .Result blocks this thread
                    // until it completes. Because the sender guid is the performance plug-in's,
                    // the host also passes the result to any agent plug-in whose PluginAttribute
                    // Id matches it. If the request fails inside the host, the error is logged and
                    // the result is null, so the reply shows nothing after "Result:".
                    object result = Host.SendUserProcessRequest(UserProcessRequest.RequestApi, new UserProcessRequestData(PerformanceUserPlugin.PluginGuid,
                        int.Parse(words[1]), null, PluginLookup.Performance.Guid, PluginLookup.Performance.Guid)).Result;
                    return $"Result: {result}";
                case "info":
                    var info = Agent.GetAgentPluginInfo();
                    return $"{info.PluginName} {info.PluginVersion}: {info.PluginDescription} State: {info.PluginState}";
                case "quit":
                    // This stops the agent plug-ins first and then the user plug-in. The later
                    // Dispose then skips Host.Stop because the state is no longer Running.
                    Host.Stop();
                    return "Stopped";
                default:
                    return Usage;
            }
        }

        private string Session(SessionChangeEventType reason)
        {
            // The nested initializer sets Reason on the Description object the event args already
            // create; it does not replace that object. The reply is the enum name, for example
            // "SessionLock".
            Host.RaiseEvent(AgentHost.SessionChangeEvent, new SessionChangeEventArgs { Description = { Reason = reason } });
            return reason.ToString();
        }

        public void Dispose()
        {
            // The host is stopped before the server closes, so the plug-ins stop before the upload
            // URL goes away.
            Host.Dispose();
            Server.Dispose();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Settings: AGENT_SERVER_PORT (upload server port, default 8787), AGENT_DATA_ROOT, AGENT_REGISTRY_ROOT.
        /// </summary>
        public static void Main()
        {
            // If AGENT_SERVER_PORT is unset, port 8787 is used. A non-numeric value throws here,
            // outside the try block, and ends the program.
            using var example = new ExampleHost(int.Parse(Environment.GetEnvironmentVariable("AGENT_SERVER_PORT") ?? "8787"), Console.Out);
            Console.WriteLine(ExampleHost.Usage);
            string line;
            // A null from ReadLine means input has ended. Leaving the loop then still disposes the
            // example, which stops a running host.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(example.Execute(line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
                // This check runs after Execute, so quit ends the loop even if stopping threw. A
                // line such as "quit now" stops the host through Execute, but the loop keeps
                // reading.
                if (line.Trim() == "quit")
                {
                    break;
                }
            }
        }
    }
}
