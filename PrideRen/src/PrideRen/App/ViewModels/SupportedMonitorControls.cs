/*
 * View models for a monitor's control card: three sliders (GPU saturation, software gamma dimming
 * and monitor features) plus small option and input-source items for binding. Each slider follows
 * the same flow. Its Value setter accepts input only after ArmInput, counts the request, sets
 * IsApplying and hands a rounded value to a LatestValueQueue whose callback is WriteAsync.
 * WriteAsync records the value as confirmed on success or sets a failed flag otherwise, and
 * reports text through the status callback. When the queue reports idle, IsApplying is cleared,
 * and after a failure Value is restored to the last confirmed value without queueing another
 * write.
 */
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.App.Behaviors;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.App.ViewModels;

/// <summary>
/// Writes saturation percentages through an IGpuColorProvider, with a cancellation source that
/// stops late results from landing after Dispose.
/// </summary>
public sealed class SaturationSliderViewModel : ObservableObject, IDisposable, ISliderInteractionTarget
{
    private readonly MonitorSnapshot target;
    private readonly IGpuColorProvider provider;
    private readonly Action<string> status;
    private readonly LatestValueQueue<uint> queue;
    private readonly CancellationTokenSource cancellation = new();
    private double value;
    /// <summary>
    /// Stays null when the capability reported no percentage, even though Value then starts at 50.
    /// </summary>
    private uint? confirmedPercentage;
    /// <summary>
    /// Last value the provider accepted; used to restore Value after a failed write.
    /// </summary>
    private double confirmed;
    /// <summary>
    /// Incremented on every accepted input, so a revert can tell whether newer input arrived since
    /// the value it observed.
    /// </summary>
    private int request;
    private bool reverting, failed, active, sequence, applying;
    /// <summary>
    /// An int rather than a bool so Dispose can use Interlocked.Exchange.
    /// </summary>
    private int disposed;
    public string ProviderName { get; }
    public uint? ConfirmedPercentage { get => confirmedPercentage; private set => Set(ref confirmedPercentage, value); }
    public bool IsApplying { get => applying; private set { if (Set(ref applying, value)) Raise(nameof(ValueCaption)); } }
    public string ValueCaption => IsApplying ? Value.ToString("0") + "% " + Localizer.Localize("Applying") : Value.ToString("0") + "%";

    public double Value
    {
        get => value;
        set
        {
            // Input is ignored after disposal, before ArmInput (so initial bindings never trigger
            // a write), during a revert, and when Set reports no change.
            if (Volatile.Read(in disposed) != 0 || !active || reverting || !Set(ref this.value, value)) { return; }
            request++;
            IsApplying = true;
            Raise(nameof(ValueCaption));
            // Value keeps the unrounded double, but the write uses Math.Round's default banker's
            // rounding: 49.6 sends 50, and 50.5 also sends 50.
            queue.Enqueue((uint)System.Math.Round(value));
        }
    }

    public SaturationSliderViewModel(MonitorSnapshot target, GpuColorCapability capability, IGpuColorProvider provider, Action<string> status)
    {
        this.target = target;
        this.provider = provider;
        this.status = status;
        ProviderName = capability.ProviderName ?? "GPU overlay";
        value = capability.Percentage ?? 50;
        confirmed = value;
        confirmedPercentage = capability.Percentage;
        queue = new(WriteAsync);
        queue.Failed += Failed;
        queue.BecameIdle += Idle;
    }

    /// <summary>
    /// Reverts only when observed still equals request. Assigning through Set bypasses the public
    /// setter, and reverting blocks any write-back from a binding while the change is raised.
    /// </summary>
    private void Idle(int observed)
    {
        if (observed != request) { return; }
        failed = false;
        reverting = true;
        if (Set(ref value, confirmed)) { Raise(nameof(ValueCaption)); }
        reverting = false;
    }

    public void ArmInput() => active = true;
    /// <summary>
    /// The sequence flag makes BeginSequence and EndSequence run once per gesture, however often
    /// BeginInput is called.
    /// </summary>
    public void BeginInput()
    {
        ArmInput();
        if (sequence) { return; }
        sequence = true;
        queue.BeginSequence();
    }
    public void EndInput()
    {
        if (!sequence) { return; }
        sequence = false;
        queue.EndSequence();
    }

