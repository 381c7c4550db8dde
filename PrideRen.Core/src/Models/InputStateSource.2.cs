/*
 * Records where a known input state came from: unknown, DDC read or write.
 */
namespace PrideRen.Core.Models;

public enum InputStateSource
{
    Unknown,
    ConfirmedDdcRead,
    ConfirmedWrite,
}
