/*
 * Attached behavior that turns a slider's input events into ArmInput, BeginInput and EndInput
 * calls on an ISliderInteractionTarget, which is looked up on each event from the
 * InteractionTarget property or else from the slider's DataContext. Setting IsEnabled to true
 * subscribes shared static handlers. Setting it to false unsubscribes them, forgets wheel state
 * and ends input. A press only arms; drag start, value-changing keys and wheel steps begin input;
 * releases, lost capture or focus, and unload end it. Wheel deltas are added up per slider, so
 * partial notches combine before the value moves by SmallChange.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace PrideRen.App.Behaviors;

/// <summary>
/// Keeps a shared interaction boundary alive while one or more brightness sliders are being controlled.
/// The behavior reports real interaction edges only, so code-driven slider updates and looping previews
/// do not create false input sessions.
/// </summary>
internal static class SliderInteractionBehavior
{
    /// <summary>
    /// One delegate instance per handler is shared by every slider and given to both AddHandler and
    /// RemoveHandler.
    /// </summary>
    private static readonly DragStartedEventHandler DragStartedHandler = OnDragStarted;
    private static readonly DragCompletedEventHandler DragCompletedHandler = OnDragCompleted;
    private static readonly MouseButtonEventHandler MouseDownHandler = OnMouseDown;
    private static readonly MouseButtonEventHandler MouseUpHandler = OnMouseUp;
    private static readonly MouseWheelEventHandler MouseWheelHandler = OnMouseWheel;
    private static readonly MouseEventHandler LostMouseCaptureHandler = OnLostMouseCapture;
    private static readonly RoutedEventHandler TouchDownHandler = OnTouchDown;
    private static readonly RoutedEventHandler TouchUpHandler = OnTouchUp;
    private static readonly KeyEventHandler KeyDownHandler = OnKeyDown;
    private static readonly KeyEventHandler KeyUpHandler = OnKeyUp;
    private static readonly KeyboardFocusChangedEventHandler LostKeyboardFocusHandler = OnLostKeyboardFocus;
    private static readonly RoutedEventHandler UnloadedHandler = OnUnloaded;
    /// <summary>
    /// Holds the leftover wheel delta per slider. The table keys are weak, so an entry here does
    /// not keep a discarded slider alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Slider, WheelState> WheelStates = [];

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SliderInteractionBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty InteractionTargetProperty =
        DependencyProperty.RegisterAttached(
            "InteractionTarget",
            typeof(ISliderInteractionTarget),
            typeof(SliderInteractionBehavior));

    public static void SetIsEnabled(Slider slider, bool value)
    {
        slider.SetValue(IsEnabledProperty, value);
    }

    public static bool GetIsEnabled(Slider slider)
    {
        // Any stored value other than a boxed true reads as false.
        return slider.GetValue(IsEnabledProperty) is true;
    }

    public static void SetInteractionTarget(Slider slider, ISliderInteractionTarget? value)
    {
        slider.SetValue(InteractionTargetProperty, value);
    }

    public static ISliderInteractionTarget? GetInteractionTarget(Slider slider)
    {
        return slider.GetValue(InteractionTargetProperty) as ISliderInteractionTarget;
    }

    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Slider slider)
        {
            return;
        }

        if (e.NewValue is true)
        {
            // handledEventsToo is true so that events the slider or its thumb have already marked
            // handled still reach these handlers.
            slider.AddHandler(Thumb.DragStartedEvent, DragStartedHandler, handledEventsToo: true);
            slider.AddHandler(Thumb.DragCompletedEvent, DragCompletedHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewMouseDownEvent, MouseDownHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewMouseUpEvent, MouseUpHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewMouseWheelEvent, MouseWheelHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewTouchDownEvent, TouchDownHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewTouchUpEvent, TouchUpHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewKeyDownEvent, KeyDownHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.PreviewKeyUpEvent, KeyUpHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.LostMouseCaptureEvent, LostMouseCaptureHandler, handledEventsToo: true);
            // Losing touch capture reuses the touch-up handler, so it ends input the same way a
            // lift does.
            slider.AddHandler(UIElement.LostTouchCaptureEvent, TouchUpHandler, handledEventsToo: true);
            slider.AddHandler(UIElement.LostKeyboardFocusEvent, LostKeyboardFocusHandler, handledEventsToo: true);
            slider.AddHandler(FrameworkElement.UnloadedEvent, UnloadedHandler, handledEventsToo: true);
            return;
        }

        // Disabling removes each handler, drops the wheel remainder and ends any open input, so
        // the target is not left inside a begun session.
        slider.RemoveHandler(Thumb.DragStartedEvent, DragStartedHandler);
        slider.RemoveHandler(Thumb.DragCompletedEvent, DragCompletedHandler);
        slider.RemoveHandler(UIElement.PreviewMouseDownEvent, MouseDownHandler);
        slider.RemoveHandler(UIElement.PreviewMouseUpEvent, MouseUpHandler);
        slider.RemoveHandler(UIElement.PreviewMouseWheelEvent, MouseWheelHandler);
        slider.RemoveHandler(UIElement.PreviewTouchDownEvent, TouchDownHandler);
        slider.RemoveHandler(UIElement.PreviewTouchUpEvent, TouchUpHandler);
        slider.RemoveHandler(UIElement.PreviewKeyDownEvent, KeyDownHandler);
        slider.RemoveHandler(UIElement.PreviewKeyUpEvent, KeyUpHandler);
        slider.RemoveHandler(UIElement.LostMouseCaptureEvent, LostMouseCaptureHandler);
        slider.RemoveHandler(UIElement.LostTouchCaptureEvent, TouchUpHandler);
        slider.RemoveHandler(UIElement.LostKeyboardFocusEvent, LostKeyboardFocusHandler);
        slider.RemoveHandler(FrameworkElement.UnloadedEvent, UnloadedHandler);
        WheelStates.Remove(slider);
        Target(slider)?.EndInput();
    }

    private static void OnDragStarted(object sender, DragStartedEventArgs e)
    {
        Target(sender as Slider)?.BeginInput();
    }

    private static void OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        Target(sender as Slider)?.EndInput();
    }

    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press calls ArmInput rather than BeginInput. The BeginInput calls come from drag
        // start, value-changing keys and wheel steps.
        Target(sender as Slider)?.ArmInput();
    }

    private static void OnTouchDown(object sender, RoutedEventArgs e)
    {
        Target(sender as Slider)?.ArmInput();
    }

    private static void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // After a thumb drag, both DragCompleted and mouse up call EndInput, so one gesture can
        // end input twice.
        Target(sender as Slider)?.EndInput();
    }

    private static void OnTouchUp(object sender, RoutedEventArgs e)
    {
        Target(sender as Slider)?.EndInput();
    }

    private static void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        Target(sender as Slider)?.EndInput();
    }

    private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the preview event handled means the bubbling MouseWheel that follows does not
        // act on the same notch.
        if (sender is Slider slider && HandleMouseWheel(slider, e.Delta))
        {
            e.Handled = true;
        }
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Only navigation keys that can move a slider's value open a session; other keys, such as
        // Tab, are ignored.
        if (IsValueChangingKey(e.Key))
        {
            Target(sender as Slider)?.BeginInput();
        }
    }

    private static void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (IsValueChangingKey(e.Key))
        {
            Target(sender as Slider)?.EndInput();
        }
    }

    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        Target(sender as Slider)?.EndInput();
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloading forgets the wheel remainder and ends input, so no session stays open for a
        // slider that has left the tree.
        if (sender is Slider slider) WheelStates.Remove(slider);
        Target(sender as Slider)?.EndInput();
    }

    /// <summary>
    /// The target is resolved fresh on every event, so a change to the property or to DataContext
    /// applies from the next event on.
    /// </summary>
    private static ISliderInteractionTarget? Target(Slider? slider)
    {
        return slider is null
            ? null
            : ResolveTarget(GetInteractionTarget(slider), slider.DataContext);
    }

    internal static ISliderInteractionTarget? ResolveTarget(ISliderInteractionTarget? interactionTarget, object? dataContext)
    {
        // The explicit property wins. The DataContext is used only when the property is null and
        // the DataContext implements the interface.
        return interactionTarget ?? dataContext as ISliderInteractionTarget;
    }

    internal static bool HandleMouseWheel(Slider slider, int delta)
    {
        // Returning false leaves the wheel event unhandled, so default handling still runs.
        if (delta == 0 || slider.SmallChange <= 0)
        {
            return false;
        }

        // In WPF this is the 120-unit delta of one notch. A zero step is rejected so the division
        // below cannot fail.
        var step = Math.Abs(Mouse.MouseWheelDeltaForOneLine);
        if (step == 0)
        {
            return false;
        }

        var state = WheelStates.GetOrCreateValue(slider);
        // Example with step 120: deltas of 40, 40 and 40 give clicks of 0, 0 and then 1, leaving a
        // remainder of 0. A single delta of −200 gives Truncate(−1.67) = −1 and keeps −80, because
        // truncation goes toward zero and preserves the sign.
        state.Remainder += delta;

        var clicks = Math.Truncate(state.Remainder / step);
        state.Remainder -= clicks * step;
        if (clicks == 0)
        {
            // A partial notch is still reported as handled even though the value does not move.
            return true;
        }

        var currentValue = slider.Value;
        // Example: value 99.5, SmallChange 1 and clicks 2 clamp to Maximum 100. At 100 already,
        // the candidate equals the current value and nothing is set.
        var candidateValue = Math.Clamp(currentValue + (clicks * slider.SmallChange), slider.Minimum, slider.Maximum);
        if (candidateValue == currentValue)
        {
            return true;
        }

        var target = Target(slider);
        // The Value assignment sits between BeginInput and EndInput, so the change it causes falls
        // inside an input session. The finally block ends the session even if setting Value
        // throws.
        target?.BeginInput();
        try
        {
            slider.Value = candidateValue;
        }
        finally
        {
            target?.EndInput();
        }

        return true;
    }

    private static bool IsValueChangingKey(Key key)
    {
        return key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown;
    }

    /// <summary>
    /// Signed wheel delta not yet used up by whole notches.
    /// </summary>
    private sealed class WheelState
    {
        public double Remainder { get; set; }
    }
}
