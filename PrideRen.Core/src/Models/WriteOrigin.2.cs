/*
 * Tags each write as coming from a user, automation, or a layer.
 */
namespace PrideRen.Core.Models;

public enum WriteOrigin
{
    User,
    Automation,
    Layer,
}
