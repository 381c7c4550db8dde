/*
 * Who made a write: the user, automation, or a layer.
 */
namespace PrideRen.Core.Models;

public enum WriteOrigin
{
    User,
    Automation,
    Layer
}
