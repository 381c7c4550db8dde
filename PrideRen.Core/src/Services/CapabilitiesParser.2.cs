using System.Globalization;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// DDC/CI capabilities 원문을 순수하게 구문 분석한다. 지원 입력 경로가 최종 권위 신호이므로
/// 잘못된 입력은 부분 결과로 취급하지 않고 비운다.
/// </summary>
public static class CapabilitiesParser
{
    private static readonly IReadOnlyDictionary<byte, (string Name, FeatureKind Kind)> KnownFeatures =
        new Dictionary<byte, (string, FeatureKind)>
        {
            [0x10] = (cn.en.n(), FeatureKind.Continuous),
            [0x12] = (cn.en.O(), FeatureKind.Continuous),
            [0x16] = (cn.en.o(), FeatureKind.Continuous),
            [0x18] = (cn.en.P(), FeatureKind.Continuous),
            [0x1A] = (cn.en.p(), FeatureKind.Continuous),
            [0x62] = (cn.en.Q(), FeatureKind.Continuous),
            [0x6C] = (cn.en.q(), FeatureKind.Continuous),
            [0x6E] = (cn.en.R(), FeatureKind.Continuous),
            [0x70] = (cn.en.r(), FeatureKind.Continuous),
            [0x87] = (cn.en.S(), FeatureKind.Continuous)
        };

    private static readonly byte[] MccsStandardInputSources =
    [
        0x01,
        0x03,
        0x0F,
        0x11,
        0x12
    ];

