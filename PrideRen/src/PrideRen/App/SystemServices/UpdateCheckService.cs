/*
 * Downloads the update manifest from a configured server address and passes the parsed JSON to
 * ManifestReader, returning its UpdateInfo or null. CheckForUpdateAsync resolves the manifest file
 * name against that address and sends one GET through a client that does not follow redirects and
 * gives up after eight seconds. It logs expected network and parse failures instead of throwing
 * them. The internal static members only forward to ManifestReader.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using App.SingleInstance;
using PrideRen.Core.Abstractions;

namespace PrideRen.App.SystemServices;

/// <summary>
/// Fields after PageUrl stay null when ParseManifest leaves them out, for example when the
/// signature URL is invalid and only the portable download is filled.
/// </summary>
public sealed record UpdateInfo(
    string Version,
    string PageUrl,
    string? InstallerDownloadUrl = null,
    string? InstallerFileName = null,
    string? PortableDownloadUrl = null,
    string? PortableFileName = null,
    string? ChecksumDownloadUrl = null,
    string? ChecksumSignatureDownloadUrl = null);

public sealed class UpdateCheckService
{
    private readonly HttpClient _httpClient;

    public UpdateCheckService()
        : this(CreateSecureHttpClient())
    {
    }

    internal UpdateCheckService(HttpClient httpClient)
    {
        // A null client is refused here, so CheckForUpdateAsync never has to test for one.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Reads the manifest under the update host's address; with no address configured there is
    /// nothing to check and the result is null.
    /// </summary>
    public async System.Threading.Tasks.Task<UpdateInfo?> CheckForUpdateAsync(
        Version currentVersion,
        ILocalLog log,
        string? serverUrl,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A null, empty or relative address means no check: the result is null and nothing is
        // logged.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var server))
        {
            return null;
        }

        try
        {
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Get,
                new Uri(server, ManifestReader.ManifestFileName));
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // With redirects turned off, a 3xx reply also lands here; any non-success status
            // returns null without a log entry.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return ManifestReader.ParseManifest(document.RootElement, currentVersion);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException or JsonException or InvalidOperationException or FormatException)
        {
            log.Error("[Updates] check failed", "Falha ao consultar atualizacao.", ex);
            return null;
        }
    }

    internal static UpdateInfo? ParseManifestText(string json, Version currentVersion)
    {
        return ManifestReader.ParseManifestText(json, currentVersion);
    }

    internal static UpdateInfo? ParseManifest(JsonElement root, Version currentVersion)
    {
        return ManifestReader.ParseManifest(root, currentVersion);
    }

    internal static bool IsExpectedKind(string? value)
    {
        return ManifestReader.IsExpectedKind(value);
    }

    internal static bool IsValidReleaseUrl(string? url, string version, string fileName)
    {
        return ManifestReader.IsValidReleaseUrl(url, version, fileName);
    }

    private static HttpClient CreateSecureHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false
        };

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }
}
