namespace PrideRen.Core.Models;

/// <summary>
/// Stable identity for last-writer-wins conflicts. The key is intentionally
/// typed instead of using VCP hexadecimal strings or concatenation.
/// </summary>
public sealed class WriteKey(string displayId, SettingKind kind, byte? vcpCode = null) : IEquatable<WriteKey>
{
    /// <summary>
    /// Global key for primary-display changes, which belong to no single display; "$global" is
    /// shared by every such write.
    /// </summary>
    public static WriteKey PrimaryDisplay { get; } = new("$global", SettingKind.PrimaryDisplay);

    public string DisplayId { get; } = displayId;
    public SettingKind Kind { get; } = kind;
    /// <summary>
    /// A VCP key must carry a code and every other kind must not, so two keys differing only by a
    /// stray code can never coexist.
    /// </summary>
    public byte? VcpCode { get; } = kind == SettingKind.Vcp
        ? vcpCode ?? throw new ArgumentException("Une clé VCP doit préciser un code.", nameof(vcpCode))
        : vcpCode is null
            ? null
            : throw new ArgumentException("Seules les clés VCP peuvent préciser un code.", nameof(vcpCode));

    /// <summary>
    /// Display ids compare case-insensitively; the hash below uses the same comparer so equal keys
    /// always land in the same bucket.
    /// </summary>
    public bool Equals(WriteKey? other)
        => other is not null
           && string.Equals(DisplayId, other.DisplayId, StringComparison.OrdinalIgnoreCase)
           && Kind == other.Kind
           && VcpCode == other.VcpCode;

    public override bool Equals(object? obj) => Equals(obj as WriteKey);

    public override int GetHashCode()
        => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(DisplayId), Kind, VcpCode);
}

/// <summary>
/// Journal entry for a single write: its sequence number, value and origin.
/// </summary>
public sealed record WriteJournalEntry(long Sequence, object Value, WriteOrigin Origin);
