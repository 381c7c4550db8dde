/*
 * Bundles resolved input sources with a diagnostic string and an override flag.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public sealed record InputSourceResolution(
    IReadOnlyList<InputSource> Inputs,
    string Diagnostic,
    bool IsAuthoritativeOverride);
