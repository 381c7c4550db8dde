using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.App.SystemServices;

/// <summary>
/// The anonymous usage heartbeat: at most once a UTC day (and again after an update), it tells the
/// update host the version and install channel and whether this copy is new this day, ISO week and
/// month; nothing identifies the machine or user. The host's address comes from
/// AppSettings.UpdateServerUrl, so nothing is sent without one. Only an accepted heartbeat is
/// recorded in the settings, which are then saved.
/// </summary>
internal sealed class UpdateChecker
{
    private readonly HttpClient httpClient;
    private readonly Func<DateTimeOffset> utcNow;

    public UpdateChecker(HttpClient? httpClient, Func<DateTimeOffset>? utcNow)
    {
        this.httpClient = httpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    internal sealed record Heartbeat(string Version, string Channel, bool NewDay, bool NewWeek, bool NewMonth);

    public async Task<bool> SendHeartbeatAsync(
        AppSettings settings,
        Version version,
        DistributionChannel channel,
        Func<Task> saveSettings,
        ILocalLog? log,
        CancellationToken cancellationToken)
    {
        if (!settings.SendAnonymousUsageStats || !Uri.TryCreate(settings.UpdateServerUrl, UriKind.Absolute, out var server))
        {
            return false;
        }

        var now = utcNow().UtcDateTime;
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var week = $"{ISOWeek.GetYear(now)}-W{ISOWeek.GetWeekOfYear(now):D2}";
        var month = now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var versionText = version.ToString(3);
        if (day == settings.LastAnonymousHeartbeatDateUtc && versionText == settings.LastAnonymousHeartbeatVersion)
        {
            return false;
        }

        var heartbeat = new Heartbeat(versionText, channel.ToString(), day != settings.LastAnonymousHeartbeatDateUtc,
            week != settings.LastAnonymousHeartbeatWeekUtc, month != settings.LastAnonymousHeartbeatMonthUtc);
        try
        {
            using var response = await httpClient.PostAsJsonAsync(new Uri(server, global::Resources.UiStrings.HeartbeatPath()), heartbeat, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            log?.Error(nameof(UpdateChecker), nameof(SendHeartbeatAsync), exception);
            return false;
        }

        settings.LastAnonymousHeartbeatDateUtc = day;
        settings.LastAnonymousHeartbeatWeekUtc = week;
        settings.LastAnonymousHeartbeatMonthUtc = month;
        settings.LastAnonymousHeartbeatVersion = versionText;
        await saveSettings().ConfigureAwait(false);
        return true;
    }
}
