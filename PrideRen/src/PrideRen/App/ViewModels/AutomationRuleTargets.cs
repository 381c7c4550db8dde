/*
 * Holds the targets an automation rule can use. ScheduleTargetOption describes one schedule
 * target. The idle-rule classes hold monitors and, for each monitor, its selectable inputs. All of
 * them share a notifySelectionChanged callback supplied by the owner, which user toggles of a
 * monitor's IsEnabled or an input's IsSelected invoke only on a real change. Apply reconciles a
 * monitor's input list in place against fresh data, and its raiseSelectionChanged flag decides
 * whether the incoming selection state is written at all.
 */
namespace PrideRen.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PrideRen.App.Mvvm;

public sealed record ScheduleTargetOption(
    string? MonitorId,
    string Name,
    bool IsAvailable,
    string UnavailableReason)
{
    /// <summary>
    /// A null MonitorId marks the global target rather than a specific monitor.
    /// </summary>
    public bool IsGlobal => MonitorId is null;
    public string AccessibleStatus => IsAvailable ? string.Empty : global::App.Desktop.Localizer.Text(PrideRen.Core.Resources.Strings.AutomationStatusOffline);
}

public sealed class AutomationIdleInputViewModel : ObservableObject
{
    private bool isSelected;
    private string name;
    private readonly Action notifySelectionChanged;

    public byte Code { get; }

    public string Name
    {
        get => name;
        private set => Set(ref name, value, nameof(Name));
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (Set(ref isSelected, value))
                notifySelectionChanged();
        }
    }

    internal AutomationIdleInputViewModel(byte code, string name, bool isSelected, Action notifySelectionChanged)
    {
        Code = code;
        this.name = name;
        this.isSelected = isSelected;
        this.notifySelectionChanged = notifySelectionChanged;
    }

    /// <summary>
    /// Only when raiseSelectionChanged is false is the incoming selection written. It is written
    /// straight into the field through Set, which notifies bindings but skips
    /// notifySelectionChanged. When the flag is true, the current selection is kept.
    /// </summary>
    internal void Update(string name, bool isSelected, bool raiseSelectionChanged)
    {
        Name = name;
        if (!raiseSelectionChanged)
            Set(ref this.isSelected, isSelected, nameof(IsSelected));
    }
}

public sealed class AutomationIdleTargetViewModel : ObservableObject
{
    private bool isEnabled;
    private string displayName;
    private string status;
    private readonly Action notifySelectionChanged;
    private readonly ObservableCollection<AutomationIdleInputViewModel> inputs = new();

    public string MonitorId { get; }

    public string DisplayName
    {
        get => displayName;
        private set => Set(ref displayName, value, nameof(DisplayName));
    }

    public string Status
    {
        get => status;
        private set
        {
            if (Set(ref status, value))
                Raise(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
    public ObservableCollection<AutomationIdleInputViewModel> Inputs => inputs;

    public bool IsEnabled
    {
        get => isEnabled;
        set
        {
            if (Set(ref isEnabled, value))
                notifySelectionChanged();
        }
    }

    internal AutomationIdleTargetViewModel(string monitorId, string displayName, bool isEnabled, string status, Action notifySelectionChanged)
    {
        MonitorId = monitorId;
        this.displayName = displayName;
        this.isEnabled = isEnabled;
        this.status = status;
        this.notifySelectionChanged = notifySelectionChanged;
    }

    /// <summary>
    /// Existing input instances are reused and moved rather than recreated, so the collection
    /// raises individual remove, insert and move changes.
    /// </summary>
    internal void Apply(string displayName, string status, bool isEnabled, IEnumerable<(byte Code, string Name, bool IsSelected)> inputs, bool raiseSelectionChanged)
    {
        DisplayName = displayName;
        Status = status;
        var desiredInputs = inputs.ToArray();
        var desiredCodes = desiredInputs.Select(static input => input.Code).ToHashSet();

        // Walking backwards keeps the remaining indexes valid while items are removed.
        for (var i = Inputs.Count - 1; i >= 0; i--)
        {
            if (!desiredCodes.Contains(Inputs[i].Code))
                Inputs.RemoveAt(i);
        }

        // After each pass of this loop, positions 0 through desiredIndex match the desired order.
        // For example, [A,B,C] with desired [C,A] becomes [A,C] after removal, then [C,A] once C
        // is moved to index 0.
        for (var desiredIndex = 0; desiredIndex < desiredInputs.Length; desiredIndex++)
        {
            var desired = desiredInputs[desiredIndex];
            var input = Inputs.FirstOrDefault(candidate => candidate.Code == desired.Code);
            if (input is null)
            {
                // New inputs get this monitor's callback, so toggling any input notifies the same
                // owner as toggling IsEnabled.
                input = new AutomationIdleInputViewModel(desired.Code, desired.Name, desired.IsSelected, notifySelectionChanged);
                Inputs.Insert(desiredIndex, input);
                continue;
            }

            input.Update(desired.Name, desired.IsSelected, raiseSelectionChanged);
            var currentIndex = Inputs.IndexOf(input);
            if (currentIndex != desiredIndex)
                Inputs.Move(currentIndex, desiredIndex);
        }

        // As with inputs, the enabled state is written without calling notifySelectionChanged, and
        // only when raiseSelectionChanged is false.
        if (!raiseSelectionChanged)
            Set(ref this.isEnabled, isEnabled, nameof(IsEnabled));
    }
}
