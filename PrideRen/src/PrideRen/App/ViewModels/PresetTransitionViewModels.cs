/*
 * Pairs preset option values with their display names for selection lists.
 */
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

public sealed record PresetBooleanChoice(bool Value, string Name);

public sealed record PresetTransitionChoice(PresetTransition Value, string Name);
