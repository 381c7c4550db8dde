using System;
using System.Collections.Generic;
using System.Management;
using System.IO.Pipes;

namespace PrideRen.Windows.Monitors
{
    /// <summary>
    /// Injectable WQL query layer.
    /// </summary>
    public interface IWmiRowSource
    {
        /// <summary>
        /// Each row this returns is IDisposable, so callers dispose rows while they enumerate.
        /// </summary>
        IEnumerable<IWmiRow> Query(string wqlQuery);
    }

    public interface IWmiRow : IDisposable
    {
        string InstanceName { get; }
        bool Active { get; }
        object GetProperty(string name);
        object InvokeMethod(string name, object[] args);
    }

    /// <summary>
    /// The WQL layer over System.Management, in the root\WMI namespace by default. Rows are
    /// yielded as the query returns them, each owning its management object.
    /// </summary>
    internal sealed class WmiQuery : IWmiRowSource
    {
        private readonly string _scope;

        public WmiQuery(string scope = @"root\WMI") => _scope = scope;

        public IEnumerable<IWmiRow> Query(string wqlQuery)
        {
            using var searcher = new ManagementObjectSearcher(_scope, wqlQuery);
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                yield return new Row(item);
            }
        }

        private sealed class Row(ManagementObject item) : IWmiRow
        {
            public string InstanceName => item["InstanceName"] as string ?? string.Empty;
            public bool Active => item["Active"] is true;
            public object GetProperty(string name) => item[name];
            public object InvokeMethod(string name, object[] args) => item.InvokeMethod(name, args);
            public void Dispose() => item.Dispose();
        }
    }
}
