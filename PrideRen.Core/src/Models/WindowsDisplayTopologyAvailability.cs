/*
 * Describes a display's topology availability: active, inactive but available, unavailable, or
 * ambiguous.
 */
namespace PrideRen.Core.Models;

public enum WindowsDisplayTopologyAvailability
{
    Active,
    InactiveAvailable,
    Unavailable,
    Ambiguous,
}
