/*
 * Maps a preset's assignments onto the editor's per-display rows and turns assignments into
 * display text. LoadFeatureState reads the last single-display assignment of each kind for a
 * display and selects the matching input, feature, scale, resolution and refresh choices.
 * ApplyAssignment instead puts one kind of control back to its unset choice. Both recompute the
 * primary display from the model's PrimaryDisplayAssignment entries. The static helpers classify
 * an assignment, check whether a row can show it, and build labels, values and target keys through
 * PresetText.
 */
using Adapters;
using PrideRen.App;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    private void ApplyAssignment(string displayId, PrideRen.Core.Models.PresetAssignment assignment)
    {
        if (FindAssignment(displayId) is not null)
        {
            return;
        }

        // For a primary display assignment, the selection is recomputed from every
        // PrimaryDisplayAssignment in the model rather than from the passed one; if none match,
        // the first primary choice is used.
        if (assignment is PrimaryDisplayAssignment)
        {
            // Targets naming several displays are skipped and the last single-display target wins,
            // e.g. targets [A], [B,C], [D] give D.
            var primaryDisplayId = Model.Assignments.OfType<PrimaryDisplayAssignment>().Select(static item => item.Target).OfType<DisplaysTarget>()
                .Where(static target => target.DisplayIds.Length == 1).Select(static target => target.DisplayIds[0]).LastOrDefault();
            // Backing fields are written directly, so SelectedPrimaryChoice is raised by hand
            // below.
            this.primaryDisplayId = primaryDisplayId;
            selectedPrimary = PrimaryChoices.FirstOrDefault(choice => choice.DisplayId == primaryDisplayId) ?? PrimaryChoices[0];
            hasCapturedState = true;
            UpdatePrimaryFlags();
            Raise(nameof(SelectedPrimaryChoice));
            return;
        }

        // Every other kind needs a row for this display; without one nothing changes.
        if (!assignmentViewModels.TryGetValue(displayId, out var row))
        {
            return;
        }

        switch (assignment)
        {
            case InputAssignment:
                // First throws unless the row's Choices holds an entry with a null value, which
                // stands for an unset input; the scale, resolution and refresh lists below rely on
                // the same null entry.
                row.Selected = row.Choices.First(static choice => choice.Value is null);
                break;
            case BrightnessAssignment or LegacyVcpAssignment or VcpContinuousAssignment:
                // The feature is found by code; if the row has no feature with that code, nothing
                // is disabled.
                var feature = FindFeatureForAssignment(row, assignment);
                if (feature is not null)
                {
                    feature.IsEnabled = false;
                }

                break;
            case ScaleAssignment:
                row.SelectedScale = row.ScaleChoices.First(static c => c.Percentage is null);
                break;
            case ResolutionAssignment:
                // The refresh rate is read before the resolution is reset and then passed to
                // ApplyCapturedRefreshRate, so a rate such as 144 Hz is carried over the reset.
                var refreshRate = row.SelectedRefreshRate?.Hertz;
                row.SelectedResolution = row.ResolutionChoices.First(static c => c.Resolution is null);
                if (refreshRate.HasValue)
                {
                    row.ApplyCapturedRefreshRate(refreshRate.Value);
                }

                break;
            case RefreshAssignment:
                row.SelectedRefreshRate = row.RefreshRateChoices.First(static c => c.Hertz is null);
                break;
        }
    }

    private void LoadFeatureState(string displayId, bool applyCapturedValues)
    {
        if (FindAssignment(displayId) is not { } row)
        {
            return;
        }

        // The flag stays true while the row's selections are written and is cleared in finally,
        // even if one of the First calls throws.
        isApplyingPreset = true;
        try
        {
            var input = FindLastAssignment<InputAssignment>(Model, displayId)?.Input;
            // An input value the row does not list gets its own choice, labelled by
            // PresetText.InputValue, so the First call below can find it; with no assignment the
            // null choice is selected.
            if (input is { } inputValue && row.Choices.All(choice => choice.Value != inputValue))
            {
                row.Choices.Add(new InputChoice(inputValue, PresetText.InputValue(inputValue)));
            }

            row.Selected = row.Choices.First(choice => choice.Value == input);
            foreach (var feature in row.Features)
            {
                // Only a target naming exactly this display, compared case-insensitively, counts,
                // and the last match wins; brightness pairs with feature code 0x10, legacy and
                // continuous VCP pair with their own code, and discrete VCP assignments are never
                // matched here.
                var assignment = Model.Assignments.LastOrDefault(item =>
                    item.Target is DisplaysTarget { DisplayIds.Length: 1 } displays &&
                    string.Equals(displays.DisplayIds[0], displayId, StringComparison.OrdinalIgnoreCase) && item switch
                    {
                        BrightnessAssignment => feature.Code == 0x10,
                        LegacyVcpAssignment value => feature.Code == value.Code,
                        VcpContinuousAssignment value => feature.Code == value.Code,
                        _ => false
                    });
                // A feature with no assignment is disabled but keeps its previous Value.
                feature.IsEnabled = assignment is not null;
                if (assignment is not null)
                {
                    // The filter above only accepts three types, so the default arm is always a
                    // VcpContinuousAssignment.
                    feature.Value = assignment switch
                    {
                        BrightnessAssignment value => value.Percentage,
                        LegacyVcpAssignment value => value.Value,
                        _ => ((VcpContinuousAssignment)assignment).Percentage
                    };
                }
            }

            var scale = FindLastAssignment<ScaleAssignment>(Model, displayId)?.Percentage;
            // Unlike input, no choice is added for scale or resolution, so First throws when the
            // preset holds a value missing from the row's choices.
            row.SelectedScale = row.ScaleChoices.First(choice => choice.Percentage == scale);
            var resolution = FindLastAssignment<ResolutionAssignment>(Model, displayId)?.Resolution;
            row.SelectedResolution = row.ResolutionChoices.First(choice => choice.Resolution == resolution);
            var refreshHertz = FindLastAssignment<RefreshAssignment>(Model, displayId)?.Hertz;
            // A refresh rate the row does not list goes through ApplyCapturedRefreshRate;
            // otherwise the matching choice is selected, or the null choice when no assignment
            // exists.
            if (refreshHertz is { } hertz && row.RefreshRateChoices.All(choice => choice.Hertz != hertz))
            {
                row.ApplyCapturedRefreshRate(hertz);
            }
            else
            {
                row.SelectedRefreshRate = row.RefreshRateChoices.First(choice => choice.Hertz == refreshHertz);
            }

            // The primary display is only recomputed when captured values are requested.
            if (applyCapturedValues)
            {
                var primaryDisplayId = Model.Assignments.OfType<PrimaryDisplayAssignment>().Select(static item => item.Target).OfType<DisplaysTarget>()
                    .Where(static target => target.DisplayIds.Length == 1).Select(static target => target.DisplayIds[0]).LastOrDefault();
                this.primaryDisplayId = primaryDisplayId;
                selectedPrimary = PrimaryChoices.FirstOrDefault(choice => choice.DisplayId == primaryDisplayId) ?? PrimaryChoices[0];
                hasCapturedState = true;
                UpdatePrimaryFlags();
                Raise(nameof(SelectedPrimaryChoice));
            }
        }
        finally
        {
            isApplyingPreset = false;
        }
    }

    private string GetMonitorName(string displayId)
    {
        // The last profile with this Id wins, and Ids compare ordinally and case-sensitively,
        // unlike the case-insensitive target matching.
        var profile = monitorProfiles.LastOrDefault(item => string.Equals(item.Id, displayId, StringComparison.Ordinal));
        // The name falls back from the custom name to the last known friendly name and then to the
        // raw id.
        return profile?.CustomName ?? profile?.LastKnownFriendlyName ?? displayId;
    }

    private bool HasMonitorProfile(string displayId)
    {
        return monitorProfiles.Any(item => string.Equals(item.Id, displayId, StringComparison.Ordinal));
    }

    private static PresetFeatureViewModel FindFeatureForAssignment(PresetAssignmentViewModel row, PrideRen.Core.Models.PresetAssignment assignment)
    {
        // Discrete VCP assignments also resolve to a code here, unlike in LoadFeatureState.
        var code = assignment switch
        {
            BrightnessAssignment => (byte)0x10,
            LegacyVcpAssignment value => value.Code,
            VcpContinuousAssignment value => value.Code,
            VcpDiscreteAssignment value => value.Code,
            _ => (byte?)null
        };
        // Returns null for kinds without a code, for a null row, or when no feature has the code.
        return code is not { } featureCode || row is null
            ? null
            : row.Features.FirstOrDefault(feature => feature.Code == featureCode);
    }

    private static PresetSettingKind GetSettingKind(PrideRen.Core.Models.PresetAssignment assignment)
    {
        // Any unlisted type, including VcpDiscreteAssignment, becomes ReadOnly.
        return assignment switch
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
            MonitorPowerAssignment => PresetSettingKind.MonitorPower,
            WindowsTopologyAssignment => PresetSettingKind.WindowsTopology,
            _ => PresetSettingKind.ReadOnly
        };
    }

    private static bool IsFeatureSupported(PresetSettingKind kind, PresetAssignmentViewModel row, PresetFeatureViewModel feature, PrideRen.Core.Models.PresetAssignment assignment)
    {
        // Input is supported only if the row lists that exact value; brightness and continuous VCP
        // need a matching feature; scale, resolution and refresh follow the row's support flags;
        // primary display, HDR, saturation, power and topology are always supported; ReadOnly
        // never is.
        return kind switch
        {
            PresetSettingKind.Input => row is not null && assignment is InputAssignment input && row.Choices.Any(choice => choice.Value == input.Input),
            PresetSettingKind.Brightness or PresetSettingKind.MonitorContinuous => feature is not null,
            PresetSettingKind.Scale => row?.SupportsDisplayScale == true,
            PresetSettingKind.Resolution => row?.SupportsResolution == true,
            PresetSettingKind.Refresh => row?.SupportsRefreshRate == true,
            PresetSettingKind.PrimaryDisplay => true,
            PresetSettingKind.Hdr or PresetSettingKind.Saturation or PresetSettingKind.MonitorPower or PresetSettingKind.WindowsTopology => true,
            _ => false
        };
    }

    private static string DescribeAssignment(PrideRen.Core.Models.PresetAssignment assignment)
    {
        // No feature is passed, so VCP labels come from CodeLabels with a null fallback name.
        var name = DescribeFeatureName(assignment, null);
        var value = assignment switch
        {
            InputAssignment input => PresetText.InputValue(input.Input),
            BrightnessAssignment brightness => PresetText.Percentage(brightness.Percentage),
            LegacyVcpAssignment vcp => PresetText.Percentage(vcp.Value),
            VcpContinuousAssignment vcp => PresetText.Percentage(vcp.Percentage),
            VcpDiscreteAssignment vcp => vcp.Value.ToString(),
            ScaleAssignment scale => PresetText.Percentage(scale.Percentage),
            ResolutionAssignment resolution => PresetText.Format(PresetText.ResolutionDimensions, resolution.Resolution.Width, resolution.Resolution.Height),
            RefreshAssignment refresh => PresetText.Format(PresetText.RefreshHertz, refresh.Hertz),
            HdrAssignment hdr => PresetText.BoolValue(hdr.Enabled),
            SaturationAssignment saturation => PresetText.Percentage(saturation.Percentage),
            MonitorPowerAssignment power => PresetText.PowerValue(power.PowerOn),
            WindowsTopologyAssignment topology => PresetText.BoolValue(topology.Enabled),
            _ => string.Empty
        };
        // Kinds with no value, such as primary display, give the name alone; otherwise the name,
        // the separator and the value, e.g. the brightness label, separator and its percentage
        // text.
        return string.IsNullOrEmpty(value) ? name : name + PresetText.DescriptionSeparator + value;
    }

    private static string DescribeFeatureName(PrideRen.Core.Models.PresetAssignment assignment, PresetFeatureViewModel feature)
    {
        return assignment switch
        {
            InputAssignment => PresetText.FeatureInput,
            BrightnessAssignment => PresetText.FeatureBrightness,
            LegacyVcpAssignment value => GetFeatureLabel(value.Code, feature?.Name),
            VcpContinuousAssignment value => GetFeatureLabel(value.Code, feature?.Name),
            VcpDiscreteAssignment value => GetFeatureLabel(value.Code, feature?.Name),
            ScaleAssignment => PresetText.FeatureDisplayScale,
            ResolutionAssignment => PresetText.FeatureResolution,
            RefreshAssignment => PresetText.FeatureRefreshRate,
            PrimaryDisplayAssignment => PresetText.FeaturePrimaryDisplay,
            HdrAssignment => PresetText.FeatureHdr,
            SaturationAssignment => PresetText.FeatureSaturation,
            MonitorPowerAssignment => PresetText.FeaturePower,
            WindowsTopologyAssignment => PresetText.FeatureWindowsTopology,
            _ => PresetText.FeatureReadOnlyValue
        };
    }

    private static string GetFeatureLabel(byte code, string fallback)
    {
        return CodeLabels.LocalizedLabel(code, fallback);
    }

    private static string GetAssignmentKey(PrideRen.Core.Models.PresetAssignment assignment)
    {
        // The key depends only on the target, not the assignment kind; displays A and B give the
        // TargetDisplays prefix plus "A|B", and a different id order gives a different key.
        return assignment.Target switch
        {
            AllConnectedTarget target => PresetText.TargetExcept + string.Join('|', target.Except),
            GroupTarget target => PresetText.TargetGroup + target.GroupId,
            DisplaysTarget target => PresetText.TargetDisplays + string.Join('|', target.DisplayIds),
            _ => PresetText.TargetUnknown
        };
    }

    private static string DescribeTarget(PrideRen.Core.Models.DisplayTarget target)
    {
        return target switch
        {
            AllConnectedTarget => PresetText.RemoveDisplaysAll,
            GroupTarget value => PresetText.RemoveDisplaysGroup(value.GroupId),
            DisplaysTarget value => PresetText.RemoveDisplaysList(value.DisplayIds.Length),
            _ => PresetText.RemoveDisplaysUnknown
        };
    }

    private void RefreshDerivedState()
    {
        // The counter changes on each call, so any value derived from it differs after each
        // refresh.
        refreshCounter++;
        Raise(nameof(IsDirty));
        Raise(nameof(HasChanges));
        Raise(nameof(HasSavedPreset));
        // One more property is raised under a name loaded from the string table.
        Raise(StringTable.LoadString3826());
        UpdateExistingAssignmentsCommand.RaiseCanExecuteChanged();
    }

    private static TAssignment FindLastAssignment<TAssignment>(PrideRen.Core.Models.Preset preset, string displayId)
        where TAssignment : PrideRen.Core.Models.PresetAssignment
    {
        // Assignments are scanned in list order, so the last single-display match for this id
        // wins.
        return preset.Assignments.OfType<TAssignment>().LastOrDefault(assignment => IsDisplaysTargetMatch(assignment, displayId));
    }

    private static bool IsDisplaysTargetMatch(PrideRen.Core.Models.PresetAssignment assignment, string displayId)
    {
        // Group, all-connected and multi-display targets never match, even when they include this
        // display.
        return assignment.Target is DisplaysTarget { DisplayIds.Length: 1 } target &&
            string.Equals(target.DisplayIds[0], displayId, StringComparison.OrdinalIgnoreCase);
    }
}
