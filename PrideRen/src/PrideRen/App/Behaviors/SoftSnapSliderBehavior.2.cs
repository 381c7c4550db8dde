using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;

namespace PrideRen.App.Behaviors;

/// <summary>
/// Applies soft snapping to user movements from a slider without replacing the native slider presentation.
/// Code-driven presets assign <see cref="Slider.Value"/> directly and remain exact.
/// The drag intercepts thumb deltas, then sets the native Value back to the snapped point
/// computed by <see cref="SoftSnapCalculator"/>.
/// </summary>
internal static class SoftSnapSliderBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SoftSnapSliderBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>Values the thumb is drawn to while dragging.</summary>
    private static readonly double[] SnapPoints = [0, 10, 20, 25, 30, 40, 50, 60, 70, 75, 80, 90, 100];

    /// <remarks>Slightly generous, but well less than the gap between marks.</remarks>
    private const double SnapRadius = 1.5;

    /// <remarks>Exiting needs a clear gesture, to prevent trembling at the border.</remarks>
    private const double ReleaseRadius = 2.5;
    /// <summary>
    /// Per-slider state is held weakly so sliders that go away do not keep entries alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Slider, SnapState> States = [];
    private static readonly DragStartedEventHandler DragStartedHandler = OnDragStarted;
    private static readonly DragDeltaEventHandler DragDeltaHandler = OnDragDelta;
    private static readonly DragCompletedEventHandler DragCompletedHandler = OnDragCompleted;

    public static void SetIsEnabled(Slider slider, bool value)
    {
        slider.SetValue(IsEnabledProperty, value);
    }

    public static bool GetIsEnabled(Slider slider)
    {
        return slider.GetValue(IsEnabledProperty) is true;
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Slider slider)
        {
            return;
        }

        if (e.NewValue is true)
        {
            slider.AddHandler(Thumb.DragStartedEvent, DragStartedHandler, true);
            slider.AddHandler(Thumb.DragDeltaEvent, DragDeltaHandler, true);
            slider.AddHandler(Thumb.DragCompletedEvent, DragCompletedHandler, true);
        }
        else
        {
            slider.RemoveHandler(Thumb.DragStartedEvent, DragStartedHandler);
            slider.RemoveHandler(Thumb.DragDeltaEvent, DragDeltaHandler);
            slider.RemoveHandler(Thumb.DragCompletedEvent, DragCompletedHandler);
            States.Remove(slider);
        }
    }

    private static void OnDragStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        var state = States.GetOrCreateValue(slider);
        // Raw value tracks the unsnapped pointer position; it starts from the current value and
        // never from the snapped one, so leaving a snap point needs the pointer to really travel
        // past the release radius.
        state.RawValue = slider.Value;
        state.SnappedTo = null;
    }

    private static void OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        var track = GetTrack(slider);
        var range = slider.Maximum - slider.Minimum;
        // Thumb width is subtracted because the thumb centre can only move across the track minus
        // the thumb. Example: track 220, thumb 20, range 100 gives 0.5 value per pixel.
        var trackRange = (track?.ActualWidth ?? 0) - (track?.Thumb?.ActualWidth ?? 0);
        // Before layout or with a zero range the delta is ignored rather than dividing by zero.
        if (track is null || range <= 0 || trackRange <= 0)
        {
            return;
        }

        var state = States.GetOrCreateValue(slider);
        // Only horizontal change is used, so this mapping assumes a horizontal slider.
        var logicalDelta = e.HorizontalChange / trackRange * range * (slider.IsDirectionReversed ? -1 : 1);
        // The change is measured from the thumb, which sits where the last step left the value;
        // the slider's own handler has already moved slider.Value by it.
        state.RawValue = Math.Clamp((state.SnappedTo ?? state.RawValue) + logicalDelta, slider.Minimum, slider.Maximum);

        var result = SoftSnapCalculator.Apply(state.RawValue, state.SnappedTo, SnapPoints, SnapRadius, ReleaseRadius);
        state.SnappedTo = result.SnappedTo;
        // Value is assigned only when it differs, avoiding extra change notifications while the
        // thumb sits captured.
        if (!slider.Value.Equals(result.Value))
        {
            slider.Value = result.Value;
        }
    }

    private static void OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (sender is Slider slider)
        {
            // Capture is cleared after the drag so the next drag starts free.
            States.GetOrCreateValue(slider).SnappedTo = null;
        }
    }

    private static Track? GetTrack(Slider slider)
    {
        // ApplyTemplate ensures the template parts exist before the track is looked up by name.
        slider.ApplyTemplate();
        return slider.Template?.FindName("PART_Track", slider) as Track;
    }

    private sealed class SnapState
    {
        public double RawValue;
        public double? SnappedTo;
    }
}
