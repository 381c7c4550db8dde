/*
 * Reads and sets a monitor's saturation through a GPU library loaded at run time, picking the
 * display whose parsed identity data matches the target's manufacturer, product code and serial.
 * Load runs once and caches either a service table or an error message, and both public methods
 * check it first. Each call then walks the adapter's display list, wraps native pointers in
 * disposable structs that read a function table from the pointer and release through it, and opens
 * a color handle for the match. Native failures come back as result objects with a message, not as
 * exceptions.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using App.Displays;
using App.Strings;
using Buffers;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Gpu;

public sealed class AmdSaturationProvider : IGpuColorProvider
{
    /// <summary>
    /// With thread safety on, Load runs at most once even under concurrent callers, and its result,
    /// success or error, is reused by every later call, so a failed load is never retried. Any
    /// exception Load does not catch would be cached by Lazy and rethrown on each access.
    /// </summary>
    private readonly Lazy<AdlState> _loader = new(Load, true);

    /// <summary>
    /// The checks run in a fixed order: library, matching display, color handle, support flag, then
    /// range and value. The first one that fails returns an unsupported capability with its own
    /// message, so no later native call runs on a missing handle.
    /// </summary>
    public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Task.Run honors the token only before the delegate starts; this catches a
            // cancellation that arrives after scheduling, and no check follows once native calls
            // begin.
            cancellationToken.ThrowIfCancellationRequested();
            var loader = _loader.Value;
            if (!loader.IsSupported)
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString393(), null, null, null, loader.GetErrorMessage());
            }

            using var adapter = FindEdidMatch(loader, target);
            if (!adapter.HasHandle())
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString393(), null, null, null, string.Concat(StringDecoder.DecodedString394(), target.Identity.FriendlyName, StringDecoder.DecodedString208()));
            }

            using var color = OpenColorHandle(loader, adapter);
            if (!color.HasHandle())
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString393(), null, null, null, StringDecoder.DecodedString395());
            }

            // A nonzero return code and a zero flag both mean unsupported; the flag is read only
            // when the call returned zero.
            if (AdlApi.GetDelegate<AdlApi.AdlGetFlagFn>(color.GetColorInfo().GetFlag)(color.GetColorHandle(), out var supported) != 0 || supported == 0)
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString393(), null, null, null, StringDecoder.DecodedString396());
            }

            var getRange = AdlApi.GetDelegate<AdlApi.AdlGetRangeFn>(color.GetColorInfo().GetRange);
            var getValue = AdlApi.GetDelegate<AdlApi.AdlGetValueFn>(color.GetColorInfo().GetValue);
            // Short-circuit: the current value is read only after the range call succeeds, and
            // either failure gives the same message.
            if (getRange(color.GetColorHandle(), out var range) != 0 || getValue(color.GetColorHandle(), out var current) != 0)
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString393(), null, null, null, StringDecoder.DecodedString397());
            }

            return new GpuColorCapability(true, StringDecoder.DecodedString393(), current, range.Min, range.Max);
        }, cancellationToken);
    }

    public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var loader = _loader.Value;
            if (!loader.IsSupported)
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unavailable, loader.GetErrorMessage() ?? StringDecoder.DecodedString398());
            }

            using var adapter = FindEdidMatch(loader, target);
            if (!adapter.HasHandle())
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.PreflightFailed, string.Concat(StringDecoder.DecodedString394(), target.Identity.FriendlyName, StringDecoder.DecodedString208()));
            }

            using var color = OpenColorHandle(loader, adapter);
            if (!color.HasHandle())
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.PreflightFailed, StringDecoder.DecodedString395());
            }

            if (AdlApi.GetDelegate<AdlApi.AdlGetRangeFn>(color.GetColorInfo().GetRange)(color.GetColorHandle(), out var range) != 0)
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Failed, StringDecoder.DecodedString399());
            }

            // Since percentage is unsigned, only the upper bound matters, so 250 becomes 100.
            // Example: Min 0, Max 200 and 50 give 0 + round(0.5 × 200) = 100; Min -100, Max 100
            // and 25 give -100 + round(0.25 × 200) = -50. Math.Round sends halves to even, so Min
            // 0, Max 25 and 50 give round(12.5) = 12.
            var requested = Math.Clamp(percentage, 0, 100);
            var rawValue = range.Min + (int)Math.Round(requested / 100d * (range.Max - range.Min));
            var result = AdlApi.GetDelegate<AdlApi.AdlSetValueFn>(color.GetColorInfo().SetValue)(color.GetColorHandle(), rawValue);
            // Zero from the setter means success; the success message shows the clamped
            // percentage, and a failure message carries the native return code.
            return result == 0
                ? new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Succeeded, $"{StringDecoder.DecodedString401()}{target.Identity.FriendlyName}{StringDecoder.DecodedString320()}{requested}{StringDecoder.DecodedString199()}")
                : new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Failed, $"{StringDecoder.DecodedString400()}{result}{StringDecoder.DecodedString6()}");
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the first display on the adapter list whose parsed data matches the target, or
    /// Empty. The returned display is not released here, so the caller owns it and must dispose it.
    /// Displays that do not match are released inside the loop.
    /// </summary>
    private static MatchedDisplay FindEdidMatch(AdlState loader, MonitorSnapshot target)
    {
        if (AdlApi.GetDelegate<AdlApi.AdlFindAdapterFn>(loader.GetAdlHandle().FindAdapter)(loader.GetAdapterHandle(), out var adapterList) != 0 || adapterList == IntPtr.Zero)
        {
            return MatchedDisplay.Empty;
        }

        // The list's function table is read once, and the list is released through it on every
        // exit, including the early return of a match.
        using var scope = new AdapterScope(adapterList);
        var adapterCount = AdlApi.GetDelegate<AdlApi.AdlCountFn>(scope.GetAdapterInfo().Count)(scope.GetHandle());
        var getItem = AdlApi.GetDelegate<AdlApi.AdlGetItemFn>(scope.GetAdapterInfo().GetItem);
        // An item whose lookup fails or yields a null pointer is skipped rather than ending the
        // search, so later displays can still match.
        for (var index = 0u; index < adapterCount; index++)
        {
            if (getItem(scope.GetHandle(), index, out var displayHandle) != 0 || displayHandle == IntPtr.Zero)
            {
                continue;
            }

            var display = new MatchedDisplay(displayHandle);
            // The name entry is read as an ANSI string of hex digits. A failed call, null text,
            // invalid hex or a null parse result all fall through to release this display.
            if (AdlApi.GetDelegate<AdlApi.AdlGetNameFn>(display.GetDisplayInfo().GetName)(display.GetDisplayHandle(), out var edidText) == 0 && edidText != IntPtr.Zero)
            {
                var rawEdid = ParseHex(Marshal.PtrToStringAnsi(edidText));
                var edidInfo = rawEdid is null ? null : EdidParser.Parse(rawEdid);
                if (edidInfo is not null && IsMatch(edidInfo, target))
                {
                    return display;
                }
            }

            display.Dispose();
        }

        return MatchedDisplay.Empty;
    }

    private static DisplayColorHandle OpenColorHandle(AdlState loader, MatchedDisplay display)
    {
        if (AdlApi.GetDelegate<AdlApi.AdlFindFn>(loader.GetAdlHandle().FindColor)(loader.GetAdapterHandle(), display.GetDisplayHandle(), out var colorHandle) != 0 || colorHandle == IntPtr.Zero)
        {
            return DisplayColorHandle.Empty;
        }

        return new DisplayColorHandle(colorHandle);
    }

    /// <summary>
    /// Converts hex digit pairs into bytes, so "00FF10" becomes 0x00, 0xFF, 0x10. Null, empty or
    /// odd-length text such as "ABC" returns null, and so does any pair that fails to parse, so a
    /// partial array is never returned.
    /// </summary>
    private static byte[]? ParseHex(string? hex)
    {
        if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
        {
            return null;
        }

        var bytes = new byte[hex.Length / 2];
        for (var index = 0; index < bytes.Length; index++)
        {
            if (!byte.TryParse(hex.AsSpan(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[index]))
            {
                return null;
            }
        }

        return bytes;
    }

    /// <summary>
    /// All three fields must agree, compared ordinally and ignoring case. string.Equals treats two
    /// nulls as equal, so a field missing on both sides still matches, while null against text does
    /// not.
    /// </summary>
    private static bool IsMatch(EdidParser.EdidBlock edid, MonitorSnapshot target)
    {
        return string.Equals(edid.Manufacturer, target.Identity.Manufacturer, StringComparison.OrdinalIgnoreCase)
            && string.Equals(edid.ProductCode, target.Identity.ProductCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(edid.SerialNumber, target.Identity.SerialNumber, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the library and calls its initializer with a fixed argument to get a helper. It then
    /// reads a table from the helper and calls its Open entry to get the services pointer. Each
    /// failing step returns its own error state, and the initializer's message includes its return
    /// code. Only missing-DLL, missing-entry-point and bad-image exceptions are turned into error
    /// states.
    /// </summary>
    private static AdlState Load()
    {
        try
        {
            var library = AdlApi.LoadLibraryA(StringDecoder.DecodedString269());
            if (library == IntPtr.Zero)
            {
                return AdlState.CreateError(StringDecoder.DecodedString270());
            }

            var initializeAddress = AdlApi.GetProcAddress(library, StringDecoder.DecodedString271());
            if (initializeAddress == IntPtr.Zero)
            {
                return AdlState.CreateError(StringDecoder.DecodedString272());
            }

            var result = AdlApi.GetDelegate<AdlApi.AdlInitFn>(initializeAddress)(281496451547260ul, out var helper);
            if (result != 0 || helper == IntPtr.Zero)
            {
                return AdlState.CreateError($"{StringDecoder.DecodedString273()}{result}{StringDecoder.DecodedString6()}");
            }

            if (AdlApi.GetDelegate<AdlApi.AdlOpenFn>(AdlApi.ReadStructure<AdlApi.AdlTable>(helper).Open)(helper, out var services) != 0 || services == IntPtr.Zero)
            {
                return AdlState.CreateError(StringDecoder.DecodedString274());
            }

            // The table is kept together with the services pointer, which FindEdidMatch and
            // OpenColorHandle pass as their first native argument.
            var adlHandle = AdlApi.ReadStructure<AdlApi.AdlHandle>(services);
            return AdlState.CreateSuccess(services, adlHandle);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return AdlState.CreateError(string.Concat(StringDecoder.DecodedString275(), ex.Message));
        }
    }

    /// <summary>
    /// An error state holds only a message, with a zero handle and a default table. A success state
    /// holds the services pointer, under the adapter-handle name, and its table.
    /// </summary>
    private sealed class AdlState
    {
        private string? _errorMessage;
        private nint _adapterHandle;
        private AdlApi.AdlHandle _adlHandle;

        public required bool IsSupported { get; init; }

        public string? GetErrorMessage()
        {
            return _errorMessage;
        }

        public nint GetAdapterHandle()
        {
            return _adapterHandle;
        }

        public AdlApi.AdlHandle GetAdlHandle()
        {
            return _adlHandle;
        }

        public static AdlState CreateError(string reason)
        {
            return new AdlState
            {
                IsSupported = false,
                _errorMessage = reason
            };
        }

        public static AdlState CreateSuccess(nint adapterHandle, AdlApi.AdlHandle adlHandle)
        {
            return new AdlState
            {
                IsSupported = true,
                _adapterHandle = adapterHandle,
                _adlHandle = adlHandle
            };
        }
    }

    private readonly struct AdapterScope : IDisposable
    {
        private readonly nint _handle;
        private readonly AdlApi.AdlAdapterInfo _adapterInfo;

        public AdapterScope(nint handle)
        {
            _handle = handle;
            _adapterInfo = AdlApi.ReadStructure<AdlApi.AdlAdapterInfo>(handle);
        }

        public nint GetHandle()
        {
            return _handle;
        }

        public AdlApi.AdlAdapterInfo GetAdapterInfo()
        {
            return _adapterInfo;
        }

        public void Dispose()
        {
            AdlApi.ReleaseInterface(GetHandle(), GetAdapterInfo().Release);
        }
    }

    /// <summary>
    /// Empty, and any instance built from a null pointer, hold a zero handle and a default table;
    /// callers test HasHandle before calling through the table.
    /// </summary>
    private readonly struct MatchedDisplay : IDisposable
    {
        public static readonly MatchedDisplay Empty;

        private readonly nint _handle;
        private readonly AdlApi.AdlDisplayInfo _displayInfo;

        public MatchedDisplay(nint handle)
        {
            _handle = handle;
            _displayInfo = handle != IntPtr.Zero ? AdlApi.ReadStructure<AdlApi.AdlDisplayInfo>(handle) : default;
        }

        public nint GetDisplayHandle()
        {
            return _handle;
        }

        public AdlApi.AdlDisplayInfo GetDisplayInfo()
        {
            return _displayInfo;
        }

        public bool HasHandle()
        {
            return GetDisplayHandle() != IntPtr.Zero;
        }

        public void Dispose()
        {
            AdlApi.ReleaseInterface(GetDisplayHandle(), GetDisplayInfo().Release);
        }
    }

    private readonly struct DisplayColorHandle : IDisposable
    {
        public static readonly DisplayColorHandle Empty;

        private readonly nint _handle;
        private readonly AdlApi.AdlDisplayList _colorInfo;

        public DisplayColorHandle(nint handle)
        {
            _handle = handle;
            _colorInfo = handle != IntPtr.Zero ? AdlApi.ReadStructure<AdlApi.AdlDisplayList>(handle) : default;
        }

        public nint GetColorHandle()
        {
            return _handle;
        }

        public AdlApi.AdlDisplayList GetColorInfo()
        {
            return _colorInfo;
        }

        public bool HasHandle()
        {
            return GetColorHandle() != IntPtr.Zero;
        }

        public void Dispose()
        {
            AdlApi.ReleaseInterface(GetColorHandle(), GetColorInfo().Release);
        }
    }
}
