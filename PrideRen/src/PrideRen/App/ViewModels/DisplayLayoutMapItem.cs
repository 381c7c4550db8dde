/*
 * Immutable data for one monitor tile on the layout map: position, size, labels, primary flag and
 * select command.
 */
using System.Windows;
using PrideRen.App.Mvvm;

namespace PrideRen.App.ViewModels;

public sealed record DisplayLayoutMapItem(
    MonitorEditorViewModel Monitor,
    double Left,
    double Top,
    double Width,
    double Height,
    string Number,
    string DisplayName,
    string ResolutionSummary,
    bool IsPrimary,
    RelayCommand SelectCommand);
