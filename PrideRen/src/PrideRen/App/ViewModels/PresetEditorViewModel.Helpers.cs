/*
 * Provides the preset editor's helper logic: it checks whether a setting kind is supported for a
 * display, builds localized labels and value summaries for preset assignments and their targets,
 * and matches assignments to displays. Static helpers work only on the core assignment and target
 * models. Instance helpers read the editor's assignment view models (Assignments) or the
 * underlying preset (Model). RaiseAllChanged is the common path after an edit: it bumps
 * changeCount, raises property notifications, refreshes the update command and then invokes the
 * modelChanged callback.
 */
using System.ComponentModel;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using Localizer = App.Desktop.Localizer;
using VcpCodeLookup = App.Desktop.VcpCodeLookup;
using UiStrings = Resources.UiStrings;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
	/// <summary>
	/// Input is supported only when the assignment really is an InputAssignment and the target
	/// lists a choice with that input code. A null target makes the `?.` comparison null, which `==
	/// true` turns into false. Brightness and continuous monitor settings need only a non-null
	/// feature. Six kinds are always supported, and any other kind is not.
	/// </summary>
	private static bool IsSettingSupported(PresetSettingKind kind, PresetAssignmentViewModel target, PresetFeatureViewModel feature, PresetAssignment assignment)
	{
		return kind switch
		{
			PresetSettingKind.Input => assignment is Core.Models.InputAssignment input && target?.Choices.Any((InputChoice choice) => choice.Code == input.Input) == true,
			PresetSettingKind.Brightness or PresetSettingKind.MonitorContinuous => feature != null,
			PresetSettingKind.Scale => target?.SupportsDisplayScale == true,
			PresetSettingKind.Resolution => target?.SupportsResolution == true,
			PresetSettingKind.Refresh => target?.SupportsRefreshRate == true,
			PresetSettingKind.PrimaryDisplay or PresetSettingKind.Hdr or PresetSettingKind.Saturation or PresetSettingKind.SoftwareGamma or PresetSettingKind.MonitorPower or PresetSettingKind.WindowsTopology => true,
			_ => false,
		};
	}

	/// <summary>
	/// VCP-based assignments take their label from the code lookup, with the feature name as
	/// fallback, while every other known kind maps to one fixed localized string; unknown kinds get
	/// a generic label.
	/// </summary>
	private static string GetAssignmentName(PresetAssignment assignment, PresetFeatureViewModel feature)
	{
		return assignment switch
		{
			Core.Models.InputAssignment => Localizer.Get(UiStrings.fz()),
			Core.Models.BrightnessAssignment => Localizer.Get(UiStrings.bH()),
			Core.Models.LegacyVcpAssignment vcp => GetVcpFeatureName(vcp.Code, feature?.Name),
			Core.Models.VcpContinuousAssignment continuous => GetVcpFeatureName(continuous.Code, feature?.Name),
			Core.Models.VcpDiscreteAssignment discrete => GetVcpFeatureName(discrete.Code, feature?.Name),
			Core.Models.ScaleAssignment => Localizer.Get(UiStrings.aQ()),
			Core.Models.ResolutionAssignment => Localizer.Get(UiStrings.aP()),
			Core.Models.RefreshAssignment => Localizer.Get(UiStrings.ap()),
			Core.Models.PrimaryDisplayAssignment => Localizer.Get(UiStrings.aq()),
			Core.Models.HdrAssignment => Localizer.Get(UiStrings.GI()),
			Core.Models.SaturationAssignment => Localizer.Get(UiStrings.GJ()),
			Core.Models.GammaAssignment => Localizer.Get(UiStrings.GK()),
			Core.Models.MonitorPowerAssignment => Localizer.Get(UiStrings.aR()),
			Core.Models.WindowsTopologyAssignment => Localizer.Get(UiStrings.Gl()),
			_ => Localizer.Get(UiStrings.bM()),
		};
	}

	private static string GetVcpFeatureName(byte code, string fallback)
	{
		return VcpCodeLookup.GetCodeLabel(code, fallback);
	}

	/// <summary>
	/// The feature is passed as null here, so VCP labels come from the code lookup with a null
	/// fallback. PrimaryDisplayAssignment has no value arm and falls to string.Empty, so it is
	/// described by its name alone.
	/// </summary>
	private static string DescribeAssignment(PresetAssignment assignment)
	{
		string text = GetAssignmentName(assignment, (PresetFeatureViewModel)null);
		// For example, a BrightnessAssignment with Percentage 40 gives "40" followed by the suffix
		// string. Resolutions join width and height with a separator string, and refresh and gamma
		// use format strings.
		string value = assignment switch
		{
			Core.Models.InputAssignment input => Localizer.Get(UiStrings.GV(), new object[] { input.Input }),
			Core.Models.BrightnessAssignment brightness => $"{brightness.Percentage}{UiStrings.aMd()}",
			Core.Models.LegacyVcpAssignment vcp => $"{vcp.Value}{UiStrings.aMd()}",
			Core.Models.VcpContinuousAssignment continuous => $"{continuous.Percentage}{UiStrings.aMd()}",
			Core.Models.VcpDiscreteAssignment discrete => discrete.Value.ToString(),
			Core.Models.ScaleAssignment scale => $"{scale.Percentage}{UiStrings.aMd()}",
			Core.Models.ResolutionAssignment resolution => $"{resolution.Resolution.Width}{UiStrings.BK()}{resolution.Resolution.Height}",
			Core.Models.RefreshAssignment refresh => refresh.Hertz.ToString(UiStrings.BJ()) + UiStrings.Bj(),
			Core.Models.HdrAssignment hdr => Localizer.Get(hdr.Enabled ? UiStrings.Gm() : UiStrings.Gn()),
			Core.Models.SaturationAssignment saturation => $"{saturation.Percentage}{UiStrings.aMd()}",
			Core.Models.GammaAssignment gamma => gamma.Factor.ToString(UiStrings.asd()),
			Core.Models.MonitorPowerAssignment power => Localizer.Get(power.PowerOn ? UiStrings.GP() : UiStrings.GQ()),
			Core.Models.WindowsTopologyAssignment topology => Localizer.Get(topology.Enabled ? UiStrings.GR() : UiStrings.Gr()),
			_ => string.Empty,
		};

		// The separator is added only when there is a value, so name-only descriptions carry no
		// trailing separator.
		if (!string.IsNullOrEmpty(value))
		{
			return text + UiStrings.aMD() + value;
		}

		return text;
	}

	/// <summary>
	/// Builds an unlocalized description: a per-target-type prefix plus the ids joined with '|'.
	/// For example, DisplayIds ["A","B"] give prefix + "A|B". A null or other target matches the
	/// discard arm.
	/// </summary>
	private static string GetTargetDescription(PresetAssignment assignment)
	{
		return assignment.Target switch
		{
			Core.Models.AllConnectedTarget connected => UiStrings.aUk() + string.Join('|', connected.Except),
			Core.Models.GroupTarget group => UiStrings.aUL() + group.GroupId,
			Core.Models.DisplaysTarget displays => UiStrings.aUl() + string.Join('|', displays.DisplayIds),
			_ => UiStrings.aUM(),
		};
	}

	private static string GetTargetName(DisplayTarget target)
	{
		// For a display list, only the number of ids is shown, not the ids themselves.
		return target switch
		{
			Core.Models.AllConnectedTarget => Localizer.Get(UiStrings.fw()),
			Core.Models.GroupTarget group => Localizer.Get(UiStrings.fx(), new object[] { group.GroupId }),
			Core.Models.DisplaysTarget displays => Localizer.Get(UiStrings.fy(), new object[] { displays.DisplayIds.Length }),
			_ => Localizer.Get(UiStrings.fC()),
		};
	}

	/// <summary>
	/// The value is read and written through injected delegates keyed by the preset's Id, not
	/// stored on the view model.
	/// </summary>
	private string LoadName()
	{
		return hotkeyGestureGetter(Model.Id);
	}

	private void SaveName(string value)
	{
		hotkeyGestureSetter(Model.Id, value);
	}

	private void RaiseAllChanged()
	{
		// The counter is incremented before any notification, so handlers already see the new
		// count.
		changeCount++;
		Raise(UiStrings.aUm());
		Raise(UiStrings.aUI());
		Raise(UiStrings.aUi());
		Raise(UiStrings.aUe());
		Raise(UiStrings.aUN());
		Raise(UiStrings.aUn());
		// The command re-evaluates its CanExecute only after the properties are raised, and the
		// external modelChanged callback runs last, once all bindings have been notified.
		UpdateExistingAssignmentsCommand.RaiseCanExecuteChanged();
		modelChanged?.Invoke();
	}

	private static TAssignment? FindLastAssignment<TAssignment>(Preset preset, string monitorId) where TAssignment : PresetAssignment
	{
		// When the preset holds several assignments of the same type for one monitor, the last one
		// wins. Null is returned if none match.
		return System.Linq.Enumerable.LastOrDefault(System.Linq.Enumerable.OfType<TAssignment>(preset.Assignments), assignment => MatchesDisplayId(assignment, monitorId));
	}

	private static bool MatchesDisplayId(PresetAssignment assignment, string displayId)
	{
		// Only targets naming exactly one display can match. Group, all-connected and
		// multi-display targets never do. The comparison ignores case.
		return (assignment.Target is Core.Models.DisplaysTarget { DisplayIds.Length: 1 } displays) && string.Equals(displays.DisplayIds[0], displayId, StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsInDisplaySet(PresetAssignment assignment, ISet<string> displayIds)
	{
		// Unlike MatchesDisplayId, membership below uses whatever comparer the given set was built
		// with.
		if (assignment.Target is not Core.Models.DisplaysTarget { DisplayIds.Length: 1 } displays)
		{
			return false;
		}

		if (!displayIds.Contains(displays.DisplayIds[0]))
		{
			return false;
		}

		// Only these eight kinds count. HDR, saturation, gamma, discrete VCP, monitor power and
		// topology assignments are excluded even for a matching display.
		return assignment is Core.Models.InputAssignment || assignment is Core.Models.BrightnessAssignment || assignment is Core.Models.LegacyVcpAssignment || assignment is Core.Models.VcpContinuousAssignment || assignment is Core.Models.ScaleAssignment || assignment is Core.Models.ResolutionAssignment || assignment is Core.Models.RefreshAssignment || assignment is Core.Models.PrimaryDisplayAssignment;
	}

	private void OnAssignmentPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		NotifyChanged(e.PropertyName);
	}

	private bool HasViewAssignments()
	{
		return Assignments.Count > 0;
	}

	private bool HasModelAssignments()
	{
		return Model.Assignments.Count > 0;
	}

	private void ToggleHiddenOnHome()
	{
		IsHiddenOnHome = !IsHiddenOnHome;
	}

	private bool HasPrimaryDisplayChoice(PrimaryDisplayChoice choice)
	{
		// True when any assignment view model is the current primary and belongs to the choice's
		// monitor, compared without regard to case.
		return Assignments.Any((PresetAssignmentViewModel assignment) => assignment.IsCurrentPrimary && string.Equals(assignment.MonitorId, choice.MonitorId, StringComparison.OrdinalIgnoreCase));
	}

	private bool IsAssignmentApplicable(PresetAssignment assignment)
	{
		// Only single-display targets are considered, and the display must have a view model in
		// the editor.
		if (assignment.Target is not Core.Models.DisplaysTarget { DisplayIds.Length: 1 } displays)
		{
			return false;
		}

		PresetAssignmentViewModel targetViewModel = FindAssignmentByMonitor(displays.DisplayIds[0]);
		if (targetViewModel == null)
		{
			return false;
		}

		// Each arm returns true when the display's view model lacks the matching capability. For
		// example, a BrightnessAssignment yields true only if no feature is a brightness feature,
		// and a VcpContinuousAssignment only if no feature has its code. Other assignment kinds
		// yield false.
		return assignment switch
		{
			Core.Models.BrightnessAssignment => System.Linq.Enumerable.All(targetViewModel.Features, feature => !feature.IsBrightness),
			Core.Models.LegacyVcpAssignment vcp => System.Linq.Enumerable.All(targetViewModel.Features, feature => feature.Code != vcp.Code),
			Core.Models.VcpContinuousAssignment continuous => System.Linq.Enumerable.All(targetViewModel.Features, feature => feature.Code != continuous.Code),
			Core.Models.ScaleAssignment => !targetViewModel.SupportsDisplayScale,
			Core.Models.ResolutionAssignment => !targetViewModel.SupportsResolution,
			Core.Models.RefreshAssignment => !targetViewModel.SupportsRefreshRate,
			_ => false,
		};
	}

	private bool HasInputAssignmentFor(string monitorId)
	{
		return Model.Assignments.OfType<Core.Models.InputAssignment>().Any((Core.Models.InputAssignment assignment) => MatchesDisplayId(assignment, monitorId));
	}

	private bool HasMonitorPowerAssignmentFor(string monitorId)
	{
		return Model.Assignments.OfType<Core.Models.MonitorPowerAssignment>().Any((Core.Models.MonitorPowerAssignment assignment) => MatchesDisplayId(assignment, monitorId));
	}

	private bool HasWindowsTopologyAssignmentFor(string monitorId)
	{
		return Model.Assignments.OfType<Core.Models.WindowsTopologyAssignment>().Any((Core.Models.WindowsTopologyAssignment assignment) => MatchesDisplayId(assignment, monitorId));
	}

	private bool IsUnassignedProfile(MonitorProfile profile)
	{
		// A profile counts only if it has a non-blank last known display path and its stable id is
		// not in ignoredStableIds, compared without regard to case. A blank path always yields
		// false.
		if (!string.IsNullOrWhiteSpace(profile.LastKnownDisplayPath))
		{
			return !System.MemoryExtensions.Contains((ReadOnlySpan<string>)ignoredStableIds, profile.StableId, StringComparer.OrdinalIgnoreCase);
		}

		return false;
	}

	/// <summary>
	/// As a record, two keys are equal when both the assignment and the kind are equal, so it can
	/// be used to deduplicate an assignment and setting-kind pair.
	/// </summary>
	private sealed record AssignmentSettingKey(PresetAssignment Assignment, PresetSettingKind Kind);
}
