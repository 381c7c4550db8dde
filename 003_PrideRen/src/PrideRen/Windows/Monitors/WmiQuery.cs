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
}
