// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into 001
// and 002 off Windows, where .NET's own registry does not work. It keeps keys and values where and
// as Mono keeps them, so what the installer (003, run under Mono) writes is what the program reads:
// a key is a folder named by its path in lower case, its values are in values.xml there, e.g.
// <values><value name="Branch" type="string">Beta</value></values>; an int value has type="int",
// any other value is kept as its text. HKEY_CURRENT_USER is $HOME/.mono/registry/CurrentUser,
// HKEY_LOCAL_MACHINE is $MONO_REGISTRY_PATH/LocalMachine, else /etc/mono/registry/LocalMachine.
// Internal, so that callers of 001 still see only the framework's Registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static RegistryKey CurrentUser => new RegistryKey(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "registry", "CurrentUser"), true);

        public static RegistryKey LocalMachine => new RegistryKey(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine"), true);

        /// <summary>
        /// Null when the key does not exist, defaultValue when the value does not.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            using RegistryKey key = Hive(keyName, out string path).OpenSubKey(path);
            return key?.GetValue(valueName, defaultValue);
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            using RegistryKey key = Hive(keyName, out string path).CreateSubKey(path);
            key.SetValue(valueName, value);
        }

        private static RegistryKey Hive(string keyName, out string path)
        {
            string[] parts = keyName.Split('\\', 2);
            path = parts.Length > 1 ? parts[1] : "";
            return parts[0] switch
            {
                "HKEY_CURRENT_USER" => CurrentUser,
                "HKEY_LOCAL_MACHINE" => LocalMachine,
                _ => throw new ArgumentException("Registry key name must start with a valid base key name.", nameof(keyName))
            };
        }
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string folder;
        private readonly bool writable;

        internal RegistryKey(string folder, bool writable)
        {
            this.folder = folder;
            this.writable = writable;
        }

        public int SubKeyCount => Directory.GetDirectories(folder).Length;

        public RegistryKey CreateSubKey(string name)
        {
            Directory.CreateDirectory(SubFolder(name));
            return new RegistryKey(SubFolder(name), true);
        }

        public RegistryKey OpenSubKey(string name, bool writable = false) =>
            Directory.Exists(SubFolder(name)) ? new RegistryKey(SubFolder(name), writable) : null;

        public object GetValue(string name, object defaultValue = null)
        {
            var value = Values().FirstOrDefault(v => Same(v.name, name));
            if (value.name == null)
                return defaultValue;
            return value.type == "int" ? int.Parse(value.text) : value.text;
        }

        public void SetValue(string name, object value)
        {
            if (!writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            var values = new SecurityElement("values");
            foreach (var (n, type, text) in Values().Where(v => !Same(v.name, name)).Append((name ?? "", value is int ? "int" : "string", value.ToString())))
            {
                // SecurityElement writes the escapes and layout of Mono's values.xml.
                var element = new SecurityElement("value", SecurityElement.Escape(text));
                element.AddAttribute("name", SecurityElement.Escape(n));
                element.AddAttribute("type", type);
                values.AddChild(element);
            }
            File.WriteAllText(Path.Combine(folder, "values.xml"), values.ToString());
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        // Key names are kept in lower case, as Mono keeps them; so, as on Windows, case does not matter.
        private string SubFolder(string name) => Path.Combine(folder, name.ToLowerInvariant().Replace('\\', '/'));

        private static bool Same(string a, string b) => string.Equals(a, b ?? "", StringComparison.OrdinalIgnoreCase);

        private List<(string name, string type, string text)> Values()
        {
            string file = Path.Combine(folder, "values.xml");
            if (!File.Exists(file))
                return new List<(string, string, string)>();
            return XDocument.Load(file).Root.Elements("value").Select(v => ((string)v.Attribute("name"), (string)v.Attribute("type"), v.Value)).ToList();
        }
    }
}
