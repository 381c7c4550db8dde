using System.Text.Json;

namespace App.SingleInstance;

/// <summary>
/// The identity exchange between a starting instance and the running one: the starting instance
/// sends IdentityQuery over the pipe, the running one answers with its process identity, and the
/// starting instance parses the answer to wait for that process to exit.
/// </summary>
internal static class Timeouts
{
    /// <summary>Pipe line that asks the running instance which process it is.</summary>
    internal const string IdentityQuery = nameof(IdentityQuery);

    /// <summary>How long a launch with the wait-for-exit argument waits for the running copy.</summary>
    internal static readonly TimeSpan InstanceExitWait = TimeSpan.FromSeconds(30);

    /// <summary>A launch that only waits for the running copy to exit, then exits itself.</summary>
    internal static bool HasForwardedCommand(string[] args) =>
        args.Contains(Adapters.RalbevanPilotLaunchArguments.WaitForExitArgument, StringComparer.OrdinalIgnoreCase);

    /// <summary>A launch that asks the running copy to quit.</summary>
    internal static bool HasInitializeFlag(string[] args) =>
        args.Contains(Adapters.RalbevanPilotLaunchArguments.InitializeArgument, StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs the quit sequence for the quit command; false for any other command.</summary>
    internal static bool TryRunInitialize(string command, Action startShutdown)
    {
        if (!string.Equals(command, global::Resources.UiStrings.InitializeCommand(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        startShutdown();
        return true;
    }

    internal static bool IsIdentityQuery(string line) =>
        string.Equals(line.Trim(), IdentityQuery, StringComparison.Ordinal);

    internal static string FormatIdentity(ProcessIdentity identity) => JsonSerializer.Serialize(identity);

    /// <summary>
    /// False for a missing, malformed or incomplete answer (no process id or start time).
    /// </summary>
    internal static bool TryParseIdentity(string? text, out ProcessIdentity identity)
    {
        identity = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            identity = JsonSerializer.Deserialize<ProcessIdentity>(text);
        }
        catch (JsonException)
        {
            return false;
        }

        return identity.ProcessId > 0 && identity.StartTimeUtcTicks > 0;
    }
}
