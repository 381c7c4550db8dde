/*
 * Marking any UIElement with IsDragRegion=true makes a left press on it move the window that
 * contains it. The press is ignored when it started on a button, text box, selector, scroll bar,
 * thumb or hyperlink inside the region. That check walks up from the original source, using
 * logical parents for content elements and visual parents otherwise, and stops at the region.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PrideRen.App.Behaviors;

public static class WindowDragBehavior
{
    public static readonly DependencyProperty IsDragRegionProperty =
        DependencyProperty.RegisterAttached(
            "IsDragRegion",
            typeof(bool),
            typeof(WindowDragBehavior),
            new PropertyMetadata(false, OnIsDragRegionChanged));

    public static void SetIsDragRegion(DependencyObject element, bool value)
    {
        element.SetValue(IsDragRegionProperty, value);
    }

    public static bool GetIsDragRegion(DependencyObject element)
    {
        return (bool)element.GetValue(IsDragRegionProperty);
    }

    private static void OnIsDragRegionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // The property-changed callback fires only on an actual change, so repeated true
            // values do not subscribe twice.
            element.PreviewMouseLeftButtonDown += DragRegion_PreviewMouseLeftButtonDown;
        }
        else
        {
            element.PreviewMouseLeftButtonDown -= DragRegion_PreviewMouseLeftButtonDown;
        }
    }

    private static void DragRegion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.Handled)
        {
            return;
        }

        if (sender is not UIElement dragRegion)
        {
            return;
        }

        // This leaves presses on interactive children to those controls.
        if (IsInteractiveSource(e.OriginalSource as DependencyObject, dragRegion))
        {
            return;
        }

        var window = Window.GetWindow(dragRegion);
        if (window is null)
        {
            return;
        }

        try
        {
            // DragMove runs until the button is released and throws InvalidOperationException if
            // the left button is no longer down. In that case the event stays unhandled.
            window.DragMove();
            e.Handled = true;
        }
        catch (InvalidOperationException)
        {
        }
    }

    internal static bool IsInteractiveSource(DependencyObject? source, DependencyObject region)
    {
        // If the source is not inside the region, the walk climbs to the root and still returns
        // false unless it meets an interactive control.
        for (var current = source; current is not null && !ReferenceEquals(current, region); current = ParentOf(current))
        {
            if (current is ButtonBase or TextBoxBase or Selector or ScrollBar or Thumb or Hyperlink)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? ParentOf(DependencyObject element)
    {
        // FrameworkContentElement such as Hyperlink is not a Visual, and
        // VisualTreeHelper.GetParent would throw for it, so its logical Parent is used.
        return element is FrameworkContentElement content
            ? content.Parent
            : VisualTreeHelper.GetParent(element);
    }
}
