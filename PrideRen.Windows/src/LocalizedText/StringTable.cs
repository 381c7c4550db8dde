namespace LocalizedText;

/// <summary>
/// Holder of the program's text under hidden names. Each member returns its own name as a neutral
/// placeholder; the text itself is not part of this source.
/// </summary>
internal static class StringTable
{
    internal static string GetString0() => nameof(GetString0);
    internal static string GetString1() => nameof(GetString1);
    internal static string GetString2() => nameof(GetString2);
    internal static string GetString3() => nameof(GetString3);
    internal static string GetString4() => nameof(GetString4);
    internal static string GetString5() => nameof(GetString5);
    internal static string GetString6() => nameof(GetString6);
    internal static string GetString21() => nameof(GetString21);
}
