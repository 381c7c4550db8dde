/*
 * Builds one snapshot per display path whose source and target names resolve, combining the
 * display-configuration API's data with EDID read from the registry. EnumerateMonitors walks the
 * queried paths, resolves their names, parses the registry EDID for identity and HDR metadata, and
 * gathers HDR, scale and mode state from other services. GetMonitorsByName then groups those
 * snapshots by device name and keeps one per name through SelectPrimary. The EDID helpers work
 * only on the byte array they are given.
 */
using System.Runtime.InteropServices;
using System.Text;
using App.Displays;
using Messages;
using PrideRen.Windows.Monitors;

namespace Brightness.Backends;

internal static class MonitorCatalog
{
  /// <summary>
  /// Names compare case-insensitively, so identical models, or names differing only in case, fall
  /// into one group and only the SelectPrimary pick survives; the key keeps the casing of the
  /// group's first monitor.
  /// </summary>
  public static IReadOnlyDictionary<string, DisplaySnapshot> GetMonitorsByName()
    => EnumerateMonitors().GroupBy(static monitor => monitor.DeviceName, StringComparer.OrdinalIgnoreCase).ToDictionary(static group => group.Key, static group => SelectPrimary(group.ToArray()), StringComparer.OrdinalIgnoreCase);

  internal static IReadOnlyList<DisplaySnapshot> EnumerateMonitors()
  {
    var native = NativeMethods.GetDisplayConfigBufferSizes(2u, out var pathCount, out var modeInfoCount);
    // A failed size or path query yields an empty list rather than an exception.
    if (native != 0) return [];

    var paths = new DisplayPath[(int)pathCount];
    var modes = new DISPLAYCONFIG_MODE_INFO[(int)modeInfoCount];
    // The query can lower pathCount, so only the first pathCount entries are walked below.
    native = NativeMethods.QueryDisplayConfig(2u, ref pathCount, paths, ref modeInfoCount, modes, nint.Zero);
    if (native != 0) return [];

    var monitors = new List<DisplaySnapshot>();
    foreach (var path in paths.Take((int)pathCount))
    {
      var sourceName = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
      {
        Header = InitializeHeader(
          DISPLAYCONFIG_DEVICE_INFO_TYPE.GetSourceName,
          path.SourceInfo.AdapterId,
          path.SourceInfo.Id,
          Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>())
      };
      var targetName = new DISPLAYCONFIG_TARGET_DEVICE_NAME
      {
        Header = InitializeHeader(
          DISPLAYCONFIG_DEVICE_INFO_TYPE.GetTargetName,
          path.TargetInfo.AdapterId,
          path.TargetInfo.Id,
          Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>())
      };

      // A path is skipped entirely if either name lookup returns nonzero.
      if (NativeMethods.DisplayConfigGetDeviceInfo(ref sourceName) != 0 ||
          NativeMethods.DisplayConfigGetDeviceInfo(ref targetName) != 0) continue;

      var identity = QueryFriendlyName(targetName.MonitorDevicePath);
      // A non-blank EDID descriptor name wins; otherwise the API's friendly name is used, which
      // may itself be empty.
      var deviceName = !string.IsNullOrWhiteSpace(identity?.ModelName) ? identity.ModelName! : targetName.MonitorFriendlyDeviceName;
      var hdr = HdrService.QueryHdrState(path.TargetInfo.AdapterId, path.TargetInfo.Id, out var hdrCached);
      // A fresh, uncached HDR result claiming support is downgraded to unsupported unless the EDID
      // carries HDR static metadata, and a missing EDID counts as no support; cached results pass
      // through unchanged.
      var hdrCurrent = !hdrCached && hdr is { IsSupported: true } && identity?.SupportsHdr != true ? hdr with { IsSupported = false } : hdr;
      var sourceMode = DisplayModeQuery.ReadDisplayModes(sourceName.Name);
      // EDID fields fall back to the API's EDID ids. Refresh rate is numerator over denominator,
      // so 59940/1000 gives 59.94, and it is null when either part is zero. Mode-derived states
      // are null when ReadDisplayModes returns null.
      monitors.Add(new(sourceName.Name, targetName.MonitorDevicePath, deviceName, identity?.ManufacturerId ?? ParseManufacturer(targetName.EdidManufactureId), identity?.ProductCode ?? targetName.EdidProductCodeId.ToString(StringTable.GetString102()), identity?.SerialNumber ?? string.Empty, path.TargetInfo.RefreshRate.Denominator > 0 && path.TargetInfo.RefreshRate.Numerator > 0 ? (double)path.TargetInfo.RefreshRate.Numerator / path.TargetInfo.RefreshRate.Denominator : null, DescribeTechnologyKind(path.TargetInfo.OutputTechnology), path.SourceInfo.AdapterId, path.SourceInfo.Id, path.TargetInfo.AdapterId, path.TargetInfo.Id, DisplayScaleService.QueryScaleState(path.SourceInfo.AdapterId, path.SourceInfo.Id), sourceMode is null ? null : DisplayModeQuery.BuildRefreshRateState(sourceMode), sourceMode is null ? null : DisplayModeQuery.BuildResolutionState(sourceMode), hdrCurrent, IsInternalPanel(path.TargetInfo.OutputTechnology), sourceMode));
    }

    return monitors;
  }

