/*
 * Polls a callback for the primary device name on a timer. When a non-blank name differs from the
 * last one, ignoring case, it reports the name. The name read in the constructor is the starting
 * point and is not reported. Failures in that read or in a poll go to the optional error callback,
 * and anything that callback throws is swallowed. Polls and Dispose share a lock and a disposed
 * flag, so no change callback runs once Dispose has returned.
 */
namespace Adapters;

/// <summary>
/// Polls a device name provider and reports changes. Timer dispatch is
/// injectable so unit tests can assert change and shutdown behaviour without
/// waiting for wall-clock intervals.
/// </summary>
internal sealed class DeviceNameWatcher : System.IDisposable
{
    internal static readonly System.TimeSpan DefaultPollInterval = System.TimeSpan.FromSeconds(1.5);

    private readonly System.Func<string?> getPrimaryDeviceName;
    private readonly System.Action<string> onDefaultChanged;
    private readonly System.Action<System.Exception>? onError;
    private readonly object gate = new();
    /// <summary>
    /// Takes the interval and the poll callback and returns a handle whose disposal stops the
    /// polling.
    /// </summary>
    private readonly System.Func<System.TimeSpan, System.Action, System.IDisposable> schedulePeriodic;
    private readonly System.IDisposable registration;
    private string? lastPrimaryDeviceName;
    /// <summary>
    /// An int, so Interlocked and Volatile can use it; 1 means disposed.
    /// </summary>
    private int disposed;

    internal DeviceNameWatcher(
        System.Func<string?> getPrimaryDeviceName,
        System.Action<string> onPrimaryDeviceChanged,
        System.TimeSpan? pollInterval = null,
        System.Func<System.TimeSpan, System.Action, System.IDisposable>? schedulePeriodic = null,
        System.Action<System.Exception>? onError = null)
    {
        System.ArgumentNullException.ThrowIfNull(getPrimaryDeviceName);
        System.ArgumentNullException.ThrowIfNull(onPrimaryDeviceChanged);

        this.getPrimaryDeviceName = getPrimaryDeviceName;
        this.onDefaultChanged = onPrimaryDeviceChanged;
        this.onError = onError;
        this.schedulePeriodic = schedulePeriodic ?? SchedulePeriodicTimer;

        var interval = pollInterval ?? DefaultPollInterval;
        if (interval <= System.TimeSpan.Zero)
        {
            throw new System.ArgumentOutOfRangeException(nameof(pollInterval));
        }

        try
        {
            // If this read throws, the last name stays null, and the first non-blank name a poll
            // sees is reported as a change.
            this.lastPrimaryDeviceName = this.getPrimaryDeviceName();
        }
        catch (System.Exception exception)
        {
            this.Fail(exception);
        }

        this.registration = this.schedulePeriodic(interval, this.Poll);
    }

    private void Poll()
    {
        // Checking the flag first avoids taking the lock; the check is repeated inside because
        // Dispose may set the flag while this poll waits.
        if (System.Threading.Volatile.Read(in this.disposed) != 0)
        {
            return;
        }

        lock (this.gate)
        {
            if (System.Threading.Volatile.Read(in this.disposed) != 0)
            {
                return;
            }

            try
            {
                var current = this.getPrimaryDeviceName();
                // A blank read is neither reported nor stored, so a momentary empty answer does
                // not replace the last name.
                if (string.IsNullOrWhiteSpace(current) ||
                    string.Equals(current, this.lastPrimaryDeviceName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                this.onDefaultChanged(current);
                // The name is stored only after the callback returns; if the callback throws, the
                // same name is reported again on the next poll.
                this.lastPrimaryDeviceName = current;
            }
            catch (System.Exception exception)
            {
                this.Fail(exception);
            }
        }
    }

    private void Fail(System.Exception exception)
    {
        try
        {
            this.onError?.Invoke(exception);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The first tick comes one interval after start. Ticks run on pool threads and may overlap,
    /// which the lock in Poll serializes.
    /// </summary>
    private static System.IDisposable SchedulePeriodicTimer(System.TimeSpan interval, System.Action callback) =>
        new System.Threading.Timer(_ => callback(), null, interval, interval);

    public void Dispose()
    {
        // Exchange lets only the first call go on; later calls return at once.
        if (System.Threading.Interlocked.Exchange(ref this.disposed, 1) != 0)
        {
            return;
        }

        this.registration.Dispose();
        // The empty lock waits for a poll already inside the lock to finish before Dispose
        // returns.
        lock (this.gate)
        {
        }
    }
}
