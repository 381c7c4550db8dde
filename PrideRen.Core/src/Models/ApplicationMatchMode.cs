/*
 * Selects whether an application rule matches by executable name or by executable path.
 */
namespace PrideRen.Core.Models;

public enum ApplicationMatchMode
{
    ExecutableName,
    ExecutablePath
}
