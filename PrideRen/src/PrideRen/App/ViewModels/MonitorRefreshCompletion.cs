/*
 * Pairs a monitor refresh result with the generation number it belongs to.
 */
namespace PrideRen.App.ViewModels;

public readonly record struct MonitorRefreshCompletion(MonitorRefreshResult Result, long Generation)
{
    public MonitorRefreshResult Result { get; init; } = Result;

    public long Generation { get; init; } = Generation;
}
