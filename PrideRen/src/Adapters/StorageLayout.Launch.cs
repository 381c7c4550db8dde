using System;
using System.IO;
using System.Linq;

namespace Adapters;

/// <summary>
/// What the App's start asks of its launch arguments beyond the storage folders: simulation mode
/// (the program's own monitor stand-in), safe mode (no per-application layers), the version line
/// shown in the settings, tray and about windows, and which folders and network jobs the run may
/// use. Portable and isolated runs keep to their own folder: they neither migrate older data or
/// the startup registration nor reach the network.
/// </summary>
internal sealed partial record StorageLayout
{
    public bool IsSimulationRequested { get; init; }

    public bool IsSafeModeRequested { get; init; }

    public string? BrandingVersion { get; init; }

    public static StorageLayout Parse(string[] args)
    {
        var brandingArgument = args.FirstOrDefault(arg =>
            arg.StartsWith(RalbevanPilotLaunchArguments.BrandingVersionArgumentPrefix, StringComparison.OrdinalIgnoreCase));
        return FromArguments(args) with
        {
            IsSimulationRequested = args.Contains(RalbevanPilotLaunchArguments.SimulationArgument, StringComparer.OrdinalIgnoreCase),
            IsSafeModeRequested = args.Contains(RalbevanPilotLaunchArguments.SafeModeArgument, StringComparer.OrdinalIgnoreCase),
            BrandingVersion = brandingArgument?.Substring(RalbevanPilotLaunchArguments.BrandingVersionArgumentPrefix.Length).Trim('"'),
        };
    }

    public bool ShouldMigrateLegacyData => IsStandardMode;

    public bool ShouldMigrateLegacyStartup => IsStandardMode;

    public bool AllowsNetworkFeatures => HasNoFlags && !IsSimulationRequested;

    /// <summary>The settings folder, where the diagnostics export reads the log.</summary>
    public string? LogDirectory => RootDirectory ?? PrideRen.Core.ProductInfo.DataDirectory;

    public string SoftwareGammaStatePath => Path.Combine(
        RootDirectory ?? PrideRen.Core.ProductInfo.DataDirectory, RalbevanPilotLaunchArguments.SoftwareGammaStateFileName);
}
