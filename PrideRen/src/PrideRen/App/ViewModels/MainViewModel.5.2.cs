/*
 * Applies one queued setting write to a monitor and returns a MonitorOperationResult. A
 * primary-display key is handled first. Every other key is routed by its SettingKind to the
 * matching service, and each case also checks the value's runtime type, so a mismatched value
 * falls through to the Unsupported default. Most branches read the current state first and return
 * NoChange without calling a service when the requested value is already in effect. Brightness,
 * VCP values and non-instant saturation go through ApplyBrightnessTransition or RunBrightnessRamp
 * so a transition can be stepped rather than written at once.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MonitorFeatureModel = PrideRen.Core.Models.MonitorFeature;
using PrideRen.App.Behaviors;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.Windows.Services;
using PrideRen.Windows.Updates;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ISliderInteractionTarget
{
    /// <summary>
    /// Cancellation is checked once up front and then passed to every awaited service call. Lookup
    /// failures and capability mismatches come back as result statuses rather than exceptions.
    /// </summary>
    private async Task<MonitorOperationResult> WriteMonitorValueQueued(
        WriteKey key,
        object value,
        PresetTransition transition,
        StateLayerWriteContext? context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This is a reference comparison, so only the WriteKey.PrimaryDisplay instance itself
        // takes this path, and only when the value is a string id. Any other value type for that
        // key continues into the per-display lookup below.
        if (ReferenceEquals(key, WriteKey.PrimaryDisplay) && value is string primaryId)
        {
            var target = Monitors.FirstOrDefault(monitor => monitor.Id == primaryId);
            if (target is null)
            {
                return new MonitorOperationResult(primaryId, MonitorOperationStatus.NotFound, StringTable.LoadString3955(), null);
            }

            if (target.Snapshot.IsPrimary)
            {
                return new MonitorOperationResult(primaryId, MonitorOperationStatus.NoChange, StringTable.AlreadyPrimaryText(), null);
            }

            // The service receives the target plus snapshots of every known monitor.
            var primaryResult = await primaryDisplayService.SetPrimaryAsync(
                target.Snapshot,
                Monitors.Select(monitor => monitor.Snapshot).ToArray(),
                cancellationToken);
            if (primaryResult.IsSuccess)
            {
                // These fields are set only on success and before SetSelectedMonitor runs, so the
                // selection change sees the new values. The timestamp is eight seconds after the
                // current UTC time.
                cachedLabel = primaryId;
                cachedSnapshotTime = DateTimeOffset.UtcNow.AddSeconds(8);
                SetSelectedMonitor(primaryId);
            }

            return primaryResult;
        }

        // For non-primary keys, an unknown DisplayId returns NotFound before any kind-specific
        // probing or writing.
        var item = Monitors.FirstOrDefault(monitor => monitor.Id == key.DisplayId);
        if (item is null)
        {
            return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.NotFound, StringTable.LoadString3956(), null);
        }

        // Case guards pair each kind with one value type. For example, a Brightness key carrying
        // an int instead of a uint matches no case and returns the default Unsupported result.
        switch (key.Kind)
        {
            case SettingKind.Power when value is bool powerOn:
                // Power is passed straight through with no NoChange pre-check.
                return await monitorControl.SetPowerAsync(key.DisplayId, powerOn, cancellationToken);

            case SettingKind.Brightness when value is uint brightness:
                // The read and write lambdas are bound to this display, so
                // ApplyBrightnessTransition can fetch the starting level itself and write each
                // level it chooses.
                return await ApplyBrightnessTransition(
                    key.DisplayId,
                    brightness,
                    transition,
                    token => monitorControl.GetBrightnessAsync(key.DisplayId, token),
                    (level, token) => monitorControl.SetBrightnessAsync(key.DisplayId, level, token),
                    cancellationToken);

            case SettingKind.Input when value is byte inputValue:
            {
                // NoChange is returned only when the read succeeded and matches. A failed read
                // does not block the write; it is still attempted.
                var (readResult, currentInput) = await monitorControl.GetInputAsync(key.DisplayId, cancellationToken);
                if (readResult.Status == MonitorOperationStatus.Success && currentInput == inputValue)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.NoChange, StringTable.LoadString3957(), null);
                }

                var inputResult = await monitorControl.SetInputAsync(key.DisplayId, inputValue, cancellationToken);
                if (inputResult.IsSuccess)
                {
                    // The item is updated only after a successful write, so its displayed input
                    // never runs ahead of the hardware.
                    item.OnInputChanged(inputValue);
                }

                return inputResult;
            }

            // A missing VcpCode, a code of 0x10, or a non-uint value does not match this case and
            // ends at default.
            case SettingKind.VcpFeature when key.VcpCode is byte vcpCode && vcpCode != 0x10 && value is uint vcpValue:
            {
                var feature = item.Snapshot.Capabilities.AdjustableFeatures.FirstOrDefault(f => f.Code == vcpCode);
                // The code must appear among the snapshot's adjustable features, and its Kind must
                // be the enum default. Anything else returns Unsupported with the code formatted
                // as hex in the message.
                if (feature is null || feature.Kind != default)
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.Unsupported,
                        StringTable.LoadString3814() + vcpCode.ToString(StringTable.HexByteFormat()) + StringTable.LoadString3958(),
                        null);
                }

                // This reuses the same transition path as brightness, with get and set lambdas
                // bound to this VCP code.
                return await ApplyBrightnessTransition(
                    key.DisplayId,
                    vcpValue,
                    transition,
                    token => monitorControl.GetVcpFeatureAsync(key.DisplayId, vcpCode, token),
                    (level, token) => monitorControl.SetVcpFeatureAsync(key.DisplayId, vcpCode, level, token),
                    cancellationToken);
            }

            case SettingKind.Hdr when value is bool hdrEnabled:
            {
                var snapshot = item.Snapshot;
                var hdr = await hdrService.ProbeAsync(snapshot, cancellationToken);
                // Turning HDR off is still allowed when it is force-disabled; only a request to
                // enable it is refused in that state.
                if (!hdr.IsSupported || (hdr.IsForceDisabled && hdrEnabled))
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported, StringTable.LoadString3959(), null);
                }

                if (hdr.IsEnabled == hdrEnabled)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.NoChange, StringTable.LoadString3960(), null);
                }

                return await hdrService.SetHdrEnabledAsync(snapshot, hdrEnabled, cancellationToken);
            }

            case SettingKind.Saturation when value is uint saturation:
            {
                var snapshot = item.Snapshot;
                // The probe must report both support and a current percentage, because that value
                // is needed for the NoChange check and as the ramp's start.
                var capability = await gpuColorProvider.ProbeAsync(snapshot, cancellationToken);
                if (!capability.IsSupported || capability.Percentage is not uint currentSaturation)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported, StringTable.LoadString3961(), null);
                }

                if (currentSaturation == saturation)
                {
                    return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.NoChange, StringTable.LoadString3962(), null);
                }

                // Instant writes the target in one call. Any other transition ramps from the
                // probed value, for example from 50 to 80, through repeated SetSaturationAsync
                // calls.
                if (transition == PresetTransition.Instant)
                {
                    return await gpuColorProvider.SetSaturationAsync(snapshot, saturation, cancellationToken);
                }

                return await RunBrightnessRamp(
                    key.DisplayId,
                    currentSaturation,
                    saturation,
                    transition,
                    (level, token) => gpuColorProvider.SetSaturationAsync(snapshot, level, token),
                    cancellationToken);
            }

            case SettingKind.DisplayScale when value is uint scale:
            {
                var scaleState = item.Snapshot.DisplayScale;
                // A null scale state means scaling is unsupported on this monitor. Only
                // percentages the snapshot lists as available can be requested.
                if (scaleState is null || !scaleState.AvailablePercentages.Contains(scale))
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.Unsupported,
                        $"{StringTable.LoadString3963()}{scale}{StringTable.LoadString3964()}",
                        null);
                }

                if (scaleState.CurrentPercentage == scale)
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.NoChange,
                        $"{StringTable.LoadString3965()}{scale}{StringTable.LoadString3966()}",
                        null);
                }

                return await displayScaleService.SetScaleAsync(item.Snapshot, scale, cancellationToken);
            }

            case SettingKind.Resolution when value is ScreenResolution resolution:
            {
                var resolutionState = item.Snapshot.Resolution;
                // Membership and the current-value check below both rely on ScreenResolution
                // equality, so width and height must match exactly.
                if (resolutionState is null || !resolutionState.AvailableResolutions.Contains(resolution))
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.Unsupported,
                        $"{StringTable.LoadString3967()}{resolution.Width}{StringTable.ResolutionSeparator()}{resolution.Height}{StringTable.LoadString3968()}",
                        null);
                }

                if (resolutionState.Current == resolution)
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.NoChange,
                        $"{StringTable.LoadString3969()}{resolution.Width}{StringTable.ResolutionSeparator()}{resolution.Height}{StringTable.AlreadyActiveSuffix()}",
                        null);
                }

                return await resolutionService.SetResolutionAsync(item.Snapshot, resolution.Width, resolution.Height, cancellationToken);
            }

            case SettingKind.RefreshRate when value is double hertz:
            {
                // When a context supplies an effective resolution, it takes precedence over the
                // snapshot's current one. This lets a refresh rate written alongside a resolution
                // change be validated against the new mode rather than the old.
                var effectiveResolution = context?.EffectiveResolution ?? item.Snapshot.Resolution?.Current;
                // The rounded value is used only in messages and in the NoChange comparison. The
                // unrounded hertz value is what gets validated and written.
                var roundedHertz = (int)Math.Round(hertz);
                if (effectiveResolution is null || !PresetDisplayModeValidation.SupportsRefreshRate(item.Snapshot, effectiveResolution, hertz))
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.Unsupported,
                        $"{StringTable.LoadString3970()}{roundedHertz}{StringTable.LoadString3971()}",
                        null);
                }

                // NoChange is skipped whenever the context reports a resolution change, so the
                // rate is always reapplied after a mode switch. Otherwise rates compare after
                // rounding: a current 59.94 and a requested 60.0 both round to 60 and return
                // NoChange.
                if (context?.ResolutionChanged != true
                    && item.Snapshot.RefreshRates is not null
                    && (int)Math.Round(item.Snapshot.RefreshRates.CurrentHertz) == roundedHertz)
                {
                    return new MonitorOperationResult(
                        key.DisplayId,
                        MonitorOperationStatus.NoChange,
                        $"{StringTable.LoadString3972()}{roundedHertz}{StringTable.LoadString3973()}",
                        null);
                }

                return await refreshRateService.SetRefreshRateAsync(item.Snapshot, hertz, cancellationToken);
            }

            default:
                // This is reached by kinds with no case and by any case whose value type or guard
                // did not match.
                return new MonitorOperationResult(key.DisplayId, MonitorOperationStatus.Unsupported, StringTable.LoadString3974(), null);
        }
    }
}
