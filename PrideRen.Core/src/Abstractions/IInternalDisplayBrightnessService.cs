using System.Threading;
using System.Threading.Tasks;
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

/// <summary>
/// Snapshot of the internal panel brightness.
/// </summary>
public sealed record InternalBrightnessState(
    bool ReadSupported,
    bool WriteSupported,
    uint? CurrentValue,
    string? Diagnostic = null,
    bool Transient = false)
{
    /// <summary>
    /// A panel that can be read but not written, or written but not read, counts as unsupported
    /// even when CurrentValue holds a reading.
    /// </summary>
    public bool IsSupported => ReadSupported && WriteSupported;
}

/// <summary>
/// Backend for internal display brightness, addressed by monitor id and display path.
/// Independent from <see cref="IBrightnessController"/>.
/// </summary>
public interface IInternalDisplayBrightnessService
{
    /// <summary>Read the current internal brightness for the monitor.</summary>
    InternalBrightnessState Read(string monitorId, string displayPath);

    /// <summary>Apply a target brightness percentage to the internal monitor.</summary>
    MonitorOperationResult Set(string monitorId, string displayPath, uint percentage);

    /// <summary>Runs <see cref="Read"/> on a worker thread.</summary>
    Task<InternalBrightnessState> ReadAsync(
        string monitorId,
        string displayPath,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Read(monitorId, displayPath), cancellationToken);

    /// <summary>
    /// Runs Set on a worker thread. The token only stops the work if it is cancelled before the
    /// task starts; once Set is running it finishes regardless, so a cancelled caller may still see
    /// brightness change.
    /// </summary>
    Task<MonitorOperationResult> SetAsync(
        string monitorId,
        string displayPath,
        uint percentage,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Set(monitorId, displayPath, percentage), cancellationToken);
}
