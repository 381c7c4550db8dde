/*
 * Four session states, Locked, Unlocked, Connected and Disconnected, numbered 0 to 3.
 */
namespace App.SingleInstance;

internal enum SessionState
{
    Locked = 0,
    Unlocked = 1,
    Connected = 2,
    Disconnected = 3,
}
