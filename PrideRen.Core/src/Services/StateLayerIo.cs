/*
 * Reads the current hardware value behind a WriteKey and forwards writes unchanged to the write
 * executor. ReadAsync first checks that the key belongs to the given monitor, then routes on the
 * key's kind: input, VCP and brightness reads go through the monitor control service, while HDR
 * and saturation probes are turned into read results. Gamma and any kind without a route are
 * reported as Unavailable. The only state is the four injected services.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>Hardware read/write access for every WriteKey. Writes are delegated to one IStateLayerWriteExecutor.</summary>
public sealed class StateLayerIo : IStateLayerIo
{
    private readonly IMonitorControlService monitorControl;
    private readonly IHdrService hdr;
    private readonly IGpuColorProvider gpuColor;
    private readonly IStateLayerWriteExecutor writeExecutor;

    public StateLayerIo(
        IMonitorControlService monitorControl,
        IHdrService hdr,
        IGpuColorProvider gpuColor,

        IStateLayerWriteExecutor writeExecutor)
    {
        this.monitorControl = monitorControl;
        this.hdr = hdr;
        this.gpuColor = gpuColor;
        this.writeExecutor = writeExecutor;
    }

    /// <summary>Direct probe/readback is fail-closed: it returns a value only when the real hardware returned one.</summary>
    public async Task<StateLayerReadResult> ReadAsync(WriteKey key, MonitorSnapshot monitor, CancellationToken cancellationToken = default)
    {
        // The ids are compared ignoring case. A key for another display returns Unavailable
        // without any hardware call.
        if (!string.Equals(key.DisplayId, monitor.Identity.StableId, StringComparison.OrdinalIgnoreCase))
        {
            return Unavailable(key, "write key does not belong to the target display");
        }

        // The Vcp arm matches only when VcpCode has a value. A Vcp key with a null code falls
        // through to the default arm and is reported as having no route.
        return key.Kind switch
        {
            SettingKind.Input => FromRead(await monitorControl.GetInputAsync(key.DisplayId, cancellationToken).ConfigureAwait(false)),
            SettingKind.Vcp when key.VcpCode is { } vcpCode => FromRead(await monitorControl.GetFeatureAsync(key.DisplayId, vcpCode, cancellationToken).ConfigureAwait(false)),
            SettingKind.Hdr => Convert(key, await hdr.ProbeAsync(monitor, cancellationToken).ConfigureAwait(false)),
            SettingKind.Saturation => Convert(key, await gpuColor.ProbeAsync(monitor, cancellationToken).ConfigureAwait(false)),
            SettingKind.Brightness => FromRead(await monitorControl.GetBrightnessAsync(key.DisplayId, cancellationToken).ConfigureAwait(false)),
            SettingKind.SoftwareGamma => Unavailable(key, "current gamma ramp is not read during transition validation"),
            _ => Unavailable(key, "WriteKey has no split-aware State Layer route"),
        };
    }

    /// <summary>
    /// Nothing is read or checked here. Transition, origin and context pass straight to the
    /// executor.
    /// </summary>
    public Task<MonitorOperationResult> WriteAsync(WriteKey key, object? value, PresetTransition transition, WriteOrigin origin, StateLayerWriteContext? context = null, CancellationToken cancellationToken = default)
    {
        return writeExecutor.ExecuteAsync(key, value, transition, origin, context, cancellationToken);
    }

    /// <summary>
    /// One overload takes uint? reads and the other byte? reads. Both keep the status and value
    /// exactly as read, so a failed read keeps its own status.
    /// </summary>
    private static StateLayerReadResult FromRead(ValueTuple<MonitorOperationResult, uint?> read)
    {
        return new StateLayerReadResult(read.Item1, read.Item2);
    }

    private static StateLayerReadResult FromRead(ValueTuple<MonitorOperationResult, byte?> read)
    {
        return new StateLayerReadResult(read.Item1, read.Item2);
    }

    private static StateLayerReadResult Convert(WriteKey key, HdrState state)
    {
        // An unsupported HDR probe gives Unavailable rather than a false "disabled" value.
        if (!state.IsSupported)
        {
            return Unavailable(key, RuntimeErrorMessages.HdrUnsupported());
        }

        // The value reported is IsEnabled, a boolean.
        return new StateLayerReadResult(new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Success, RuntimeErrorMessages.HdrProbed()), state.IsEnabled);
    }

    private static StateLayerReadResult Convert(WriteKey key, GpuColorCapability capability)
    {
        // Support alone is not enough: a supported capability with a null percentage is also
        // Unavailable.
        if (!capability.IsSupported || capability.Percentage is not { } percentage)
        {
            return Unavailable(key, RuntimeErrorMessages.NvidiaVibranceUnsupported());
        }

        return new StateLayerReadResult(new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Success, RuntimeErrorMessages.NvidiaVibranceProbed()), percentage);
    }

    private static StateLayerReadResult Unavailable(WriteKey key, string message)
    {
        // The Unavailable status always comes with a null value.
        return new StateLayerReadResult(new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unavailable, message), null);
    }
}
