/*
 * Lists preset transition durations; when serialized to JSON as strings, members use the names
 * instant, 2s, 5s and 10s.
 */
using System.Text.Json.Serialization;

namespace PrideRen.Core.Models;

public enum PresetTransition
{
    [JsonStringEnumMemberName("instant")]
    Instant,

    [JsonStringEnumMemberName("2s")]
    Seconds2,

    [JsonStringEnumMemberName("5s")]
    Seconds5,

    [JsonStringEnumMemberName("10s")]
    Seconds10,
}
