/*
 * Holds one wizard row's status and status message, and gives the owner commands that report back
 * through the callbacks passed to the constructor. The owner drives later transitions through the
 * internal methods (BeginTest, AwaitConfirmation, MarkConfirmed and so on). Every real Status
 * change re-raises the derived flags and re-checks the three guarded commands. A pending restore
 * is a cancellation source plus an input code: BeginPendingRestore parks them, and
 * TakePendingRestore cancels the source and hands the code back at most once.
 */
using PrideRen.Core.Models;
using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Per-row view-model for the input-switching wizard. Owns one input code plus the
/// per-row state-machine: NotTested → AwaitingTestConfirmation → Testing →
/// AwaitingConfirmation → Confirmed / Rejected.
/// </summary>
public sealed class InputWizardRowViewModel : ObservableObject
{
    /// <summary>
    /// Starting at NotTested makes CanTest true, so RequestTestCommand is enabled as soon as the
    /// row is built.
    /// </summary>
    private InputWizardRowStatus _status = InputWizardRowStatus.NotTested;
    private string? _statusMessage;
    private CancellationTokenSource? _pendingRestoreCts;
    private byte? _pendingRestoreCode;
    private double _pendingRestoreDelaySeconds;

    internal InputWizardRowViewModel(
        InputSource source,
        bool wasAlreadyExplicit,
        Func<InputWizardRowViewModel, Task> test,
        Action<InputWizardRowViewModel> markConfirmed,
        Action<InputWizardRowViewModel> markRejected,
        Action<InputWizardRowViewModel> markUnknown)
    {
        Code = source.Code;
        Name = source.Name;
        WasAlreadyExplicit = wasAlreadyExplicit;
        // Requesting a test only moves the row to AwaitingTestConfirmation. Nothing is switched
        // until ConfirmTestCommand runs.
        RequestTestCommand = new RelayCommand(
            () => Status = InputWizardRowStatus.AwaitingTestConfirmation,
            () => CanTest);
        // Hands the whole row to the owner's test callback, which is expected to move the status
        // on through BeginTest and the methods after it.
        ConfirmTestCommand = new AsyncRelayCommand(
            () => test(this),
            () => Status == InputWizardRowStatus.AwaitingTestConfirmation);
        // Backs out of the confirmation step. Because CancelTest and ConfirmTest share the same
        // guard, exactly these two are enabled together.
        CancelTestCommand = new RelayCommand(
            () =>
            {
                Status = InputWizardRowStatus.NotTested;
                StatusMessage = null;
            },
            () => Status == InputWizardRowStatus.AwaitingTestConfirmation);
        // These three commands have no guard and do not change Status themselves. The owner's
        // callback decides the outcome, e.g. by calling MarkConfirmed or MarkRejected.
        ConfirmYesCommand = new RelayCommand(() => markConfirmed(this));
        ConfirmNoCommand = new RelayCommand(() => markRejected(this));
        ConfirmUnknownCommand = new RelayCommand(() => markUnknown(this));
    }

    /// <summary>The input code.</summary>
    public byte Code { get; }

    /// <summary>Human-readable label (e.g., "HDMI 1").</summary>
    public string Name { get; }

    /// <summary>
    /// Whether the code was already known before the wizard ran.
    /// </summary>
    public bool WasAlreadyExplicit { get; }