    /// <summary>
    /// Runs as the queue's worker for each value it dispatches.
    /// </summary>
    private async Task WriteAsync(uint requested)
    {
        var token = cancellation.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            var result = await provider.SetSaturationAsync(target, requested, token);
            // A write that finishes after Dispose changes no state and reports nothing.
            if (token.IsCancellationRequested) { return; }
            if (result.WasApplied)
            {
                ConfirmedPercentage = requested;
                confirmed = requested;
                failed = false;
            }
            else { failed = true; }
            // On success the status text shows the requested percentage; on failure it shows the
            // provider's message.
            status(result.WasApplied ? Localizer.Localize("Saturation is {0}%.", requested) : result.Message);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    internal Task WaitForQueueIdle() => queue.WhenIdle;

    public void Dispose()
    {
        // The exchange makes repeated Dispose calls no-ops. Cancelling before disposing the queue
        // lets an in-flight write see the token.
        if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
        cancellation.Cancel();
        queue.Dispose();
        cancellation.Dispose();
    }

    /// <summary>
    /// Exceptions surfaced by the queue only reach the status callback; they do not set failed.
    /// </summary>
    private void Failed(Exception exception) => status(exception.Message);
    /// <summary>
    /// BecameIdle handler. Passing the current request always satisfies the check in Idle(int), so
    /// a failed write always reverts once the queue drains.
    /// </summary>
    private void Idle()
    {
        IsApplying = false;
        if (failed)
        {
            Idle(request);
        }
    }
}

/// <summary>
/// Same flow as the saturation slider, for a software gamma factor held in 0.05 steps between 1.0
/// and 1.6.
/// </summary>
public sealed class SoftwareGammaSliderViewModel : ObservableObject, IDisposable, ISliderInteractionTarget
{
    private readonly MonitorSnapshot target;
    private readonly ISoftwareGammaProvider provider;
    private readonly Action<string> status;
    private readonly LatestValueQueue<double> queue;
    private readonly CancellationTokenSource cancellation = new();
    private double value;
    private double confirmed;
    private double? confirmedFactor;
    private bool verified;
    private int request;
    private bool active;
    private bool sequence;
    private bool applying;
    private bool reverting;
    private bool failed;
    private int disposed;
    public string ProviderName { get; }
    public string Diagnostic { get; }
    public bool IsVerified => verified;
    /// <summary>
    /// Reports null until the capability was verified or a write succeeded.
    /// </summary>
    public double? ConfirmedFactor => verified ? confirmedFactor : null;
    public bool IsApplying { get => applying; private set { if (Set(ref applying, value)) Raise(nameof(ValueCaption)); } }
    public string ValueCaption => IsApplying ? Value.ToString("0.00") + " " + Localizer.Localize("Applying") : Value.ToString("0.00");
    public double Value
    {
        get => value;
        set
        {
            // NaN and infinities are dropped before rounding.
            if (Volatile.Read(in disposed) != 0 || !active || reverting || !double.IsFinite(value)) { return; }
            // Snaps to the nearest 0.05 step, then clamps. For example, 1.234 / 0.05 = 24.68,
            // which rounds to 25 steps, about 1.25. An input of 0.8 becomes 1.0 and 2.0 becomes
            // 1.6.
            var rounded = Math.Clamp(Math.Round(value / 0.05, MidpointRounding.AwayFromZero) * 0.05, 1.0, 1.6);
            // The comparison uses the rounded value, so small drags within one step queue nothing.
            if (!Set(ref this.value, rounded)) { return; }
            request++;
            IsApplying = true;
            Raise(nameof(ValueCaption));
            queue.Enqueue(rounded);
        }
    }

