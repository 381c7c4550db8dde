/*
 * Tests single-instance handling. SingleInstanceGuard listens on a named pipe and raises
 * LineReceived for forwarded command lines. When the identity query arrives, it writes this
 * process's identity back on the same connection. Timeouts formats and parses that identity, and
 * WaitForProcessExitAsync checks a process identity, matched by id and start time, against a wait
 * limit.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using App.SingleInstance;

namespace PrideRen.Tests.App;

public class SingleInstanceTests
{
    // The first instance listens on its pipe; a later launch writes its command there. On Linux a
    // connection can reach the listener's previous pipe while it closes, so that one is retried.
    private static string Exchange(string pipeName, string line)
    {
        // Up to five attempts: an IOException on attempts 1 to 4 waits 100 ms and retries, and on
        // the fifth it propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                client.Connect(5000);
                // The trailing newline ends the line that the guard reads.
                client.Write(Encoding.UTF8.GetBytes(line + "\n"));
                // Only the identity query gets a reply line; for any other command the client
                // closes right after writing.
                return Timeouts.IsIdentityQuery(line) ? new StreamReader(client).ReadLine()! : string.Empty;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(100);
            }
        }
    }

    [Fact]
    public void FirstInstanceReceivesForwardedCommandsAndAnswersTheIdentityQuery()
    {
        // A fresh pipe name per run keeps parallel or leftover runs from reaching this guard.
        var pipeName = "prideren-test-" + Guid.NewGuid().ToString("N");
        var received = new List<string>();
        using var arrived = new SemaphoreSlim(0);
        using var guard = new SingleInstanceGuard(pipeName);
        // LineReceived runs off the test thread, so the list is locked and the semaphore signals
        // each arrival to the waits below.
        guard.LineReceived += line => { lock (received) received.Add(line); arrived.Release(); };

        Assert.True(guard.IsFirstInstance);
        Exchange(pipeName, "preset:Evening");
        Assert.True(arrived.Wait(5000));
        var answer = Exchange(pipeName, Timeouts.IdentityQuery);
        Assert.True(arrived.Wait(5000));

        Assert.True(Timeouts.TryParseIdentity(answer, out var identity));
        // The guard runs inside the test process, so the answered id is this process's id.
        Assert.Equal(Environment.ProcessId, identity.ProcessId);
        Assert.Equal("preset:Evening", received[0]);
        // The query itself is never handed to subscribers as a command.
        Assert.DoesNotContain(Timeouts.IdentityQuery, received);
    }

    [Fact]
    public void IdentityAnswerRoundTripsAndRejectsIncompleteText()
    {
        var identity = new ProcessIdentity(42, 638_000_000_000_000_000);

        Assert.True(Timeouts.TryParseIdentity(Timeouts.FormatIdentity(identity), out var parsed));
        Assert.Equal(identity, parsed);
        // "{}" is valid JSON but has no identity fields, so it is rejected, just like non-JSON
        // text and null.
        Assert.False(Timeouts.TryParseIdentity("{}", out _));
        Assert.False(Timeouts.TryParseIdentity("not json", out _));
        Assert.False(Timeouts.TryParseIdentity(null, out _));
    }

    [Fact]
    public async Task WaitingForTheRunningInstanceTellsItsOwnExitAndReusedIdsApart()
    {
        using var self = Process.GetCurrentProcess();
        // The start time is turned into UTC ticks, the form these identities carry.
        var ownStart = new DateTime(self.StartTime.ToUniversalTime().Ticks, DateTimeKind.Utc).Ticks;
        // The child lives about 30 seconds: ping on Windows, with its output redirected away from
        // the test output, and sleep elsewhere.
        using var child = Process.Start(OperatingSystem.IsWindows()
            ? new ProcessStartInfo("ping", "-n 30 127.0.0.1") { UseShellExecute = false, RedirectStandardOutput = true }
            : new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        var childStart = new DateTime(child.StartTime.ToUniversalTime().Ticks, DateTimeKind.Utc).Ticks;

        try
        {
            // Checking this process's own identity gives Connected after a one-second wait.
            Assert.Equal(SessionState.Connected,
                await SingleInstanceGuard.WaitForProcessExitAsync(new ProcessIdentity(Environment.ProcessId, ownStart), TimeSpan.FromSeconds(1)));
            // Same id, other start time: the instance asked about has gone.
            Assert.Equal(SessionState.Unlocked,
                await SingleInstanceGuard.WaitForProcessExitAsync(new ProcessIdentity(child.Id, childStart + 1), TimeSpan.FromSeconds(1)));
            // The child with its true start time is still running when the 200 ms wait ends, which
            // gives Disconnected.
            Assert.Equal(SessionState.Disconnected,
                await SingleInstanceGuard.WaitForProcessExitAsync(new ProcessIdentity(child.Id, childStart), TimeSpan.FromMilliseconds(200)));
            child.Kill();
            // Once the child is killed, the same identity reports Unlocked within the five-second
            // limit.
            Assert.Equal(SessionState.Unlocked,
                await SingleInstanceGuard.WaitForProcessExitAsync(new ProcessIdentity(child.Id, childStart), TimeSpan.FromSeconds(5)));
        }
        finally
        {
            // The child is killed here as well, in case an assertion fails before the Kill above.
            if (!child.HasExited) child.Kill();
        }
    }
}
