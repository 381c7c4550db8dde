/*
 * Downloads a release installer into a fresh staging folder under a temp root, checks it against a
 * signed checksum manifest, and starts it with a "/S" argument. InstallAsync calls
 * DownloadAndVerifyAsync, then runs an optional callback and LaunchSilentInstaller.
 * DownloadAndVerifyAsync validates the update record, clears old cached folders, and fetches the
 * manifest and signature under size caps. It verifies that signature, then looks up, downloads and
 * hashes the installer. Failures delete the staging folder and surface as UpdateInstallException,
 * while cancellation is rethrown unwrapped. The HTTP client, verifier, working root, launcher and
 * current version are fixed at construction, and the internal constructor lets each be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Adapters;
using App.SingleInstance;
using PrideRen.Core.Abstractions;

namespace PrideRen.App.SystemServices;

public sealed class UpdateInstallService
{
    /// <summary>
    /// Cap of 1,048,576 bytes on the checksum manifest download.
    /// </summary>
    private const int MaxChecksumJsonBytes = 1024 * 1024;
    private readonly HttpClient _http;
    /// <summary>
    /// When null, DownloadAndVerifyAsync refuses every update before touching disk or network, and
    /// CanVerifyReleaseManifest reports false.
    /// </summary>
    private readonly SignatureVerifier? _releaseManifestVerifier;
    private readonly string _workingDirectoryRoot;
    private readonly Version _currentVersion;
    private readonly Action<ProcessStartInfo> _processStart;

    public UpdateInstallService() : this(CreateHttpClient(), PublicKeyProvider.LoadVerifier()) { }

    internal UpdateInstallService(HttpClient http, SignatureVerifier? releaseManifestVerifier,
        string? workingDirectoryRoot = null, Action<ProcessStartInfo>? processStart = null, Version? currentVersion = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _releaseManifestVerifier = releaseManifestVerifier;
        _workingDirectoryRoot = workingDirectoryRoot ?? Path.Combine(Path.GetTempPath(), "PrideRen", "updates");
        // Falls back to 0.0.0 when the assembly carries no version.
        _currentVersion = currentVersion ?? Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        // The default launcher treats a null Process as failure, and InstallAsync wraps the
        // resulting InvalidOperationException.
        _processStart = processStart ?? (processStartInfo =>
        {
            if (Process.Start(processStartInfo) is null)
                throw new InvalidOperationException("Windows did not start the downloaded installer.");
        });
    }

    public async Task InstallAsync(
        UpdateInfo update,
        IProgress<UpdateInstallProgress> progress,
        ILocalLog log,
        Action? beforeLaunch = null,
        CancellationToken cancellationToken = default)
    {
        // Download and verification errors propagate from here unchanged; only the callback and
        // launch below share the cleanup in the catch.
        var installerPath = await DownloadAndVerifyAsync(update, progress, log, cancellationToken);
        try
        {
            // An exception from beforeLaunch also stops the launch and deletes the staged
            // installer.
            beforeLaunch?.Invoke();
            LaunchSilentInstaller(installerPath);
        }
        catch (Exception ex)
        {
            // Removes the whole GUID staging folder, not only the installer file.
            var directory = Path.GetDirectoryName(installerPath);
            if (directory is not null)
                DeleteDirectory(directory);
            // An UpdateInstallException, for example one thrown by beforeLaunch, passes through as
            // is; anything else is wrapped with a message saying the installed version is
            // unchanged.
            if (ex is UpdateInstallException)
                throw;
            throw new UpdateInstallException(
                "The update installer could not be started. Your installed version was left running and unchanged.",
                ex);
        }
    }

    public bool CanVerifyReleaseManifest => _releaseManifestVerifier is not null;

    public async Task<string> DownloadAndVerifyAsync(
        UpdateInfo update,
        IProgress<UpdateInstallProgress> progress,
        ILocalLog log,
        CancellationToken cancellationToken = default)
    {
        if (_releaseManifestVerifier is null)
            throw new UpdateInstallException("Secure update verification is unavailable in this build.");
        // The file name is rebuilt from the version, so a manifest cannot point the installer name
        // at a different release; for example version 2.1.0 expects
        // "PrideRen-v2.1.0-Setup-win-x64.exe".
        var expectedInstallerFileName = "PrideRen-v" + update.Version + "-Setup-win-x64.exe";
        // All four download fields must be present and the version strictly three-part. Each URL
        // must pass ManifestReader.IsValidReleaseUrl for this version and its expected asset name.
        if (update.InstallerDownloadUrl is null || update.InstallerFileName is null ||
            update.ChecksumDownloadUrl is null || update.ChecksumSignatureDownloadUrl is null ||
            !IsExplicitSemanticVersion(update.Version) ||
            !string.Equals(update.InstallerFileName, expectedInstallerFileName, StringComparison.Ordinal) ||
            !ManifestReader.IsValidReleaseUrl(update.InstallerDownloadUrl, update.Version, update.InstallerFileName) ||
            !ManifestReader.IsValidReleaseUrl(update.ChecksumDownloadUrl, update.Version, "SHA256SUMS.json") ||
            !ManifestReader.IsValidReleaseUrl(update.ChecksumSignatureDownloadUrl, update.Version, "SHA256SUMS.sig"))
        {
            throw new UpdateInstallException("This update cannot be installed because its release source is unsafe.");
        }
        if (!ManifestReader.IsNewerVersion(update.Version, _currentVersion))
            throw new UpdateInstallException("This update is no longer newer than the running version.");

        // Layout is root\version\GUID, with the GUID as 32 hex digits, so each attempt writes into
        // a new folder.
        var versionRoot = Path.Combine(_workingDirectoryRoot, update.Version);
        var stagingDirectory = Path.Combine(versionRoot, Guid.NewGuid().ToString("N"));
        // Both cleanups run before the staging folder is created, so the new folder is never among
        // the directories they delete.
        CleanupAllStaleCachedVersions(_workingDirectoryRoot, update.Version);
        CleanupStaleControlDirectories(versionRoot);
        // Failure to create the folder is reported before anything is downloaded.
        try { Directory.CreateDirectory(stagingDirectory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new UpdateInstallException("The update download folder could not be reserved.", ex); }

        var installerPath = Path.Combine(stagingDirectory, update.InstallerFileName);
        try
        {
            progress.Report(new UpdateInstallProgress(UpdatePhase.Downloading));
            // The manifest and its signature are fetched and checked before the installer, so an
            // installer is only downloaded when the signed manifest names it; the signature is
            // capped at 64 bytes.
            var checksumJsonBytes = await DownloadWithLimitAsync(update.ChecksumDownloadUrl, MaxChecksumJsonBytes, cancellationToken);
            var signatureBytes = await DownloadWithLimitAsync(update.ChecksumSignatureDownloadUrl, 64, cancellationToken);

            progress.Report(new UpdateInstallProgress(UpdatePhase.Verifying));
            // The signature is checked over the raw bytes before decoding, so the bytes verified
            // are exactly the bytes parsed.
            if (!_releaseManifestVerifier.Verify(checksumJsonBytes, signatureBytes))
                throw new UpdateInstallException("This update failed cryptographic release verification and will not be installed.");

            // The decoder throws on invalid bytes instead of substituting replacement characters;
            // the identifier flag affects only encoding.
            string checksumJson;
            try
            { checksumJson = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(checksumJsonBytes); }
            catch (DecoderFallbackException dex) { throw new UpdateInstallException("The signed release manifest is not valid UTF-8.", dex); }

            // Lookup is by the installer file name already matched against the version; null means
            // the manifest does not list it.
            var expectedChecksum = ChecksumParser.FindChecksumForFile(checksumJson, update.InstallerFileName);
            if (expectedChecksum is null)
                throw new UpdateInstallException("The signed release manifest does not list this installer.");

            // The phase goes back to Downloading, so a run reports Downloading, Verifying,
            // Downloading, Verifying.
            progress.Report(new UpdateInstallProgress(UpdatePhase.Downloading));
            await DownloadFileAsync(update.InstallerDownloadUrl, installerPath, cancellationToken);

            progress.Report(new UpdateInstallProgress(UpdatePhase.Verifying));
            // Hashing starts only after DownloadFileAsync has finished writing and closed the
            // file.
            if (!await FileHashVerifier.VerifyFileHashAsync(installerPath, expectedChecksum, cancellationToken))
                throw new UpdateInstallException("The downloaded installer did not match its SHA-256 checksum and will not be run.");
        }
        catch (Exception ex) when (ex is not UpdateInstallException and not OperationCanceledException)
        {
            // Unexpected errors such as HTTP status failures, IO errors or the size limit are
            // logged, and the staging folder is deleted before wrapping.
            DeleteDirectory(stagingDirectory);
            log.Error("Update", "Update download or verification failed.", ex);
            throw new UpdateInstallException("The update could not be downloaded or verified. Your installed version was left unchanged.", ex);
        }
        catch
        {
            // UpdateInstallException and cancellation still delete the staging folder, but are
            // rethrown unchanged and not logged.
            DeleteDirectory(stagingDirectory);
            throw;
        }
        // The verified file stays on disk for the caller; InstallAsync launches it, or deletes it
        // on failure.
        return installerPath;
    }

    public void LaunchSilentInstaller(string installerPath)
    {
        // UseShellExecute is true, so the path is started through the shell rather than as a
        // direct process image.
        var startInfo = new ProcessStartInfo(installerPath, "/S") { UseShellExecute = true };
        _processStart(startInfo);
    }

    /// <summary>GETs a small, size-capped verification asset (the checksum manifest or its signature).</summary>
    private async Task<byte[]> DownloadWithLimitAsync(string downloadUrl, int maxBytes, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets Content-Length be checked before any body bytes are read.
        using var request = CreateGitHubRequest(downloadUrl);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared length over the cap fails early; a missing length falls through to the
        // counted loop, which enforces the cap either way.
        if (response.Content.Headers.ContentLength is > 0 and var length && length > maxBytes)
            throw new InvalidDataException("The update verification metadata exceeded its size limit.");

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffered = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0)
                break;
            // With maxBytes 64, reads of 40 and then 30 bytes give 70, so the second chunk throws
            // before it is written.
            if (buffered.Length + read > maxBytes)
                throw new InvalidDataException("The update verification metadata exceeded its size limit.");
            buffered.Write(buffer, 0, read);
        }
        return buffered.ToArray();
    }

    private async Task DownloadFileAsync(string downloadUrl, string destinationPath, CancellationToken cancellationToken)
    {
        // This download has no size cap. It overwrites any existing file and leaves a partial file
        // on error; the caller deletes the staging folder.
        using var request = CreateGitHubRequest(downloadUrl);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = File.Create(destinationPath);
        await input.CopyToAsync(output, cancellationToken);
    }

    private static HttpRequestMessage CreateGitHubRequest(string downloadUrl)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
        request.Headers.TryAddWithoutValidation("User-Agent", "PrideRen update installer");
        return request;
    }

    /// <summary>
    /// IO and access errors are swallowed so cleanup never replaces the exception that triggered
    /// it.
    /// </summary>
    private static void DeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void DeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes every cached version directory under the downloads root except <paramref name="keepVersion"/>;
    /// a directory that cannot be deleted is left in place.
    /// </summary>
    private static void CleanupAllStaleCachedVersions(string workingDirectoryRoot, string keepVersion)
    {
        if (!Directory.Exists(workingDirectoryRoot))
            return;
        foreach (var entry in Directory.EnumerateDirectories(workingDirectoryRoot))
        {
            // Folder names are compared with the kept version ignoring case; a folder that cannot
            // be deleted is skipped.
            if (string.Equals(Path.GetFileName(entry), keepVersion, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                Directory.Delete(entry, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Removes the files and earlier download directories left in the current version's directory.</summary>
    private static void CleanupStaleControlDirectories(string versionRoot)
    {
        if (!Directory.Exists(versionRoot))
            return;
        // Clears stray files first, then every earlier staging folder of this version.
        foreach (var file in Directory.EnumerateFiles(versionRoot))
            DeleteFile(file);
        foreach (var directory in Directory.EnumerateDirectories(versionRoot))
            DeleteDirectory(directory);
    }

    private static HttpClient CreateHttpClient()
    {
        // With redirects disabled, a 3xx response is not followed and fails
        // EnsureSuccessStatusCode.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(5);
        return http;
    }

    private static bool IsExplicitSemanticVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Split('.').Length != 3 || !Version.TryParse(value, out var parsed) || parsed is null)
        {
            return false;
        }
        // The ToString(3) round trip rejects forms such as "02.1.0", which parses but prints as
        // "2.1.0".
        return parsed.Revision < 0 && string.Equals(parsed.ToString(3), value, StringComparison.Ordinal);
    }
}
