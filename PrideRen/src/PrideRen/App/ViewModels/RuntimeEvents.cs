using System.Windows.Input;
using PrideRen.Core.Models;

namespace PrideRen.App.ViewModels;

/// <summary>What the active-preset OSD briefly shows. <see cref="ColorHex"/> optionally tints the pill to
/// the preset's own swatch (#RRGGBB).</summary>
public sealed record PresetOsdNotice(string PresetName, PresetApplicationStatus Status, string? ColorHex = null, string? Detail = null);

/// <summary>What the persistent Chill OSD shows. <see cref="Percentage"/> is only meaningful while active.</summary>
public sealed record ChillOsdNotice(bool IsActive, uint Percentage, PresetApplicationStatus Status);

/// <summary>What the persistent Focus OSD shows. <see cref="FocusedDisplayName"/> is null/empty while Focus
/// exists but has no live target.</summary>
public sealed record FocusOsdNotice(bool IsActive, string? FocusedDisplayName, uint DimPercentage, PresetApplicationStatus Status);

/// <summary>
/// One "+N" header pill naming an independent feature that's currently active beyond the
/// featured one. <see cref="HasAction"/> is true only when both an action label and a command are set;
/// otherwise the pill is a plain label.
/// </summary>
public sealed record ActiveLayerPill(string Label, string? ActionLabel = null, ICommand? ActionCommand = null)
{
    /// <summary>
    /// A label of only whitespace counts as missing, so ("Chill", "  ", cmd) still shows as a plain
    /// label. Being computed rather than stored, this stays in step with copies made by `with` and
    /// adds nothing to record equality.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionLabel) && ActionCommand is not null;
}