    public InputWizardRowStatus Status
    {
        get => _status;
        private set
        {
            // Set returns false for an unchanged value, so repeated assignments raise nothing.
            // Every Is* flag and every command guard reads Status, so all of them are refreshed on
            // a real change.
            if (!Set(ref _status, value)) return;
            Raise(nameof(IsNotTested));
            Raise(nameof(IsAwaitingTestConfirmation));
            Raise(nameof(IsTesting));
            Raise(nameof(IsAwaitingConfirmation));
            Raise(nameof(IsConfirmed));
            Raise(nameof(CanTest));
            Raise(nameof(ShowTestButton));
            RequestTestCommand.RaiseCanExecuteChanged();
            ConfirmTestCommand.RaiseCanExecuteChanged();
            CancelTestCommand.RaiseCanExecuteChanged();
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // HasStatusMessage depends only on this field, so it is raised only when the message
            // actually changes. Both null and "" count as no message.
            if (Set(ref _statusMessage, value))
            {
                Raise(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    public bool IsNotTested => Status == InputWizardRowStatus.NotTested;
    public bool IsAwaitingTestConfirmation => Status == InputWizardRowStatus.AwaitingTestConfirmation;
    public bool IsTesting => Status == InputWizardRowStatus.Testing;
    public bool IsAwaitingConfirmation => Status == InputWizardRowStatus.AwaitingConfirmation;
    public bool IsConfirmed => Status == InputWizardRowStatus.Confirmed;
    /// <summary>
    /// CanTest and ShowTestButton share one condition. Rejected has no Is* flag of its own, so it
    /// shows as all flags false.
    /// </summary>
    public bool CanTest => Status == InputWizardRowStatus.NotTested;
    public bool ShowTestButton => Status == InputWizardRowStatus.NotTested;

    /// <summary>True while a pending restore is parked.</summary>
    public bool HasPendingRestore => _pendingRestoreCts is not null;

    /// <summary>Configured restore delay (seconds).</summary>
    public double PendingRestoreDelaySeconds
    {
        get => _pendingRestoreDelaySeconds;
        private set => _pendingRestoreDelaySeconds = value;
    }

    public RelayCommand RequestTestCommand { get; }
    public AsyncRelayCommand ConfirmTestCommand { get; }
    public RelayCommand CancelTestCommand { get; }
    public RelayCommand ConfirmYesCommand { get; }
    public RelayCommand ConfirmNoCommand { get; }
    public RelayCommand ConfirmUnknownCommand { get; }

    internal void BeginTest()
    {
        Status = InputWizardRowStatus.Testing;
        StatusMessage = null;
    }

    internal void AwaitConfirmation(string message)
    {
        Status = InputWizardRowStatus.AwaitingConfirmation;
        StatusMessage = message;
    }

    internal void ResetToNotTested(string? message)
    {
        Status = InputWizardRowStatus.NotTested;
        StatusMessage = message;
    }

    internal void MarkConfirmed()
    {
        Status = InputWizardRowStatus.Confirmed;
        StatusMessage = null;
    }

    internal void MarkRejected()
    {
        Status = InputWizardRowStatus.Rejected;
        StatusMessage = null;
    }

    internal void ClearTest()
    {
        Status = InputWizardRowStatus.NotTested;
        StatusMessage = null;
    }

    internal void SetStatusMessage(string? message)
    {
        StatusMessage = message;
    }

    /// <summary>The monitor's current input captured before Test.</summary>
    internal byte? InputBeforeTest { get; private set; }

    internal void SetInputBeforeTest(byte? value)
    {
        InputBeforeTest = value;
    }

    /// <summary>
    /// After this call HasPendingRestore reads true. The delay is stored only for display.
    /// </summary>
    internal void BeginPendingRestore(CancellationTokenSource cts, byte code, double delaySeconds)
    {
        _pendingRestoreCts = cts;
        _pendingRestoreCode = code;
        PendingRestoreDelaySeconds = delaySeconds;
        Raise(nameof(HasPendingRestore));
        Raise("PendingRestoreRemainingSeconds");
    }

    /// <summary>
    /// Returns null when nothing is parked. Otherwise it cancels the source, so work holding its
    /// token sees cancellation, then clears both fields. A second call therefore returns null. The
    /// delay value is left as it was.
    /// </summary>
    internal byte? TakePendingRestore()
    {
        if (_pendingRestoreCts is null) return null;
        var code = _pendingRestoreCode;
        _pendingRestoreCts.Cancel();
        _pendingRestoreCts.Dispose();
        _pendingRestoreCts = null;
        _pendingRestoreCode = null;
        Raise(nameof(HasPendingRestore));
        return code;
    }
}
