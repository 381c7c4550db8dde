/*
 * Defines an asynchronous monitor-control contract addressed by a monitor id string. Implementers
 * must supply brightness and input-source reads and writes. Power and generic feature operations
 * have default bodies that return an Unsupported result at once, so an implementer adds them only
 * by providing its own versions. Reads return the operation result paired with a value that may be
 * null.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface IMonitorControlService
{
    Task<MonitorOperationResult> SetBrightnessAsync(string monitorId, uint value, CancellationToken cancellationToken = default);
    Task<MonitorOperationResult> SetInputAsync(string monitorId, byte value, CancellationToken cancellationToken = default);
    Task<(MonitorOperationResult Result, uint? Value)> GetBrightnessAsync(string monitorId, CancellationToken cancellationToken = default);
    Task<(MonitorOperationResult Result, byte? Value)> GetInputAsync(string monitorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Set physical monitor power. <c>false</c> requests standby/off and may
    /// sever the only display path. Unsupported by default.
    /// </summary>
    Task<MonitorOperationResult> SetPowerAsync(string monitorId, bool powerOn, CancellationToken cancellationToken = default)
        => Task.FromResult(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported,
            Localization.Words.UnsupportedFeature()));
    /// <summary>
    /// The default message shows the code as two uppercase hex digits, so code 16 appears as "10".
    /// </summary>
    Task<MonitorOperationResult> SetFeatureAsync(string monitorId, byte code, uint percentage, CancellationToken cancellationToken = default)
        => Task.FromResult(new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported,
            $"{Localization.Words.Feature()} {code:X2} {Localization.Words.Unsupported()}"));
    /// <summary>
    /// Like the setter default, this reports Unsupported and pairs it with a null value.
    /// </summary>
    Task<(MonitorOperationResult Result, uint? Value)> GetFeatureAsync(string monitorId, byte code, CancellationToken cancellationToken = default)
        => Task.FromResult<(MonitorOperationResult, uint?)>((new MonitorOperationResult(monitorId, MonitorOperationStatus.Unsupported,
            $"{Localization.Words.Feature()} {code:X2} {Localization.Words.Unsupported()}"), null));
}
