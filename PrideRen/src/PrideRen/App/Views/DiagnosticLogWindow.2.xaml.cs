/*
 * Shows a themed window listing diagnostic entries through a view model that filters them by typed
 * text and copies the entries left visible to the clipboard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Input;
using Adapters;
using App.SingleInstance;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.Views;

public partial class DiagnosticLogWindow
{
    internal DiagnosticLogWindow(IReadOnlyList<DiagnosticEntry> entries, ICommand exportCommand)
    {
        InitializeComponent();
        ThemeApplier.FollowSystemTheme(this);
        DataContext = new DiagnosticLogViewModel(entries, exportCommand);
    }
}

/// <summary>
/// Filters the log entries as the user types. Copying uses the same visible
/// filtered view.
/// </summary>
internal sealed class DiagnosticLogViewModel : ObservableObject
{
    private string _filter = string.Empty;
    private string _status = string.Empty;

    public DiagnosticLogViewModel(
        IReadOnlyList<DiagnosticEntry> entries,
        ICommand exportCommand)
    {
        // ToList gives the view its own list, so later changes to the caller's list do not reach
        // the view.
        Entries = new ListCollectionView(entries.ToList());
        Entries.Filter = MatchesFilter;
        ExportCommand = exportCommand;
        // Copy is enabled only while the filtered view has entries, because IsEmpty reflects the
        // filter.
        CopyCommand = new RelayCommand(CopyVisibleEntries, () => !Entries.IsEmpty);
    }

    public ICollectionView Entries { get; }
    public ICommand ExportCommand { get; }
    public RelayCommand CopyCommand { get; }

    public string Filter
    {
        get => _filter;
        set
        {
            // Only a real change refreshes the view and re-evaluates whether Copy can run.
            if (Set(ref _filter, value))
            {
                Entries.Refresh();
                CopyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// A blank or whitespace filter shows every entry; otherwise an entry matches when its Area or
    /// Message contains the text, ignoring case under the current culture.
    /// </summary>
    private bool MatchesFilter(object item) =>
        string.IsNullOrWhiteSpace(Filter) ||
        item is DiagnosticEntry entry &&
        (entry.Area.Contains(Filter, StringComparison.CurrentCultureIgnoreCase) ||
         entry.Message.Contains(Filter, StringComparison.CurrentCultureIgnoreCase));

    private void CopyVisibleEntries()
    {
        // Enumerating the view yields only filtered entries, each written as one tab-separated
        // line of short date/time, area and message.
        var lines = Entries
            .Cast<DiagnosticEntry>()
            .Select(entry => $"{entry.Timestamp.ToString("g", Localizer.GetCulture())}\t{entry.Area}\t{entry.Message}");
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
        Status = Localizer.Translate("DiagnosticLogCopied");
    }
}
