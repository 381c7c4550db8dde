/*
 * Outcome of a launch attempt, carrying an optional exception.
 */
namespace PrideRen.Core.Services;

using System;

public sealed record ApplicationLaunchResult(bool Started, string Message, Exception Exception = null);
