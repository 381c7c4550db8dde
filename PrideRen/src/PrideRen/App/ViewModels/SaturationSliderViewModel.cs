/*
 * Binds a saturation slider to a GPU colour provider for one target monitor. Accepted changes are
 * rounded, queued and applied by SetValueAsync. ConfirmedPercentage moves only when the provider
 * reports success, while Value follows the user. Input stays ignored until ArmInput or BeginInput.
 * BeginInput and EndInput bracket a drag in one queue sequence. IsApplying holds from each
 * accepted change until the queue becomes idle, and WaitForIdle exposes that idle task.
 */
using Adapters;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;
using PrideRen.App.Behaviors;
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed class SaturationSliderViewModel : Mvvm.ObservableObject, IDisposable, ISliderInteractionTarget
{
    private readonly MonitorSnapshot targetMonitor;
    private readonly IGpuColorProvider provider;
    private readonly Action<string> status;
    private readonly LatestValueQueue<uint> queue;
    private double value;
    private uint? confirmedPercentage;
    private bool armed;
    private bool dragging;
    private bool isApplying;

    public SaturationSliderViewModel(
        MonitorSnapshot target,
        GpuColorCapability capability,
        IGpuColorProvider provider,
        Action<string> status)
    {
        targetMonitor = target;
        this.provider = provider;
        this.status = status;
        // Without a provider name, a generic label from the string table is shown.
        ProviderName = capability.ProviderName ?? StringTable.ThisGraphicsCardApiFallback;
        // An unknown current saturation starts the slider at 50, while ConfirmedPercentage stays
        // null because nothing has been confirmed.
        value = capability.Percentage ?? 50;
        confirmedPercentage = capability.Percentage;
        queue = new LatestValueQueue<uint>(SetValueAsync);
        queue.Failed += ReportFailure;
        queue.BecameIdle += MarkIdle;
    }

    public string ProviderName { get; }

    public uint? ConfirmedPercentage
    {
        get => confirmedPercentage;
        private set => Set(ref confirmedPercentage, value, nameof(ConfirmedPercentage));
    }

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
            // Dropped before arming or when unchanged, so no write is queued for those
            // assignments.
            if (!armed || !Set(ref this.value, value, nameof(Value)))
            {
                return;
            }

            IsApplying = true;
            Raise(nameof(ValueCaption));
            // Banker's rounding: 70.5 is sent as 70, and 71.5 as 72.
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
        // A repeated BeginInput within a drag opens no second sequence.
        if (dragging)
        {
            return;
        }

        dragging = true;
        queue.BeginSequence();
    }

    public void EndInput()
    {
        // Ignored without a prior BeginInput, keeping the queue's sequence calls paired.
        if (!dragging)
        {
            return;
        }

        dragging = false;
        queue.EndSequence();
    }

    private async Task SetValueAsync(uint percentage)
    {
        MonitorOperationResult result = await provider.SetSaturationAsync(targetMonitor, percentage);
        // A failed or thrown apply leaves the last confirmed value in place.
        if (result.IsSuccess)
        {
            ConfirmedPercentage = percentage;
        }

        status(result.IsSuccess
            ? $"{StringTable.LoadString3999()}{percentage}{StringTable.LoadString3966()}"
            : result.Message);
    }

    /// <summary>
    /// Returns the queue's task that completes once it has no work pending.
    /// </summary>
    internal Task WaitForIdle() => queue.WhenIdle;

    public void Dispose()
    {
        queue.Dispose();
    }

    /// <summary>
    /// Exceptions thrown by the provider skip the confirmation step and surface only as their
    /// message.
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
