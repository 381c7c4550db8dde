/*
 * Chooses whether applications are matched by executable name or full path.
 */
namespace PrideRen.Core.Models;

public enum ApplicationMatchMode
{
    ExecutableName,
    ExecutablePath,
}
