/*
 * Carries the refreshed monitor items and whether the settings were already refreshed during that
 * pass.
 */
using System.Collections.Generic;
using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

public sealed record SettingsDisplayRefreshResult(
    IReadOnlyList<MonitorItemViewModel> Monitors,
    bool SettingsAlreadyRefreshed);
