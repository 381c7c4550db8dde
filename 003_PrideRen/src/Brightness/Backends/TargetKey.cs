namespace Brightness.Backends;

/// <summary>
/// Equal for every path to the same target, so it works as a dictionary key.
/// </summary>
internal readonly record struct TargetKey(uint LowPart, int HighPart, uint TargetId)
{
  public static TargetKey FromTarget(DisplayConfigPathInfo path) => new(path.TargetInfo.AdapterId.X, path.TargetInfo.AdapterId.Y, path.TargetInfo.Id);
}
