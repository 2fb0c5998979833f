// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into the
// tests only: Linux has no registry, so the project's unchanged code binds to these types there
// (hence warning CS0436 in the test build). HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE are trees in
// memory; key and value names are case-insensitive, as in Windows.
using System;
using System.Collections.Generic;

namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    [Flags]
    public enum RegistryValueOptions
    {
        None = 0,
        DoNotExpandEnvironmentNames = 1
    }

    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", new RegistryKey.Node(), true);
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", new RegistryKey.Node(), true);
    }

    public sealed class RegistryKey : IDisposable
    {
        internal sealed class Node
        {
            public readonly Dictionary<string, Node> Children = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, (object Value, RegistryValueKind Kind)> Values = new(StringComparer.OrdinalIgnoreCase);
        }

        private readonly Node _node;
        private readonly bool _writable;

        internal RegistryKey(string name, Node node, bool writable)
        {
            Name = name;
            _node = node;
            _writable = writable;
        }

        public string Name { get; }

        public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            Node? node = Walk(name, false);
            return node == null ? null : new RegistryKey(Name + "\\" + name.Trim('\\'), node, writable);
        }

        /// <summary>Creates every missing key on the way and opens the last one for writing.</summary>
        public RegistryKey CreateSubKey(string subkey)
        {
            EnsureWritable();
            return new RegistryKey(Name + "\\" + subkey.Trim('\\'), Walk(subkey, true)!, true);
        }

        public object? GetValue(string? name) => GetValue(name, null);

        public object? GetValue(string? name, object? defaultValue) =>
            GetValue(name, defaultValue, RegistryValueOptions.None);

        public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
        {
            if (!_node.Values.TryGetValue(name ?? "", out var entry))
                return defaultValue;
            // REG_EXPAND_SZ values come back expanded unless the caller asks for the raw text.
            if (entry.Kind == RegistryValueKind.ExpandString && (options & RegistryValueOptions.DoNotExpandEnvironmentNames) == 0)
                return Environment.ExpandEnvironmentVariables((string)entry.Value);
            // The stored object itself is returned, so a caller that changes a returned array
            // changes the stored value; .NET reads fresh data from the registry on each call.
            return entry.Value;
        }

        /// <summary>Without a kind, an int is stored as DWORD, arrays as binary or multi-string, and anything else as its text.</summary>
        public void SetValue(string? name, object value)
        {
            RegistryValueKind kind = value switch
            {
                int => RegistryValueKind.DWord,
                byte[] => RegistryValueKind.Binary,
                string[] => RegistryValueKind.MultiString,
                _ => RegistryValueKind.String
            };
            SetValue(name, kind == RegistryValueKind.String ? value.ToString()! : value, kind);
        }

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            EnsureWritable();
            // The value is stored exactly as given, whatever the kind; .NET converts it to the
            // kind (an int for DWord, for instance) and throws ArgumentException when it can't.
            _node.Values[name ?? ""] = (value, valueKind);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            EnsureWritable();
            if (!_node.Values.Remove(name ?? "") && throwOnMissingValue)
                throw new ArgumentException("No value exists with that name.", nameof(name));
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            EnsureWritable();
            string[] parts = subkey.Trim('\\').Split('\\');
            Node? parent = parts.Length == 1 ? _node : Walk(string.Join("\\", parts, 0, parts.Length - 1), false);
            if ((parent == null || !parent.Children.Remove(parts[^1])) && throwOnMissingSubKey)
                throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
        }

        /// <summary>
        /// Dispose does nothing in this stub, so a disposed key keeps working; in .NET, a disposed
        /// RegistryKey throws ObjectDisposedException on later use.
        /// </summary>
        public void Dispose()
        {
        }

        private Node? Walk(string path, bool create)
        {
            Node node = _node;
            foreach (string part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!node.Children.TryGetValue(part, out Node? child))
                {
                    if (!create) return null;
                    node.Children[part] = child = new Node();
                }
                node = child;
            }
            return node;
        }

        private void EnsureWritable()
        {
            if (!_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key " + Name + ".");
        }
    }
}
