using System.Collections.Generic;
using Brightness.Backends;

namespace App.Displays;

/// <summary>
/// One connected display (a target) with the indices of every path that reaches it. Record
/// equality compares PathIndices by reference, not by its elements.
/// </summary>
internal sealed record DisplayGroup(
    DisplayKey Key,
    string DeviceInterfacePath,
    string FriendlyName,
    IReadOnlyList<int> PathIndices,
    bool IsActive,
    bool IsAvailable);
