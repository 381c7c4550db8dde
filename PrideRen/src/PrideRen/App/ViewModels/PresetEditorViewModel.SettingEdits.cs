/*
 * Turns a monitor's live state into preset assignments, and undoes them. ApplyCurrentSetting
 * either builds an assignment from the value read now, or puts the display in a pending set when a
 * value must be chosen: inputSourceTargets, knownProfileKeys or capturedWindowsTopologyDisplayIds.
 * The matching Commit method later turns that pending entry into an assignment. RevertSetting
 * removes either the pending entry or the assignment, then resets the editor.
 * RefreshFromAssignments loads each display's latest assignments back into its editor while
 * isCapturingLiveState is set. Most paths end with RebuildTargets, and with RaiseAllChanged when
 * Model changed.
 */
using System;
using System.Linq;
using global::App.Desktop;
using global::PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using UiStrings = global::Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Captures one setting of one display; vcpCode is read only for MonitorContinuous, to pick
    /// which feature's current value to store.
    /// </summary>
    private void ApplyCurrentSetting(string displayId, PresetSettingKind kind, byte? vcpCode = null)
    {
        if (kind is PresetSettingKind.WindowsTopology)
        {
            // Topology needs only a monitor profile, not an editor, and is skipped when it is
            // already pending or already assigned for this display.
            if (!HasMonitorProfile(displayId)
                || capturedWindowsTopologyDisplayIds.Contains(displayId)
                || Model.Assignments.OfType<WindowsTopologyAssignment>().Any(assignment =>
                    MatchesDisplayId(assignment, displayId)))
            {
                return;
            }

            // No topology value is read here; the display waits in the pending set until
            // CommitWindowsTopology supplies the enabled flag.
            changedDisplayIds.Add(displayId);
            capturedWindowsTopologyDisplayIds.Add(displayId);
            RebuildTargets();
            return;
        }

        // Every other kind needs both the assignment editor and the monitor binding; without them
        // the display is not even marked as changed.
        if (FindAssignmentByMonitor(displayId) is not { } item
            || FindMonitorEditor(displayId) is not { } binding)
        {
            return;
        }

        // The display is marked changed from here on, even if a later check returns without adding
        // anything.
        changedDisplayIds.Add(displayId);
        PresetAssignment? assignment;
        if (kind == PresetSettingKind.Input)
        {
            // A choice whose Code is null stands for "not captured", so it is left out of this
            // list.
            var choices = item.Choices.Where(choice => choice.Code is not null).ToArray();
            // With no real input choice, or an input assignment already present, there is nothing
            // to capture.
            if (choices.Length == 0
                || Model.Assignments.OfType<InputAssignment>().Any(existing =>
                    MatchesDisplayId(existing, displayId)))
            {
                return;
            }

            // When the current input cannot be read reliably or matches no listed choice, the user
            // must pick one, so the display goes pending for CommitInputChoice; otherwise control
            // falls through to the switch, which reads the input again.
            if (!item.TryGetReliableCurrentInput(out var current)
                || choices.All(choice => choice.Code != current))
            {
                inputSourceTargets.Add(displayId);
                RebuildTargets();
                return;
            }
        }

        // Monitor power is never taken from the live state: the display only goes pending, and
        // CommitMonitorPower later supplies on or off.
        if (kind == PresetSettingKind.MonitorPower)
        {
            if (!binding.SupportsMonitorPower
                || knownProfileKeys.Contains(displayId)
                || Model.Assignments.OfType<MonitorPowerAssignment>().Any(existing =>
                    MatchesDisplayId(existing, displayId)))
            {
                return;
            }

            knownProfileKeys.Add(displayId);
            RebuildTargets();
            return;
        }

        // Each arm needs its live value and yields null without it. Hdr, Saturation and
        // SoftwareGamma also refuse when this display already has that kind. Hdr needs support and
        // no forced disable, and gamma must pass IsValidFactor.
        assignment = kind switch
        {
            PresetSettingKind.Input when item.TryGetReliableCurrentInput(out var input) => new InputAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Input = input
            },
            PresetSettingKind.Brightness when
                    item.Features.FirstOrDefault(feature => feature.IsBrightness) is { } brightness => new BrightnessAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Percentage = brightness.CurrentValue
            },
            PresetSettingKind.MonitorContinuous when vcpCode.HasValue
                    && item.Features.FirstOrDefault(feature => feature.Code == vcpCode.Value) is { } continuous => new VcpContinuousAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Code = vcpCode.Value,
                Percentage = continuous.CurrentValue
            },
            PresetSettingKind.Scale when item.CurrentScale is { } scale => new ScaleAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Percentage = scale
            },
            PresetSettingKind.Resolution when item.CurrentResolution is { } resolution => new ResolutionAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Resolution = resolution
            },
            PresetSettingKind.Refresh when item.CurrentRefreshRate is { } refreshRate => new RefreshAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Hertz = refreshRate
            },
            PresetSettingKind.PrimaryDisplay => new PrimaryDisplayAssignment
            {
                Target = CreateDisplaysTarget(displayId)
            },
            PresetSettingKind.Hdr when binding.ReliableHdrState is { IsSupported: true, IsForceDisabled: false } hdr
                    && Model.Assignments.OfType<HdrAssignment>().All(existing =>
                        !MatchesDisplayId(existing, displayId)) => new HdrAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Enabled = hdr.IsEnabled
            },
            PresetSettingKind.Saturation when binding.ConfirmedSaturationPercentage is { } saturation
                    && Model.Assignments.OfType<SaturationAssignment>().All(existing =>
                        !MatchesDisplayId(existing, displayId)) => new SaturationAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Percentage = saturation
            },
            PresetSettingKind.SoftwareGamma when binding.ConfirmedSoftwareGammaFactor is { } gamma
                    && SoftwareGammaMath.IsValidFactor(gamma)
                    && Model.Assignments.OfType<GammaAssignment>().All(existing =>
                        !MatchesDisplayId(existing, displayId)) => new GammaAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Factor = gamma
            },
            _ => null
        };

        // Null means the live value was missing, a duplicate was refused, or the kind has no arm.
        if (assignment is null)
        {
            return;
        }

        // The preset keeps at most one primary display: every earlier one is dropped, whatever
        // display it named.
        if (kind == PresetSettingKind.PrimaryDisplay)
        {
            Model.Assignments.RemoveAll(existing => existing is PrimaryDisplayAssignment);
        }

        Model.Assignments.Add(assignment);
        // Passing true for a primary display also re-syncs the primary picker from the remaining
        // assignments.
        RefreshFromAssignments(displayId, kind == PresetSettingKind.PrimaryDisplay);
        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>
    /// Ends a pending monitor-power capture. If an assignment already exists, the pending entry is
    /// just cleared and Model is left alone, so nothing beyond the targets is raised.
    /// </summary>
    private void CommitMonitorPower(string displayId, bool powerOn)
    {
        if (!knownProfileKeys.Contains(displayId))
        {
            return;
        }

        if (Model.Assignments.OfType<MonitorPowerAssignment>().Any(assignment =>
            MatchesDisplayId(assignment, displayId)))
        {
            knownProfileKeys.Remove(displayId);
            RebuildTargets();
            return;
        }

        Model.Assignments.Add(new MonitorPowerAssignment
        {
            Target = CreateDisplaysTarget(displayId),
            PowerOn = powerOn
        });
        knownProfileKeys.Remove(displayId);
        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>
    /// Ends a pending topology capture. The entry is cleared and changes are raised even when an
    /// existing assignment meant nothing was added.
    /// </summary>
    private void CommitWindowsTopology(string displayId, bool enabled)
    {
        if (!capturedWindowsTopologyDisplayIds.Contains(displayId))
        {
            return;
        }

        if (!Model.Assignments.OfType<WindowsTopologyAssignment>().Any(assignment =>
            MatchesDisplayId(assignment, displayId)))
        {
            Model.Assignments.Add(new WindowsTopologyAssignment
            {
                Target = CreateDisplaysTarget(displayId),
                Enabled = enabled
            });
        }

        capturedWindowsTopologyDisplayIds.Remove(displayId);
        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>
    /// Ends a pending input capture. A code that is not among the editor's choices leaves the
    /// display pending.
    /// </summary>
    private void CommitInputChoice(string displayId, byte input)
    {
        if (!inputSourceTargets.Contains(displayId))
        {
            return;
        }

        var item = FindAssignmentByMonitor(displayId);
        if (item is null || item.Choices.All(choice => choice.Code != input))
        {
            return;
        }

        if (Model.Assignments.OfType<InputAssignment>().Any(assignment =>
            MatchesDisplayId(assignment, displayId)))
        {
            inputSourceTargets.Remove(displayId);
            RebuildTargets();
            return;
        }

        Model.Assignments.Add(new InputAssignment
        {
            Target = CreateDisplaysTarget(displayId),
            Input = input
        });
        inputSourceTargets.Remove(displayId);
        // False leaves the primary display selection as it is, since only input changed.
        RefreshFromAssignments(displayId, preserveDependentChoices: false);
        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>
    /// A null Assignment means the row stands for a pending capture, so reverting only drops the
    /// display from the set for that kind.
    /// </summary>
    private void RevertSetting(string displayId, PresetSettingEditorViewModel setting)
    {
        if (setting.Assignment is null)
        {
            var removed = setting.Kind switch
            {
                PresetSettingKind.Input => inputSourceTargets.Remove(displayId),
                PresetSettingKind.MonitorPower => knownProfileKeys.Remove(displayId),
                PresetSettingKind.WindowsTopology => capturedWindowsTopologyDisplayIds.Remove(displayId),
                _ => false
            };
            // Nothing was pending for this kind, so targets are already current.
            if (!removed)
            {
                return;
            }

            RebuildTargets();
            return;
        }

        // Removal is by reference; an assignment no longer in Model means nothing to revert.
        if (!Model.Assignments.Remove(setting.Assignment))
        {
            return;
        }

        // The editor view is reset only for a single-display target; targets naming several
        // displays just rebuild.
        if (setting.Assignment.Target is DisplaysTarget { DisplayIds.Length: 1 } singleTarget)
        {
            RestoreSettingView(singleTarget.DisplayIds[0], setting.Assignment);
            RefreshFromAssignments(singleTarget.DisplayIds[0], setting.Assignment is PrimaryDisplayAssignment);
        }

        RebuildTargets();
        RaiseAllChanged();
    }

    /// <summary>
    /// Resets the view for a display that has no assignment editor; when an editor exists, the
    /// RefreshFromAssignments call after this one resyncs it.
    /// </summary>
    private void RestoreSettingView(string displayId, PresetAssignment assignment)
    {
        if (FindAssignmentByMonitor(displayId) is not null)
        {
            return;
        }

        if (assignment is PrimaryDisplayAssignment)
        {
            // The primary display becomes the last remaining single-display primary assignment, or
            // null if none is left; PrimaryChoices[0] is the fallback, so that list must not be
            // empty.
            primaryDisplayId = Model.Assignments.OfType<PrimaryDisplayAssignment>()
                .Select(existing => existing.Target)
                .OfType<DisplaysTarget>()
                .Where(target => target.DisplayIds.Length == 1)
                .Select(target => target.DisplayIds[0])
                .LastOrDefault();
            selectedPrimaryChoice = PrimaryChoices.FirstOrDefault(choice =>
                                        string.Equals(choice.MonitorId, primaryDisplayId, StringComparison.OrdinalIgnoreCase))
                                    ?? PrimaryChoices[0];
            hasPrimaryDisplay = true;
            UpdatePrimaryFlags();
            Raise(UiStrings.SelectedPrimaryChoicePropertyName());
            return;
        }

        if (!targetlessAssignments.TryGetValue(displayId, out var item))
        {
            return;
        }

        // Each case selects the "not captured" entry, whose code, percentage, resolution or Hertz
        // is null; First throws if a list lacks that entry.
        switch (assignment)
        {
            case InputAssignment:
                item.Selected = item.Choices.First(choice => choice.Code is null);
                break;
            case BrightnessAssignment or LegacyVcpAssignment or VcpContinuousAssignment:
                // Brightness and VCP assignments are matched to a feature by code; with no match,
                // nothing is reset.
                var feature = FindFeatureFor(item, assignment);
                if (feature is null)
                {
                    return;
                }

                feature.IsEnabled = false;
                break;
            case ScaleAssignment:
                item.SelectedScale = item.ScaleChoices.First(choice => choice.Percentage is null);
                break;
            case ResolutionAssignment:
                // The refresh rate is read before the resolution is reset and applied again
                // afterwards, so a captured rate is kept.
                var refreshRate = item.SelectedRefreshRate?.Hertz;
                item.SelectedResolution = item.ResolutionChoices.First(choice => choice.Resolution is null);
                if (refreshRate is { } capturedRefreshRate)
                {
                    item.ApplyCapturedRefreshRate(capturedRefreshRate);
                }
                break;
            case RefreshAssignment:
                item.SelectedRefreshRate = item.RefreshRateChoices.First(choice => choice.Hertz is null);
                break;
        }
    }

    private void RefreshFromAssignments(string displayId, bool preserveDependentChoices)
    {
        if (FindAssignmentByMonitor(displayId) is not { } item)
        {
            return;
        }

        // The flag is cleared in finally, so it is reset even when a First below throws.
        isCapturingLiveState = true;
        try
        {
            var input = FindLastAssignment<InputAssignment>(Model, displayId)?.Input;
            // A captured code missing from the list gets a new choice labelled with the formatted
            // code, so the First below can find it; for example, captured 0x11 with no 0x11 choice
            // adds one.
            if (input is { } inputCode && item.Choices.All(choice => choice.Code != inputCode))
            {
                item.Choices.Add(new InputChoice(inputCode, Localizer.Format(UiStrings.InputCodeFormat(), new object[] { inputCode })));
            }

            // When nothing is captured, input is null, and First then needs the choice whose Code
            // is null.
            item.Selected = item.Choices.First(choice => choice.Code == input);
            foreach (var feature in item.Features)
            {
                // The last matching assignment wins; brightness matches only the feature flagged
                // IsBrightness, and the VCP kinds match by code.
                var captured = Model.Assignments.LastOrDefault(assignment =>
                    MatchesDisplayId(assignment, displayId) && assignment switch
                    {
                        BrightnessAssignment when feature.IsBrightness => true,
                        LegacyVcpAssignment legacy => legacy.Code == feature.Code,
                        VcpContinuousAssignment continuous => continuous.Code == feature.Code,
                        _ => false
                    });
                // Legacy assignments carry Value, the others Percentage; a feature with nothing
                // captured is disabled but keeps its old value.
                var value = captured switch
                {
                    BrightnessAssignment assignment => (uint?)assignment.Percentage,
                    LegacyVcpAssignment assignment => assignment.Value,
                    VcpContinuousAssignment assignment => assignment.Percentage,
                    _ => null
                };
                feature.IsEnabled = value is not null;
                if (value is { } capturedValue)
                {
                    feature.Value = capturedValue;
                }
            }

            var scale = FindLastAssignment<ScaleAssignment>(Model, displayId)?.Percentage;
            item.SelectedScale = item.ScaleChoices.First(choice => choice.Percentage == scale);
            var resolution = FindLastAssignment<ResolutionAssignment>(Model, displayId)?.Resolution;
            item.SelectedResolution = item.ResolutionChoices.First(choice => choice.Resolution == resolution);
            var capturedRefresh = FindLastAssignment<RefreshAssignment>(Model, displayId)?.Hertz;
            // A captured rate absent from the list goes through ApplyCapturedRefreshRate;
            // otherwise the matching choice, or the null choice when nothing is captured, is
            // selected.
            if (capturedRefresh is { } capturedRefreshRate && item.RefreshRateChoices.All(choice => choice.Hertz != capturedRefreshRate))
            {
                item.ApplyCapturedRefreshRate(capturedRefreshRate);
            }
            else
            {
                item.SelectedRefreshRate = item.RefreshRateChoices.First(choice => choice.Hertz == capturedRefresh);
            }

            // Same primary re-sync as in RestoreSettingView, done only when the caller asks for
            // it.
            if (preserveDependentChoices)
            {
                primaryDisplayId = Model.Assignments.OfType<PrimaryDisplayAssignment>().Select(assignment => assignment.Target)
                    .OfType<DisplaysTarget>()
                    .Where(target => target.DisplayIds.Length == 1)
                    .Select(target => target.DisplayIds[0])
                    .LastOrDefault();
                selectedPrimaryChoice = PrimaryChoices.FirstOrDefault(choice =>
                                            string.Equals(choice.MonitorId, primaryDisplayId, StringComparison.OrdinalIgnoreCase))
                                        ?? PrimaryChoices[0];
                hasPrimaryDisplay = true;
                UpdatePrimaryFlags();
                Raise(UiStrings.SelectedPrimaryChoicePropertyName());
            }
        }
        finally
        {
            isCapturingLiveState = false;
        }
    }

    /// <summary>
    /// Uses the last profile whose StableId matches case-insensitively, then prefers its custom
    /// name over its last known friendly name, and falls back to the raw id.
    /// </summary>
    private string ResolveMonitorName(string displayId)
    {
        var profile = monitorProfiles.LastOrDefault(candidate =>
            string.Equals(candidate.StableId, displayId, StringComparison.OrdinalIgnoreCase));
        return profile?.CustomName ?? profile?.LastKnownFriendlyName ?? displayId;
    }

    private bool HasMonitorProfile(string displayId) => monitorProfiles.Any(profile =>
        string.Equals(profile.StableId, displayId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Brightness uses the fixed code in its arm; legacy, continuous and discrete VCP assignments
    /// use their own code. Any other assignment, or a null item, gives null.
    /// </summary>
    private static PresetFeatureViewModel? FindFeatureFor(PresetAssignmentViewModel item, PresetAssignment assignment)
    {
        byte? code = assignment switch
        {
            BrightnessAssignment => (byte)0x10,
            LegacyVcpAssignment legacy => legacy.Code,
            VcpContinuousAssignment continuous => continuous.Code,
            VcpDiscreteAssignment discrete => discrete.Code,
            _ => null
        };

        return code is { } value && item is not null
            ? item.Features.FirstOrDefault(feature => feature.Code == value)
            : null;
    }

    /// <summary>
    /// Legacy and continuous VCP share one kind; any unlisted assignment, including
    /// VcpDiscreteAssignment, maps to ReadOnly.
    /// </summary>
    private static PresetSettingKind GetSettingKind(PresetAssignment assignment) => assignment switch
    {
        InputAssignment => PresetSettingKind.Input,
        BrightnessAssignment => PresetSettingKind.Brightness,
        LegacyVcpAssignment or VcpContinuousAssignment => PresetSettingKind.MonitorContinuous,
        ScaleAssignment => PresetSettingKind.Scale,
        ResolutionAssignment => PresetSettingKind.Resolution,
        RefreshAssignment => PresetSettingKind.Refresh,
        PrimaryDisplayAssignment => PresetSettingKind.PrimaryDisplay,
        HdrAssignment => PresetSettingKind.Hdr,
        SaturationAssignment => PresetSettingKind.Saturation,
        GammaAssignment => PresetSettingKind.SoftwareGamma,
        MonitorPowerAssignment => PresetSettingKind.MonitorPower,
        WindowsTopologyAssignment => PresetSettingKind.WindowsTopology,
        _ => PresetSettingKind.ReadOnly
    };
}
