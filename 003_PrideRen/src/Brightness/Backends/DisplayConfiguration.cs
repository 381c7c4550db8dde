namespace Brightness.Backends;

/// <summary>
/// Both arrays hold exactly the counts the query returned.
/// </summary>
internal sealed record DisplayConfiguration(DisplayConfigPathInfo[] Paths, ConfigBlock[] Modes);
