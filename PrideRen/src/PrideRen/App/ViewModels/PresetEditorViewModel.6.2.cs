/*
 * Supplies private predicates for the preset editor. They classify a preset assignment by its
 * single display target and that display's editor row, search the model's assignment list by
 * monitor id, and wrap counts and injected name delegates. Monitor ids are compared ignoring case,
 * and single-display targets are resolved to rows through FindAssignment.
 */
using System.ComponentModel;
using PrideRen.App.Mvvm;
using PrideRen.Core;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// True only for a DisplaysTarget with exactly one id that screenIds contains (by the set's own
    /// comparer) and one of the eight listed assignment kinds; a brightness assignment aimed at two
    /// displays returns false.
    /// </summary>
    private static bool IsAssignmentInSet(
        PresetAssignment source,
        ISet<string> screenIds)
    {
        var single = source.Target as DisplaysTarget;
        if (single == null || single.DisplayIds == null || single.DisplayIds.Length != 1 || !screenIds.Contains(single.DisplayIds[0]))
        { return false; }
        return source is InputAssignment or BrightnessAssignment
            or LegacyVcpAssignment or VcpContinuousAssignment or ScaleAssignment
            or ResolutionAssignment or RefreshAssignment or PrimaryDisplayAssignment;
    }
    /// <summary>
    /// The name is read and written through hotkeyGetter and hotkeySetter, keyed by Model.Id.
    /// </summary>
    private string LoadPresetName() { return hotkeyGetter(Model.Id); }
    private void SavePresetName(string label) { hotkeySetter(Model.Id, label); }
    private bool HasCapturedStableIds() { return assignmentNames.Length > 0; }
    private bool CanUseTopology() { return IsTopologyCaptured; }
    private bool HasAssignmentViewModels() { return Assignments.Count > 0; }
    private bool HasModelAssignments() { return Model.Assignments.Count > 0; }
    private bool HasEditorAssignments() { return Assignments.Count > 0; }
    /// <summary>
    /// Forwards the model's changed property name, which may be null, to NotifyDisplayChanged.
    /// </summary>
    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e) { NotifyDisplayChanged(e.PropertyName); }
    /// <summary>
    /// True when an editor row is the current primary and its monitor id matches the choice
    /// ignoring case.
    /// </summary>
    private bool HasPrimaryDisplayChoice(PrimaryDisplayChoice choice)
    {
        return Assignments.Any(a =>
            a.IsCurrentPrimary && a.MonitorId.Equals(choice.MonitorId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true when the target display's row lacks what the assignment needs. Multi-display
    /// targets, unknown displays and unlisted kinds give false.
    /// </summary>
    private bool AllFeaturesSupported(PresetAssignment assignment)
    {
        var single = assignment.Target as DisplaysTarget;
        PresetAssignmentViewModel? target;
        if (single == null || single.DisplayIds == null || single.DisplayIds.Length != 1
            || (target = FindAssignment(single.DisplayIds[0])) == null)
        { return false; }
        {
            switch (assignment)
            {
                case BrightnessAssignment:{
                    // Brightness counts as unsupported when no feature has code 16.
                    return target.Features.All(feature => feature.Code != 16);}
                case LegacyVcpAssignment legacy:{
                    return target.Features.All(feature => feature.Code != legacy.Code);}
                case VcpContinuousAssignment vcpContinuous:{
                    return target.Features.All(feature => feature.Code != vcpContinuous.Code);}
                case ScaleAssignment:{
                    return !target.SupportsDisplayScale;}
                case ResolutionAssignment:{
                    return !target.SupportsResolution;}
                case RefreshAssignment:{
                    return !target.SupportsRefreshRate;}
                default:{
                    return false;}
            }
        }
    }
    /// <summary>
    /// Each of these three scans only assignments of its own type, matching monitor ids ignoring
    /// case.
    /// </summary>
    private bool HasInputAssignment(string monitorId) { return Model.Assignments.OfType<InputAssignment>().Any(item => item.MonitorId.Equals(monitorId, StringComparison.OrdinalIgnoreCase)); }
    private bool HasMonitorPowerAssignment(string monitorId) { return Model.Assignments.OfType<MonitorPowerAssignment>().Any(item => item.MonitorId.Equals(monitorId, StringComparison.OrdinalIgnoreCase)); }
    private bool HasWindowsTopologyAssignment(string monitorId) { return Model.Assignments.OfType<WindowsTopologyAssignment>().Any(item => item.MonitorId.Equals(monitorId, StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// A profile with a known display path whose StableId is absent from assignmentNames, ignoring
    /// case.
    /// </summary>
    private bool IsUncapturedProfile(MonitorProfile profile)
    {
        return !string.IsNullOrWhiteSpace(profile.LastKnownDisplayPath) && !assignmentNames.Contains(
            profile.StableId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Record equality compares both members, so the pair can serve as a dictionary or set key.
    /// </summary>
    private sealed record AssignmentSettingKey(PresetAssignment Assignment, PresetSettingKind Kind);
}
