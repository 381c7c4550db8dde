using System;
using System.Threading;

namespace PrideRen.Core.Services;

/// <summary>
/// 지정한 지연 뒤에 동작을 한 번 실행하는 타이머 기반 디바운스 공급자.
/// 반환된 핸들을 해제하면 아직 실행되지 않은 동작은 취소된다.
/// </summary>
internal sealed class DebounceProvider : Abstractions.IDelayScheduler
{
    /// <summary>
    /// Each call creates an independent timer, so a caller that wants only the latest action to run
    /// must dispose the previous handle before scheduling again.
    /// </summary>
    public IDisposable Schedule(TimeSpan delay, Action action)
    {
        return new DelayedAction(delay, action);
    }

    private sealed class DelayedAction : IDisposable
    {
        private readonly Timer timer;

        public DelayedAction(TimeSpan delay, Action action)
        {
            // The period is infinite, so the callback fires once; the finally block releases the
            // timer even when the action throws.
            timer = new Timer(_ =>
            {
                try
                {
                    action();
                }
                finally
                {
                    Dispose();
                }
            }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose() => timer.Dispose();
    }
}
