/*
 * Writes a brightness value to a monitor, first reading the current level so the write can be
 * skipped when unchanged, applied at once, or ramped in steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    private async Task<MonitorOperationResult> ApplyBrightnessTransition(
        string deviceName,
        uint value,
        PresetTransition transition,
        Func<CancellationToken, Task<(MonitorOperationResult Result, uint? CurrentValue)>> resolve,
        Func<uint, CancellationToken, Task<MonitorOperationResult>> operation,
        CancellationToken cancellationToken)
    {
        // If reading the current level fails or gives no value, the target is written directly,
        // because a ramp would have no known start point.
        var resolved = await resolve(cancellationToken);
        if (resolved.Result.Status != MonitorOperationStatus.Succeeded || resolved.CurrentValue is not uint currentValue)
        {
            return await operation(value, cancellationToken);
        }

        // An equal value returns a NotSupported result with a loaded message instead of writing,
        // so the device receives nothing.
        if (currentValue == value)
        {
            return new MonitorOperationResult(
                deviceName,
                MonitorOperationStatus.NotSupported,
                StringTable.LoadString3953(),
                null);
        }

        // Cut writes the target at once; any other transition ramps from currentValue to value,
        // for example from 30 to 70.
        if (transition == PresetTransition.Cut)
        {
            return await operation(value, cancellationToken);
        }

        return await RunBrightnessRamp(
            deviceName,
            currentValue,
            value,
            transition,
            operation,
            cancellationToken);
    }
}
