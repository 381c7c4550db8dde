/*
 * Binds a slider to one monitor feature. An accepted value change is rounded and handed to a
 * LatestValueQueue, which calls SetValueAsync to write it through the control service and reports
 * the outcome to the status callback. Until ArmInput or BeginInput has run, setter assignments are
 * dropped without being stored. BeginInput and EndInput wrap a drag in one queue sequence.
 * IsApplying turns on with each accepted change and turns off only when the queue raises
 * BecameIdle.
 */
using Adapters;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.App.Behaviors;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed class FeatureSliderViewModel : Mvvm.ObservableObject, IDisposable, ISliderInteractionTarget
{
    private readonly string monitorId;
    private readonly IMonitorControlService control;
    private readonly Action<string> status;
    private readonly LatestValueQueue<uint> queue;
    private double value;
    private bool armed;
    private bool dragging;
    private bool isApplying;

    public FeatureSliderViewModel(
        string monitorId,
        MonitorFeature feature,
        IMonitorControlService control,
        Action<string> status)
    {
        this.monitorId = monitorId;
        this.control = control;
        this.status = status;
        Code = feature.Code;
        Name = feature.Name;
        // A feature with no current percentage is rejected here, so the slider always starts from
        // a real value.
        value = feature.Percentage
            ?? throw new ArgumentException(
                StringTable.FeatureMustHaveCurrentValue,
                nameof(feature));
        // The queue owns the apply calls. Its failures and idle transitions come back through the
        // two handlers wired next.
        queue = new LatestValueQueue<uint>(SetValueAsync);
        queue.Failed += ReportFailure;
        queue.BecameIdle += MarkIdle;
    }

    public byte Code { get; }
    public string Name { get; }
    public string AutomationName => Name + StringTable.Slider;

    public bool IsApplying
    {
        get => isApplying;
        private set
        {
            if (Set(ref isApplying, value, nameof(IsApplying)))
            {
                Raise(nameof(ValueCaption));
            }
        }
    }

    public string ValueCaption =>
        IsApplying
            ? $"{Value:0}{StringTable.UpdatingSeparator}{Localizer.Translate(StringTable.ValueUpdating)}"
            : $"{Value:0}{StringTable.Percent}";

    public double Value
    {
        get => value;
        set
        {
            // The change is ignored before arming, or when Set reports the value is unchanged, so
            // a repeated value never queues a write.
            if (!armed || !Set(ref this.value, value, nameof(Value)))
            {
                return;
            }

            IsApplying = true;
            Raise(nameof(ValueCaption));
            // Math.Round uses banker's rounding: 42.6 gives 43, 42.5 gives 42, and 43.5 gives 44.
            queue.Enqueue((uint)Math.Round(value));
        }
    }

    public void ArmInput()
    {
        armed = true;
    }

    public void BeginInput()
    {
        ArmInput();
        // A second BeginInput during the same drag does not open a nested queue sequence.
        if (dragging)
        {
            return;
        }

        dragging = true;
        queue.BeginSequence();
    }

    public void EndInput()
    {
        // EndInput without a matching BeginInput is a no-op, so the queue never gets an unpaired
        // EndSequence.
        if (!dragging)
        {
            return;
        }

        dragging = false;
        queue.EndSequence();
    }

    private async Task SetValueAsync(uint percentage)
    {
        MonitorOperationResult result = await control.SetFeatureAsync(
            monitorId,
            Code,
            percentage);

        // On success, reports the feature name and percentage. Otherwise it passes on the
        // service's own message.
        status(result.IsSuccess
            ? $"{Name}{StringTable.LoadString3914()}{percentage}{StringTable.LoadString3966()}"
            : result.Message);
    }

    public void Dispose()
    {
        queue.Dispose();
    }

    /// <summary>
    /// Exceptions raised while applying reach the user only as their message text.
    /// </summary>
    private void ReportFailure(Exception exception)
    {
        status(exception.Message);
    }

    private void MarkIdle()
    {
        IsApplying = false;
    }
}
