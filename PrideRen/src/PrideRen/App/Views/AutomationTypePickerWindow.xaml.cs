/*
 * A modal picker that lists automation type options grouped by their Group value, narrows them as
 * the user types, and turns the chosen option into a draft on the automations view model. Each
 * keystroke runs the view model's filter over Options, which updates each option's IsVisible, and
 * then refreshes the grouped view, whose own filter hides invisible options. The first visible,
 * available option is then selected, so Enter and the arrow keys work while focus stays in the
 * search box. Enter, Space and row clicks all go through TryActivateOption, which may open a
 * schedule or application sub-picker before setting DialogResult.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using App.Settings;
using PrideRen.App.ViewModels;

namespace PrideRen.App.Views;

public partial class AutomationTypePickerWindow : Window
{
    private readonly AutomationsViewModel _viewModel;
    /// <summary>
    /// Min and max heights as set in XAML, captured once so that every clamp starts from them
    /// rather than from a value an earlier clamp already reduced.
    /// </summary>
    private readonly double _configuredMinHeight;
    private readonly double _configuredMaxHeight;

    public ObservableCollection<AutomationTypeOptionViewModel> Options { get; }

    public ICollectionView OptionsView { get; }

    internal AutomationTypePickerWindow(AutomationsViewModel viewModel)
    {
        _viewModel = viewModel;
        // Holds every option; searching toggles IsVisible in place instead of removing items.
        Options = new ObservableCollection<AutomationTypeOptionViewModel>(viewModel.CreateTypeOptions());
        // SearchBox_TextChanged refreshes OptionsView before its IsInitialized check, so the view
        // has to exist before InitializeComponent wires that handler.
        OptionsView = CreateGroupedView();

        InitializeComponent();
        DataContext = this;
        // Read after InitializeComponent, because that is where the XAML values are applied.
        _configuredMinHeight = MinHeight;
        _configuredMaxHeight = MaxHeight;

        ThemeManager.ApplyWhenReady(this);
        // The window is still hidden at this point; measure for the monitor of
        // its owner, which will actually display the modal.
        SourceInitialized += (_, _) =>
        {
            // The clamp runs as soon as a native handle exists, and the same clamp is also passed
            // to the centering helper as a callback.
            ClampHeightToTargetWorkArea();
            NativeDisplay.CenterAfterAdditionalLayout(this, ClampHeightToTargetWorkArea);
        };
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            PrimeFirstAvailableOption();
        };
        // LayoutUpdated fires on many layout passes; the alignment method returns early whenever
        // nothing needs to change.
        SearchBox.LayoutUpdated += (_, _) => AlignWatermarkToEditableOrigin();
    }

    private ICollectionView CreateGroupedView()
    {
        var groupedOptions = new CollectionViewSource { Source = Options }.View;
        // The filter only reads IsVisible, so changes to IsVisible show up only after
        // OptionsView.Refresh.
        groupedOptions.Filter = candidate => candidate is AutomationTypeOptionViewModel { IsVisible: true };
        groupedOptions.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AutomationTypeOptionViewModel.Group)));
        return groupedOptions;
    }

    private void ClampHeightToTargetWorkArea()
    {
        var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // While the window is hidden and has an owner, the owner's monitor is measured; once it is
        // visible, or if it has no owner, its own monitor is used.
        var monitorBounds = IsVisible || Owner == null
            ? NativeDisplay.MonitorFromWindow(windowHandle)
            : NativeDisplay.MonitorFromWindow(new System.Windows.Interop.WindowInteropHelper(Owner).EnsureHandle());

        if (!IsVisible)
        {
            // A hidden helper window has no monitor yet, so make the measurement
            // reflect the monitor that will host the automation picker.
            NativeDisplay.MoveWindowToMonitor(windowHandle, monitorBounds);
        }

        var dpi = NativeDisplay.GetDpiForWindow(windowHandle);
        // Divides the monitor height by the DPI scale and keeps 80 units of margin, with a floor
        // of 1. For example, a height of 2160 at dpi 192 gives 2160 / 2 − 80 = 1000.
        var availableHeight = Math.Max(1d, monitorBounds.Height() / (dpi / 96.0) - 80d);
        MinHeight = Math.Min(_configuredMinHeight, availableHeight);
        // MaxHeight never falls below MinHeight. With configured limits of 400 and 900, an
        // available height of 1000 keeps 400 and 900; an available height of 300 gives 300 and
        // 300.
        MaxHeight = Math.Min(_configuredMaxHeight, Math.Max(MinHeight, availableHeight));
        // Applies the new limits right away, before centering measures the window.
        UpdateLayout();
    }

    /// <summary>
    /// Lines the watermark up with the position of the search box's first character.
    /// </summary>
    private void AlignWatermarkToEditableOrigin()
    {
        if (SearchWatermark.Visibility != Visibility.Visible)
        {
            return;
        }

        // Before the box is arranged, the character rectangle is not usable.
        if (!SearchBox.IsArrangeValid || SearchBox.ActualWidth <= 0)
        {
            return;
        }

        var firstCharacterBounds = SearchBox.GetRectFromCharacterIndex(0);
        if (firstCharacterBounds.IsEmpty || double.IsNaN(firstCharacterBounds.X) ||
            double.IsInfinity(firstCharacterBounds.X))
        {
            return;
        }

        var textLeft = SearchBox.Margin.Left + firstCharacterBounds.X;
        // The tolerance stops a redundant Margin assignment. Such an assignment would trigger
        // another layout pass and another LayoutUpdated call.
        if (double.IsNaN(textLeft) || Math.Abs(SearchWatermark.Margin.Left - textLeft) < 0.01)
        {
            return;
        }

        SearchWatermark.Margin = new Thickness(textLeft, 0, 0, 0);
    }

    internal static bool Show(AutomationsViewModel viewModel, Window owner)
    {
        return new AutomationTypePickerWindow(viewModel)
        {
            Owner = owner
        }.ShowDialog() ?? false;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Filtering runs even before initialization so that Options and the view always match the
        // current text.
        _viewModel.FilterTypeOptions(Options, SearchBox.Text);
        OptionsView.Refresh();

        // The named elements below may not be ready yet while InitializeComponent is running.
        if (!IsInitialized)
        {
            return;
        }

        var isSearching = !string.IsNullOrEmpty(SearchBox.Text);
        SearchWatermark.Visibility = isSearching ? Visibility.Collapsed : Visibility.Visible;
        ClearSearchButton.Visibility = isSearching ? Visibility.Visible : Visibility.Collapsed;

        // Checks Options rather than the view; both reflect IsVisible after the refresh above.
        var hasResults = Options.Any(option => option.IsVisible);
        OptionScroll.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;
        NoResultsText.Visibility = hasResults ? Visibility.Collapsed : Visibility.Visible;
        PrimeFirstAvailableOption();
    }

    /// <summary>
    /// The search TextBox keeps focus, so arrow-key navigation only works if
    /// the list selection is explicitly primed with the first visible
    /// available option.
    /// </summary>
    private void PrimeFirstAvailableOption()
    {
        // Skips unavailable options; when none qualifies, the selection is cleared.
        var first = Options.FirstOrDefault(option => option.IsVisible && option.IsAvailable);
        OptionList.SelectedItem = first;

        if (first is not null)
        {
            // Forces containers to be generated so that Container can find the selected row.
            OptionList.UpdateLayout();
            Container(first)?.BringIntoView();
        }
    }

    /// <summary>
    /// Returns null when no container has been realized for the item.
    /// </summary>
    private ListBoxItem? Container(AutomationTypeOptionViewModel option) =>
        OptionList.ItemContainerGenerator.ContainerFromItem(option) as ListBoxItem;

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        ClearSearch();
    }

    private void ClearSearch()
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape with an empty search box is not handled here.
        if (e.Key != Key.Escape || SearchBox.Text.Length == 0)
        {
            return;
        }

        ClearSearch();
        e.Handled = true;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter in the search box activates whatever PrimeFirstAvailableOption selected.
                TryActivateOption(OptionList.SelectedItem as AutomationTypeOptionViewModel);
                e.Handled = true;
                break;

            case Key.Down:
                FocusFirstVisibleOption();
                e.Handled = true;
                break;
        }
    }

    private void OptionList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            case Key.Space:
                TryActivateOption(OptionList.SelectedItem as AutomationTypeOptionViewModel);
                e.Handled = true;
                break;

            case Key.Up:
                // Only the first row hands focus back to the search box; any other Up press is
                // left to the ListBox.
                if (IsFirstVisibleOptionSelected())
                {
                    SearchBox.Focus();
                    e.Handled = true;
                }
                break;
        }
    }

    private bool IsFirstVisibleOptionSelected()
    {
        // Compares against the first item in the filtered view, which may be an unavailable
        // option.
        return OptionList.SelectedItem is AutomationTypeOptionViewModel selectedOption &&
               OptionsView.Cast<object>().FirstOrDefault() == selectedOption;
    }

    /// <summary>
    /// Selects and focuses the first visible option when moving down from the
    /// search box. Ensures layout first so the just-rendered item container can
    /// receive navigation focus.
    /// </summary>
    private void FocusFirstVisibleOption()
    {
        // The first visible option is selected even if it is unavailable; TryActivateOption will
        // then refuse it.
        if (OptionsView.Cast<object>().FirstOrDefault() is not AutomationTypeOptionViewModel first)
        {
            return;
        }

        OptionList.SelectedItem = first;
        OptionList.UpdateLayout();

        if (Container(first) is { } container)
        {
            container.Focus();
            container.BringIntoView();
        }
    }

    /// <summary>
    /// Attached through the option container style so clicking anywhere in the
    /// row activates its option.
    /// </summary>
    private void OptionRow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: AutomationTypeOptionViewModel option })
        {
            TryActivateOption(option);
        }
    }

    private void OptionScrollBar_Scroll(object sender, ScrollEventArgs e)
    {
        // The separate scrollbar drives the ScrollViewer directly by its new value.
        OptionScroll.ScrollToVerticalOffset(e.NewValue);
    }

    private void OptionScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        // Scrolls by the raw Delta, for example 120 units per standard wheel notch, and scrolling
        // up gives a positive Delta that lowers the offset.
        OptionScroll.ScrollToVerticalOffset(OptionScroll.VerticalOffset - e.Delta);
        e.Handled = true; // Keep the parent panel still
    }

    /// <summary>
    /// Shared Enter/Space/click entry point.
    /// </summary>
    internal bool TryActivateOption(AutomationTypeOptionViewModel? option)
    {
        // Returns false only when nothing could be activated. True means the input was handled,
        // even if the window stays open.
        if (option is null || !option.IsAvailable)
        {
            return false;
        }

        if (option.Kind == AutomationRuleKind.Schedule)
        {
            // Cancelling the schedule picker leaves this picker open so that another type can be
            // chosen.
            if (!AutomationScheduleTargetWindow.TryPick(_viewModel, this, out var intervalText))
            {
                return true; // Keep the picker open
            }

            _viewModel.BeginDraft(option.Kind, intervalText);
        }
        else if (option.Kind == AutomationRuleKind.Application)
        {
            // Unlike a schedule, cancelling the application picker closes this picker with a false
            // result.
            if (!ApplicationPickerWindow.TryPick(_viewModel, this, out var trigger) || trigger is null)
            {
                DialogResult = false;
                return true;
            }

            _viewModel.BeginApplicationDraft(trigger);
            // Returns here, so the shared DialogResult assignment below is reached only by
            // schedule and plain kinds.
            DialogResult = true;
            return true;
        }
        else
        {
            _viewModel.BeginDraft(option.Kind);
        }

        DialogResult = true;
        return true;
    }
}
