/*
 * Computes the SHA-256 of a file's contents and checks it against an expected hex string.
 */
namespace App.Settings;

internal static class FileHashVerifier
{
    public static async System.Threading.Tasks.Task<bool> VerifySha256Async(string path, string expectedHash, global::System.Threading.CancellationToken cancellationToken = default)
    {
        await using var stream = global::System.IO.File.OpenRead(path);
        byte[] hash = await global::System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString gives uppercase hex, and the case-insensitive comparison below means
        // an expected hash in lowercase still matches.
        string actualSha256 = global::System.Convert.ToHexString(hash);
        return string.Equals(actualSha256, expectedHash, global::System.StringComparison.OrdinalIgnoreCase);
    }
}
