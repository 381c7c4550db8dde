namespace Brightness.Backends;

/// <summary>
/// Equal for every path from the same source, so it works as a dictionary key.
/// </summary>
internal readonly record struct SourceKey(uint LowPart, int HighPart, uint SourceId)
{
  public static SourceKey FromSource(DisplayConfigPathInfo path) => new(path.SourceInfo.AdapterId.X, path.SourceInfo.AdapterId.Y, path.SourceInfo.Id);
}
