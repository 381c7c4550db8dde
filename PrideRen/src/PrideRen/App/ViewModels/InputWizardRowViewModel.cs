using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>
/// A row the user is being asked about in the input discovery wizard.
/// A row that is not yet tested offers a "Test" button. Pressing it asks
/// for confirmation first, then runs the test. The row then waits for the
/// user's answer. A restore back to the previous input can be pending per
/// row, with its own countdown.
/// </summary>
public sealed class InputWizardRowViewModel : ObservableObject
{
    public byte Code { get; }
    public string Name { get; }
    public bool WasAlreadyExplicit { get; }

    private InputWizardRowStatus status;
    private string? statusMessage;
    /// <summary>
    /// Non-null exactly while a restore is pending. HasPendingRestore reads this field.
    /// </summary>
    private CancellationTokenSource? restoreCts;
    private byte? restoreTargetCode;
    // The input the monitor was on before this row's test switched it away.
    private byte? inputBeforeTest;
    private int pendingRestoreRemainingSeconds;
    private double pendingRestoreDelaySeconds;

    /// <summary>
    /// Only ConfirmTestCommand runs the test. The Yes, No and Unknown commands have no can-execute
    /// check, so their callbacks can fire in any Status.
    /// </summary>
    internal InputWizardRowViewModel(
        InputSource source,
        bool wasAlreadyExplicit,
        Func<InputWizardRowViewModel, Task> test,
        Action<InputWizardRowViewModel> confirmAvailable,
        Action<InputWizardRowViewModel> rejected,
        Action<InputWizardRowViewModel> confirmed)
    {
        this.Code = source.Code;
        this.Name = source.Name;
        this.WasAlreadyExplicit = wasAlreadyExplicit;

        // The test runs in two steps. A NotTested row moves to AwaitingTestConfirmation, and only
        // from there can the test be confirmed or cancelled.
        this.RequestTestCommand = new RelayCommand(
            () => this.Status = InputWizardRowStatus.AwaitingTestConfirmation,
            () => this.CanTest);
        this.ConfirmTestCommand = new AsyncRelayCommand(() => test(this), 
            () => this.Status == InputWizardRowStatus.AwaitingTestConfirmation);
        this.CancelTestCommand = new RelayCommand(this.ClearTest, 
            () => this.Status == InputWizardRowStatus.AwaitingTestConfirmation);
        this.ConfirmYesCommand = new RelayCommand(() => confirmAvailable(this));
        this.ConfirmNoCommand = new RelayCommand(() => rejected(this));
        this.ConfirmUnknownCommand = new RelayCommand(() => confirmed(this));
    }

    // All read-only properties derived from Status are raised here when
    // Status changes.
    public InputWizardRowStatus Status
    {
        get => this.status;
        private set
        {
            // Set returns false for an unchanged value, so no change notifications go out.
            if (!Set(ref this.status, value))
            {
                return;
            }

            // Any new property derived from Status must be raised here, or bound views keep its
            // old value.
            this.Raise(nameof(this.CanTest));
            this.Raise(nameof(this.ShowTestButton));
            this.Raise(nameof(this.IsNotTested));
            this.Raise(nameof(this.IsAwaitingTestConfirmation));
            this.Raise(nameof(this.IsTesting));
            this.Raise(nameof(this.IsAwaitingConfirmation));
            this.Raise(nameof(this.IsConfirmed));

            // The commands' can-execute state depends on Status.
            this.RequestTestCommand.RaiseCanExecuteChanged();
            this.ConfirmTestCommand.RaiseCanExecuteChanged();
            this.CancelTestCommand.RaiseCanExecuteChanged();
        }
    }

