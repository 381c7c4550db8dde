/*
 * Represents one input source in an editor list and exposes its code, editable name, main-window
 * visibility and idle-dimming flag to bindings. The owner supplies the test and move actions as
 * delegates that receive this instance, so the owning list performs the test and the reordering.
 * The owner must call UpdateMoveAvailability to say whether moving up or down is possible. Until
 * then both flags stay false and the move commands cannot run. RefreshLocalization re-raises the
 * translated labels after a language change.
 */
using System;
using System.Threading.Tasks;
using Adapters;
using PrideRen.App.Mvvm;
using PrideRen.App.Services;
using PrideRen.Core.Models;

#nullable enable

namespace PrideRen.App.ViewModels
{
    public sealed class InputEditorViewModel : ObservableObject
    {
        private readonly Func<InputEditorViewModel, Task> test;
        private readonly byte code;
        private string? name;
        private bool isShownInMainWindow;
        private bool isIdleDimmingAllowed;
        private bool canMoveUp;
        private bool canMoveDown;

        public byte Code => code;

        public string CodeText => $"{AppText.InputCodeText}{Code:X2}";

        public string Name
        {
            // The null-forgiving read relies on the constructor having assigned the source name.
            get => name!;
            set => Set(ref name, value, nameof(Name));
        }

        public bool IsShownInMainWindow
        {
            get => isShownInMainWindow;
            set
            {
                // The dependent labels are re-raised only when Set reports that the value actually
                // changed.
                if (!Set(ref isShownInMainWindow, value, nameof(IsShownInMainWindow))) return;
                Raise(nameof(VisibilityActionLabel));
                Raise(nameof(VisibilityStatus));
            }
        }

        public bool IsIdleDimmingAllowed
        {
            get => isIdleDimmingAllowed;
            set => Set(ref isIdleDimmingAllowed, value, nameof(IsIdleDimmingAllowed));
        }

        public string VisibilityActionLabel => Localizer.Translate(IsShownInMainWindow ? AppTextKeys.InputHide : AppTextKeys.InputShow);

        public string VisibilityStatus => Localizer.Translate(IsShownInMainWindow ? AppTextKeys.InputVisible : AppTextKeys.InputHidden);

        public bool CanMoveUp => canMoveUp;

        public bool CanMoveDown => canMoveDown;

        public AsyncRelayCommand TestCommand { get; }

        public RelayCommand ToggleVisibilityCommand { get; }

        public RelayCommand MoveUpCommand { get; }

        public RelayCommand MoveDownCommand { get; }

        public InputEditorViewModel(InputSource source, bool isShownInMainWindow, bool isIdleDimmingAllowed, Func<InputEditorViewModel, Task> test, Action<InputEditorViewModel> moveUp, Action<InputEditorViewModel> moveDown)
        {
            code = source.Code;
            name = source.Name;
            this.isShownInMainWindow = isShownInMainWindow;
            this.isIdleDimmingAllowed = isIdleDimmingAllowed;
            this.test = test;
            // The test delegate receives this instance, and the command has no can-execute check.
            TestCommand = new AsyncRelayCommand(() => this.test(this), null);
            ToggleVisibilityCommand = new RelayCommand(() => IsShownInMainWindow = !IsShownInMainWindow, null);
            // The move commands are gated on the availability flags, which start false.
            MoveUpCommand = new RelayCommand(() => moveUp(this), () => CanMoveUp);
            MoveDownCommand = new RelayCommand(() => moveDown(this), () => CanMoveDown);
        }

        internal void UpdateMoveAvailability(bool canMoveUp, bool canMoveDown)
        {
            // Each flag is compared first, so notifications and can-execute refreshes fire only on
            // a real change: calling with (true, false) twice raises only once.
            if (this.canMoveUp != canMoveUp)
            {
                this.canMoveUp = canMoveUp;
                Raise(nameof(CanMoveUp));
                // RaiseCanExecuteChanged makes bound controls re-query the predicate, which reads
                // the flag just set.
                MoveUpCommand.RaiseCanExecuteChanged();
            }

            if (this.canMoveDown == canMoveDown) return;
            this.canMoveDown = canMoveDown;
            Raise(nameof(CanMoveDown));
            MoveDownCommand.RaiseCanExecuteChanged();
        }

        public void RefreshLocalization()
        {
            Raise(nameof(VisibilityActionLabel));
            Raise(nameof(VisibilityStatus));
        }
    }
}
