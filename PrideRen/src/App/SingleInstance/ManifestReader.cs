/*
 * Validates an update manifest's JSON and turns it into an UpdateInfo only when it describes a
 * newer release whose links point at the fixed download host. ParseManifestText parses raw text
 * and hands the root element to ParseManifest. ParseManifest checks, in order, the schema number,
 * a strict x.y.z version newer than the running one, the exact download page, and then each file
 * entry's name and URL. Any failed check ends the parse with null rather than an exception. The
 * version and URL checks are also public, and UpdateCheckService forwards to them.
 */
using System;
using System.Text.Json;
using PrideRen.App.SystemServices;

namespace App.SingleInstance;

internal static class ManifestReader
{
    /// <summary>
    /// Only manifests whose manifestVersion equals this number are read; any other value, including
    /// a higher one, makes ParseManifest return null.
    /// </summary>
    internal const int SchemaVersion = 1;
    /// <summary>The manifest's name under the update host's address (AppSettings.UpdateServerUrl).</summary>
    internal const string ManifestFileName = "latest.json";
    internal const string ManifestHost = "downloads.prideren.example";
    internal const string SiteHost = "prideren.example";
    internal const string DownloadPageUrl = "https://prideren.example/download.html";

    public static UpdateInfo? ParseManifestText(string json, Version currentVersion)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return ParseManifest(document.RootElement, currentVersion);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, the same result as a valid manifest that offers no
            // update.
            return null;
        }
    }

    public static UpdateInfo? ParseManifest(JsonElement root, Version currentVersion)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !TryGetInt32(root, "manifestVersion", out var manifestVersion) ||
            manifestVersion != SchemaVersion)
        {
            return null;
        }

        // GetString returns null for a missing or non-string property; IsNewerVersion then rejects
        // it, which is what lets the later version! uses assume a value.
        var version = GetString(root, "version");
        if (!IsNewerVersion(version, currentVersion))
        {
            return null;
        }

        var pageUrl = GetString(root, "pageUrl");
        // The page URL must equal DownloadPageUrl character for character, so any other page, even
        // on the same host, discards the manifest.
        if (!IsExpectedKind(pageUrl))
        {
            return null;
        }

        // The version has already passed the strict x.y.z check, so it is safe to place in a file
        // name and a URL path, for example "PrideRen-v1.4.2-Setup-win-x64.exe". The installer and
        // checksum names are the ones UpdateInstallService downloads and verifies.
        var expectedInstallerFileName = "PrideRen-v" + version + "-Setup-win-x64.exe";
        const string expectedPortableFileName = "MellaRo-portable.zip";
        const string expectedChecksumFileName = "SHA256SUMS.json";
        const string expectedSignatureFileName = "SHA256SUMS.sig";

        var installer = GetFileInfo(root, "installer");
        var portable = GetFileInfo(root, "portable");
        var checksumUrl = GetString(root, "checksumUrl");
        var checksumSignatureUrl = GetString(root, "checksumSignatureUrl");

        // Both file entries must be present with exactly the expected names, and the installer,
        // portable and checksum URLs must each sit under /version/ on ManifestHost; failing any
        // one rejects the whole manifest.
        if (!installer.HasValue ||
            !portable.HasValue ||
            !string.Equals(installer.Value.FileName, expectedInstallerFileName, StringComparison.Ordinal) ||
            !string.Equals(portable.Value.FileName, expectedPortableFileName, StringComparison.Ordinal) ||
            !IsValidReleaseUrl(installer.Value.Url, version!, expectedInstallerFileName) ||
            !IsValidReleaseUrl(portable.Value.Url, version!, expectedPortableFileName) ||
            !IsValidReleaseUrl(checksumUrl, version!, expectedChecksumFileName))
        {
            return null;
        }

        // A missing or invalid signature URL does not reject the manifest: the result keeps the
        // version, page and portable download, and leaves the installer and checksum fields null.
        if (!IsValidReleaseUrl(checksumSignatureUrl, version!, expectedSignatureFileName))
        {
            return new UpdateInfo(version!, pageUrl!, PortableDownloadUrl: portable.Value.Url, PortableFileName: portable.Value.FileName);
        }

        return new UpdateInfo(version!, pageUrl!,
            installer.Value.Url, installer.Value.FileName,
            portable.Value.Url, portable.Value.FileName,
            checksumUrl, checksumSignatureUrl);
    }

    public static bool IsExpectedKind(string? value)
    {
        return string.Equals(value, DownloadPageUrl, StringComparison.Ordinal);
    }

    public static bool IsValidReleaseUrl(string? value, string version, string fileName)
    {
        if (!TryParseApprovedHttpsUrl(value, ManifestHost, out var uri) ||
            !string.IsNullOrEmpty(uri!.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        // For version 1.4.2 the expected path is "/1.4.2/MellaRo-portable.zip"; the comparison is
        // ordinal, so any change in case or any extra segment fails.
        var expectedPath = "/" + version + "/" + Uri.EscapeDataString(fileName);
        return string.Equals(uri.AbsolutePath, expectedPath, StringComparison.Ordinal);
    }

    public static bool IsNewerVersion(string? version, Version currentVersion)
    {
        // A string that fails the strict parse counts as not newer, so null or "1.4" gives false.
        return TryParseStrictVersion(version, out var candidate) && IsNewerThanCurrent(candidate, currentVersion);
    }

    private static bool IsNewerThanCurrent(Version candidate, Version currentVersion)
    {
        return candidate > ToComparableBaseline(currentVersion);
    }

    private static bool TryParseStrictVersion(string? value, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Text with leading or trailing whitespace, such as " 1.4.2", is rejected rather than
        // trimmed.
        var text = value.Trim();
        if (!string.Equals(text, value, StringComparison.Ordinal))
        {
            return false;
        }

        if (text.Split('.').Length != 3 ||
            !Version.TryParse(text, out var parsed) ||
            parsed is null)
        {
            return false;
        }

        version = parsed;
        // With three parts Revision is -1, so this returns true for every string that gets this
        // far.
        return parsed.Revision < 0;
    }

    private static Version ToComparableBaseline(Version currentVersion)
    {
        // Unset Version fields are -1; clamping turns a running "1.4" into 1.4.0 and drops
        // Revision, so only major, minor and build are compared.
        return new Version(currentVersion.Major, Math.Max(currentVersion.Minor, 0), Math.Max(currentVersion.Build, 0));
    }

    private static bool TryParseApprovedHttpsUrl(string? value, string expectedHost, out Uri? uri)
    {
        // Requires absolute https on the given host (compared ignoring case), with no user info,
        // port 443, and no query or fragment; on any failure uri is set to null.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, expectedHost, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            (!uri.IsDefaultPort && uri.Port != 443) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            uri = null;
            return false;
        }

        return true;
    }

    private static (string FileName, string Url)? GetFileInfo(JsonElement root, string propertyName)
    {
        // Returns null unless the property is an object whose fileName and url are both non-blank
        // strings.
        if (!root.TryGetProperty(propertyName, out var file) ||
            file.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var fileName = GetString(file, "fileName");
        var url = GetString(file, "url");
        if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        return (fileName, url);
    }

    private static string? GetString(JsonElement root, string propertyName)
    {
        // Missing properties and non-string values, such as numbers or JSON null, both come back
        // as null.
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static bool TryGetInt32(JsonElement root, string propertyName, out int value)
    {
        value = 0;
        // A value that is missing, non-numeric or does not fit an Int32 returns false with value
        // left at 0.
        return root.TryGetProperty(propertyName, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt32(out value);
    }
}
