/*
 * Wraps the display-configuration calls behind IDeviceEnumerator: querying the path and mode
 * arrays, resolving source and target names for a path, and applying a configuration. Unlike
 * MonitorCatalog, query failures here throw Win32Exception instead of returning empty, while name
 * lookups return null on a nonzero status.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using App.Displays;
using Brightness.Backends;
using Messages;

namespace DisplayInfo.Query;

internal sealed class DisplayConfigProvider : IDeviceEnumerator
{
  public DisplayConfiguration QueryDisplayConfig(uint flags)
  {
    // Up to three attempts are made; result 122 discards the buffers and re-reads the sizes, and
    // three such results end in a Win32Exception carrying 122.
    for (var attempted = 0; attempted < 3; attempted++)
    {
      var native = NativeMethods.GetDisplayConfigBufferSizes(flags, out var pathCount, out var modeCount);
      if (native != 0) throw new Win32Exception(native, StringTable.GetString352());

      var paths = new DisplayPath[(int)pathCount];
      var modes = new DISPLAYCONFIG_MODE_INFO[(int)modeCount];
      var queryNative = NativeMethods.QueryDisplayConfig(flags, ref pathCount, paths, ref modeCount, modes, nint.Zero);
      if (queryNative == 122) continue;
      if (queryNative != 0) throw new Win32Exception(queryNative, StringTable.GetString353());
      // Only the counts the query filled are copied into right-sized arrays.
      return new([.. paths[..(int)pathCount]], [.. modes[..(int)modeCount]]);
    }

    throw new Win32Exception(122, StringTable.GetString354());
  }

  public DISPLAYCONFIG_SOURCE_DEVICE_NAME? GetSourceName(DisplayPath path)
  {
    var info = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
      Header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
      {
        Type = DISPLAYCONFIG_DEVICE_INFO_TYPE.GetSourceName,
        Size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
        AdapterId = path.SourceInfo.AdapterId,
        Id = path.SourceInfo.Id
      }
    };
    return NativeMethods.DisplayConfigGetDeviceInfo(ref info) == 0 ? info : null;
  }
  public DISPLAYCONFIG_TARGET_DEVICE_NAME? GetTargetName(DisplayPath path)
  {
    var info = new DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
      Header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
      {
        Type = DISPLAYCONFIG_DEVICE_INFO_TYPE.GetTargetName,
        Size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
        AdapterId = path.TargetInfo.AdapterId,
        Id = path.TargetInfo.Id
      }
    };
    return NativeMethods.DisplayConfigGetDeviceInfo(ref info) == 0 ? info : null;
  }
  /// <summary>
  /// This overload passes flags through unchecked; null modes sends a count of 0.
  /// </summary>
  public int SetDisplayConfig(DisplayPath[] paths, DISPLAYCONFIG_MODE_INFO[]? modes, uint flags) => NativeMethods.SetDisplayConfig((uint)paths.Length, paths, (uint)(modes?.Length ?? 0), modes, flags);
  public int SetDisplayConfig(DisplayPath[] paths, uint flags)
  {
    // Flags are checked before any native call, so bad flags throw instead of returning a status.
    ValidateFlags(flags);
    return NativeMethods.SetDisplayConfig((uint)paths.Length, paths, 0, null, flags);
  }
  internal static void ValidateFlags(uint flags)
  {
    // Any of the 0x620 bits is rejected outright.
    if ((flags & 0x620) != 0) throw new ArgumentException(StringTable.GetString355(), StringTable.GetString356());
    var action = flags & 0xC0;
    // The 0xC0 field must hold exactly 0x40 or 0x80, and 0x10, 0x2000 and 0x8000 must all be set;
    // 0xA050 passes, while 0xA0D0 fails because both action bits are set.
    if (action is not (0x40 or 0x80) || (flags & 0x10) == 0 || (flags & 0x2000) == 0 || (flags & 0x8000) == 0) throw new ArgumentException(StringTable.GetString357(), StringTable.GetString356());
  }
}
