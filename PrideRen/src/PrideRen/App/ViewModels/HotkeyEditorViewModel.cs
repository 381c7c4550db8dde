/*
 * Holds the editing state for one hotkey binding. The owner supplies delegates that read and write
 * the stored gesture text, so this class keeps no copy of the gesture. StartCaptureCommand turns
 * on capture mode. TryCapture then stores the next acceptable key combination and ends capture.
 * ClearCommand removes the binding. Conflict text is pushed in from outside through
 * SetConflictWarning.
 */
using System;
using System.Windows.Input;
using App.Desktop;
using PrideRen.App.Mvvm;
using PrideRen.Core.Abstractions;

namespace PrideRen.App.ViewModels;

public sealed class HotkeyEditorViewModel : ObservableObject
{
	private readonly string _labelKey;

	private readonly Func<string> _get;

	private readonly Action<string?> _set;
	private bool _key;
	private string _message = string.Empty;
	private readonly RelayCommand _command;
	private readonly RelayCommand _commandTwo;
	private readonly HotkeyActionKind _kind;

	public string Label => Localizer.Of(_labelKey);

	public HotkeyActionKind Kind => _kind;

	public string Gesture => _get();

	/// <summary>
	/// DisplayText depends on this flag, because it shows either the capturing prompt or the stored
	/// gesture, so every change also raises DisplayText.
	/// </summary>
	public bool IsCapturing
	{
		get => _key;
		private set
		{
			Set(ref _key, value);
			Raise(nameof(DisplayText));
		}
	}

	public string DisplayText => IsCapturing ? Localizer.Of(Localizer.HotkeyCapturing) : Adapters.HotkeyText.ToDisplayText(_get());

	public string ConflictWarning
	{
		get => _message;
		private set
		{
			// Null is turned into an empty string. HasConflict is raised only when Set reports
			// that the text actually changed.
			if (Set(ref _message, value ?? string.Empty))
			{
				Raise(nameof(HasConflict));
			}
		}
	}

	public bool HasConflict => !string.IsNullOrWhiteSpace(_message);

	public RelayCommand StartCaptureCommand => _command;

	public RelayCommand ClearCommand => _commandTwo;

	public HotkeyEditorViewModel(string labelKey, Func<string> get, Action<string?> set, HotkeyActionKind kind = HotkeyActionKind.Preset)
	{
		_labelKey = labelKey;
		_get = get;
		_set = set;
		_kind = kind;
		_command = new RelayCommand(StartCapture, null);
		_commandTwo = new RelayCommand(Clear, null);
	}

	internal void SetConflictWarning(string msg)
	{
		ConflictWarning = msg ?? string.Empty;
	}

	public void RefreshLocalization()
	{
		Raise(nameof(Label));
		Raise(nameof(DisplayText));
	}

	/// <summary>
	/// Returns false and leaves capture mode on when capture is off, when no modifier is held, or
	/// when HotkeyText.IsFunctionKey flags the key. For example, Shift with no other modifier
	/// passes the modifier check.
	/// </summary>
	public bool TryCapture(ModifierKeys modifiers, Key key)
	{
		if (!IsCapturing || modifiers == ModifierKeys.None || Adapters.HotkeyText.IsFunctionKey(key))
		{
			return false;
		}

		_set(Adapters.HotkeyText.ToStorageText(modifiers, key));
		IsCapturing = false;
		// Gesture and DisplayText read through _get, so they are raised after _set has written the
		// new value.
		Raise(nameof(Gesture));
		Raise(nameof(DisplayText));
		return true;
	}

	public void CancelCapture() => IsCapturing = false;

	private void StartCapture() => IsCapturing = true;

	private void Clear()
	{
		// Passing null through the setter delegate is how the binding is removed.
		_set(null);
		IsCapturing = false;
		Raise(nameof(Gesture));
		Raise(nameof(DisplayText));
	}
}
