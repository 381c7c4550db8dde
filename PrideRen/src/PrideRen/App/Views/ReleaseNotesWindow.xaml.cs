/*
 * Builds the release notes window from ReleaseNotesCatalog.All. The view model treats the first
 * entry as the latest release and wraps each remaining one in a per-item model. That model carries
 * an IsExpanded flag for binding. HasPrevious lets the view drop the earlier section when the list
 * holds one entry or none.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace PrideRen.App.Views
{
    /// <summary>The release notes of this version and the earlier ones (collapsed).</summary>
    public partial class ReleaseNotesWindow : Window
    {
        public ReleaseNotesWindow()
        {
            InitializeComponent();
            global::App.Settings.ThemeManager.ApplyWhenReady(this);
            DataContext = new ReleaseNotesViewModel(ReleaseNotesCatalog.All);
        }
    }

    internal sealed class ReleaseNotesViewModel
    {
        public ReleaseNotesViewModel(IReadOnlyList<ReleaseNote> releaseNotes)
        {
            // Catalog order decides which note is the latest. For three notes, Latest is index 0
            // and Previous holds two. An empty list gives null and an empty array.
            Latest = releaseNotes.Count > 0 ? releaseNotes[0] : null;
            Previous = releaseNotes
                .Skip(1)
                .Select(note => new PreviousReleaseViewModel(note))
                .ToArray();
        }

        public ReleaseNote? Latest { get; }

        public IReadOnlyList<PreviousReleaseViewModel> Previous { get; }

        public bool HasPrevious => Previous.Count > 0;
    }

    internal sealed class PreviousReleaseViewModel : INotifyPropertyChanged
    {
        private bool _isExpanded;

        public PreviousReleaseViewModel(ReleaseNote note)
        {
            Note = note;
        }

        public ReleaseNote Note { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // The value is left unchanged when equal, so setting true twice raises
                // PropertyChanged only once.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