    public SoftwareGammaSliderViewModel(MonitorSnapshot target, SoftwareGammaCapability capability, ISoftwareGammaProvider provider, Action<string> status)
    {
        this.target = target;
        this.provider = provider;
        this.status = status;
        ProviderName = capability.ProviderName ?? "Software Dimming";
        Diagnostic = capability.Diagnostic ?? string.Empty;
        verified = capability.IsVerified;
        // Starts at 1 when the reported factor is missing or fails IsValidFactor. confirmedFactor
        // still keeps the raw reported value.
        value = capability.CurrentFactor is { } factor && SoftwareGammaMath.IsValidFactor(factor) ? factor : 1;
        confirmed = value;
        confirmedFactor = capability.CurrentFactor;
        queue = new(WriteAsync);
        queue.Failed += queueFailed;
        queue.BecameIdle += Idle;
    }

    private void Expired(int observed)
    {
        if (observed != request) { return; }
        failed = false;
        reverting = true;
        if (Set(ref value, confirmed)) { Raise(nameof(ValueCaption)); }
        reverting = false;
    }
    public void ArmInput() => active = true;
    public void BeginInput() { ArmInput(); if (!sequence) { sequence = true; queue.BeginSequence(); } }
    public void EndInput() { if (sequence) { sequence = false; queue.EndSequence(); } }
    /// <summary>
    /// Interface members forward to the public methods.
    /// </summary>
    void ISliderInteractionTarget.ArmInput() => ArmInput();
    void ISliderInteractionTarget.BeginInput() => BeginInput();
    void ISliderInteractionTarget.EndInput() => EndInput();
    private async Task WriteAsync(double requested)
    {
        var token = cancellation.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            var result = await provider.SetFactorAsync(target, requested, true, token);
            if (token.IsCancellationRequested) { return; }
            if (result.WasApplied)
            {
                confirmed = requested;
                confirmedFactor = requested;
                // A successful write marks the factor verified even when the capability was not.
                verified = true;
                Raise(nameof(IsVerified));
                failed = false;
            }
            else { failed = true; }
            // The factor is formatted with two decimals, e.g. 1.25.
            status(result.WasApplied ? Localizer.Localize("Software Dimming is {0}%.", requested.ToString("0.00")) : result.Message);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    internal Task WaitForQueueIdle() => queue.WhenIdle;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
        cancellation.Cancel(); queue.Dispose(); cancellation.Dispose();
    }

    private void queueFailed(Exception exception) => status(exception.Message);
    private void Idle()
    {
        IsApplying = false;
        if (failed) { Expired(request); }
    }
}

/// <summary>
/// A scale choice whose Name adds a star for the recommended entry. RaiseTextChanged re-announces
/// Name so bound views refresh it.
/// </summary>
public sealed class DisplayScaleOption(uint percentage, bool isRecommended) : ObservableObject
{
    public uint Percentage { get; } = percentage;
    public bool IsRecommended { get; } = isRecommended;
    public string Label => $"{Percentage}%";
    internal void RaiseTextChanged() => Raise(nameof(Name));
    public string Name => IsRecommended ? $"{Percentage}% ★" : Label;
}

public sealed class RefreshRateOption(double hertz)
{
    public double Hertz { get; } = hertz;
    /// <summary>
    /// The 0.### format trims zeros: 60 shows "60 Hz", 59.94 shows "59.94 Hz", and 143.9999 shows
    /// "144 Hz".
    /// </summary>
    public string Label => $"{Hertz:0.###} Hz";
    public string Name => Label;
}

public sealed class ResolutionOption(int width, int height)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public string Label => $"{Width} × {Height}";
    public string Name => Label;
}

/// <summary>
/// Slider for one monitor feature code written through IMonitorControlService. It has no
/// cancellation source, and verifying plays the role reverting has in the other sliders.
/// </summary>
public sealed class FeatureSliderViewModel : ObservableObject, IDisposable, ISliderInteractionTarget
{
    private readonly string monitorId;
    private readonly IMonitorControlService control;
    private readonly Action<string> status;
    private readonly LatestValueQueue<uint> queue;
    private double value, confirmed;
    private int request;
    private bool verifying;
    private bool failed;
    private bool active;
    private bool sequence;
    public byte Code { get; }
    public string Name { get; }
    public string AutomationName => Localizer.Localize("Adjust {0}", Name);
    private bool applying;
    public bool IsApplying { get => applying; private set { if (Set(ref applying, value)) Raise(nameof(ValueCaption)); } }
    public string ValueCaption => IsApplying ? Value.ToString("0") + "% " + Localizer.Localize("Applying") : Value.ToString("0") + "%";
    public double Value
    {
        get => value;
        set
        {
            if (!active || verifying || !Set(ref this.value, value)) { return; }
            request++;
            IsApplying = true;
            Raise(nameof(ValueCaption));
            queue.Enqueue((uint)Math.Round(value));
        }
    }

