/*
 * Describes a gamma-ramp probe: whether it is enabled, its ramp, a label and an optional state
 * context.
 */
namespace DisplayInfo.Query;

using PrideRen.Core.Models;

internal sealed record AdapterProbe(
    bool Enabled,
    SoftwareGammaRamp Ramp,
    string Label,
    SoftwareGammaStateContext? StateContext = null
);
