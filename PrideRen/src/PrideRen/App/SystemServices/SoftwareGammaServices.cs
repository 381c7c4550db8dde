/*
 * Applies a per-display brightness factor through the GDI device gamma ramp and keeps a record of
 * it in a JSON state file. Each provider call waits on one semaphore, then loads the state
 * document, reads the live ramp and compares it with the last ramp it verified. A change is
 * recorded in two saves around the ramp write: first the intent, then the verified or failed
 * outcome, so a crash between them leaves an entry with a pending intent. The read-only wrappers
 * forward loads and probes but refuse every save and ramp change.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.App.SystemServices;

/// <summary>
/// Keeps the software gamma state (each display's baseline ramp, last verified ramp and factor) in
/// one JSON file. A missing file loads as an empty document; an unreadable or malformed one loads
/// as an empty document marked corrupt. A save writes a temporary file and moves it over the old
/// one, and reports an IO failure as false.
/// </summary>
internal sealed class JsonSoftwareGammaStateStore : ISoftwareGammaStateStore
{
    /// <summary>
    /// A loaded document with any other version counts as corrupt and is replaced by Empty; the
    /// provider also stamps this version on each entry it writes.
    /// </summary>
    internal const int SchemaVersion = 1;

    private readonly string path;

    public JsonSoftwareGammaStateStore(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Each access builds a fresh document with an empty entry array.
    /// </summary>
    internal static SoftwareGammaStateDocument Empty => new(SchemaVersion, []);

    public async Task<SoftwareGammaStateLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return new SoftwareGammaStateLoadResult(Empty, false);
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var document = await JsonSerializer.DeserializeAsync<SoftwareGammaStateDocument>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A file holding JSON null, a document without entries, or one written with another
            // SchemaVersion all load as Empty marked corrupt, with the diagnostic "SchemaVersion".
            return document?.Entries is null || document.SchemaVersion != SchemaVersion
                ? new SoftwareGammaStateLoadResult(Empty, true, nameof(SchemaVersion))
                : new SoftwareGammaStateLoadResult(document, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Only IO, access, JSON and unsupported-type failures become a corrupt result;
            // cancellation and any other exception propagate to the caller.
            return new SoftwareGammaStateLoadResult(Empty, true, exception.Message);
        }
    }

    public async Task<bool> SaveAsync(SoftwareGammaStateDocument document, CancellationToken cancellationToken = default)
    {
        try
        {
            // Resolving the full path first gives a bare relative name such as "state.json" a
            // directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The temporary file sits beside the target, and the target is untouched until the
            // move, so a failure while serializing leaves the previous state file intact.
            var temporaryPath = path + ".tmp";
            // The block closes the temporary stream before the move, so the file is complete and
            // no longer held open.
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures become false; a cancellation or serialization exception
            // propagates.
            return false;
        }
    }
}

/// <summary>Read-only runs: the state is read from the inner store and never written.</summary>
internal sealed class ReadOnlySoftwareGammaStateStore(ISoftwareGammaStateStore inner) : ISoftwareGammaStateStore
{
    public Task<SoftwareGammaStateLoadResult> LoadAsync(CancellationToken cancellationToken = default) => inner.LoadAsync(cancellationToken);

    /// <summary>
    /// Because this save reports false, SetFactorAsync over this store returns Blocked before the
    /// ramp is ever written.
    /// </summary>
    public Task<bool> SaveAsync(SoftwareGammaStateDocument document, CancellationToken cancellationToken = default) => Task.FromResult(false);
}

/// <summary>Read-only runs: probes forward, changes to the ramp are refused.</summary>
internal sealed class PassthroughSoftwareGammaProvider(ISoftwareGammaProvider inner) : ISoftwareGammaProvider
{
    public Task<SoftwareGammaCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) =>
        inner.ProbeAsync(target, cancellationToken);

    /// <summary>
    /// No ramp is touched; the result is always NotSupported, with this class's name as the
    /// diagnostic.
    /// </summary>
    public Task<MonitorOperationResult> SetFactorAsync(MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default) =>
        Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, nameof(PassthroughSoftwareGammaProvider)));

    public Task<MonitorOperationResult> RestoreBaselineAsync(MonitorSnapshot target, CancellationToken cancellationToken = default) =>
        Task.FromResult(new MonitorOperationResult(target.Identity.StableId, MonitorOperationStatus.NotSupported, nameof(PassthroughSoftwareGammaProvider)));
}

/// <summary>A display's gamma ramp, read and written by its GDI device name.</summary>
internal interface IGammaRampDevice
{
    /// <summary>
    /// In the GDI implementation, null means no device context could be created for the name or the
    /// ramp read failed.
    /// </summary>
    SoftwareGammaRamp? Read(string deviceName);

    bool Write(string deviceName, SoftwareGammaRamp ramp);
}

/// <summary>
/// Software gamma through the display's device gamma ramp (the ramp the graphics driver applies
/// to the output). The first change on a display records the ramp it found as the baseline; every
/// factor is applied to that baseline, read back to verify, and recorded with the intent written
/// first, so a crash in between leaves the display marked for recovery. Restoring writes the
/// baseline back and forgets the display. A ramp that no longer matches the last verified one was
/// changed by someone else, and is reported instead of overwritten.
/// </summary>
internal sealed class NvidiaSoftwareGammaProvider : ISoftwareGammaProvider
{
    private readonly ISoftwareGammaStateStore store;
    private readonly Action<string>? log;
    private readonly IGammaRampDevice device;
    /// <summary>
    /// A count of one serializes probe, set and restore on this instance, so no load, read, write
    /// and save sequence interleaves with another.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public NvidiaSoftwareGammaProvider(ISoftwareGammaStateStore store, Action<string>? log)
        : this(store, log, new GdiGammaRampDevice())
    {
    }

    /// <summary>
    /// Lets another IGammaRampDevice take the place of the GDI one.
    /// </summary>
    internal NvidiaSoftwareGammaProvider(ISoftwareGammaStateStore store, Action<string>? log, IGammaRampDevice device)
    {
        this.store = store;
        this.log = log;
        this.device = device;
    }

    public async Task<SoftwareGammaCapability> ProbeAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The monitor's RouteKey serves as the GDI device name.
            var current = device.Read(target.RouteKey);
            if (current is null || !current.IsValid)
            {
                // A failed GDI read also returns null, so it is reported as DisplayDeviceNotFound;
                // only a ramp read back but invalid maps to UnsupportedByDriver.
                return Unavailable(current is null ? SoftwareGammaUnavailableReason.DisplayDeviceNotFound : SoftwareGammaUnavailableReason.UnsupportedByDriver);
            }

            // The load's corrupt flag is not consulted here: a corrupt file loads as Empty, so the
            // display looks untouched.
            var entry = Find((await store.LoadAsync(cancellationToken).ConfigureAwait(false)).Document, target);
            if (entry is null)
            {
                return new SoftwareGammaCapability(true, true, SoftwareGammaMath.MinimumFactor, nameof(NvidiaSoftwareGammaProvider));
            }

            // Set clears the intent in its second save, so an intent still on disk means that save
            // did not complete; the entry's baseline can still be restored.
            if (entry.RecoveryRequired || entry.PendingIntent is not null)
            {
                return Unavailable(SoftwareGammaUnavailableReason.RecoveryRequired, entry.Diagnostic, canRestore: true);
            }

            // A matching ramp reports the stored factor and offers a restore only when that factor
            // differs from MinimumFactor; any other ramp counts as an external change that can
            // still be undone.
            return current.SameSamples(entry.LastVerifiedActual)
                ? new SoftwareGammaCapability(true, true, entry.LastVerifiedFactor, nameof(NvidiaSoftwareGammaProvider),
                    CanRestoreBaseline: entry.LastVerifiedFactor != SoftwareGammaMath.MinimumFactor)
                : Unavailable(SoftwareGammaUnavailableReason.ExternalChange, canRestore: true);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<MonitorOperationResult> SetFactorAsync(MonitorSnapshot target, double factor, bool optedIn, CancellationToken cancellationToken = default)
    {
        var id = target.Identity.StableId;
        // Opt-in and factor range are checked before waiting on the gate, without touching the
        // store or the device.
        if (!optedIn || !SoftwareGammaMath.IsValidFactor(factor))
        {
            return new MonitorOperationResult(id, MonitorOperationStatus.Blocked, nameof(SetFactorAsync));
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A corrupt file loads as Empty here, so the current ramp becomes the baseline and the
            // next save overwrites the file.
            var document = (await store.LoadAsync(cancellationToken).ConfigureAwait(false)).Document;
            var entry = Find(document, target);
            var current = device.Read(target.RouteKey);
            if (current is null || !current.IsValid)
            {
                return new MonitorOperationResult(id, MonitorOperationStatus.Unsupported, nameof(IGammaRampDevice));
            }

            // RecoveryRequired is reported with the ExternalChange reason. An entry left with only
            // a pending intent passes if the crash came before the ramp write (the ramp still
            // matches LastVerifiedActual) and is blocked if it came after.
            if (entry is not null && (entry.RecoveryRequired || !current.SameSamples(entry.LastVerifiedActual)))
            {
                return new MonitorOperationResult(id, MonitorOperationStatus.Blocked, nameof(SoftwareGammaUnavailableReason.ExternalChange));
            }

            // The baseline stays the first ramp found, and each factor transforms it rather than
            // the current ramp: setting factor a and then b yields TryTransform(baseline, b), not
            // a compounded result.
            var baseline = entry?.Baseline ?? current;
            if (!SoftwareGammaMath.TryTransform(baseline, factor, out var ramp))
            {
                return new MonitorOperationResult(id, MonitorOperationStatus.Failed, nameof(SoftwareGammaMath.TryTransform));
            }

            // The intent entry keeps the previous verified ramp and factor; for a display seen for
            // the first time these are the current ramp and MinimumFactor.
            var pending = new SoftwareGammaStateEntry(JsonSoftwareGammaStateStore.SchemaVersion, CreateContext(target), baseline,
                entry?.LastVerifiedActual ?? current, entry?.LastVerifiedFactor ?? SoftwareGammaMath.MinimumFactor,
                new SoftwareGammaPendingIntent(factor, ramp));
            // Without a recorded baseline a crash could not be undone, so nothing is written.
            if (!await store.SaveAsync(Replace(document, target, pending), cancellationToken).ConfigureAwait(false))
            {
                return new MonitorOperationResult(id, MonitorOperationStatus.Blocked, nameof(ISoftwareGammaStateStore));
            }

            // The && skips the read-back after a failed write; a null or differing read-back
            // counts as unverified.
            var verified = device.Write(target.RouteKey, ramp) && device.Read(target.RouteKey)?.SameSamples(ramp) == true;
            var recorded = verified
                ? pending with { LastVerifiedActual = ramp, LastVerifiedFactor = factor, PendingIntent = null }
                : pending with { PendingIntent = null, RecoveryRequired = true, Diagnostic = nameof(IGammaRampDevice.Write) };
            // This save's result is ignored; if it fails, the intent saved above stays on disk and
            // the next probe reports RecoveryRequired.
            await store.SaveAsync(Replace(document, target, recorded), cancellationToken).ConfigureAwait(false);
            if (!verified)
            {
                // Only an unverified write is logged.
                log?.Invoke($"{nameof(NvidiaSoftwareGammaProvider)} {id} {factor}");
            }

            return new MonitorOperationResult(id, verified ? MonitorOperationStatus.Success : MonitorOperationStatus.Failed, nameof(SetFactorAsync));
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<MonitorOperationResult> RestoreBaselineAsync(MonitorSnapshot target, CancellationToken cancellationToken = default)
    {
        var id = target.Identity.StableId;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = (await store.LoadAsync(cancellationToken).ConfigureAwait(false)).Document;
            // A display with no entry was never changed here, so nothing is written to it.
            if (Find(document, target) is not { } entry)
            {
                return new MonitorOperationResult(id, MonitorOperationStatus.Skipped, nameof(RestoreBaselineAsync));
            }

            // The baseline is written back even when the entry needs recovery or the ramp was
            // changed externally; a failed write or read-back keeps the entry, so restore can be
            // tried again.
            if (!device.Write(target.RouteKey, entry.Baseline) || device.Read(target.RouteKey)?.SameSamples(entry.Baseline) != true)
            {
                return new MonitorOperationResult(id, MonitorOperationStatus.Failed, nameof(RestoreBaselineAsync));
            }

            // Only a verified restore drops the entry; the save's result is ignored.
            await store.SaveAsync(Replace(document, target, null), cancellationToken).ConfigureAwait(false);
            return new MonitorOperationResult(id, MonitorOperationStatus.Success, nameof(RestoreBaselineAsync));
        }
        finally
        {
            gate.Release();
        }
    }

    private static SoftwareGammaCapability Unavailable(SoftwareGammaUnavailableReason reason, string? diagnostic = null, bool canRestore = false) =>
        new(false, false, null, nameof(NvidiaSoftwareGammaProvider), diagnostic, reason, canRestore);

    /// <summary>
    /// Ids match case-insensitively; with duplicates the first entry wins.
    /// </summary>
    private static SoftwareGammaStateEntry? Find(SoftwareGammaStateDocument document, MonitorSnapshot target) =>
        document.Entries.FirstOrDefault(entry => string.Equals(entry.Context.StableId, target.Identity.StableId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every entry with the target's id is dropped and the new one appended, so duplicates collapse
    /// into one entry at the end, and null simply removes the display.
    /// </summary>
    private static SoftwareGammaStateDocument Replace(SoftwareGammaStateDocument document, MonitorSnapshot target, SoftwareGammaStateEntry? entry) =>
        document with
        {
            Entries = document.Entries
                .Where(other => !string.Equals(other.Context.StableId, target.Identity.StableId, StringComparison.OrdinalIgnoreCase))
                .Concat(entry is null ? [] : [entry])
                .ToArray(),
        };

    /// <summary>
    /// The context holds the stable id, display path and route key, with the remaining fields left
    /// empty or zero, and a mode text that is empty without a current mode.
    /// </summary>
    private static SoftwareGammaStateContext CreateContext(MonitorSnapshot target)
    {
        var mode = target.DisplayModes?.Current;
        return new SoftwareGammaStateContext(target.Identity.StableId, target.Identity.DisplayPath, target.RouteKey,
            string.Empty, 0, string.Empty, 0, (mode is null ? null : TryCreateMode(mode, target.ConnectorTechnology)) ?? string.Empty);
    }

    /// <summary>
    /// A mode that Create rejects with ArgumentOutOfRangeException gives null, so it falls back to
    /// an empty mode rather than failing the change.
    /// </summary>
    private static string? TryCreateMode(ScreenDisplayMode mode, ConnectorTechnology connector)
    {
        try
        {
            return SoftwareGammaModeContext.Create(mode.Resolution.Width, mode.Resolution.Height, mode.RefreshRateHertz, connector);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>GetDeviceGammaRamp / SetDeviceGammaRamp on a device context of the display.</summary>
    private sealed class GdiGammaRampDevice : IGammaRampDevice
    {
        public SoftwareGammaRamp? Read(string deviceName)
        {
            // GDI lays out the ramp as red, green and blue in a row; the slices take 256 samples
            // per channel in that order.
            var samples = new ushort[3 * SoftwareGammaRamp.SampleCount];
            return WithDeviceContext(deviceName, hdc => GetDeviceGammaRamp(hdc, samples))
                ? SoftwareGammaRamp.FromChannels(samples[..256], samples[256..512], samples[512..])
                : null;
        }

        public bool Write(string deviceName, SoftwareGammaRamp ramp)
        {
            // The channels are joined back into the single red, green, blue array that
            // SetDeviceGammaRamp expects.
            var samples = ramp.Red.Concat(ramp.Green).Concat(ramp.Blue).ToArray();
            return WithDeviceContext(deviceName, hdc => SetDeviceGammaRamp(hdc, samples));
        }

        private static bool WithDeviceContext(string deviceName, Func<IntPtr, bool> action)
        {
            // The "DISPLAY" driver with a device name gives a context for that one display; a zero
            // handle counts as a failed call.
            var hdc = CreateDC("DISPLAY", deviceName, null, IntPtr.Zero);
            if (hdc == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                return action(hdc);
            }
            finally
            {
                // The context is deleted in finally even if the action throws.
                DeleteDC(hdc);
            }
        }

        /// <summary>
        /// Unicode marshals the strings as UTF-16 for the wide-character CreateDC.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string lpszDriver, string? lpszDevice, string? lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDeviceGammaRamp(IntPtr hdc, [Out] ushort[] lpRamp);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] lpRamp);
    }
}
