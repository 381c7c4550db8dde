/*
 * Holds the install progress record, carrying a phase, and the install failure exception.
 */
using System;

namespace PrideRen.App.SystemServices;

public sealed record UpdateInstallProgress(UpdatePhase Phase);

public sealed class UpdateInstallException : Exception
{
    public UpdateInstallException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
