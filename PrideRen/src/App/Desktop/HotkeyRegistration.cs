/*
 * Links an OS hotkey id to its gesture, action and optional preset.
 */
using PrideRen.Core.Models;

namespace App.Desktop;

internal sealed record HotkeyRegistration(int Id, string Gesture, Guid? PresetId, HotkeyAction Action);
