// Stands in for System.Management (WMI) under Mono: ManagementObjectSearcher answers
// "SELECT * FROM Win32_Printer [WHERE Default = TRUE | WHERE Name = '…']" from the printer list
// file named by $TAXAUTODOWN_PRINTERS (one printer per line, '*' before the default, '#' comments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query) => _query = query;

        public ManagementObjectCollection Get()
        {
            var path = Environment.GetEnvironmentVariable("TAXAUTODOWN_PRINTERS");
            var printers = (path != null && File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => new ManagementObject(l.TrimStart('*'), l.StartsWith("*")));
            // Only a Name = '…' or Default = TRUE condition is read from the query; the class name
            // and any other WQL are ignored, unlike WMI, which evaluates the whole query.
            var name = Regex.Match(_query, @"Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            if (name.Success) printers = printers.Where(p => (string)p["Name"] == name.Groups[1].Value);
            else if (Regex.IsMatch(_query, @"Default\s*=\s*TRUE", RegexOptions.IgnoreCase)) printers = printers.Where(p => (bool)p["Default"]);
            return new ManagementObjectCollection(printers.ToList());
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) => _items = items;
        public int Count => _items.Count;
        public IEnumerator<ManagementObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties;
        internal ManagementObject(string name, bool isDefault) =>
            _properties = new Dictionary<string, object> { ["Name"] = name, ["Default"] = isDefault };
        /// <summary>
        /// A property name that is not defined gives null in this stub, unlike System.Management,
        /// which throws a ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var v) ? v : null;
        public void Dispose() { }
    }
}
