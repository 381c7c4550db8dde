/*
 * Streams a file through SHA-256 and compares the hex digest with an expected hash, ignoring case
 * because Convert.ToHexString yields uppercase letters.
 */
using System.IO;
using System.Security.Cryptography;

namespace App.SingleInstance;

internal static class FileHashVerifier
{
    public static async Task<bool> VerifyFileHashAsync(string path, string expectedHash, CancellationToken token = default(CancellationToken))
    {
        await using FileStream fileStream = File.OpenRead(path);
        string actualHash = Convert.ToHexString(await SHA256.HashDataAsync(fileStream, token).ConfigureAwait(continueOnCapturedContext: false));
        return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
