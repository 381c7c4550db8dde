/*
 * Names the three kinds of display event, Connected, Changed and Disconnected, numbered 0 to 2.
 */
namespace Adapters;

internal enum DisplayEventKind
{
    Connected = 0,
    Changed = 1,
    Disconnected = 2,
}
