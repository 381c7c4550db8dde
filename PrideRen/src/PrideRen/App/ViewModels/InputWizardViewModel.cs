/*
 * Runs a two-step wizard that finds out which input sources a monitor really accepts. The first
 * step lets the user test each candidate row live; the second is a recap of the confirmed inputs.
 * The constructor builds rows from the resolver's candidates, and offers as addable rows only
 * those standard suggestions that are neither already in the table nor rejected under the same
 * name. Rows call back into this class through the four delegates they receive. Testing switches
 * the monitor and remembers the previous input. Confirming, omitting or marking a row as not
 * working takes its pending restore and switches back to that input without being awaited.
 */
using System.Collections.ObjectModel;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

public sealed class InputWizardViewModel : ObservableObject
{
    // Récupération : durée par défaut à l'issue de laquelle l'entrée d'origine sera restaurée.
    // Suffisante pour observer si le moniteur a bien basculé, sans manipuler physiquement ses touches.
    internal static readonly TimeSpan DefaultAutoRestoreDelay = TimeSpan.FromSeconds(8);

    private readonly MonitorEditorViewModel editor;
    private readonly MonitorItemViewModel? liveMonitor;
    private readonly IMonitorControlService control;
    private readonly Action<string> status;
    private readonly Func<bool> ensureWizardVisibleAwayFromTestedScreen;
    private bool isRecapStep;

    public InputWizardViewModel(
        MonitorEditorViewModel editor,
        MonitorItemViewModel? liveMonitor,
        IMonitorControlService control,
        Action<string> status,
        TimeSpan? autoRestoreDelay = null,
        Func<bool>? ensureWizardVisibleAwayFromTestedScreen = null)
    {
        this.editor = editor;
        this.liveMonitor = liveMonitor;
        this.control = control;
        this.status = status;
        // A null delay falls back to DefaultAutoRestoreDelay, eight seconds.
        AutoRestoreDelay = autoRestoreDelay ?? DefaultAutoRestoreDelay;
        // With no callback, the wizard is treated as never moved, so TestInputAsync may still
        // schedule an auto-restore.
        this.ensureWizardVisibleAwayFromTestedScreen = ensureWizardVisibleAwayFromTestedScreen ?? (() => false);

        var universal = MonitorInputSourceResolver.BuildWizardCandidates(editor.Snapshot, editor.Profile);
        // Kept so that standard suggestions which already have a row are not offered again as
        // additions.
        var codesInTable = universal.Select(c => c.Code).ToHashSet();

        foreach (var source in universal)
        {
            // A row starts as already confirmed when the editor already holds an input with the
            // same code.
            var alreadyConfirmed = editor.Inputs.Any(input => input.Code == source.Code);
            Rows.Add(new InputWizardRowViewModel(
                source,
                alreadyConfirmed,
                TestInputAsync,
                ConfirmInput,
                OmitInput,
                MarkDidNotWork));
        }

        var rejected = editor.Profile.RejectedInputSuggestions;
        foreach (var suggestion in CapabilitiesParser.CreateStandardSuggestions())
        {
            // A rejection hides a suggestion only if both code and name match, so the same code
            // rejected under another name is still offered.
            if (codesInTable.Contains(suggestion.Code)
                || rejected.Any(r => r.Code == suggestion.Code && r.SuggestedName == suggestion.Name))
            {
                continue;
            }

            AvailableAdditions.Add(new InputWizardAddableViewModel(suggestion, AddStandardSuggestion));
        }

        GoToRecapCommand = new RelayCommand(GoToRecap);
        BackToVerifyCommand = new RelayCommand(BackToVerify);
        FinishCommand = new RelayCommand(Finish);
    }

    internal TimeSpan AutoRestoreDelay { get; }

    public string DisplayName => editor.DisplayName;

    public ObservableCollection<InputWizardRowViewModel> Rows { get; } = new();

