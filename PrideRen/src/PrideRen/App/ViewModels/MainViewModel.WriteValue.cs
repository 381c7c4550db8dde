/*
 * Turns one write request (a key naming a display and setting kind, plus a boxed value) into a
 * MonitorOperationResult. A primary-display request is handled first. Every other request is
 * matched to an entry in Monitors by key.DisplayId and dispatched on the setting kind together
 * with the runtime type of the value. Most branches first read the current state from the snapshot
 * or a probe. They return Unsupported when the monitor does not offer the target, or Skipped when
 * it already holds, and only then call the matching service. Brightness, continuous VCP features
 * and stepped saturation share the ApplyLevelWithTransitionAsync and StepToLevelAsync helpers.
 */
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using Strings = Resources.UiStrings;


namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Cancellation is checked once on entry; later checks rest with the awaited services.
    /// persistPortableVcpBaseline reaches only the brightness branch, and stateLayerWriteContext
    /// only the refresh-rate branch.
    /// </summary>
    private async Task<MonitorOperationResult> SetWriteValueCoreAsync(WriteKey key, object? value, CancellationToken cancellationToken, PresetTransition presetTransition, bool persistPortableVcpBaseline = false, StateLayerWriteContext? stateLayerWriteContext = null)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Here the display is named by the string value, not by key.DisplayId. A PrimaryDisplay
        // key with a non-string value skips this block and falls to the general lookup and then
        // the default Unsupported result.
        if (key == WriteKey.PrimaryDisplay && value is string displayId)
        {
            // Ids are compared ignoring case, so "DISPLAY1" matches "display1".
            var target = Monitors.FirstOrDefault(item => string.Equals(item.Id, displayId, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                return new MonitorOperationResult(displayId, MonitorOperationStatus.Unavailable, Strings.PrimaryDisplayUnavailable, null);
            }

            if (target.Snapshot.IsPrimary)
            {
                return new MonitorOperationResult(displayId, MonitorOperationStatus.Skipped, Strings.PrimaryDisplayAlreadySet, null);
            }

            // The service gets the full list of current snapshots along with the target.
            var primaryResult = await primaryDisplayService.SetPrimaryAsync(
                target.Snapshot,
                Monitors.Select(static item => item.Snapshot).ToArray(),
                cancellationToken);
            // The fields and active monitor change only when the service reports the change as
            // applied; a failed or skipped result leaves them untouched. lastRefreshedAt is set
            // eight seconds ahead of the current UTC time.
            if (primaryResult.WasApplied)
            {
                lastPresetKey = displayId;
                lastRefreshedAt = DateTimeOffset.UtcNow.AddSeconds(8);
                UpdateActiveMonitor(displayId);
            }

            return primaryResult;
        }

        // Every remaining kind needs a known monitor; an unknown id stops here before any service
        // call.
        var monitor = Monitors.FirstOrDefault(m => string.Equals(m.Id, key.DisplayId, StringComparison.OrdinalIgnoreCase));
        if (monitor is null)
        {
            return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unavailable, Strings.MonitorUnavailable, null);
        }

        switch (key.Kind)
        {
            // Power is written directly, with no read of the current state.
            case SettingKind.Power when value is bool enabled:
                return await monitorControlService.SetPowerAsync(key.DisplayId, enabled, cancellationToken);

            // The type patterns are exact: a boxed int or double for brightness does not match
            // uint and falls to the default Unsupported result.
            case SettingKind.Brightness when value is uint featureValue:
                return await ApplyLevelWithTransitionAsync(
                    key.DisplayId,
                    featureValue,
                    persistPortableVcpBaseline,
                    presetTransition,
                    token => monitorControlService.GetBrightnessAsync(key.DisplayId, token),
                    (candidateValue, token) => monitorControlService.SetBrightnessAsync(key.DisplayId, candidateValue, token),
                    cancellationToken);

            case SettingKind.Input when value is byte input:
            {
                // A read that fails does not block the write; only a successful read of the same
                // input yields Skipped.
                var (currentResult, currentInput) = await monitorControlService.GetInputAsync(key.DisplayId, cancellationToken);
                if (currentResult.Status == MonitorOperationStatus.Success && currentInput == input)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped, Strings.InputAlreadySelected, null);
                }

                var inputResult = await monitorControlService.SetInputAsync(key.DisplayId, input, cancellationToken);
                if (inputResult.WasApplied)
                {
                    // The local monitor model is updated only after a confirmed write.
                    monitor.ApplyConfirmedInput(input);
                }

                return inputResult;
            }

            // Code 0x10 is excluded from this generic path, so a Vcp key with that code falls to
            // the default Unsupported result.
            case SettingKind.Vcp when key.VcpCode is { } vcpCode && (byte)vcpCode != 0x10 && value is uint vcpValue:
            {
                // The feature is found by its code among the advertised ones; only a continuous
                // one can take a level.
                var vcpFeature = monitor.Snapshot.Capabilities.AdjustableFeatures.FirstOrDefault(f => f.Code == vcpCode);
                // A code that is advertised but not continuous is treated the same as one that is
                // missing.
                if (vcpFeature is null || vcpFeature.Kind != FeatureKind.Continuous)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported,
                        $"VCP code 0x{vcpCode:X2} is not advertised by this monitor for reliable adjustment.", null);
                }

                // The portable baseline flag is always false for generic VCP writes, unlike
                // brightness.
                return await ApplyLevelWithTransitionAsync(
                    key.DisplayId,
                    vcpValue,
                    false,
                    presetTransition,
                    token => monitorControlService.GetFeatureAsync(key.DisplayId, vcpCode, token),
                    (candidateValue, token) => monitorControlService.SetFeatureAsync(key.DisplayId, vcpCode, candidateValue, token),
                    cancellationToken);
            }

            case SettingKind.Hdr when value is bool hdrEnabled:
            {
                var snapshot = monitor.Snapshot;
                var hdrState = await hdrService.ProbeAsync(snapshot, cancellationToken);
                // By operator precedence this reads as not supported, or force-disabled while
                // enabling. Turning HDR off on a force-disabled display is therefore still
                // allowed.
                if (!hdrState.IsSupported || hdrState.IsForceDisabled && hdrEnabled)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported, Strings.HdrUnsupported, null);
                }

                if (hdrState.IsEnabled == hdrEnabled)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped, Strings.HdrAlreadySet, null);
                }

                return await hdrService.SetHdrEnabledAsync(snapshot, hdrEnabled, cancellationToken);
            }

            case SettingKind.Saturation when value is uint saturation:
            {
                var snapshot = monitor.Snapshot;
                var capability = await gpuColorProvider.ProbeAsync(snapshot, cancellationToken);
                // A probe that reports support but no current percentage is also Unsupported,
                // because stepping needs a starting value.
                if (!capability.IsSupported || capability.Percentage is not { } currentSaturation)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported, Strings.GpuSaturationUnsupported, null);
                }

                if (currentSaturation == saturation)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped, Strings.GpuSaturationAlreadySet, null);
                }

                // With no transition the target is written in one step. Otherwise
                // StepToLevelAsync moves from the probed value towards the target.
                if (presetTransition == PresetTransition.Instant)
                {
                    return await gpuColorProvider.SetSaturationAsync(snapshot, saturation, cancellationToken);
                }

                // The probed percentage is the starting point; for example, 50 to 80 is written in
                // steps by the helper rather than as one jump.
                return await StepToLevelAsync(
                    key.DisplayId,
                    currentSaturation,
                    saturation,
                    presetTransition,
                    (candidateValue, token) => gpuColorProvider.SetSaturationAsync(snapshot, candidateValue, token),
                    cancellationToken);
            }

            // A SoftwareGamma write with a double value makes no service call and reports Skipped
            // with the applied-switch message.
            case SettingKind.SoftwareGamma when value is double:
                return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped, Strings.SdrBrightnessSwitchApplied, null);

            case SettingKind.Scale when value is uint percentage:
            {
                var scale = monitor.Snapshot.DisplayScale;
                // Only listed percentages are accepted; for example, 125 when the list holds 100
                // and 150 returns Unsupported with 125 in the message.
                if (scale is null || !scale.AvailablePercentages.Contains(percentage))
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported,
                        $"{Strings.ScaleUnavailablePrefix}{percentage}{Strings.ScaleUnavailableSuffix}", null);
                }

                if (scale.CurrentPercentage == percentage)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped,
                        $"{Strings.ScaleAlreadySetPrefix}{percentage}{Strings.ScaleAlreadySetSuffix}", null);
                }

                // The unchanged snapshot is passed, since the checks above used its scale data.
                return await displayScaleService.SetScaleAsync(monitor.Snapshot, percentage, cancellationToken);
            }

            case SettingKind.Resolution when value is ScreenResolution resolution:
            {
                // Both Contains and the equality check below depend on how ScreenResolution
                // compares, matching width and height against the listed modes.
                var resolutionState = monitor.Snapshot.Resolution;
                if (resolutionState is null || !resolutionState.AvailableResolutions.Contains(resolution))
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported,
                        $"{Strings.ResolutionUnavailablePrefix}{resolution.Width}{Strings.ResolutionSeparator}{resolution.Height}{Strings.ResolutionUnavailableSuffix}", null);
                }

                if (resolutionState.Current == resolution)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped,
                        $"{Strings.ResolutionAlreadySetPrefix}{resolution.Width}{Strings.ResolutionSeparator}{resolution.Height}{Strings.ResolutionAlreadySetSuffix}", null);
                }

                return await displayResolutionService.SetResolutionAsync(monitor.Snapshot, resolution.Width, resolution.Height, cancellationToken);
            }

            case SettingKind.RefreshRate when value is double refreshRateHertz:
            {
                // A resolution carried in the write context takes precedence over the snapshot's
                // current one, so a refresh rate can be checked against a resolution written
                // earlier in the same operation.
                var effectiveResolution = stateLayerWriteContext?.EffectiveResolution ?? monitor.Snapshot.Resolution?.Current;
                // Math.Round uses banker's rounding here: 59.94 becomes 60, 143.9 becomes 144, and
                // 60.5 becomes 60. The rounded value is used only for messages and the skip check.
                var roundedHertz = (int)Math.Round(refreshRateHertz);
                if (effectiveResolution is null || !PresetDisplayModeValidation.SupportsRefreshRate(monitor.Snapshot, effectiveResolution, refreshRateHertz))
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported,
                        $"{Strings.RefreshRateUnavailablePrefix}{roundedHertz}{Strings.RefreshRateUnavailableSuffix}", null);
                }

                // Skipped only when the context does not report a resolution change (a null
                // context counts as unchanged) and both rates round to the same integer. For
                // example, a current 59.94 and a requested 60 both give 60, so the write is
                // skipped.
                if (stateLayerWriteContext?.ResolutionChanged != true
                    && monitor.Snapshot.RefreshRates is not null
                    && (int)Math.Round(monitor.Snapshot.RefreshRates.CurrentHertz) == roundedHertz)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Skipped,
                        $"{Strings.RefreshRateAlreadySetPrefix}{roundedHertz}{Strings.RefreshRateAlreadySetSuffix}", null);
                }

                // The unrounded requested rate is what the service receives.
                return await displayRefreshRateService.SetRefreshRateAsync(monitor.Snapshot, refreshRateHertz, cancellationToken);
            }

            default:
                // Reached for any kind whose value has the wrong type or fails a pattern guard,
                // such as a Vcp key without a code.
                return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported, Strings.UnsupportedWriteRequest, null);
        }
    }
}
