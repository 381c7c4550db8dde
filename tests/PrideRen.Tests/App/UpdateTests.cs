/*
 * Tests the update path from the manifest to the installer launch. ManifestReader parses manifest
 * text against the running version, and ChecksumParser picks one file's hash out of a checksum
 * list. FileHashVerifier compares a file's SHA-256 with a hash, and SignatureVerifier checks P-256
 * signatures. UpdateInstallService chains all of these before it starts the installer. The install
 * tests serve every download from an in-memory map through a custom HttpMessageHandler and capture
 * the process start instead of running it, so no network or real process is involved.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Adapters;
using App.SingleInstance;
using PrideRen.App.SystemServices;

namespace PrideRen.Tests.App;

public class UpdateTests
{
    private const string Host = "https://downloads.prideren.example";
    private const string Installer = "PrideRen-v2.0.0-Setup-win-x64.exe";

    /// <summary>
    /// The $$ raw string makes {{...}} the interpolation holes, so the JSON's single braces stay
    /// literal. Every link sits under Host and the version. With signed false the
    /// checksumSignatureUrl property is left out. Only an explicit pageUrl argument makes the page
    /// link differ from the reader's own constant.
    /// </summary>
    private static string Manifest(string version = "2.0.0", bool signed = true, string pageUrl = ManifestReader.DownloadPageUrl) => $$"""
        {
          "manifestVersion": 1,
          "version": "{{version}}",
          "pageUrl": "{{pageUrl}}",
          "installer": { "fileName": "PrideRen-v{{version}}-Setup-win-x64.exe", "url": "{{Host}}/{{version}}/PrideRen-v{{version}}-Setup-win-x64.exe" },
          "portable": { "fileName": "MellaRo-portable.zip", "url": "{{Host}}/{{version}}/MellaRo-portable.zip" },
          "checksumUrl": "{{Host}}/{{version}}/SHA256SUMS.json"
          {{(signed ? $", \"checksumSignatureUrl\": \"{Host}/{version}/SHA256SUMS.sig\"" : "")}}
        }
        """;

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, always 64 characters, which is the form written into
    /// the checksum lists below.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public void ManifestOfANewerSignedReleaseGivesTheInstallerToDownload()
    {
        var update = ManifestReader.ParseManifestText(Manifest(), new Version(1, 9, 0, 4))!;

        Assert.Equal("2.0.0", update.Version);
        Assert.Equal(Installer, update.InstallerFileName);
        Assert.Equal($"{Host}/2.0.0/SHA256SUMS.sig", update.ChecksumSignatureDownloadUrl);
    }

    [Fact]
    public void ManifestIsRefusedUnlessNewerAndFromTheExpectedPlaces()
    {
        Assert.Null(ManifestReader.ParseManifestText(Manifest(), new Version(2, 0, 0, 0)));
        Assert.Null(ManifestReader.ParseManifestText(Manifest(version: "2.0"), new Version(1, 0)));
        Assert.Null(ManifestReader.ParseManifestText(Manifest(pageUrl: "https://elsewhere.example/download.html"), new Version(1, 0)));
        Assert.Null(ManifestReader.ParseManifestText(Manifest().Replace(Host, "https://evil.example"), new Version(1, 0)));
        Assert.Null(ManifestReader.ParseManifestText("not json", new Version(1, 0)));

        // Without a signature link only the page and the portable package are offered.
        var unsigned = ManifestReader.ParseManifestText(Manifest(signed: false), new Version(1, 0))!;
        Assert.Null(unsigned.InstallerDownloadUrl);
        Assert.Equal("MellaRo-portable.zip", unsigned.PortableFileName);
    }

    [Fact]
    public void ChecksumListGivesTheHashOfTheNamedFileOnly()
    {
        // a and b are both well-formed 64-character hashes; b's line marks the name with "*", and
        // the hash comes back exactly as written, uppercase included.
        var a = new string('a', 64);
        var b = new string('B', 64);
        var list = $"{a}  other.exe\r\n{b} *{Installer}\n";

        Assert.Equal(b, ChecksumParser.FindChecksumForFile(list, Installer));
        Assert.Null(ChecksumParser.FindChecksumForFile(list, "missing.exe"));
        // A listed twice, a malformed line anywhere, or a short hash voids the list.
        Assert.Null(ChecksumParser.FindChecksumForFile(list + $"{a}  {Installer}\n", Installer));
        Assert.Null(ChecksumParser.FindChecksumForFile(list + "garbage\n", Installer));
        Assert.Null(ChecksumParser.FindChecksumForFile($"{new string('a', 63)}  {Installer}", Installer));
    }

    [Fact]
    public async Task FileHashIsComparedIgnoringCase()
    {
        // GetTempFileName creates an empty file, and the finally block removes it even when an
        // assertion fails.
        var path = Path.GetTempFileName();
        try
        {
            var data = Encoding.UTF8.GetBytes("installer");
            await File.WriteAllBytesAsync(path, data);
            Assert.True(await FileHashVerifier.VerifyFileHashAsync(path, Hash(data)));
            // An uppercase copy of the same hash still verifies, so the hex comparison ignores
            // case.
            Assert.True(await FileHashVerifier.VerifyFileHashAsync(path, Hash(data).ToUpperInvariant()));
            Assert.False(await FileHashVerifier.VerifyFileHashAsync(path, Hash(Encoding.UTF8.GetBytes("other"))));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SignaturePolicyAcceptsOnlyP256SignaturesInFixedFieldForm()
    {
        // The built-in public key must load into a verifier.
        Assert.NotNull(PublicKeyProvider.LoadVerifier());

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verifier = new SignatureVerifier(key.ExportSubjectPublicKeyInfo());
        var message = Encoding.UTF8.GetBytes("signed list");
        // ECDsa.SignData defaults to the IEEE P1363 fixed-field form (r and s side by side), which
        // is accepted; the DER sequence form of the same signature is expected to fail.
        var signature = key.SignData(message, HashAlgorithmName.SHA256);

        Assert.True(verifier.Verify(message, signature));
        Assert.False(verifier.Verify(Encoding.UTF8.GetBytes("changed list"), signature));
        Assert.False(verifier.Verify(message, key.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));

        using var otherCurve = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // A P-384 key is rejected when the verifier is built, not later at verification time.
        Assert.Throws<CryptographicException>(() => new SignatureVerifier(otherCurve.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Rows: everything genuine launches; a tampered installer does not; a signature over other
    /// bytes does not.
    /// </summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public async Task InstallRunsTheInstallerOnlyWhenListAndFileVerify(bool tamperInstaller, bool badSignature, bool launches)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var installer = Encoding.UTF8.GetBytes("installer bytes");
        var sums = Encoding.UTF8.GetBytes($"{Hash(installer)}  {Installer}\n");
        // With badSignature the signature covers the list plus one extra zero byte, so it cannot
        // match the list that is actually served.
        var signature = key.SignData(badSignature ? [.. sums, 0] : sums, HashAlgorithmName.SHA256);
        var files = new Dictionary<string, byte[]>
        {
            [$"{Host}/2.0.0/{Installer}"] = tamperInstaller ? Encoding.UTF8.GetBytes("other bytes") : installer,
            [$"{Host}/2.0.0/SHA256SUMS.json"] = sums,
            [$"{Host}/2.0.0/SHA256SUMS.sig"] = signature,
        };
        // A unique directory per run keeps downloads apart, and the finally block deletes it.
        var root = Path.Combine(Path.GetTempPath(), "prideren-tests", Guid.NewGuid().ToString("N"));
        ProcessStartInfo? started = null;
        byte[]? startedBytes = null;
        // The launch delegate records the ProcessStartInfo and reads the file at that moment,
        // which shows exactly which bytes would be started. The running version 1.0.0 makes 2.0.0
        // an update.
        var service = new UpdateInstallService(new HttpClient(new FileHandler(files)), new SignatureVerifier(key.ExportSubjectPublicKeyInfo()),
            root, info => { started = info; startedBytes = File.ReadAllBytes(info.FileName); }, new Version(1, 0, 0));
        var update = ManifestReader.ParseManifestText(Manifest(), new Version(1, 0, 0))!;

        try
        {
            // The task is started before the branch. The failure rows expect an
            // UpdateInstallException, no launch, and no file left anywhere under root.
            var install = service.InstallAsync(update, new Progress<UpdateInstallProgress>(), new TestLog());
            if (launches)
            {
                await install;
                // A successful install starts the verified installer with the "/S" argument.
                Assert.Equal("/S", started!.Arguments);
                Assert.Equal(installer, startedBytes);
            }
            else
            {
                await Assert.ThrowsAsync<UpdateInstallException>(() => install);
                Assert.Null(started);
                Assert.Empty(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories));
            }
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Answers with the stored bytes when the full request URI matches a key, otherwise with 404,
    /// so any link the service builds differently fails the download.
    /// </summary>
    private sealed class FileHandler(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
