/*
 * Uses a named mutex to decide whether this process is the first instance for a given pipe name.
 * The first instance runs a background named-pipe server loop that raises LineReceived for each
 * message line. When the line is an identity query, it first replies with its process id and UTC
 * start ticks. Later instances can push a one-way message, or ask the first instance for its
 * identity and then wait for that process to exit, reporting the outcome as a SessionState.
 * Dispose stops the listener and then releases the mutex if this instance holds it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using App.Settings;

#pragma warning disable CS0162, CS0649, CS8618, CS8625

namespace App.SingleInstance
{
    internal sealed class SingleInstanceGuard : IDisposable
    {
        private const string AppId =
            "MoniTweak-7D102541-64BA-4F31-8D50-581CDBE65B1A";

        /// <summary>
        /// Its name is a table prefix plus pipeName, so guards built with different pipe names,
        /// such as per-process ones, never contend for the same mutex.
        /// </summary>
        private readonly Mutex mutex;

        /// <summary>
        /// Mutex ownership is per thread, and ReleaseMutex throws for a non-owner, so Dispose
        /// releases only when this is true.
        /// </summary>
        private readonly bool ownsMutex;

        private readonly string pipeName;

        private readonly bool isFirstInstance;

        /// <summary>
        /// Shared by the listener loop and Dispose; cancelling it ends the loop.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();

        public bool IsFirstInstance => isFirstInstance;

        public string PipeName => pipeName;

        /// <summary>
        /// Raised from the listener loop on whatever thread resumes it, not on the constructing
        /// thread.
        /// </summary>
        public event Action<string> LineReceived;

        /// <summary>
        /// With includeProcessId set, each process gets its own pipe and mutex name, so each
        /// becomes a first instance.
        /// </summary>
        public SingleInstanceGuard(bool includeProcessId = false)
            : this(BuildPipeName(includeProcessId))
        {
        }

        internal SingleInstanceGuard(string pipeName)
        {
            this.pipeName = pipeName;
            mutex = new Mutex(initiallyOwned: false, StringTables.StringTable.aeE() + pipeName);
            try
            {
                // A zero timeout tests ownership without blocking: it returns false at once if
                // another process holds the mutex.
                ownsMutex = mutex.WaitOne(0, exitContext: false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing it; the
                // wait still grants ownership to this thread, so it counts as owned.
                ownsMutex = true;
            }
            isFirstInstance = ownsMutex;
            if (IsFirstInstance)
            {
                // Not awaited; the async method runs synchronously up to its first pending await,
                // so the pipe server already exists when the constructor returns.
                ListenAsync(cancellation.Token);
            }
        }

        internal static string BuildPipeName(bool includeProcessId, int? processId = null)
        {
            if (!includeProcessId)
            {
                return StringTables.StringTable.aee();
            }
            // For example, includeProcessId true with processId 42 gives the base name, the
            // separator, then "42". A null processId falls back to the current process id.
            return $"{StringTables.StringTable.aee()}{StringTables.StringTable.aeF()}{processId ?? Environment.ProcessId}";
        }

        public static async Task<bool> TrySendAsync(string message, string pipeName, int connectTimeoutMs = 1500)
        {
            try
            {
                await using NamedPipeClientStream client =
                    new NamedPipeClientStream(StringTables.StringTable.y(), pipeName,
                    PipeDirection.Out, PipeOptions.Asynchronous);

                // The int overload throws TimeoutException when no server accepts within the
                // limit; that case and IOException yield false, and other exceptions propagate.
                await client.ConnectAsync(connectTimeoutMs);
                // No newline is written; the listener's ReadLine still returns the text once this
                // client disposes and the pipe reaches end of stream.
                await client.WriteAsync(Encoding.UTF8.GetBytes(message));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                return false;
            }
        }

        internal async Task<SessionState> WaitUntilExitAsync(string message, TimeSpan timeout, int connectTimeoutMs = 1500,
            Func<ProcessIdentity, TimeSpan, Task<SessionState>> processWaiter = null)
        {
            // The first instance has no other instance to wait for.
            if (IsFirstInstance)
            {
                return SessionState.Locked;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            AssignmentPair result = await QueryRunningInstanceAsync(message, timeout, connectTimeoutMs);
            if (result.Primary != SessionState.Unlocked)
            {
                return result.Primary;
            }
            ProcessIdentity? identity = result.Secondary;
            if (!identity.HasValue)
            {
                return result.Primary;
            }
            ProcessIdentity value = identity.Value;
            // The query's time counts against the budget: with a 5 s timeout and a query taking
            // 1.2 s, the waiter gets 3.8 s.
            TimeSpan remaining = timeout - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return SessionState.Disconnected;
            }
            // A caller may supply processWaiter to replace the default exit wait.
            return await (processWaiter ?? WaitForProcessExitAsync)(value, remaining);
        }

        private async Task<AssignmentPair> QueryRunningInstanceAsync(string message, TimeSpan timeout, int connectTimeoutMs)
        {
            using CancellationTokenSource timeoutSource = new CancellationTokenSource(timeout);
            try
            {
                await using NamedPipeClientStream pipe =
                    new NamedPipeClientStream(StringTables.StringTable.y(), PipeName,
                        PipeDirection.InOut,
                        PipeOptions.Asynchronous);

                // Clamped to the range 1 to min(connectTimeoutMs, ceiling of timeout). For
                // example, 400.2 ms becomes 401, and a zero timeout becomes 1.
                int timeoutMilliseconds =
                    Math.Max(1,
                        Math.Min(connectTimeoutMs,
                            (int)Math.Ceiling(timeout.TotalMilliseconds)));

                // Hitting the connect limit throws TimeoutException, which gives Connected.
                // Cancellation by the overall timeout gives Disconnected instead.
                await pipe.ConnectAsync(timeoutMilliseconds,
                        timeoutSource.Token);

                // AutoFlush sends the query before the read below. Without it, both sides would
                // wait until the timeout fires.
                await using StreamWriter writer =
                    new StreamWriter(pipe,
                        Encoding.UTF8,
                        -1,
                        leaveOpen: true)
                    {
                        AutoFlush = true
                    };

                using StreamReader reader =
                    new StreamReader(pipe,
                        Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: true,
                        -1,
                        leaveOpen: true);

                await writer.WriteLineAsync(message.AsMemory(), timeoutSource.Token);

                string text = await reader.ReadLineAsync(timeoutSource.Token);
                // An unparsable or missing reply means something answered that gave no identity,
                // so it reports Connected with no identity.
                if (!Timeouts.TryParseIdentity(text, out var result))
                {
                    return new AssignmentPair(SessionState.Connected, null);
                }
                return new AssignmentPair(SessionState.Unlocked, result);
            }
            catch (OperationCanceledException)
            {
                return new AssignmentPair(SessionState.Disconnected, null);
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
            {
                return new AssignmentPair(SessionState.Connected, null);
            }
        }

        internal static async Task<SessionState> WaitForProcessExitAsync(ProcessIdentity identity, TimeSpan timeout)
        {
            Process process;
            try
            {
                // A process cannot wait for its own exit, so this case reports Connected.
                if (identity.ProcessId == Environment.ProcessId)
                {
                    return SessionState.Connected;
                }
                process = Process.GetProcessById(identity.ProcessId);
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id, meaning the
                // instance is already gone.
                return SessionState.Unlocked;
            }
            using (process)
            {
                try
                {
                    // This matches the listener's own conversion. A different start time means the
                    // id now belongs to another process, so the original has exited.
                    if (new DateTime(process.StartTime.ToUniversalTime().Ticks,
                            DateTimeKind.Utc).Ticks != identity.StartTimeUtcTicks)
                    {
                        return SessionState.Unlocked;
                    }
                    if (process.HasExited)
                    {
                        return SessionState.Unlocked;
                    }
                    using CancellationTokenSource exitTimeout =
                        new CancellationTokenSource(timeout);

                    // The exit wait is limited by the remaining budget; expiry throws
                    // OperationCanceledException, which gives Disconnected.
                    await process.WaitForExitAsync(exitTimeout.Token);
                    return SessionState.Unlocked;
                }
                catch (OperationCanceledException)
                {
                    return SessionState.Disconnected;
                }
                catch (InvalidOperationException)
                {
                    // Thrown when the process exits between the checks above, so this is treated
                    // as exited.
                    return SessionState.Unlocked;
                }
                catch (NotSupportedException)
                {
                    // Process details could not be read, so exit cannot be confirmed.
                    return SessionState.Connected;
                }
                catch (Win32Exception)
                {
                    return SessionState.Connected;
                }
            }
        }

        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    string line;
                    // Allows one server instance at a time. A fresh server is created for each
                    // client and disposed after that client's single line.
                    await using (NamedPipeServerStream server =
                        new NamedPipeServerStream(pipeName,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(cancellationToken);

                        using StreamReader reader =
                            new StreamReader(server,
                                Encoding.UTF8,
                                detectEncodingFromByteOrderMarks: true,
                                -1,
                                leaveOpen: true);

                        line = await reader.ReadLineAsync(cancellationToken);
                        // After replying to an identity query, the line is replaced by a table
                        // value, so handlers never see the raw query text.
                        if (line != null && Timeouts.IsIdentityQuery(line))
                        {
                            using (Process currentProcess =
                                Process.GetCurrentProcess())
                            {
                                ProcessIdentity value = new ProcessIdentity(Environment.ProcessId,
                                    new DateTime(currentProcess.StartTime.ToUniversalTime().Ticks,
                                        DateTimeKind.Utc).Ticks);

                                await using StreamWriter writer =
                                    new StreamWriter(server,
                                        Encoding.UTF8,
                                        -1,
                                        leaveOpen: true)
                                {
                                    AutoFlush = true
                                };

                                await writer.WriteLineAsync(Timeouts.FormatIdentity(value).AsMemory(), cancellationToken);
                                line = StringTables.StringTable.d();
                            }
                        }
                        // Null (client sent nothing) and blank lines are not raised.
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            LineReceived?.Invoke(line);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Dispose, whether while waiting or reading, ends the loop.
                    break;
                }
                catch (IOException)
                {
                    // Pauses before recreating the server. If cancellation arrives during this
                    // delay, the thrown exception ends the loop.
                    await Task.Delay(100, cancellationToken);
                }
            }
        }

        public void Dispose()
        {
            // The listener is cancelled before the mutex is released, so a new first instance does
            // not start while this server is still waiting.
            cancellation.Cancel();
            cancellation.Dispose();
            if (ownsMutex)
            {
                mutex.ReleaseMutex();
            }
            mutex.Dispose();
        }
    }
}