    public ObservableCollection<InputWizardAddableViewModel> AvailableAdditions { get; } = new();

    public bool HasAvailableAdditions => AvailableAdditions.Count > 0;

    public bool IsRecapStep
    {
        get => isRecapStep;
        private set
        {
            if (Set(ref isRecapStep, value))
            {
                Raise(nameof(IsVerifyStep));
            }
        }
    }

    public bool IsVerifyStep => !IsRecapStep;

    public string ConfirmedSummary => string.Join(", ", Rows.Where(row => row.IsConfirmed).Select(row => row.Name));

    public bool HasConfirmedInputs => Rows.Any(row => row.IsConfirmed);

    public bool HasNoConfirmedInputs => !HasConfirmedInputs;

    public bool HasPendingRestores => Rows.Any(row => row.HasPendingRestore);

    public RelayCommand GoToRecapCommand { get; }

    public RelayCommand BackToVerifyCommand { get; }

    public RelayCommand FinishCommand { get; }

    public event EventHandler? RequestClose;

    private void GoToRecap() => IsRecapStep = true;

    private void BackToVerify() => IsRecapStep = false;

    private void Finish() => RequestClose?.Invoke(this, EventArgs.Empty);

    private void AddStandardSuggestion(InputSource source)
    {
        // A code that already has a row is ignored, so adding it twice cannot create duplicate
        // rows.
        if (Rows.Any(row => row.Code == source.Code))
        {
            return;
        }

        Rows.Add(new InputWizardRowViewModel(
            source,
            false,
            TestInputAsync,
            ConfirmInput,
            OmitInput,
            MarkDidNotWork));

        var addable = AvailableAdditions.FirstOrDefault(a => a.Code == source.Code);
        if (addable is not null)
        {
            AvailableAdditions.Remove(addable);
        }

        // HasAvailableAdditions is computed, so its change has to be raised by hand after the
        // collection changes.
        Raise(nameof(HasAvailableAdditions));
    }

    private async Task TestInputAsync(InputWizardRowViewModel row)
    {
        // Mémorise la source active AVANT l'envoi de la commande vers le moniteur.
        var previousInput = liveMonitor?.Snapshot.CurrentInput;
        // This must run before the switch, because a true result means the wizard probably moved
        // and disables the auto-restore below.
        var wizardLikelyMoved = ensureWizardVisibleAwayFromTestedScreen();

        row.BeginTest();
        status($"{DisplayName} : test de {row.Name}...");
        var result = await control.SetInputAsync(editor.Id, row.Code);
        if (result.Status == MonitorOperationStatus.Success)
        {
            liveMonitor?.OnInputChanged(row.Code);
            // Only a previous input that differs from the tested code is stored. For example, with
            // 15 active, testing 17 stores 15, while testing 15 stores null and later actions will
            // not switch back.
            row.SetInputBeforeTest(previousInput is { } before && before != row.Code ? before : null);
            row.AwaitConfirmation(result.Message);

            // No auto-restore when the current input is unknown, when the tested code was already
            // active, or when the wizard moved.
            if (!wizardLikelyMoved && previousInput is { } previous && previous != row.Code)
            {
                ScheduleAutoRestore(row, previous);
            }
        }
        else
        {
            // On failure the row goes back to not tested and no restore is scheduled.
            row.ResetToNotTested(result.Message);
        }

        status(result.Message);
    }

    private void ScheduleAutoRestore(InputWizardRowViewModel row, byte previousInput)
    {
        // Abandon délibéré du CancellationTokenSource (pas de using).
        var cancellation = new CancellationTokenSource();
        // The row holds the token source, which is the only handle that can stop the delayed
        // restore.
        row.BeginPendingRestore(cancellation, previousInput, AutoRestoreDelay.TotalSeconds);
        // Not awaited, so the test finishes at once while the delay runs in the background.
        _ = RestoreAfterDelayAsync(row, previousInput, cancellation);
    }