    public string? StatusMessage
    {
        get => this.statusMessage;
        private set
        {
            if (Set(ref this.statusMessage, value))
            {
                // Both null and an empty string count as no message.
                this.Raise(nameof(this.HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrEmpty(this.StatusMessage);

    public bool IsNotTested => this.Status == InputWizardRowStatus.NotTested;
    public bool IsAwaitingTestConfirmation => this.Status == InputWizardRowStatus.AwaitingTestConfirmation;
    public bool IsTesting => this.Status == InputWizardRowStatus.Testing;
    public bool IsAwaitingConfirmation => this.Status == InputWizardRowStatus.AwaitingConfirmation;
    public bool IsConfirmed => this.Status == InputWizardRowStatus.Confirmed;

    public bool CanTest => this.Status == InputWizardRowStatus.NotTested;

    public bool ShowTestButton => this.Status == InputWizardRowStatus.NotTested;

    /// <summary>
    /// Whether a restore to the input from before the test is currently
    /// pending for this row.
    /// </summary>
    public bool HasPendingRestore => this.restoreCts is not null;

    /// <summary>
    /// The delay the current pending restore was started with.
    /// </summary>
    public double PendingRestoreDelaySeconds
    {
        get => this.pendingRestoreDelaySeconds;
        // This setter raises nothing. BeginPendingRestore raises the change itself.
        private set => this.pendingRestoreDelaySeconds = value;
    }

    /// <summary>
    /// Whole seconds left on the current pending restore; <c>0</c> when
    /// no restore is pending.
    /// </summary>
    public int PendingRestoreRemainingSeconds
    {
        get => this.pendingRestoreRemainingSeconds;
        private set
        {
            if (this.Set(ref this.pendingRestoreRemainingSeconds, value))
            {
                this.Raise(nameof(this.PendingRestoreCountdownText));
            }
        }
    }

    /// <summary>
    /// The countdown text of the pending restore, or the "no restore" text
    /// when none is pending or its countdown has reached <c>0</c>.
    /// </summary>
    public string PendingRestoreCountdownText
        => this.HasPendingRestore && this.PendingRestoreRemainingSeconds > 0
            ? Localizer.GetString(StringKeys.Wizard_Restore, new object[] { this.PendingRestoreRemainingSeconds })
            : Localizer.GetString(StringKeys.Res_Wizard_NoRestore);

    /// <summary>
    /// Asks for confirmation before this row's test runs.
    /// </summary>
    public RelayCommand RequestTestCommand { get; }

    public AsyncRelayCommand ConfirmTestCommand { get; }

    public RelayCommand CancelTestCommand { get; }

    public RelayCommand ConfirmYesCommand { get; }

    public RelayCommand ConfirmNoCommand { get; }

    public RelayCommand ConfirmUnknownCommand { get; }

    // --- State transitions --------------------------------------------------

    internal void BeginTest()
    {
        this.Status = InputWizardRowStatus.Testing;
        this.StatusMessage = null;
    }

    internal void AwaitConfirmation(string message)
    {
        this.Status = InputWizardRowStatus.AwaitingConfirmation;
        this.StatusMessage = message;
    }

    internal void ResetWithMessage(string? message)
    {
        // Same state as ClearTest, but keeps a message to show the user.
        this.Status = InputWizardRowStatus.NotTested;
        this.StatusMessage = message;
    }

    internal void Confirm()
    {
        this.Status = InputWizardRowStatus.Confirmed;
        this.StatusMessage = null;
    }

    internal void Reject()
    {
        this.Status = InputWizardRowStatus.Rejected;
        this.StatusMessage = null;
    }

    internal void ClearTest()
    {
        this.Status = InputWizardRowStatus.NotTested;
        this.StatusMessage = null;
    }

    /// <summary>
    /// Sets the message independently of <see cref="Status"/>.
    /// </summary>
    internal void SetStatusMessage(string? message)
    {
        this.StatusMessage = message;
    }

    // --- Input-before-Test capture ------------------------------------------

    /// <summary>
    /// The monitor's input before this row's test switched it, or
    /// <c>null</c> if none was recorded.
    /// </summary>
    internal byte? InputBeforeTest => this.inputBeforeTest;

    /// <summary>
    /// Passing null clears the recorded input.
    /// </summary>
    internal void SetInputBeforeTest(byte? input)
    {
        this.inputBeforeTest = input;
    }

    // --- Restore tracking ----------------------------------------------

    // Records a pending restore's CTS, the input it returns to and its delay;
    // the countdown starts at the delay rounded up, at least one second.
    internal void BeginPendingRestore(CancellationTokenSource cts, byte restoreTargetCode, double delaySeconds)
    {
        this.restoreCts = cts;
        this.restoreTargetCode = restoreTargetCode;
        this.PendingRestoreDelaySeconds = delaySeconds;
        // The field is written directly, bypassing the setter, so the raises below are needed. For
        // example, 2.3 s gives 3, and 0 or a negative delay gives 1.
        this.pendingRestoreRemainingSeconds = Math.Max(1, (int)Math.Ceiling(delaySeconds));
        this.Raise(nameof(this.HasPendingRestore));
        this.Raise(nameof(this.PendingRestoreDelaySeconds));
        this.Raise(nameof(this.PendingRestoreRemainingSeconds));
        this.Raise(nameof(this.PendingRestoreCountdownText));
    }

    internal void SetRemainingSeconds(int seconds)
    {
        // Negative values clamp to 0. At 0 the countdown text shows the "no restore" text while
        // HasPendingRestore stays true.
        this.PendingRestoreRemainingSeconds = Math.Max(0, seconds);
    }

    internal byte? CancelPendingRestore()
    {
        // Returns null when nothing is pending, so a second call is harmless.
        if (this.restoreCts is null)
        {
            return null;
        }

        // The target is read before the fields are cleared so it can be returned to the caller.
        var target = this.restoreTargetCode;
        // Cancel must come before Dispose. Cancel on a disposed CancellationTokenSource throws
        // ObjectDisposedException.
        this.restoreCts.Cancel();
        this.restoreCts.Dispose();
        this.restoreCts = null;
        this.restoreTargetCode = null;
        // The setter is bypassed here too, so the raises below are needed.
        this.pendingRestoreRemainingSeconds = 0;
        this.Raise(nameof(this.HasPendingRestore));
        this.Raise(nameof(this.PendingRestoreRemainingSeconds));
        this.Raise(nameof(this.PendingRestoreCountdownText));
        return target;
    }
}
