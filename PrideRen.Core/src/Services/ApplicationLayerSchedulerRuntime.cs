namespace PrideRen.Core.Services;

/// <summary>Timers the application layer runtime starts; a test can hand in its own.</summary>
internal interface IApplicationLayerSchedulerRuntime
{
    IDisposable CreateNoRuleGrace(TimeSpan gracePeriod, Action expired);
}

internal sealed class ApplicationLayerSchedulerRuntime : IApplicationLayerSchedulerRuntime
{
    private readonly Abstractions.IDelayScheduler delay = new Delay();

    public IDisposable CreateNoRuleGrace(TimeSpan gracePeriod, Action expired) => delay.Schedule(gracePeriod, expired);
}
