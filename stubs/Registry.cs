// Stand-in for the Windows registry (Microsoft.Win32.Registry), which throws or returns null on Linux: keys
// are folders and each value a file holding its text, under a root folder from the setting
// AGENT_REGISTRY_ROOT (default: "Registry" in the data root).
using System;
using System.Globalization;
using System.IO;
using Torritix.Client.Framework.Common;

namespace Microsoft.Win32
{
    public static class Registry
    {
        private static string Root =>
            Environment.GetEnvironmentVariable("AGENT_REGISTRY_ROOT") ?? Path.Combine(Platform.Instance.CommonAppDataFolder, "Registry");

        public static RegistryKey CurrentUser => new RegistryKey(Path.Combine(Root, "HKEY_CURRENT_USER"));
        public static RegistryKey LocalMachine => new RegistryKey(Path.Combine(Root, "HKEY_LOCAL_MACHINE"));
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string folder;

        internal RegistryKey(string folder)
        {
            this.folder = folder;
        }

        private string PathOf(string subKey) => Path.Combine(folder, Path.Combine(subKey.Split('\\', StringSplitOptions.RemoveEmptyEntries)));

        public RegistryKey CreateSubKey(string subKey)
        {
            return new RegistryKey(Directory.CreateDirectory(PathOf(subKey)).FullName);
        }

        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        public RegistryKey OpenSubKey(string subKey)
        {
            string path = PathOf(subKey);
            return Directory.Exists(path) ? new RegistryKey(path) : null;
        }

        public void SetValue(string name, object value)
        {
            File.WriteAllText(Path.Combine(folder, name), Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The value's text, or null when it does not exist.
        /// </summary>
        public object GetValue(string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            string path = Path.Combine(folder, name);
            if (!File.Exists(path) && throwOnMissingValue)
            {
                throw new ArgumentException($"No value named {name}");
            }
            File.Delete(path);
        }

        public void Dispose()
        {
        }
    }
}