  /// <summary>
  /// The first non-internal monitor by case-insensitive DevicePath order wins, else the first of
  /// all by that order, so the pick does not depend on enumeration order; an empty list throws
  /// ArgumentException.
  /// </summary>
  internal static DisplaySnapshot SelectPrimary(IReadOnlyList<DisplaySnapshot> monitors)
  {
    if (monitors.Count == 0) throw new ArgumentException(StringTable.GetString103(), StringTable.GetString104());

    return monitors.Where(static monitor => !monitor.IsInternalPanel).OrderBy(static monitor => monitor.DevicePath, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? monitors.OrderBy(static monitor => monitor.DevicePath, StringComparer.OrdinalIgnoreCase).First();
  }

  /// <summary>Size takes the full record size the API checks.</summary>
  private static DISPLAYCONFIG_DEVICE_INFO_HEADER InitializeHeader(
    DISPLAYCONFIG_DEVICE_INFO_TYPE type,
    LUID adapterId,
    uint id,
    int size) => new()
    {
      Type = type,
      Size = (uint)size,
      AdapterId = adapterId,
      Id = id
    };

  /// <summary>
  /// The device path is split on '#' and its second and third segments name the registry key. Fewer
  /// than three segments, a missing key, a non-binary value, or an access or IO error all give
  /// null; other exceptions propagate.
  /// </summary>
  private static MonitorIdentity? QueryFriendlyName(string devicePath)
  {
    try
    {
      var parts = devicePath.Split('#');
      if (parts.Length < 3) return null;
      using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($"{StringTable.GetString105()}{parts[1]}{StringTable.GetString106()}{parts[2]}{StringTable.GetString107()}");
      return key?.GetValue(StringTable.GetString108()) is not byte[] edid ? null : ParseEdid(edid);
    }
    catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
    {
      return null;
    }
  }

  internal static MonitorIdentity? ParseEdid(byte[] edid)
  {
    // Input shorter than the 128-byte base block gives null.
    if (edid.Length < 128) return null;
    // Bytes 8 and 9 form a big-endian word of three 5-bit letters.
    var manufacturer = ParseManufacturer((ushort)((edid[8] << 8) | edid[9]));
    var product = ((edid[0x0A] | (edid[0x0B] << 8))).ToString(StringTable.GetString102());
    var serial = BitConverter.ToUInt32(edid, 12);
    // A serial of 0 or all ones counts as absent; a text serial descriptor found below overrides
    // it.
    var serialValue = serial == 0U || serial == uint.MaxValue ? string.Empty : serial.ToString();
    var name = string.Empty;

    // Walks the four 18-byte descriptors at 54, 72, 90 and 108. Those opening with three zero
    // bytes are display descriptors with their tag at +3 and 13 text bytes at +5; tag 0xFF
    // supplies the serial, tag 0xFC the name, and later ones override earlier.
    for (var offset = 54; offset + 18 <= 126; offset += 18)
    {
      if (edid[offset] != 0 || edid[offset + 1] != 0 || edid[offset + 2] != 0) continue;
      var value = Encoding.ASCII.GetString(edid, offset + 5, 13).Trim('\0', '\n', '\r', ' ');
      if (edid[offset + 3] == 0xFF && !string.IsNullOrWhiteSpace(value)) serialValue = value;
      if (edid[offset + 3] == 0xFC && !string.IsNullOrWhiteSpace(value)) name = value;
    }

    return new(manufacturer, product, serialValue, name, ContainsHdrStaticMetadata(edid));
  }

  private static bool ContainsHdrStaticMetadata(byte[] edid)
  {
    if (edid.Length < 128) return false;
    // Byte 126 holds the extension count, and each extension is a 128-byte block after the base; a
    // truncated block ends the scan.
    var extensionCount = edid[126];
    for (var extension = 0; extension < extensionCount; extension++)
    {
      var offset = 128 + extension * 128;
      if (offset + 128 > edid.Length) break;
      // Only CTA extension blocks, tagged 0x02, are searched.
      if (edid[offset] != 0x02) continue;

      // Byte 2 marks where the data block collection ends, capped at 127 so reads stay inside the
      // block; data blocks start at byte 4.
      var dataEnd = Math.Min(edid[offset + 2], (byte)127);
      var position = 4;
      while (position < dataEnd)
      {
        var header = edid[offset + position];
        // For example, header 0xE3 gives tag 7 and length 3; a block running past dataEnd stops
        // the walk.
        var tag = (header >> 5) & 7;
        var length = header & 31;
        if (position + 1 + length > dataEnd) break;
        // An extended-tag block (tag 7) with extended code 6 is HDR static metadata; it counts
        // only if its first payload byte sets any of bits 1 to 3, so bit 0 alone does not.
        if (tag == 7 && length >= 2 && edid[offset + position + 1] == 6 && (edid[offset + position + 2] & 0b00001110) != 0) return true;
        position += 1 + length;
      }
    }

    return false;
  }

  /// <summary>
  /// Each 5-bit field plus 0x40 makes a letter, so 1 becomes 'A'; 1091, which is
  /// (1&lt;&lt;10)|(2&lt;&lt;5)|3, gives "ABC".
  /// </summary>
  private static string ParseManufacturer(ushort value)
    => new(new[] { (char)(((value >> 10) & 0x1F) + 0x40), (char)(((value >> 5) & 0x1F) + 0x40), (char)((value & 0x1F) + 0x40) });

  private static PrideRen.Core.Models.ConnectorTechnology DescribeTechnologyKind(uint value)
    => value switch
    {
      0 => PrideRen.Core.Models.ConnectorTechnology.Vga,
      4 => PrideRen.Core.Models.ConnectorTechnology.Dvi,
      5 => PrideRen.Core.Models.ConnectorTechnology.Hdmi,
      10 => PrideRen.Core.Models.ConnectorTechnology.DisplayPort,
      _ => PrideRen.Core.Models.ConnectorTechnology.Unknown
    };

  /// <summary>
  /// None of these four values is mapped by DescribeTechnologyKind, so internal panels always
  /// report the Unknown connector.
  /// </summary>
  internal static bool IsInternalPanel(uint value) => value is 6 or 11 or 13 or 0x80000000;

  internal sealed record MonitorIdentity(string ManufacturerId, string ProductCode, string SerialNumber, string ModelName, bool SupportsHdr = false);
}
