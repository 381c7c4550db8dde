/*
 * Marks a feature as taking continuous values or discrete choices.
 */
namespace PrideRen.Core.Models;

public enum FeatureKind
{
    Continuous,
    Discrete,
}
