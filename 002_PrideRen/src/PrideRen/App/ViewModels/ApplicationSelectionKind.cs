namespace PrideRen.App.ViewModels;

/// <summary>
/// Result of picking an application, including ambiguous and duplicate matches.
/// </summary>
public enum ApplicationSelectionKind
{
    None = 0,
    Picked = 1,
    Ambiguous = 2,
    Duplicate = 3,
}
