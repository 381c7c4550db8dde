using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public sealed class HotkeyBinding
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public HotkeyAction? Action { get; set; }

    public DisplayTarget? Target { get; set; }

    public string Gesture { get; set; } = string.Empty;
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(BrightnessUpHotkeyAction), "brightnessUp")]
[JsonDerivedType(typeof(BrightnessDownHotkeyAction), "brightnessDown")]
[JsonDerivedType(typeof(ToggleWindowHotkeyAction), "toggleWindow")]
[JsonDerivedType(typeof(ApplyPresetHotkeyAction), "applyPreset")]
[JsonDerivedType(typeof(ToggleFocusHotkeyAction), "toggleFocus")]
[JsonDerivedType(typeof(ToggleKvmHotkeyAction), "toggleKvm")]
public abstract class HotkeyAction
{
}

public sealed class BrightnessUpHotkeyAction : HotkeyAction
{
}

public sealed class BrightnessDownHotkeyAction : HotkeyAction
{
}

public sealed class ToggleWindowHotkeyAction : HotkeyAction
{
}

/// <summary>Turns focus mode on or off.</summary>
public sealed class ToggleFocusHotkeyAction : HotkeyAction
{
}

/// <summary>Runs the KVM quick action.</summary>
public sealed class ToggleKvmHotkeyAction : HotkeyAction
{
}

public sealed class ApplyPresetHotkeyAction : HotkeyAction
{
    public Guid PresetId { get; set; }
}

public static class HotkeyBindingSettings
{
    public static HotkeyBinding? FindHotkeyBinding<TAction>(
        this AppSettings settings,
        Func<HotkeyBinding, bool>? predicate = null)
        where TAction : HotkeyAction
        => (settings.HotkeyBindings ?? [])
            .LastOrDefault(binding =>
                binding?.Action is TAction
                && (predicate is null || predicate(binding)));

    public static bool HasExactAllConnectedTarget(this HotkeyBinding binding)
        => binding.Target is AllConnectedTarget { Except: null or { Length: 0 } };
}