    private async Task RestoreAfterDelayAsync(InputWizardRowViewModel row, byte previousInput, CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(AutoRestoreDelay, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay means the user acted on the row first, so nothing is restored.
            return;
        }

        // The pending state and the test are cleared before switching back, so the row reads as
        // not tested.
        row.TakePendingRestore();
        row.ClearTest();
        await SilentlyRestorePreviousInputAsync(row, previousInput, Localizer.Translate("app_input_didnt_work_restore_fmt"));
    }

    private async Task SilentlyRestorePreviousInputAsync(InputWizardRowViewModel row, byte previousInput, string statusMessage)
    {
        // The status shows the message before the switch, and the service's result replaces it
        // afterwards.
        status($"{DisplayName}, {statusMessage}");
        var result = await control.SetInputAsync(editor.Id, previousInput);
        if (result.Status == MonitorOperationStatus.Success)
        {
            // The live monitor model changes only when the switch succeeded.
            liveMonitor?.OnInputChanged(previousInput);
            row.SetStatusMessage(Localizer.Translate("app_input_restored"));
        }
        else
        {
            row.SetStatusMessage(Localizer.TranslateFormat("app_input_restore_failed_fmt", new object[] { result.Message }));
        }

        status(result.Message);
    }

    internal async Task RestoreAllPendingAsync()
    {
        // The filter is copied first because TakePendingRestore changes HasPendingRestore while
        // the loop runs; the restores then run one after another.
        foreach (var row in Rows.Where(row => row.HasPendingRestore).ToArray())
        {
            var pendingInput = row.TakePendingRestore();
            row.ClearTest();

            // A row whose pending restore yields no input is only cleared.
            if (pendingInput is { } previous)
            {
                await SilentlyRestorePreviousInputAsync(row, previous, Localizer.Translate("app_input_restore_all"));
            }
        }
    }

    private void ConfirmInput(InputWizardRowViewModel row)
    {
        // The pending restore is taken first; the switch back below relies on InputBeforeTest
        // instead.
        row.TakePendingRestore();
        editor.UpsertInput(row.Code, row.Name);
        row.MarkConfirmed();
        // These summaries are computed from Rows, so each one must be raised after MarkConfirmed.
        Raise(nameof(ConfirmedSummary));
        Raise(nameof(HasConfirmedInputs));
        Raise(nameof(HasNoConfirmedInputs));

        if (row.InputBeforeTest is { } previous)
        {
            // Switches back only if the test actually changed the input.
            _ = SilentlyRestorePreviousInputAsync(row, previous, Localizer.Translate("app_input_confirmed_row_fmt"));
        }
    }

    private void OmitInput(InputWizardRowViewModel row)
    {
        row.TakePendingRestore();
        // Read before the row is cleared or removed from the table.
        var previousInput = row.InputBeforeTest;
        // Rows flagged WasAlreadyExplicit are only reset. Any other row is recorded through
        // ApplyInputSuggestion with false, marked rejected and dropped from the table.
        if (row.WasAlreadyExplicit)
        {
            row.ClearTest();
        }
        else
        {
            editor.ApplyInputSuggestion(row.Code, row.Name, false);
            row.MarkRejected();
            Rows.Remove(row);
        }

        if (previousInput is { } previous)
        {
            _ = SilentlyRestorePreviousInputAsync(row, previous, Localizer.Translate("app_input_omitted_restore_fmt"));
        }
    }

    private void MarkDidNotWork(InputWizardRowViewModel row)
    {
        row.TakePendingRestore();
        var previousInput = row.InputBeforeTest;
        // Unlike OmitInput, nothing is recorded in the editor; the row simply returns to not
        // tested.
        row.ClearTest();

        if (previousInput is { } previous)
        {
            _ = SilentlyRestorePreviousInputAsync(row, previous, Localizer.Translate("app_input_didnt_work_restore_fmt"));
        }
    }
}
