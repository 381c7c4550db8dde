/*
 * Reads and changes whether the tool is enabled at startup.
 */
namespace PrideRen.Core.Abstractions;

public interface IStartupService
{
    bool IsEnabled { get; }

    void SetEnabled(bool enabled);
}
