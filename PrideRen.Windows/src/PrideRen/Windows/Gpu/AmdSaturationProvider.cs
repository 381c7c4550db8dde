/*
 * Reads, sets and reports the saturation of one monitor through a native display library that is
 * reached through tables of function pointers. A lazily built ProbeResult holds the library's
 * system object and its table, and is shared by every call on the instance. Both public methods
 * run on the thread pool: they take that result, find the matching display with FindDisplay, open
 * its saturation control with OpenSaturationControl, and then call through the control's table.
 * Native objects are wrapped in small disposable structs whose Dispose releases them. A native
 * status of zero means success; any other status, or a zero handle, ends the call with a failure
 * result rather than an exception.
 */
namespace PrideRen.Windows.Gpu;

using System.Runtime.InteropServices;
using global::Brightness.Backends;
using global::DisplayInfo.Query;
using global::Messages;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

public sealed class AmdSaturationProvider : IGpuColorProvider
{
    /// <summary>
    /// The Lazy is thread-safe (true), so Initialize runs at most once per instance and its result,
    /// failure included, is reused by every later call. Any exception Initialize lets escape is
    /// cached by Lazy and thrown again on each access to Value.
    /// </summary>
    private readonly Lazy<ProbeResult> probe = new(Initialize, true);

    /// <summary>
    /// Produces a capability record and never throws for device problems: each step that fails
    /// returns an unsupported record that carries its own message. Only a fully successful path
    /// fills in the current value and the range.
    /// </summary>
    public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Cancellation is checked only before the native work starts; once the native calls
            // begin they run to completion.
            cancellationToken.ThrowIfCancellationRequested();

            var loaded = probe.Value;
            if (!loaded.IsSupported)
            {
                return new GpuColorCapability(
                    false,
                    StringTable.GetString440(),
                    null,
                    null,
                    null,
                    loaded.GetErrorMessage()
                );
            }

            // Declared before control, so the using statements dispose control first and display
            // second, which releases the saturation object before the display it came from.
            using var display = FindDisplay(loaded, target);
            if (!display.HasHandle())
            {
                return new GpuColorCapability(
                    false,
                    StringTable.GetString440(),
                    null,
                    null,
                    null,
                    StringTable.GetString441() + target.Identity.FriendlyName + StringTable.GetString167()
                );
            }

            using var control = OpenSaturationControl(loaded, display);
            if (!control.HasHandle())
            {
                return new GpuColorCapability(
                    false,
                    StringTable.GetString440(),
                    null,
                    null,
                    null,
                    StringTable.GetString442()
                );
            }

            // IsSupported can succeed but still report zero, so both the status and the flag must
            // pass before the range is read.
            if (AdlInterop.GetDelegate<AdlInterop.IsSupportedFunction>(control.GetTable().IsSupported)(
                    control.GetHandle(),
                    out var supported
                ) != 0 || supported == 0)
            {
                return new GpuColorCapability(
                    false,
                    StringTable.GetString440(),
                    null,
                    null,
                    null,
                    StringTable.GetString443()
                );
            }

            var getRange = AdlInterop.GetDelegate<AdlInterop.GetRangeFunction>(control.GetTable().GetRange);
            var getValue = AdlInterop.GetDelegate<AdlInterop.GetValueFunction>(control.GetTable().GetValue);

            // Because of short-circuit evaluation, getValue is never called if getRange has
            // already failed.
            if (getRange(control.GetHandle(), out var range) != 0 || getValue(control.GetHandle(), out var value) != 0)
            {
                return new GpuColorCapability(
                    false,
                    StringTable.GetString440(),
                    null,
                    null,
                    null,
                    StringTable.GetString444()
                );
            }

