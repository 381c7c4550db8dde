/*
 * Shows a modal picker of automation types, grouped by each option's Group and narrowed by a
 * search box, and starts a draft on the view model when an available option is chosen. The view
 * model's FilterTypeOptions sets the query on Options, and the grouped view then shows only
 * options whose IsVisible is true. Typing re-primes the selection to the first visible, available
 * option. The Down and Up keys move focus between the search box and the list. Activation either
 * closes the window with a result or first opens a schedule-target or application sub-picker.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using App.SingleInstance;
using PrideRen.App.ViewModels;
using PrideRen.Core.Models;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace PrideRen.App.Views;

public partial class AutomationTypePickerWindow
{
    /// <summary>
    /// Owns the draft that an activated option starts; also supplies and filters the options.
    /// </summary>
    private readonly AutomationsViewModel _viewModel;

    internal AutomationTypePickerWindow(AutomationsViewModel viewModel)
    {
        _viewModel = viewModel;
        // Options and OptionsView are built before InitializeComponent because
        // SearchBox_TextChanged can run while the XAML loads, and it uses both.
        Options = new(viewModel.CreateTypeOptions());
        OptionsView = CreateGroupedView();
        InitializeComponent();
        DataContext = this;
        ThemeApplier.FollowSystemTheme(this);
        ClampHeightToWorkArea();
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            PrimeFirstAvailableOption();
        };
        SearchBox.LayoutUpdated += (_, _) => AlignWatermarkToEditableOrigin();
    }

    public ObservableCollection<AutomationTypeOptionViewModel> Options { get; }
    public ICollectionView OptionsView { get; }

    private ICollectionView CreateGroupedView()
    {
        var source = new CollectionViewSource { Source = Options };
        var view = source.View;
        // Hides every option whose IsVisible is false, so the grouped view holds only current
        // matches; the list is refreshed by hand after each filter pass.
        view.Filter = candidate => candidate is AutomationTypeOptionViewModel { IsVisible: true };
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AutomationTypeOptionViewModel.Group)));
        return view;
    }

    private void ClampHeightToWorkArea()
    {
        // Keeps 80 units of the work area free without going below MinHeight: with a 1040 work
        // area, MaxHeight 1200 and MinHeight 400, the result is min(1200, 960) = 960; with a 400
        // work area it is max(400, 320) = 400.
        MaxHeight = Math.Max(MinHeight, Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 80));
    }

    private void AlignWatermarkToEditableOrigin()
    {
        // Runs on every layout pass of the search box, so it returns early while the watermark is
        // hidden or the box has no arranged size yet.
        if (SearchWatermark.Visibility != Visibility.Visible || !SearchBox.IsArrangeValid || SearchBox.ActualWidth <= 0)
        {
            return;
        }

        // The rectangle of character 0 gives the x offset where typed text starts inside the box,
        // including its border and padding.
        var textStart = SearchBox.GetRectFromCharacterIndex(0);
        if (textStart.IsEmpty || double.IsNaN(textStart.X) || double.IsInfinity(textStart.X))
        {
            return;
        }

        var left = SearchBox.Margin.Left + textStart.X;
        // Skipping near-equal values matters because setting Margin triggers another layout pass,
        // which raises LayoutUpdated and calls this method again.
        if (double.IsNaN(left) || Math.Abs(SearchWatermark.Margin.Left - left) < .01)
        {
            return;
        }

        SearchWatermark.Margin = new(left, 0, 0, 0);
    }

    /// <summary>
    /// Returns true only when the dialog closes with DialogResult true; closing any other way
    /// yields false.
    /// </summary>
    internal static bool Show(AutomationsViewModel viewModel, Window owner) =>
        new AutomationTypePickerWindow(viewModel) { Owner = owner }.ShowDialog() == true;

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _viewModel.FilterTypeOptions(Options, SearchBox.Text);
        OptionsView.Refresh();
        // Until initialization finishes, only the filter runs, and the watermark, clear button and
        // empty-result toggles are left alone.
        if (!IsInitialized)
        {
            return;
        }

        var hasQuery = !string.IsNullOrEmpty(SearchBox.Text);
        SearchWatermark.Visibility = hasQuery ? Visibility.Collapsed : Visibility.Visible;
        ClearSearchButton.Visibility = hasQuery ? Visibility.Visible : Visibility.Collapsed;
        var hasMatch = Options.Any(option => option.IsVisible);
        OptionScroll.Visibility = hasMatch ? Visibility.Visible : Visibility.Collapsed;
        NoResultsText.Visibility = hasMatch ? Visibility.Collapsed : Visibility.Visible;
        PrimeFirstAvailableOption();
    }

    private void PrimeFirstAvailableOption()
    {
        // Skips options that are visible but unavailable; when none qualify, the selection is
        // cleared to null.
        var option = Options.FirstOrDefault(candidate => candidate.IsVisible && candidate.IsAvailable);
        OptionList.SelectedItem = option;
        if (option is null)
        {
            return;
        }

        // Selection alone does not move the viewport. Realize the item we
        // enter and scroll it into view before the first focus pass; this
        // prevents a selected/focused row from appearing below an item-height
        // clipping boundary.
        OptionList.UpdateLayout();
        Container(option)?.BringIntoView();
    }

    private ListBoxItem? Container(AutomationTypeOptionViewModel option) =>
        OptionList.ItemContainerGenerator.ContainerFromItem(option) as ListBoxItem;

    private void ClearSearch_Click(object sender, RoutedEventArgs e) => ClearSearch();

    private void ClearSearch()
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape with text only clears the search and is marked handled; with an empty box the key
        // is left unhandled.
        if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled only when TryActivateOption accepted the selection, so a
            // null or unavailable selection leaves the key unhandled.
            e.Handled = TryActivateOption(OptionList.SelectedItem as AutomationTypeOptionViewModel);
        }
        else if (e.Key == Key.Down)
        {
            // Unlike priming, this focuses the first visible option even when it is unavailable.
            FocusFirstVisibleOption();
            e.Handled = true;
        }
    }

    private void OptionList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            TryActivateOption(OptionList.SelectedItem as AutomationTypeOptionViewModel);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && IsFirstVisibleOptionSelected())
        {
            SearchBox.Focus();
            e.Handled = true;
        }
    }

    private bool IsFirstVisibleOptionSelected() =>
        OptionList.SelectedItem is AutomationTypeOptionViewModel selected &&
        OptionsView.Cast<object>().FirstOrDefault() == selected;

    private void FocusSelectedOption()
    {
        var option = OptionList.SelectedItem as AutomationTypeOptionViewModel ??
            OptionsView.Cast<object>().FirstOrDefault() as AutomationTypeOptionViewModel;
        if (option is null)
        {
            return;
        }

        OptionList.SelectedItem = option;
        Container(option)?.Focus();
    }

    private void FocusFirstVisibleOption()
    {
        if (OptionsView.Cast<object>().FirstOrDefault() is not AutomationTypeOptionViewModel option)
        {
            return;
        }

        OptionList.SelectedItem = option;
        // The container is generated only after a layout pass, so without UpdateLayout the lookup
        // could return null and focus would not move.
        OptionList.UpdateLayout();
        if (Container(option) is not { } container)
        {
            return;
        }

        container.Focus();
        container.BringIntoView();
    }

    // Selection and focus move on press. A click completes the typed action;
    // Space and Enter operate on the already-focused state.
    private void OptionRow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem item && item.DataContext is AutomationTypeOptionViewModel option)
        {
            TryActivateOption(option);
        }
    }

    /// <summary>
    /// Keeps the list's scroll offset in step with the scroll bar.
    /// </summary>
    private void OptionScrollBar_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e) =>
        OptionScroll.ScrollToVerticalOffset(e.NewValue);

    private void OptionScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0)
        {
            return;
        }

        // Uses the wheel delta directly as the offset: a delta of 120 scrolls up by 120 units.
        // Marking the event handled stops a second, default scroll.
        OptionScroll.ScrollToVerticalOffset(OptionScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Returns false only for a null or unavailable option; otherwise returns true. A cancelled
    /// schedule pick keeps the window open, a cancelled application pick closes it with false, and
    /// every other completed path closes it with true.
    /// </summary>
    internal bool TryActivateOption(AutomationTypeOptionViewModel? option)
    {
        if (option is null || !option.IsAvailable)
        {
            return false;
        }

        if (option.Kind == AutomationRuleKind.Schedule)
        {
            if (!AutomationScheduleTargetWindow.TryPick(_viewModel, this, out var targetKind))
            {
                return true;
            }
            _viewModel.BeginDraft(option.Kind, targetKind);
        }
        else if (option.Kind == AutomationRuleKind.Application)
        {
            if (!ApplicationPickerWindow.TryPick(_viewModel, this, out var trigger) ||
                trigger is null)
            {
                DialogResult = false;
                return true;
            }
            _viewModel.BeginApplicationDraft(trigger);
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
