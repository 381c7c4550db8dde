/*
 * Marks whether a feature takes a continuous range of values or discrete choices.
 */
namespace PrideRen.Core.Models;

public enum FeatureKind
{
    Continuous,
    Discrete
}