            return new GpuColorCapability(
                true,
                StringTable.GetString440(),
                value,
                range.Minimum,
                range.Maximum,
                null
            );
        }, cancellationToken);

    /// <summary>
    /// Maps a 0–100 percentage onto the control's native range and writes it. Unlike ProbeAsync,
    /// the failures here are reported as distinct MonitorOperationStatus values.
    /// </summary>
    public Task<MonitorOperationResult> SetSaturationAsync(
        MonitorSnapshot target,
        uint percentage,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var loaded = probe.Value;
            if (!loaded.IsSupported)
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unsupported,
                    loaded.GetErrorMessage() ?? StringTable.GetString445()
                );
            }

            using var display = FindDisplay(loaded, target);
            if (!display.HasHandle())
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unavailable,
                    StringTable.GetString441() + target.Identity.FriendlyName + StringTable.GetString167()
                );
            }

            using var control = OpenSaturationControl(loaded, display);
            if (!control.HasHandle())
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Unavailable,
                    StringTable.GetString442()
                );
            }

            if (AdlInterop.GetDelegate<AdlInterop.GetRangeFunction>(control.GetTable().GetRange)(
                    control.GetHandle(),
                    out var range
                ) != 0)
            {
                return new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Failed,
                    StringTable.GetString446()
                );
            }

            // Values above 100 are clamped to 100; a uint cannot be below 0.
            var normalized = Math.Clamp(percentage, 0u, 100u);
            // Linear mapping. For example, a range of -10..10 at 75% gives -10 + Round(0.75 × 20)
            // = 5. Math.Round rounds halves to even, so a range of 0..5 at 50% gives Round(2.5) =
            // 2.
            var native = range.Minimum + (int)Math.Round(
                normalized / 100.0 * (range.Maximum - range.Minimum)
            );
            var setValue = AdlInterop.GetDelegate<AdlInterop.SetValueFunction>(control.GetTable().SetValue);

            // This is the last point at which the call can be cancelled before the value is
            // written.
            cancellationToken.ThrowIfCancellationRequested();

            var status = setValue(control.GetHandle(), native);
            // The returned message embeds the clamped percentage, not the raw input.
            return status != 0
                ? new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Failed,
                    StringTable.GetString447() + status + StringTable.GetString6()
                )
                : new MonitorOperationResult(
                    target.Identity.StableId,
                    MonitorOperationStatus.Success,
                    StringTable.GetString448() + target.Identity.FriendlyName + StringTable.GetString166() + normalized +
                    StringTable.GetString223()
                );
        }, cancellationToken);

    /// <summary>
    /// Returns the first display whose EDID identity matches the target, or Invalid. Ownership of a
    /// returned handle passes to the caller, which must dispose it.
    /// </summary>
    private static DisplayHandle FindDisplay(ProbeResult loaded, MonitorSnapshot target)
    {
        if (AdlInterop.GetDelegate<AdlInterop.GetListFunction>(loaded.GetAdapterApi().GetDisplays)(
                loaded.GetAdapterHandle(),
                out var list
            ) != 0 || list == IntPtr.Zero)
        {
            return DisplayHandle.Invalid;
        }

        // Wraps the display list so that it is released when the method exits on any path,
        // including after a match is returned.
        using var adapter = new AdapterHandle(list);
        var count = AdlInterop.GetDelegate<AdlInterop.ListSizeFunction>(adapter.GetTable().Size)(adapter.GetHandle());
        var at = AdlInterop.GetDelegate<AdlInterop.ListAtFunction>(adapter.GetTable().At);
        for (var index = 0u; index < count; index++)
        {
            // Entries that fail to fetch or come back null are skipped, not treated as fatal.
            if (at(adapter.GetHandle(), index, out var item) != 0 || item == IntPtr.Zero)
                continue;

            var candidate = new DisplayHandle(item);
            if (AdlInterop.GetDelegate<AdlInterop.GetEdidFunction>(candidate.GetTable().EDID)(
                    candidate.GetHandle(),
                    out var edidText
                ) == 0 && edidText != IntPtr.Zero)
            {
                // The EDID arrives as an ANSI hex string. Text that is empty, of odd length or not
                // hex yields null, so the entry cannot match.
                var edid = TryParseHex(Marshal.PtrToStringAnsi(edidText));
                var identity = edid == null ? null : MonitorCatalog.ParseEdid(edid);
                if (identity is not null && Matches(identity, target))
                {
                    // The candidate is returned undisposed here; every non-matching candidate is
                    // released below.
                    return candidate;
                }
            }

            candidate.Dispose();
        }

        return DisplayHandle.Invalid;
    }

    /// <summary>
    /// Asks the display services for the custom colour (saturation) control of one display.
    /// Returns Invalid when the status is non-zero or the pointer is null.
    /// </summary>
    private static PathHandle OpenSaturationControl(ProbeResult loaded, DisplayHandle display)
    {
        if (AdlInterop.GetDelegate<AdlInterop.GetColorControlFunction>(loaded.GetAdapterApi().GetCustomColor)(
                loaded.GetAdapterHandle(),
                display.GetHandle(),
                out var control
            ) != 0 || control == IntPtr.Zero)
        {
            return PathHandle.Invalid;
        }

        return new PathHandle(control);
    }

    /// <summary>
    /// Turns two hex characters into each byte, for example "00FF" into { 0x00, 0xFF }. Returns
    /// null if any pair fails to parse.
    /// </summary>
    private static byte[]? TryParseHex(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length % 2 != 0)
            return null;

        var bytes = new byte[value.Length / 2];
        for (var index = 0; index < bytes.Length; index++)
        {
            if (!byte.TryParse(
                    value.AsSpan(index * 2, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out bytes[index]
                ))
            {
                return null;
            }
        }

        return bytes;
    }

    /// <summary>
    /// All three fields must agree, ignoring case. Two null values compare equal, so monitors with
    /// no serial on either side still match on maker and product.
    /// </summary>
    private static bool Matches(MonitorCatalog.MonitorIdentity identity, MonitorSnapshot target) =>
        string.Equals(identity.ManufacturerId, target.Identity.Manufacturer, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(identity.ProductCode, target.Identity.ProductCode, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(identity.SerialNumber, target.Identity.SerialNumber, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the library, calls its initialize export with a fixed constant to get the system object,
    /// and then asks it for the display services. That object's table becomes the adapter API
    /// used by FindDisplay and OpenSaturationControl.
    /// </summary>
    private static ProbeResult Initialize()
    {
        try
        {
            var module = AdlInterop.LoadLibrary(StringTable.GetString295());
            if (module == IntPtr.Zero)
                return ProbeResult.FromError(StringTable.GetString296());

            var initialize = AdlInterop.GetProcAddress(module, StringTable.GetString297());
            if (initialize == IntPtr.Zero)
                return ProbeResult.FromError(StringTable.GetString298());

            var status = AdlInterop.GetDelegate<AdlInterop.InitializeFunction>(initialize)(
                281496451547260UL,
                out var system
            );
            if (status != 0 || system == IntPtr.Zero)
                return ProbeResult.FromError(StringTable.GetString299() + status + StringTable.GetString6());

            // The system exposes its functions only through its table, so the table is read from
            // the system pointer before GetDisplaysServices is called on it.
            if (AdlInterop.GetDelegate<AdlInterop.GetDisplayServicesFunction>(
                    AdlInterop.ReadVtable<AdlInterop.SystemVtable>(system).GetDisplaysServices
                )(system, out var displayServices) != 0 || displayServices == IntPtr.Zero)
            {
                return ProbeResult.FromError(StringTable.GetString300());
            }

            var api = AdlInterop.ReadVtable<AdlInterop.DisplayServicesVtable>(displayServices);
            return ProbeResult.FromAdapter(displayServices, api);
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException
        )
        {
            // Only load failures become error results; any other exception escapes to the Lazy.
            return ProbeResult.FromError(StringTable.GetString301() + exception.Message);
        }
    }

    /// <summary>
    /// The outcome of Initialize. A failed result has a message, a zero handle and a default table;
    /// a successful one has no message.
    /// </summary>
    private sealed class ProbeResult
    {
        private string? errorMessage;
        private nint adapterHandle;
        private AdlInterop.DisplayServicesVtable adapterApi;

        public required bool IsSupported { get; init; }

        public string? GetErrorMessage() => errorMessage;

        public nint GetAdapterHandle() => adapterHandle;

        public AdlInterop.DisplayServicesVtable GetAdapterApi() => adapterApi;

        public static ProbeResult FromError(string message) =>
            new() { IsSupported = false, errorMessage = message };

        public static ProbeResult FromAdapter(nint handle, AdlInterop.DisplayServicesVtable api) =>
            new() { IsSupported = true, adapterHandle = handle, adapterApi = api };
    }

    /// <summary>
    /// Owns a native display list and reads its table once, at construction. The handle must be
    /// non-zero, which FindDisplay checks before building one.
    /// </summary>
    private readonly struct AdapterHandle : IDisposable
    {
        private readonly nint handle;
        private readonly AdlInterop.DisplayListVtable table;

        public AdapterHandle(nint handle)
        {
            this.handle = handle;
            table = AdlInterop.ReadVtable<AdlInterop.DisplayListVtable>(handle);
        }

        public nint GetHandle() => handle;

        public AdlInterop.DisplayListVtable GetTable() => table;

        /// <summary>
        /// Copies of this struct share the same handle, so disposing any one copy releases the list
        /// for all of them.
        /// </summary>
        public void Dispose() => AdlInterop.Release(GetHandle(), GetTable().Release);
    }

    /// <summary>
    /// The default value has a zero handle and an empty table, and it serves as Invalid. HasHandle
    /// is the only validity test.
    /// </summary>
    private readonly struct DisplayHandle : IDisposable
    {
        public static readonly DisplayHandle Invalid = default;

        private readonly nint handle;
        private readonly AdlInterop.DisplayVtable table;

        public DisplayHandle(nint handle)
        {
            this.handle = handle;
            table = handle != IntPtr.Zero
                ? AdlInterop.ReadVtable<AdlInterop.DisplayVtable>(handle)
                : default;
        }

        public nint GetHandle() => handle;

        public AdlInterop.DisplayVtable GetTable() => table;

        public bool HasHandle() => GetHandle() != IntPtr.Zero;

        public void Dispose() => AdlInterop.Release(GetHandle(), GetTable().Release);
    }

    /// <summary>
    /// Owns a saturation control and follows the same rules as DisplayHandle: a zero handle means
    /// Invalid, and the table is read only for non-zero handles.
    /// </summary>
    private readonly struct PathHandle : IDisposable
    {
        public static readonly PathHandle Invalid = default;

        private readonly nint handle;
        private readonly AdlInterop.SaturationVtable table;

        public PathHandle(nint handle)
        {
            this.handle = handle;
            table = handle != IntPtr.Zero
                ? AdlInterop.ReadVtable<AdlInterop.SaturationVtable>(handle)
                : default;
        }

        public nint GetHandle() => handle;

        public AdlInterop.SaturationVtable GetTable() => table;

        public bool HasHandle() => GetHandle() != IntPtr.Zero;

        public void Dispose() => AdlInterop.Release(GetHandle(), GetTable().Release);
    }
}
