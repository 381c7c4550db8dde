/*
 * Reads and sets a monitor's saturation level through a GPU library loaded at run time, finding
 * the display by the target's route key. Load runs once through a thread-safe Lazy. It resolves
 * functions by numeric ID through one exported query function, initializes the library and
 * requires at least one GPU reporting a given value. It keeps only the display lookup, get and set
 * functions. Both public methods check that state, resolve the display, then have the get function
 * fill a versioned record with current, minimum and maximum levels. Setting maps the percentage
 * into that range through PercentMapper.
 */
using System.Runtime.InteropServices;
using App.Strings;
using Buffers;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Gpu;

public sealed class NvidiaVibranceProvider : IGpuColorProvider
{
    /// <summary>
    /// Thread-safe Lazy: Load runs once, and its success or error state is reused for the object's
    /// lifetime with no retry.
    /// </summary>
    private readonly Lazy<NvState> _loader = new(Load, true);

    public Task<GpuColorCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Catches a cancellation that arrives after Task.Run has started the delegate; nothing
            // checks the token once native calls begin.
            cancellationToken.ThrowIfCancellationRequested();
            var loader = _loader.Value;
            if (!loader.IsSupported)
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString402(), null, null, null, loader.GetErrorMessage());
            }

            if (!TryResolveDisplay(loader, target.RouteKey, out var displayHandle, out var failureReason))
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString402(), null, null, null, failureReason);
            }

            // Version packs the record size into the low 16 bits and 1 into the bits above, so a
            // 20-byte record would give 0x10014. The get call fills the record through the ref
            // argument.
            var status = new KernelImports.NativeRecord { Version = (uint)(Marshal.SizeOf<KernelImports.NativeRecord>() | (1 << 16)) };
            var result = loader.GetGetColor()(displayHandle, 0, ref status);
            if (result != 0)
            {
                return new GpuColorCapability(false, StringDecoder.DecodedString402(), null, null, null, $"{StringDecoder.DecodedString403()}{result}{StringDecoder.DecodedString404()}");
            }

            // Levels are passed on in raw native units; no percentage conversion happens here.
            return new GpuColorCapability(true, StringDecoder.DecodedString402(), status.CurrentLevel, status.MinimumLevel, status.MaximumLevel);
        }, cancellationToken);
    }

    /// <summary>
    /// The record is re-read on every call so the mapping uses the current bounds. A missing
    /// library, a failed display lookup or an empty range report Unavailable, while native get or
    /// set errors report Failed.
    /// </summary>
    public Task<MonitorOperationResult> SetSaturationAsync(MonitorSnapshot target, uint percentage, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var loader = _loader.Value;
            if (!loader.IsSupported)
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unavailable, loader.GetErrorMessage() ?? StringDecoder.DecodedString405());
            }

            if (!TryResolveDisplay(loader, target.RouteKey, out var displayHandle, out var failureReason))
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unavailable, failureReason);
            }

            var status = new KernelImports.NativeRecord { Version = (uint)(Marshal.SizeOf<KernelImports.NativeRecord>() | (1 << 16)) };
            var getResult = loader.GetGetColor()(displayHandle, 0, ref status);
            if (getResult != 0)
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Failed, StringDecoder.DecodedString406());
            }

            // Fails when Maximum is not above Minimum, since there is no range to map into. For
            // example, Minimum 0, Maximum 63 and 50 percent give round(31.5) = 32, because
            // Math.Round sends halves to even.
            if (!PercentMapper.MapPercentToRange(status.MinimumLevel, status.MaximumLevel, percentage, out var rawLevel))
            {
                return new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Unavailable, StringDecoder.DecodedString407());
            }

            // Clamped again only for the success message, since MapPercentToRange does not return
            // its clamped percentage.
            var requested = Math.Clamp(percentage, 0, 100);
            var setResult = loader.GetSetColor()(displayHandle, 0, rawLevel);
            return setResult == 0
                ? new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Success, $"{StringDecoder.DecodedString401()}{target.Identity.FriendlyName}{StringDecoder.DecodedString320()}{requested}{StringDecoder.DecodedString199()}")
                : new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.Failed, $"{StringDecoder.DecodedString408()}{setResult}{StringDecoder.DecodedString6()}");
        }, cancellationToken);
    }

    /// <summary>
    /// Any nonzero code resets the handle to zero and builds a message containing the route key and
    /// the code, so callers need not inspect the handle on failure.
    /// </summary>
    private static bool TryResolveDisplay(NvState loader, string routeKey, out nint displayHandle, out string? failureReason)
    {
        var result = loader.GetFindDisplay()(routeKey, out displayHandle);
        if (result == 0)
        {
            failureReason = null;
            return true;
        }

        displayHandle = IntPtr.Zero;
        failureReason = $"{StringDecoder.DecodedString276()}{routeKey}{StringDecoder.DecodedString277()}{result}{StringDecoder.DecodedString278()}";
        return false;
    }

    private static NvState Load()
    {
        try
        {
            var nvapiLibrary = KernelImports.LoadLibraryA(StringDecoder.DecodedString279());
            if (nvapiLibrary == IntPtr.Zero)
            {
                return NvState.CreateError(StringDecoder.DecodedString280());
            }

            var getProcAddress = KernelImports.GetProcAddress(nvapiLibrary, StringDecoder.DecodedString281());
            if (getProcAddress == IntPtr.Zero)
            {
                return NvState.CreateError(StringDecoder.DecodedString282());
            }

            // The single export becomes a delegate that maps numeric function IDs to function
            // pointers; every other function is reached through it.
            var queryInterface = Marshal.GetDelegateForFunctionPointer<KernelImports.ModuleFunctionDelegate>(getProcAddress);
            var initialize = GetFunction<KernelImports.InitializeDelegate>(queryInterface, KernelImports.InitializeId);
            var enumPhysicalGpus = GetFunction<KernelImports.EnumerateDelegate>(queryInterface, KernelImports.EnumPhysicalGpusId);
            var readGpuValue = GetFunction<KernelImports.ReadValueDelegate>(queryInterface, KernelImports.ReadGpuValueId);
            var findDisplay = GetFunction<KernelImports.OpenModuleDelegate>(queryInterface, KernelImports.FindDisplayId);
            var getColorData = GetFunction<KernelImports.QueryInfoDelegate>(queryInterface, KernelImports.GetColorDataId);
            var setColorData = GetFunction<KernelImports.WriteDelegate>(queryInterface, KernelImports.SetColorDataId);

            // All six must resolve; if any is missing, loading ends before the library is
            // initialized.
            if (initialize is null
                || enumPhysicalGpus is null
                || readGpuValue is null
                || findDisplay is null
                || getColorData is null
                || setColorData is null)
            {
                return NvState.CreateError(StringDecoder.DecodedString283());
            }

            if (initialize() != 0)
            {
                return NvState.CreateError(StringDecoder.DecodedString284());
            }

            // The enumerate function fills this 64-slot array and reports how many handles it
            // wrote; a count of zero is an error.
            var gpuHandles = new nint[64];
            if (enumPhysicalGpus(gpuHandles, out var gpuCount) != 0 || gpuCount == 0)
            {
                return NvState.CreateError(StringDecoder.DecodedString285());
            }

            var found = false;
            // The loop does not stop early: every GPU is queried, and support needs just one
            // reporting the value 2. A failed read only skips that GPU.
            for (var index = 0; index < gpuCount; index++)
            {
                if (readGpuValue(gpuHandles[index], out var value) == 0 && value == 2)
                {
                    found = true;
                }
            }

            if (!found)
            {
                return NvState.CreateError(StringDecoder.DecodedString286());
            }

            // Initialize, enumerate and read are used only while loading; the state keeps the
            // lookup, get and set functions.
            return NvState.CreateSuccess(findDisplay, getColorData, setColorData);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return NvState.CreateError(string.Concat(StringDecoder.DecodedString287(), ex.Message));
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the query function yields a null pointer for an ID,
    /// so Load can test all six results together.
    /// </summary>
    private static T? GetFunction<T>(KernelImports.ModuleFunctionDelegate queryInterface, uint functionId) where T : Delegate
    {
        var function = queryInterface(functionId);
        return function == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(function);
    }

    /// <summary>
    /// The getters apply the null-forgiving operator and yield null in an error state, so callers
    /// must check IsSupported first, as both public methods do.
    /// </summary>
    private sealed class NvState
    {
        private string? _errorMessage;
        private KernelImports.OpenModuleDelegate? _findDisplay;
        private KernelImports.QueryInfoDelegate? _getColor;
        private KernelImports.WriteDelegate? _setColor;

        public required bool IsSupported { get; init; }

        public string? GetErrorMessage()
        {
            return _errorMessage;
        }

        public KernelImports.OpenModuleDelegate GetFindDisplay()
        {
            return _findDisplay!;
        }

        public KernelImports.QueryInfoDelegate GetGetColor()
        {
            return _getColor!;
        }

        public KernelImports.WriteDelegate GetSetColor()
        {
            return _setColor!;
        }

        public static NvState CreateError(string reason)
        {
            return new NvState
            {
                IsSupported = false,
                _errorMessage = reason
            };
        }

        public static NvState CreateSuccess(
            KernelImports.OpenModuleDelegate findDisplay,
            KernelImports.QueryInfoDelegate getColor,
            KernelImports.WriteDelegate setColor)
        {
            return new NvState
            {
                IsSupported = true,
                _findDisplay = findDisplay,
                _getColor = getColor,
                _setColor = setColor
            };
        }
    }
}
