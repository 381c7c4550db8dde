/*
 * Attaching IsEnabled=true to a Slider makes its thumb drag softly toward the points 0, 25, 50, 75
 * and 100. The three thumb drag events are hooked on the slider, and their per-slider state lives
 * in a ConditionalWeakTable, so it goes away with the slider. DragStarted must run first: it seeds
 * the raw value and, while the left button is down, the offset between the pointer and the value.
 * Each DragDelta rebuilds an unsnapped raw value, passes it with the previous snap target to
 * SoftSnapCalculator.Apply, and writes the result back to Value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PrideRen.App.Behaviors;

internal static class SoftSnapSliderBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SoftSnapSliderBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly double[] SnapPoints = [0, 25, 50, 75, 100];
    private const double SnapRadius = 0.9;
    private const double ReleaseRadius = 1.5;
    private static readonly ConditionalWeakTable<Slider, SnapState> States = [];
    /// <summary>
    /// Handlers are created once, so the same delegate instances go to both AddHandler and
    /// RemoveHandler.
    /// </summary>
    private static readonly DragStartedEventHandler DragStartedHandler = OnDragStarted;
    private static readonly DragDeltaEventHandler DragDeltaHandler = OnDragDelta;
    private static readonly DragCompletedEventHandler DragCompletedHandler = OnDragCompleted;

    public static void SetIsEnabled(Slider slider, bool value)
    {
        slider.SetValue(IsEnabledProperty, value);
    }

    public static bool GetIsEnabled(Slider slider)
    {
        return (bool)slider.GetValue(IsEnabledProperty);
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Slider slider)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // The true argument (handledEventsToo) makes these handlers run even after the Thumb
            // or Slider has marked the drag event handled.
            slider.AddHandler(Thumb.DragStartedEvent, DragStartedHandler, true);
            slider.AddHandler(Thumb.DragDeltaEvent, DragDeltaHandler, true);
            slider.AddHandler(Thumb.DragCompletedEvent, DragCompletedHandler, true);
            return;
        }

        slider.RemoveHandler(Thumb.DragStartedEvent, DragStartedHandler);
        slider.RemoveHandler(Thumb.DragDeltaEvent, DragDeltaHandler);
        slider.RemoveHandler(Thumb.DragCompletedEvent, DragCompletedHandler);
        // Dropping the state means a later re-enable starts with no stale snap or offset.
        States.Remove(slider);
    }

    private static void OnDragStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        var state = States.GetOrCreateValue(slider);
        state.RawValue = slider.Value;
        state.SnappedTo = null;
        state.UsePointerTracking = false;

        // Pointer tracking is used only while the left mouse button is down; otherwise deltas fall
        // back to HorizontalChange.
        if (GetTrack(slider) is { } track &&
            Mouse.LeftButton == MouseButtonState.Pressed &&
            TryPointerToValue(slider, track, out var pointerValue))
        {
            // This keeps the value from jumping to the pointer when the thumb is grabbed
            // off-centre: Value 40 with the pointer mapping to 42 gives offset -2, so the pointer
            // later at 52 yields raw 50.
            state.PointerValueOffset = slider.Value - pointerValue;
            state.UsePointerTracking = true;
        }
    }

    private static void OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        var track = GetTrack(slider);
        var range = slider.Maximum - slider.Minimum;
        // Travel is the distance the thumb centre can move: a 220 px track with a 20 px thumb
        // gives 200 px.
        var travel = track is null ? 0 : track.ActualWidth - (track.Thumb?.ActualWidth ?? 0);
        if (track is null || range <= 0 || travel <= 0)
        {
            return;
        }

        var state = States.GetOrCreateValue(slider);
        if (state.UsePointerTracking && TryPointerToValue(slider, track, out var pointerValue))
        {
            state.RawValue = Math.Clamp(pointerValue + state.PointerValueOffset, slider.Minimum, slider.Maximum);
        }
        else
        {
            // With 200 px of travel and a range of 100, a 10 px drag is 10 / 200 * 100 = 5 units.
            var valueDelta = e.HorizontalChange / travel * range;
            var directedDelta = valueDelta * (slider.IsDirectionReversed ? -1 : 1);
            // The change is measured from the thumb, which sits where the last step left the value.
            state.RawValue = Math.Clamp((state.SnappedTo ?? state.RawValue) + directedDelta, slider.Minimum, slider.Maximum);
        }

        // RawValue is kept apart from the displayed value, and the SnappedTo returned here is fed
        // back into Apply on the next delta.
        var result = SoftSnapCalculator.Apply(state.RawValue, state.SnappedTo, SnapPoints, SnapRadius, ReleaseRadius);
        state.SnappedTo = result.SnappedTo;

        if (!slider.Value.Equals(result.Value))
        {
            slider.Value = result.Value;
        }
    }

    private static void OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (sender is Slider slider)
        {
            var state = States.GetOrCreateValue(slider);
            // RawValue is left as is because the next DragStarted overwrites it.
            state.SnappedTo = null;
            state.UsePointerTracking = false;
        }
    }

    private static bool TryPointerToValue(Slider slider, Track track, out double value)
    {
        value = slider.Value;
        var range = slider.Maximum - slider.Minimum;
        var thumbWidth = track.Thumb?.ActualWidth ?? 0;
        var travel = track.ActualWidth - thumbWidth;
        if (range <= 0 || travel <= 0)
        {
            return false;
        }

        var pointer = Mouse.GetPosition(track);
        // This maps the thumb centre, not its left edge: thumb 20, travel 200, pointer x 110 gives
        // (110 - 10) / 200 = 0.5, so value 50 on a 0–100 slider. The fraction is not clamped here;
        // OnDragDelta clamps the result.
        var fraction = (pointer.X - thumbWidth * 0.5) / travel;
        if (slider.IsDirectionReversed)
        {
            fraction = 1 - fraction;
        }

        value = slider.Minimum + fraction * range;
        // On false the out value may be NaN or infinite, so callers use it only when this returns
        // true.
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static Track? GetTrack(Slider slider)
    {
        // ApplyTemplate builds the template parts so that FindName can see them. The result is
        // null when the template has no PART_Track or it is not a Track.
        slider.ApplyTemplate();
        return slider.Template?.FindName("PART_Track", slider) as Track;
    }

    /// <summary>
    /// Per-slider drag state: the unsnapped value, the current snap target (null when free), and
    /// the pointer mode with its offset.
    /// </summary>
    private sealed class SnapState
    {
        public double RawValue;
        public double? SnappedTo;
        public bool UsePointerTracking;
        public double PointerValueOffset;
    }
}
