using PrideRen.App.Mvvm;
using PrideRen.Core.Models;
using Strings = PrideRen.App.Localization.StringCatalog;

namespace PrideRen.App.ViewModels;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Displays whose Windows topology setting was picked from the add list and waits for an on/off
    /// choice; CommitWindowsTopology turns the choice into an assignment.
    /// </summary>
    private readonly HashSet<string> capturedWindowsTopologyDisplayIds = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<PresetTargetEditorViewModel> ConnectedTargets => Targets.Where(target => target.IsConnected).ToArray();

    public IReadOnlyList<PresetTargetEditorViewModel> DisconnectedTargets => Targets.Where(target => !target.IsConnected).ToArray();

    public bool HasNoConnectedTargets => !HasConnectedTargets;

    public bool HasDisconnectedTargets => Targets.Any(target => !target.IsConnected);

    public bool HasNoDisconnectedTargets => !HasDisconnectedTargets;

    public bool HasNoTargets => Targets.Count == 0;

    /// <summary>A display that is not connected but still holds saved settings, which are skipped when the preset applies.</summary>
    public bool HasDisconnectedTargetsNeedingAttention => Targets.Any(target => !target.IsConnected && target.Settings.Count > 0);

    public string PrimaryLabel => Strings.PrimaryDisplay;

    /// <summary>Set while the saved primary display is not among the connected choices.</summary>
    public string PrimaryChoiceNote => primaryDisplayId is not null && selectedPrimaryChoice?.MonitorId is null
        ? Resources.UiStrings.PrimaryDisplayUnavailable
        : string.Empty;

    public string WindowPlacementSummary => AppLocalization.Localizer.Format(Strings.PhraseWindowPlacementSummaryFormat, WindowPlacements.Count);

    /// <summary>The placed applications by name.</summary>
    public string WindowPlacementSettingsDescription => string.Join(Strings.BulletSeparator, WindowPlacements.Select(placement => placement.ApplicationName));

    /// <summary>Without a process provider, open windows can't be captured or old identities repaired.</summary>
    public string WindowManagementAvailabilityMessage => WindowApplicationProcessProvider is null
        ? Strings.WindowManagementUnavailable
        : string.Empty;

    /// <summary>The feature code and value a brightness or VCP assignment stores; any other kind gives code 0.</summary>
    private static KeyValuePair<byte, uint> FeatureValue(PresetAssignment assignment) => assignment switch
    {
        BrightnessAssignment brightness => new(0x10, brightness.Percentage),
        VcpContinuousAssignment continuous => new(continuous.Code, continuous.Percentage),
        LegacyVcpAssignment legacy => new(legacy.Code, legacy.Value),
        _ => default,
    };

    /// <summary>
    /// Keeps a monitor's assignments of one kind in step with an editor value. Without support the
    /// stored ones stay as they are; a null value removes them; otherwise the last one takes the
    /// value, the others are dropped, and one is added when there is none.
    /// </summary>
    private static void SetHardwareAssignment<TAssignment, TValue>(
        List<PresetAssignment> assignments,
        string monitorId,
        bool isSupported,
        TValue? value,
        Func<TAssignment, bool> matches,
        Func<TValue, TAssignment> create,
        Action<TAssignment, TValue> update)
        where TAssignment : PresetAssignment
        where TValue : struct
    {
        if (!isSupported) return;
        var current = assignments.OfType<TAssignment>()
            .Where(assignment => MatchesDisplayId(assignment, monitorId) && matches(assignment))
            .ToList();
        if (value is not { } next)
        {
            foreach (var old in current) assignments.Remove(old);
            return;
        }

        var canonical = current.LastOrDefault();
        foreach (var old in current.Where(old => !ReferenceEquals(old, canonical))) assignments.Remove(old);
        if (canonical is null) assignments.Add(create(next));
        else update(canonical, next);
    }

    /// <summary>Updates the monitor's last assignment of this kind, or adds one aimed at the monitor.</summary>
    private void UpsertConnectorAssignment<TAssignment>(string monitorId, Func<TAssignment> create, Action<TAssignment> update)
        where TAssignment : PresetAssignment
    {
        if (FindLastAssignment<TAssignment>(Model, monitorId) is { } existing)
        {
            update(existing);
            return;
        }

        var created = create();
        created.Target = CreateDisplaysTarget(monitorId);
        Model.Assignments.Add(created);
    }
}
