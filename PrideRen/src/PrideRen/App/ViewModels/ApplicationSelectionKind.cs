namespace PrideRen.App.ViewModels;

/// <summary>
/// Result of picking an application, including ambiguous and duplicate matches and a refused
/// (unsupported) one.
/// </summary>
public enum ApplicationSelectionKind
{
    None = 0,
    Picked = 1,
    Ambiguous = 2,
    Duplicate = 3,
    Unsupported = 4,
}
