/*
 * How specific an application match is, declared from no match through name to path.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public enum ApplicationMatchSpecificity
{
    NoMatch,
    ExecutableName,
    ExecutablePath
}
