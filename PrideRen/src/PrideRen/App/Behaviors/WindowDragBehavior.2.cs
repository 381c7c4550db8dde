using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PrideRen.App.Behaviors;

/// <summary>
/// Lets a panel element declare itself draggable through an attached property; a left press on it
/// becomes <c>Window.DragMove()</c>, which lets Windows manage the placement of the window.
/// </summary>
public static class WindowDragBehavior
{
    /// <summary>
    /// Marks a panel element as a window-drag surface. Interactive elements inside it (button, slider,
    /// hyperlink) keep their own action and do not start a drag.
    /// </summary>
    public static readonly DependencyProperty IsDragRegionProperty =
        DependencyProperty.RegisterAttached(
            "IsDragRegion",
            typeof(bool),
            typeof(WindowDragBehavior),
            new PropertyMetadata(false, OnIsDragRegionChanged));

    /// <summary>Gets whether <paramref name="element"/> is marked as a window-drag surface.</summary>
    public static bool GetIsDragRegion(DependencyObject element)
        => (bool)element.GetValue(IsDragRegionProperty);

    /// <summary>Marks or clears a window-drag surface on <paramref name="element"/>.</summary>
    public static void SetIsDragRegion(DependencyObject element, bool value)
        => element.SetValue(IsDragRegionProperty, value);

    private static void OnIsDragRegionChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not UIElement element)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            element.PreviewMouseLeftButtonDown += DragRegion_PreviewMouseLeftButtonDown;
            return;
        }

        element.PreviewMouseLeftButtonDown -= DragRegion_PreviewMouseLeftButtonDown;
    }

    private static void DragRegion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press already handled below, such as by a control that consumed it, never starts a
        // drag.
        if (e.ChangedButton != MouseButton.Left
            || e.Handled
            || sender is not UIElement region
            || IsInteractiveSource(e.OriginalSource as DependencyObject, region))
        {
            return;
        }

        var window = Window.GetWindow(region);
        if (window is null)
        {
            return;
        }

        // DragMove throws if the button is no longer pressed (quick release, lost capture).
        // After a completed drag the press is marked handled so nothing else in the region reacts to it.
        try
        {
            // DragMove blocks until the button is released, so Handled is set only after the drag
            // ends.
            window.DragMove();
            e.Handled = true;
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Walks up from the press source until the marked ancestor: any button, text input, selector, scroll
    /// bar, thumb or hyperlink on the path keeps its press. <paramref name="source"/> may be a content
    /// element, so the logical parent is followed for those and the visual parent otherwise.
    /// </summary>
    internal static bool IsInteractiveSource(DependencyObject? source, DependencyObject region)
    {
        // The walk stops at the marked region itself, so interactive elements above the region are
        // not considered.
        for (var element = source; element is not null && element != region; element = ParentOf(element))
        {
            if (element is ButtonBase or TextBoxBase or Selector or ScrollBar or Thumb or Hyperlink)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? ParentOf(DependencyObject element)
        => element is FrameworkContentElement content
            ? content.Parent
            : VisualTreeHelper.GetParent(element);
}
