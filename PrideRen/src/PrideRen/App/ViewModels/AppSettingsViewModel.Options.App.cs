/*
 * Immutable records pairing each settings option value with its display name; the preset id and
 * the prevent-sleep duration may be null.
 */
using System;
using PrideRen.Core.Models;
#nullable enable

namespace PrideRen.App.ViewModels
{
    public sealed record ThemeOption(AppTheme Value, string Name);

    public sealed record LanguageOption(AppLanguage Value, string Name);

    public sealed record PresetSelectionOption(Guid? PresetId, string Name);

    public sealed record BatteryThresholdOption(int Percent, string Name);

    public sealed record PreventSleepModeOption(string Key, string Name, TimeSpan? Duration = null);
}
