/*
 * Where a monitor's known input state came from: unknown, a confirmed DDC read, or a confirmed
 * write.
 */
namespace PrideRen.Core.Models;

public enum InputStateSource
{
    Unknown,
    ConfirmedDdcRead,
    ConfirmedWrite
}
