// Stand-in for System.Management: the one WMI query the service sends (the children of a process), answered from /proc.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex ChildrenQuery = new Regex(@"Where\s+ParentProcessID\s*=\s*(\d+)", RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var match = ChildrenQuery.Match(_query);
            // Any query other than one for the children of a process throws NotSupportedException
            // here, where System.Management would pass it to WMI.
            if (!match.Success)
            {
                throw new NotSupportedException("Unsupported query: " + _query);
            }
            var parentId = int.Parse(match.Groups[1].Value);
            return Directory.GetDirectories("/proc")
                .Select(d => Path.GetFileName(d))
                .Where(name => name.All(char.IsDigit))
                .Select(name => new { Id = int.Parse(name), ParentId = ReadParentId(name) })
                .Where(p => p.ParentId == parentId)
                .Select(p => new ManagementObject(new Dictionary<string, object> { { "ProcessID", p.Id }, { "ParentProcessID", p.ParentId } }))
                .ToList();
        }

        private static int? ReadParentId(string pid)
        {
            try
            {
                var stat = File.ReadAllText(Path.Combine("/proc", pid, "stat"));
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return int.Parse(fields[1]);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
