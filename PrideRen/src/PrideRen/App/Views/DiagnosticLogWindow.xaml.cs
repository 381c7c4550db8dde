/*
 * Shows a list of diagnostic entries with a text filter, a copy-to-clipboard action for the
 * entries currently visible, and an export command supplied by the caller. The view model wraps a
 * copy of the entries in a collection view whose filter matches Area or Message without regard to
 * case. Changing Filter refreshes that view and re-checks whether Copy can run.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using App.Desktop;
using App.Settings;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.Views;

public partial class DiagnosticLogWindow : Window
{
    internal DiagnosticLogWindow(IReadOnlyList<DiagnosticEntry> entries, ICommand exportCommand)
    {
        InitializeComponent();
        ThemeManager.ApplyWhenReady(this);
        DataContext = new DiagnosticLogViewModel(entries, exportCommand);
    }
}

internal sealed class DiagnosticLogViewModel : ObservableObject
{
    private string _filter = string.Empty;
    private string _status = string.Empty;

    public ICollectionView Entries { get; }
    public ICommand ExportCommand { get; }
    public RelayCommand CopyCommand { get; }

    public string Filter
    {
        get => _filter;
        set
        {
            // Set returns false when the value is unchanged, which skips the refresh.
            if (!Set(ref _filter, value))
            {
                return;
            }

            Entries.Refresh();
            // Copy becomes disabled when the filter hides every entry.
            CopyCommand.RaiseCanExecuteChanged();
        }
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public DiagnosticLogViewModel(IReadOnlyList<DiagnosticEntry> entries, ICommand exportCommand)
    {
        // ToList takes a snapshot, so later changes to the caller's list are not shown.
        Entries = new ListCollectionView(entries.ToList());
        Entries.Filter = MatchesFilter;
        ExportCommand = exportCommand;
        CopyCommand = new RelayCommand(CopyVisibleEntries, () => !Entries.IsEmpty);
    }

    private bool MatchesFilter(object item)
    {
        // An empty or whitespace-only filter shows every entry.
        if (string.IsNullOrWhiteSpace(Filter))
        {
            return true;
        }

        return item is DiagnosticEntry entry &&
               (entry.Area.Contains(Filter, StringComparison.CurrentCultureIgnoreCase) ||
                entry.Message.Contains(Filter, StringComparison.CurrentCultureIgnoreCase));
    }

    private void CopyVisibleEntries()
    {
        var lines = Entries.Cast<DiagnosticEntry>()
            .Select(entry => $"{entry.Timestamp.ToString("g", Localizer.CurrentCulture())}\t{entry.Area}\t{entry.Message}");
        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, lines));
        // Status changes only after a copy and is not cleared when the filter changes.
        Status = Localizer.Format("DiagnosticLogCopied");
    }
}
