// Stand-in for the agent framework's common library (Torritix.Client.Framework.Common): the log, the XML
// helper, the platform facts and the plug-in lifecycle base, written from what the plug-ins call.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Error(Exception exception, string message);
        void Error(string format, params object[] args);
        void Fatal(string message);
    }

    /// <summary>
    /// Writes "LEVEL [name] message" lines to a writer, the console by default.
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        private readonly string name;
        private readonly TextWriter writer;

        public ConsoleLog(string name, TextWriter writer = null)
        {
            this.name = name;
            this.writer = writer ?? Console.Out;
        }

        private void Write(string level, string message)
        {
            lock (writer)
            {
                writer.WriteLine($"{level} [{name}] {message}");
                writer.Flush();
            }
        }

        public void Trace(string message) => Write("TRACE", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(Exception exception, string message) => Write("ERROR", $"{message}: {exception}");
        public void Error(string format, params object[] args) => Write("ERROR", string.Format(format, args));
        public void Fatal(string message) => Write("FATAL", message);
    }

    public static class XmlHelper
    {
        /// <summary>
        /// Serializes the object as its runtime type, so an object held through an interface works.
        /// </summary>
        public static string SerializeObject(object o)
        {
            using var writer = new StringWriter();
            new XmlSerializer(o.GetType()).Serialize(writer, o);
            return writer.ToString();
        }

        public static object DeserializeObject(Type type, string xml)
        {
            return DeserializeObject(type, xml, null, true);
        }

        /// <summary>
        /// Returns null instead of throwing when throwExceptions is false.
        /// </summary>
        public static object DeserializeObject(Type type, string xml, Type[] extraTypes, bool throwExceptions)
        {
            try
            {
                using var reader = new StringReader(xml);
                return new XmlSerializer(type, extraTypes).Deserialize(reader);
            }
            catch when (!throwExceptions)
            {
                return null;
            }
        }
    }

    public sealed class Platform
    {
        public static Platform Instance { get; } = new Platform();

        /// <summary>
        /// The setting AGENT_DATA_ROOT replaces the machine's common application data folder.
        /// </summary>
        public string CommonAppDataFolder =>
            Environment.GetEnvironmentVariable("AGENT_DATA_ROOT") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public int GetActiveUserSessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }
    }

    public enum LifecycleManagementState
    {
        Starting,
        Started,
        Stopped
    }

    public abstract class BaseLifecycleManagement
    {
        public LifecycleManagementState LifecycleManagementState { get; protected set; } = LifecycleManagementState.Stopped;

        public abstract void OnStart();
        public abstract void OnStop();
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Extensions
{
    public static class ByteArrayExtensions
    {
        public static string ToHexString(this byte[] bytes) => Convert.ToHexString(bytes);
    }
}
