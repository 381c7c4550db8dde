/*
 * Finds the hash for one file name in checksum-list text whose lines hold 64 hex digits, a space,
 * a space or '*', then the name. Any malformed non-empty line, or two lines naming the same file,
 * makes the whole lookup return null.
 */
namespace App.SingleInstance;

internal static class ChecksumParser
{
    public static string? FindChecksumForFile(string checksums, string fileName)
    {
        string? result = null;
        foreach (string rawLine in checksums.Split('\n'))
        {
            string line = (rawLine.EndsWith('\r') ? rawLine[..^1] : rawLine);
            if (line.Length == 0)
            {
                continue;
            }

            if (line.Length < 67 || line[64] != ' ' || (line[65] != ' ' && line[65] != '*'))
            {
                return null;
            }

            string hash = line[..64];
            string name = line[66..];
            if (!hash.All(Uri.IsHexDigit) || string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (string.Equals(name, fileName, StringComparison.Ordinal))
            {
                if (result is not null)
                {
                    return null;
                }

                result = hash;
            }
        }

        return result;
    }
}
