using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed class StateLayerIo(
    IMonitorControlService monitorControl,
    IHdrService hdr,
    IGpuColorProvider gpuColor,
    IStateLayerWriteExecutor writeExecutor) : IStateLayerIo
{
    private IMonitorControlService monitorControl = monitorControl;
    private IHdrService hdr = hdr;
    private IGpuColorProvider gpuColor = gpuColor;
    private IStateLayerWriteExecutor writeExecutor = writeExecutor;

    // Live probes route by kind through the matching service: input, VCP and
    // brightness through the monitor reads, HDR through the HDR probe and
    // saturation through the GPU colour probe. The monitor operation result
    // is returned as is; no failure is masked.
    public async Task<StateLayerReadResult> ReadAsync(
        WriteKey key,
        MonitorSnapshot monitor,
        CancellationToken cancellationToken = default)
    {
        if (!string.Equals(key.DisplayId, monitor.Identity.StableId, StringComparison.OrdinalIgnoreCase))
        {
            return Unsupported(key, PrideRenText.StateLayerDisplayMismatch);
        }

        switch (key.Kind)
        {
            case SettingKind.Input:
                return Read(await monitorControl
                    .GetInputAsync(key.DisplayId, cancellationToken).ConfigureAwait(false));

            case SettingKind.Vcp when key.VcpCode is { } vcpCode:
                return Read(await monitorControl
                    .GetFeatureAsync(key.DisplayId, vcpCode, cancellationToken).ConfigureAwait(false));

            case SettingKind.Hdr:
                HdrState hdrState = await hdr.ProbeAsync(monitor, cancellationToken).ConfigureAwait(false);
                return Read(key, hdrState);

            case SettingKind.Saturation:
                GpuColorCapability gpuCapability = await gpuColor.ProbeAsync(monitor, cancellationToken).ConfigureAwait(false);
                return Read(key, gpuCapability);

            case SettingKind.Brightness:
                return Read(await monitorControl
                    .GetBrightnessAsync(key.DisplayId, cancellationToken).ConfigureAwait(false));

            default:
                return Unsupported(key, PrideRenText.StateLayerKindWriteOnly);
        }
    }

    // Writes run through the single IStateLayerWriteExecutor.
    public Task<MonitorOperationResult> WriteAsync(
        WriteKey key,
        object value,
        PresetTransition transition,
        WriteOrigin origin,
        StateLayerWriteContext context = null,
        CancellationToken cancellationToken = default)
        => writeExecutor.ExecuteAsync(key, value, transition, origin, context, cancellationToken);

    private static StateLayerReadResult Read<T>((MonitorOperationResult Result, T? Value) read)
        where T : struct
        => new(read.Result, read.Value);

    // A kind's own read result, never invented from a cache or prior preset.
    private static StateLayerReadResult Read(WriteKey key, HdrState state)
    {
        if (!state.IsSupported)
        {
            return Unsupported(key, PrideRenText.HdrNotSupported);
        }

        return new StateLayerReadResult(
            new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Success, PrideRenText.StateLayerReadApplied),
            state.IsEnabled);
    }

    private static StateLayerReadResult Read(WriteKey key, GpuColorCapability capability)
    {
        if (!capability.IsSupported || capability.Percentage is not { } percentage)
        {
            return Unsupported(key, PrideRenText.GpuColorNoConnected);
        }

        return new StateLayerReadResult(
            new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Success, PrideRenText.StateLayerGpuColorReadApplied),
            (uint)percentage);
    }

    // A Diagnostics fact, never a simulated value: the kind's real reason
    // rides the result.
    private static StateLayerReadResult Unsupported(WriteKey key, string reason)
        => new(new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unavailable, reason), null);
}
