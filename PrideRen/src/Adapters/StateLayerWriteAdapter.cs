/*
 * Implements the state-layer write contract by passing every argument unchanged to
 * MainViewModel.WriteMonitorValue and returning its task. Writes made by state layers therefore go
 * through the same method as other monitor writes.
 */
using PrideRen.App.ViewModels;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using Task = System.Threading.Tasks.Task;

namespace Adapters;

/// <summary>将状态层执行契约转发到现有单一写入口。</summary>
internal sealed class StateLayerWriteAdapter : IStateLayerWriteExecutor
{
    /// <summary>
    /// The adapter holds no state of its own; each result and exception comes from this view
    /// model's write method.
    /// </summary>
    private readonly MainViewModel mainViewModel;

    /// <summary>初始化执行适配器。</summary>
    public StateLayerWriteAdapter(MainViewModel mainViewModel)
    {
        this.mainViewModel = mainViewModel;
    }

    /// <summary>以完整尝试上下文执行单项写入。</summary>
    public Task<MonitorOperationResult> ExecuteAsync(
        WriteKey key,
        object? value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext? context = null,
        CancellationToken cancellationToken = default)
        => mainViewModel.WriteMonitorValue(
            key,
            value,
            transition,
            origin,
            context,
            cancellationToken);
}