    /// <summary>
    /// vcp 절의 최상위 2자리 VCP 코드 중 알려진 연속 조절 기능만 읽는다.
    /// 중첩된 값 목록(예: `14(05 06)`) 안의 토큰은 무시한다.
    /// </summary>
    public static IReadOnlyList<(byte Code, string Name, FeatureKind Kind)> ParseAdjustableFeatures(string? capabilities)
    {
        if (string.IsNullOrWhiteSpace(capabilities))
            return [];

        var vcpIndex = capabilities.IndexOf(cn.en.H(), StringComparison.OrdinalIgnoreCase);
        if (vcpIndex < 0)
            return [];

        // This assumes the clause marker is three characters long and followed directly by '('. If
        // whitespace comes before the parenthesis, the group read fails and the result is empty.
        var openParen = vcpIndex + 3;
        var list = ReadBalancedGroup(capabilities, openParen);
        if (list is null)
            return [];

        var values = new HashSet<byte>();
        var depth = 0;
        // The loop stops one short of the end because each candidate reads a pair of characters.
        for (var i = 0; i + 1 < list.Length; i++)
        {
            if (list[i] == '(') { depth++; continue; }
            if (list[i] == ')') { depth--; continue; }
            // Depth 1 means directly inside the vcp group, so codes nested in value lists such as
            // 14(05 06) are skipped.
            if (depth != 1 || !IsHexDigit(list[i]) || !IsHexDigit(list[i + 1]))
                continue;
            // A hex digit before or after the pair means the token is longer than two digits and
            // is not a VCP code. The i > 1 check leaves index 1 unchecked, but that character
            // follows the opening parenthesis.
            if (i > 1 && IsHexDigit(list[i - 1]))
                continue;
            if (i + 2 < list.Length && IsHexDigit(list[i + 2]))
                continue;
            if (byte.TryParse(list.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            {
                if (KnownFeatures.ContainsKey(code))
                    values.Add(code);

                // This skips the second digit so it is not read as the start of another pair.
                i++;
            }
        }

        // The set removes repeated codes, and sorting returns features in ascending code order
        // whatever the order in the source text.
        return values.Order().Select(code => (code, KnownFeatures[code].Name, KnownFeatures[code].Kind)).ToArray();
    }

    /// <summary>
    /// vcp 절 안의 입력 소스 코드 값 목록만 읽는다. vcp 절에는 다른 VCP 코드와 값 목록이 공존하므로
    /// 전체 코드 스캔은 이들을 2자리 입력 코드로 오판한다.
    /// </summary>
    public static IReadOnlyList<InputSource> ParseInputSources(string? capabilities)
    {
        if (string.IsNullOrWhiteSpace(capabilities))
            return [];

        var vcpIndex = capabilities.IndexOf(cn.en.H(), StringComparison.OrdinalIgnoreCase);
        if (vcpIndex < 0)
            return [];

        var openParen = vcpIndex + 3;
        var vcpList = ReadBalancedGroup(capabilities, openParen);
        if (vcpList is null)
            return [];

        // 입력 소스 코드와 '(' 사이의 공백을 허용한다.
        for (var i = 0; i + 2 < vcpList.Length; i++)
        {
            // The token must stand alone, preceded by whitespace or '(' and followed by
            // whitespace, '(' or the end of text, so a longer hex token that contains it does not
            // match.
            if (!IsAtHexToken(vcpList, i, cn.en.h()))
                continue;

            var afterCode = SkipWhitespace(vcpList, i + 2);
            if (afterCode >= vcpList.Length || vcpList[afterCode] != '(')
                continue;

            var list = ReadBalancedGroup(vcpList, afterCode);
            if (list is not null)
                return ParseInputHexCodes(list).Select(ToSource).ToArray();
        }

        return [];
    }

    /// <summary>
    /// 입력 목록은 모르지만 현재 입력은 알고 있을 때 그 입력만 노출한다.
    /// </summary>
    public static IReadOnlyList<InputSource> CreateFallbackInputSources(byte? currentInput)
    {
        if (currentInput is not { } current)
            return [];

        return [new InputSource(current, LabelFor(current), false)];
    }

    /// <summary>
    /// capabilities에서 입력 목록을 얻지 못했을 때 제안으로 쓸 MCCS 표준 입력 코드를 반환한다.
    /// </summary>
    public static IReadOnlyList<InputSource> CreateStandardSuggestions()
        => MccsStandardInputSources.Select(code => new InputSource(code, LabelFor(code), false)).ToArray();

    private static IEnumerable<byte> ParseInputHexCodes(string list)
    {
        // Trim removes every leading and trailing parenthesis character, not just one.
        var inner = list.Trim('(', ')');
        // Tokens that fail hex parsing, including nested groups, are dropped. Duplicates keep
        // their first position.
        var tokens = inner.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var seen = new HashSet<byte>();
        foreach (var token in tokens)
        {
            if (byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)
                && seen.Add(code))
                yield return code;
        }
    }

    private static InputSource ToSource(byte code) => new(code, LabelFor(code), false);

    private static string LabelFor(byte code) => code switch
    {
        0x01 => cn.en.I(),
        0x02 => cn.en.i(),
        0x03 => cn.en.J(),
        0x04 => cn.en.j(),
        0x0F => cn.en.K(),
        0x10 => cn.en.k(),
        0x11 => cn.en.L(),
        0x12 => cn.en.l(),
        0x1B => cn.en.M(),
        _ => $"{cn.en.m()}{code.ToString(cn.en.N())}"
    };
    private static int SkipWhitespace(string value, int index)
    {
        var cursor = index;
        while (cursor < value.Length && char.IsWhiteSpace(value[cursor]))
            cursor++;
        return cursor;
    }

    private static bool IsHexDigit(char value) => Uri.IsHexDigit(value);

    private static bool IsAtHexToken(string value, int index, string token)
    {
        if (!value.AsSpan(index).StartsWith(token, StringComparison.OrdinalIgnoreCase))
            return false;

        // A preceding character other than whitespace or '(' means the match sits inside a longer
        // token.
        if (index > 0 && !char.IsWhiteSpace(value[index - 1]) && value[index - 1] != '(')
            return false;

        return index + token.Length >= value.Length || char.IsWhiteSpace(value[index + token.Length])
               || value[index + token.Length] == '(';
    }

    /// <summary>
    /// '(' 위치부터 균형이 맞는 단일 그룹을 괄호까지 포함해 반환한다(형제·중첩 그룹을 가로지르지 않음).
    /// '(' 위치가 아니거나 균형이 맞지 않으면 null을 반환해 후보를 합성하지 않는다.
    /// </summary>
    private static string? ReadBalancedGroup(string value, int openParen)
    {
        if (openParen >= value.Length || value[openParen] != '(')
            return null;

        var depth = 0;
        for (var i = openParen; i < value.Length; i++)
        {
            if (value[i] == '(') depth++;
            else if (value[i] == ')')
            {
                depth--;
                if (depth == 0)
                    return value[openParen..(i + 1)];
            }
        }

        return null; // 불균형 → 추측하지 않음.
    }
}