    public FeatureSliderViewModel(string monitorId, MonitorFeature feature, IMonitorControlService control, Action<string> status)
    {
        this.monitorId = monitorId;
        this.control = control;
        this.status = status;
        Code = feature.Code;
        Name = feature.Name;
        // Construction fails when the feature has no current percentage, so every slider starts
        // from a reported level.
        value = confirmed = feature.Percentage ?? throw new ArgumentException("The brightness level is unavailable.", nameof(feature));
        queue = new(WriteAsync);
        queue.Failed += Failed;
        queue.BecameIdle += Idle;
    }

    /// <summary>
    /// Restores the last confirmed level only if no newer request arrived.
    /// </summary>
    private void Expired(int observedRequest)
    {
        if (observedRequest != request) { return; }
        failed = false;
        verifying = true;
        if (Set(ref value, confirmed)) { Raise(nameof(ValueCaption)); }
        verifying = false;
    }

    public void ArmInput() => active = true;
    public void BeginInput() { ArmInput(); if (!sequence) { sequence = true; queue.BeginSequence(); } }
    public void EndInput() { if (sequence) { sequence = false; queue.EndSequence(); } }

    /// <summary>
    /// The write takes no token, so a result arriving after Dispose still updates confirmed and
    /// reports status.
    /// </summary>
    private async Task WriteAsync(uint requested)
    {
        var result = await control.SetFeatureAsync(monitorId, Code, requested);
        if (result.WasApplied) { confirmed = requested; failed = false; }
        else { failed = true; }
        status(result.WasApplied ? Localizer.Localize("{0} is {1}%.", Name, requested) : result.Message);
    }

    internal Task WaitForQueueIdle() => queue.WhenIdle;

    /// <summary>
    /// Disposal only releases the queue.
    /// </summary>
    public void Dispose() => queue.Dispose();
    private void Failed(Exception exception) => status(exception.Message);
    private void Idle()
    {
        IsApplying = false;
        if (failed) { Expired(request); }
    }
}

/// <summary>
/// Button for one input source. Its SelectCommand passes the button itself to the owner's callback,
/// and the owner sets its state through SetState.
/// </summary>
public sealed class InputSourceButtonViewModel : ObservableObject
{
    private bool active, pending;
    public byte Code { get; }
    public string Name { get; }
    public string DisplayLabel => IsActive ? "✓ " + Name : Name;
    /// <summary>
    /// Both texts depend on IsActive, so its setter re-raises them.
    /// </summary>
    public string AvailabilityHint => IsActive ? Name + " is unavailable on this display. The current card is shown." : "Switch to " + Name + " and keep shared controls on the current card while the monitor responds.";
    public bool IsActive { get => active; private set { if (Set(ref active, value)) { Raise(nameof(DisplayLabel)); Raise(nameof(AvailabilityHint)); } } }
    public bool IsPending { get => pending; private set => Set(ref pending, value); }
    public RelayCommand SelectCommand { get; }
    public InputSourceButtonViewModel(InputSource source, Action<InputSourceButtonViewModel> select)
    {
        Code = source.Code;
        Name = source.Name;
        SelectCommand = new(() => select(this));
    }
    public void SetState(bool active, bool pending)
    {
        IsActive = active;
        IsPending = pending;
    }
    /// <summary>
    /// Re-announces the derived texts without changing state.
    /// </summary>
    internal void RaiseDisplayChanged()
    {
        Raise(nameof(DisplayLabel));
        Raise(nameof(AvailabilityHint));
    }
}
