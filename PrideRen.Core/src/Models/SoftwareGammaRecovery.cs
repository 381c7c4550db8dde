/*
 * Gives the reasons software gamma can be unavailable, and also holds enums for window placement
 * identity kinds and for Windows display topology availability.
 */
namespace PrideRen.Core.Models;

public enum SoftwareGammaUnavailableReason
{
    Unsupported,
    RecoveryRequired,
    ExternalChange,
    DisplayContextChanged,
    UnsupportedByDriver,
    ConnectedToOtherAdapter,
    DisplayDeviceNotFound
}

public enum WindowPlacementIdentityKind
{
    ExactPath,
    PackagedAumid,
    VersionedInstall
}

public enum WindowsDisplayTopologyAvailability
{
    Active,
    InactiveAvailable,
    Unavailable,
    Ambiguous
}
