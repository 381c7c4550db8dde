using System.Globalization;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>Runs a callback once after a delay on a timer and releases the timer afterwards.</summary>
internal sealed class Delay : Abstractions.IDelayScheduler
{
    /// <summary>
    /// Disposing the returned handle before the delay elapses disposes the timer, so a callback
    /// that has not yet been queued no longer runs.
    /// </summary>
    public IDisposable Schedule(TimeSpan delay, Action callback)
        => new ScheduledCallback(delay, callback);

    private sealed class ScheduledCallback : IDisposable
    {
        private readonly Timer _timer;

        public ScheduledCallback(TimeSpan delay, Action callback)
        {
            // A period of InfiniteTimeSpan makes the timer fire once and not repeat.
            _timer = new Timer(
                _ =>
                {
                    try
                    {
                        callback();
                    }
                    finally
                    {
                        // Runs in finally so the timer is released even when the callback throws.
                        Dispose();
                    }
                },
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            _timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}

/// <summary>
/// Parses extended monitor capabilities returned by MCCS for display controls.
/// The pure logic is platform-agnostic so native backends can share it.
/// </summary>
public static class CapabilitiesParser
{
    /// <summary>
    /// The set is sorted by VCP opcode so that repeated reads produce a stable order
    /// when switching between modes that end up finding the same opcodes.
    /// </summary>
    public static IReadOnlyList<(byte Opcode, string Name, FeatureKind Kind)> ParseAdjustableFeatures(string? capabilities)
    {
        if (string.IsNullOrWhiteSpace(capabilities))
        {
            return Array.Empty<(byte, string, FeatureKind)>();
        }

        var commandsIndex = capabilities.IndexOf("vcp", StringComparison.OrdinalIgnoreCase);

        if (commandsIndex < 0)
        {
            return Array.Empty<(byte, string, FeatureKind)>();
        }

        // The '(' must come right after "vcp". With whitespace or anything else between them, no
        // element is read and the result is empty.
        var element = ReadParenthesizedElement(capabilities, commandsIndex + 3);

        if (element is null)
        {
            return Array.Empty<(byte, string, FeatureKind)>();
        }

        // Each capability entry has the form "xx" or "xx(aa bb)". The hex pair is an op code and the
        // parenthesized values are allowed values, never additional op codes.
        var opcodes = new HashSet<byte>();
        var depth = 0;

        // The bound leaves room for a two-character hex pair at every index checked.
        for (var index = 0; index + 1 < element.Length; index++)
        {
            if (element[index] == '(')
            {
                depth++;
                continue;
            }

            if (element[index] == ')')
            {
                depth--;
                continue;
            }

            // The element keeps its outer parentheses, so depth 1 is the opcode list and depth 2
            // and deeper hold allowed values. In "(10 14(05 06))", 05 and 06 are at depth 2 and
            // are ignored.
            if (depth != 1 || !IsHexDigit(element[index]) || !IsHexDigit(element[index + 1]))
            {
                continue;
            }

            // Rejects hex runs longer than two characters, so "123" is not read as opcode 12.
            if (index > 1 && IsHexDigit(element[index - 1]) || index + 2 < element.Length && IsHexDigit(element[index + 2]))
            {
                continue;
            }

            if (!byte.TryParse(element.AsSpan(index, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var opcode))
            {
                continue;
            }

            // Opcodes not in KnownFeatures are dropped. From "(10 12 14 60(0F))" only 10 and 12
            // are kept.
            if (KnownFeatures.ContainsKey(opcode))
            {
                opcodes.Add(opcode);
            }

            // Skips the second digit of the pair just consumed.
            index++;
        }

        return opcodes
            .Order()
            .Select(opcode =>
            {
                var known = KnownFeatures[opcode];
                return (opcode, known.Name, known.Kind);
            })
            .ToArray();
    }

    /// <summary>
    /// Reads the allowed values of the input source control (VCP 60) from the capabilities string.
    /// </summary>
    public static IReadOnlyList<InputSource> ParseInputSources(string? capabilities)
    {
        if (string.IsNullOrWhiteSpace(capabilities))
        {
            return Array.Empty<InputSource>();
        }

        var commandsIndex = capabilities.IndexOf("vcp", StringComparison.OrdinalIgnoreCase);

        if (commandsIndex < 0)
        {
            return Array.Empty<InputSource>();
        }

        var commands = ReadParenthesizedElement(capabilities, commandsIndex + 3);

        if (commands is null)
        {
            return Array.Empty<InputSource>();
        }

        // The bound requires at least one character after a "60" that could start there.
        for (var index = 0; index + 2 < commands.Length; index++)
        {
            // The token must be bounded by whitespace or '(' on both sides, so "160" or "600" does
            // not match.
            if (!StartsWithTokenAt(commands, index, "60"))
            {
                continue;
            }

            // Whitespace is allowed between "60" and its value list. A "60" with no list is passed
            // over and scanning continues.
            var valuesIndex = SkipWhitespace(commands, index + 2);

            if (valuesIndex < commands.Length && commands[valuesIndex] == '(')
            {
                var values = ReadParenthesizedElement(commands, valuesIndex);

                if (values is not null)
                {
                    return ParseInputTokens(values)
                        .Select(static value => new InputSource(value, InputSourceLabel(value), false))
                        .ToArray();
                }
            }
        }

        return Array.Empty<InputSource>();
    }

    /// <summary>
    /// Exposes the value currently read from the display even when capabilities omit 60.
    /// </summary>
    public static IReadOnlyList<InputSource> CreateFallbackInputSources(byte? currentInput)
    {
        if (currentInput is not { } value)
        {
            return Array.Empty<InputSource>();
        }

        return [new InputSource(value, InputSourceLabel(value), false)];
    }

    /// <summary>
    /// When the current value cannot be read, the monitor may still be able to switch inputs.
    /// Cover the most common DisplayPort/HDMI values as suggestions; the user decides which to use.
    /// </summary>
    public static IReadOnlyList<InputSource> CreateStandardSuggestions()
    {
        return StandardSuggestionOpcodes
            .Select(static value => new InputSource(value, InputSourceLabel(value), false))
            .ToArray();
    }

    /// <summary>
    /// Values are whitespace-separated hex bytes; unparsable tokens and duplicates are skipped.
    /// </summary>
    private static IEnumerable<byte> ParseInputTokens(string values)
    {
        var seen = new HashSet<byte>();

        // Outer parentheses are trimmed first. Tokens above FF or with a "0x" prefix fail TryParse
        // and are skipped.
        foreach (var token in values.Trim('(', ')')
            .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }

            // Only the first occurrence is kept, in its original order. "(0F 11 11 1B)" yields 0F,
            // 11, 1B.
            if (!seen.Add(value))
            {
                continue;
            }

            yield return value;
        }
    }

    private static string InputSourceLabel(byte value)
    {
        // Values without a name get a hex label. 0x13 becomes "Input 0x13".
        return value switch
        {
            0x01 => "VGA 1",
            0x02 => "VGA 2",
            0x03 => "DVI 1",
            0x04 => "DVI 2",
            0x0F => "DisplayPort 1",
            0x10 => "DisplayPort 2",
            0x11 => "HDMI 1",
            0x12 => "HDMI 2",
            0x1B => "USB-C",
            _ => $"Input 0x{value:X2}"
        };
    }

    private static int SkipWhitespace(string value, int index)
    {
        while (index < value.Length && char.IsWhiteSpace(value[index]))
        {
            index++;
        }

        return index;
    }

    private static bool IsHexDigit(char value) => Uri.IsHexDigit(value);

    private static bool StartsWithTokenAt(string value, int index, string token)
    {
        if (!value.AsSpan(index).StartsWith(token, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var before = index == 0 || char.IsWhiteSpace(value[index - 1]) || value[index - 1] == '(';
        var afterIndex = index + token.Length;
        var after = afterIndex >= value.Length || char.IsWhiteSpace(value[afterIndex]) || value[afterIndex] == '(';
        return before && after;
    }

    /// <summary>
    /// Returns the text from the '(' at index through its matching ')', both parentheses included.
    /// "(10(01 02))x" yields "(10(01 02))".
    /// </summary>
    private static string? ReadParenthesizedElement(string value, int index)
    {
        if (index >= value.Length || value[index] != '(')
        {
            return null;
        }

        var depth = 0;

        for (var end = index; end < value.Length; end++)
        {
            if (value[end] == '(')
            {
                depth++;
            }
            else if (value[end] == ')')
            {
                depth--;

                if (depth == 0)
                {
                    return value[index..(end + 1)];
                }
            }
        }

        // Reached when the parentheses never balance, so a truncated string yields null.
        return null;
    }

    private static readonly IReadOnlyDictionary<byte, (string Name, FeatureKind Kind)> KnownFeatures =
        new Dictionary<byte, (string Name, FeatureKind Kind)>
        {
            [0x10] = ("Brightness", FeatureKind.Continuous),
            [0x12] = ("Contrast", FeatureKind.Continuous),
            [0x16] = ("Red Gain", FeatureKind.Continuous),
            [0x18] = ("Green Gain", FeatureKind.Continuous),
            [0x1A] = ("Blue Gain", FeatureKind.Continuous),
            [0x62] = ("Speaker Volume", FeatureKind.Continuous),
            [0x6C] = ("Red Black Level", FeatureKind.Continuous),
            [0x6E] = ("Green Black Level", FeatureKind.Continuous),
            [0x70] = ("Blue Black Level", FeatureKind.Continuous),
            [0x87] = ("Sharpness", FeatureKind.Continuous)
        };

    // Common MCCS input source VCP values (most widely adopted; low false-positive risk).
    // 0x01 VGA-1, 0x03 DVI-1, 0x0F DP-1, 0x11 HDMI-1, 0x12 HDMI-2 are included.
    private static readonly byte[] StandardSuggestionOpcodes = [0x01, 0x03, 0x0F, 0x11, 0x12];
}
