using System.Collections.Generic;

namespace App.Displays;

/// <summary>
/// Record equality compares Indices by reference, not by its elements.
/// </summary>
internal sealed record MonitorProfile(
    DisplayKey Layout,
    string Name,
    string Description,
    IReadOnlyList<int> Indices,
    bool IsActive,
    bool IsHidden);
