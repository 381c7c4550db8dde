/*
 * Derives stable monitor ids by hashing normalized identity parts. It also decides when two
 * monitor identities match closely enough to reuse capabilities.
 */
using System.Security.Cryptography;
using System.Text;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public static class MonitorIdentityBuilder
{
    public static string BuildStableId(
        string? manufacturer,
        string? productCode,
        string? serialNumber,
        string? displayPath,
        string? deviceName,
        string? reassociationKey = null)
    {
        // A reassociation key overrides everything. Otherwise a usable serial selects the EDID
        // fields, or else the display path and device name are used. The leading tag keeps the
        // three schemes from producing the same joined text.
        string[] parts = string.IsNullOrWhiteSpace(reassociationKey)
            ? HasReliableSerial(serialNumber)
                ? ["edid", manufacturer, productCode, serialNumber]
                : ["surface", manufacturer, productCode, displayPath, deviceName]
            : ["reassociated", reassociationKey];

        string joined = string.Join(
            '|',
            parts.Select(part => Normalize(part)));
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // Example: " dell", a null product code and serial "ab1" hash "EDID|DELL|UNKNOWN|AB1". The
        // id keeps the first 20 lowercase hex characters (80 bits) after "mon_".
        return "mon_" + Convert.ToHexString(bytes)[..20].ToLowerInvariant();
    }

    /// <summary>
    /// Serials of "0" and "00000000", after trimming, count as missing.
    /// </summary>
    public static bool HasReliableSerial(string? serialNumber)
        => !string.IsNullOrWhiteSpace(serialNumber) &&
           serialNumber.Trim() is not "0" and not "00000000";

    public static bool IsSamePhysicalMonitorForCapabilityReuse(
        MonitorIdentity left,
        MonitorIdentity right)
    {
        if (!string.Equals(
                left.Manufacturer,
                right.Manufacturer,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                left.ProductCode,
                right.ProductCode,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                left.DisplayPath,
                right.DisplayPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Manufacturer, product code and path already match here. Then both serials must be
        // missing, or both reliable and equal ignoring case; one reliable and one not gives false.
        bool leftSerial = HasReliableSerial(left.SerialNumber);
        bool rightSerial = HasReliableSerial(right.SerialNumber);
        return (!leftSerial && !rightSerial) ||
               (leftSerial && rightSerial &&
                string.Equals(
                    left.SerialNumber,
                    right.SerialNumber,
                    StringComparison.OrdinalIgnoreCase));
    }

    public static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim().ToUpperInvariant();
}
