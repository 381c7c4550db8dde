/*
 * Gives callers on any thread a snapshot array of the view model's monitors, built on the
 * dispatcher's thread. GetSnapshots routes through InvokeOnUiThread, which runs inline when
 * already on that thread and otherwise blocks on Dispatcher.Invoke. The capture step records its
 * thread id for GetThreadId.
 */
using Adapters;
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;
using System.Windows.Threading;

namespace Monitoring;

/// <summary>应用层对设备层投影状态的UI线程只读视图。</summary>
internal sealed class MonitorSnapshotProvider : IMonitorSnapshotSource
{
    private readonly MainViewModel mainViewModel;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Stays 0 until the first snapshot capture.
    /// </summary>
    private int uiThreadId;

    /// <summary>初始化应用层设备投影读取器。</summary>
    public MonitorSnapshotProvider(
        MainViewModel mainViewModel,
        Dispatcher dispatcher)
    {
        this.mainViewModel = mainViewModel;
        this.dispatcher = dispatcher;
    }

    /// <summary>最近一次读取快照时所在的线程标识。</summary>
    internal int GetThreadId() => uiThreadId;

    /// <summary>以一致快照读取设备投影。</summary>
    public IReadOnlyList<MonitorSnapshot> GetSnapshots()
        => InvokeOnUiThread(CaptureSnapshot);

    private T InvokeOnUiThread<T>(Func<T> access)
    {
        if (!dispatcher.CheckAccess())
        {
            // Blocks the caller until the capture completes on the dispatcher thread; exceptions
            // propagate.
            return dispatcher.Invoke(access);
        }

        return access();
    }

    /// <summary>
    /// Each monitor's Snapshot record is copied with `with`, and input support and the input list
    /// are replaced by the view model's current values. The lists are copied into new arrays, so
    /// later changes to the view model's collections do not show up in the returned snapshots.
    /// </summary>
    private MonitorSnapshot[] CaptureSnapshot()
    {
        uiThreadId = Environment.CurrentManagedThreadId;

        // ViewModel混合身份和具体能力集合，执行器只接收稳定快照。
        return mainViewModel.Monitors.Select(static monitor => monitor.Snapshot with
        {
            Capabilities = monitor.Snapshot.Capabilities with
            {
                SupportsInputSource = monitor.SupportsInput,
                InputSources = monitor.Inputs.ToArray(),
                AdjustableFeatures = monitor.Snapshot.Capabilities.AdjustableFeatures.ToArray()
            }
        }).ToArray();
    }
}
