/*
 * Ranks application match strength: none, executable name, then the more specific path.
 */
namespace PrideRen.Core.Services;

public enum ApplicationMatchSpecificity
{
    NoMatch,
    ExecutableName,
    ExecutablePath,
}
