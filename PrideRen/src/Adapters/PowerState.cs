/*
 * Three power levels, Off, Dimmed and On, numbered 0 to 2 in rising order.
 */
namespace Adapters;

internal enum PowerState
{
    Off = 0,
    Dimmed = 1,
    On = 2,
}
