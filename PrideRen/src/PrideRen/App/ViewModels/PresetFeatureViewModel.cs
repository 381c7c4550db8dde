/*
 * Represents one monitor feature inside a preset. Value is the target percentage the user edits.
 * CurrentValue is the last reading taken from a MonitorFeature. Both values are clamped to 100 in
 * the constructor and in their setters.
 */
using System;
using PrideRen.App.Mvvm;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed class PresetFeatureViewModel : ObservableObject
{
	private readonly byte _code;

	private string _name;
	private bool _isEnabled;
	private uint _value;
	private uint _currentValue;
	private readonly FeatureKind _kind;

	public byte Code => _code;

	public string Name
	{
		get => _name;
		private set => Set(ref _name, value);
	}

	public FeatureKind Kind => _kind;

	/// <summary>
	/// The X2 format gives two uppercase hex digits, so 0x10 becomes "M10" and 0x0A becomes "M0A".
	/// </summary>
	public string CodeText => $"M{_code:X2}";

	public bool IsBrightness => _code == 0x10;

	public bool IsEnabled
	{
		get => _isEnabled;
		set => Set(ref _isEnabled, value);
	}

	public uint Value
	{
		get => _value;
		set
		{
			// Values above 100 are clamped: 150 is stored as 100. ValueCaption is raised only when
			// the stored value changes, so setting 150 when the value is already 100 raises
			// nothing.
			if (Set(ref _value, Math.Min(value, 100u)))
			{
				Raise(nameof(ValueCaption));
			}
		}
	}

	public string ValueCaption => $"{Value}%";

	public uint CurrentValue
	{
		get => _currentValue;
		private set => Set(ref _currentValue, Math.Min(value, 100u));
	}

	public PresetFeatureViewModel(byte code, string name, FeatureKind kind, bool isEnabled, uint value, uint currentValue)
	{
		_code = code;
		_name = name;
		_kind = kind;
		_isEnabled = isEnabled;
		_value = Math.Min(value, 100u);
		_currentValue = Math.Min(currentValue, 100u);
	}

	internal void ApplyMonitorFeature(MonitorFeature freshFeature)
	{
		Name = freshFeature.Name;
		// Name is always replaced. A null Percentage keeps the previous CurrentValue instead of
		// resetting it.
		if (freshFeature.Percentage is { } curr)
		{
			CurrentValue = curr;
		}
	}
}
