using App.Displays;

namespace Brightness.Backends;

/// <summary>
/// The display (target) a path leads to, equal for every path to it, so it works as a dictionary
/// key.
/// </summary>
internal readonly record struct DisplayKey(uint LowPart, int HighPart, uint TargetId)
{
  public static DisplayKey FromPath(DisplayPath path) => new(path.TargetInfo.AdapterId.LowPart, path.TargetInfo.AdapterId.HighPart, path.TargetInfo.Id);
}
