using App.Displays;

namespace Brightness.Backends;

/// <summary>
/// The source a path comes from, equal for every path from it (clones share it), so it works as
/// a dictionary key.
/// </summary>
internal readonly record struct DisplayIdentity(uint LowPart, int HighPart, uint SourceId)
{
  public static DisplayIdentity FromPath(DisplayPath path) => new(path.SourceInfo.AdapterId.LowPart, path.SourceInfo.AdapterId.HighPart, path.SourceInfo.Id);
}
