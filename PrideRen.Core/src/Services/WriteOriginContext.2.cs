using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

public static class WriteOriginContext
{
    private static readonly AsyncLocal<WriteOrigin?> CurrentOrigin = new();

    public static WriteOrigin Current => CurrentOrigin.Value.GetValueOrDefault();

    public static IDisposable Push(WriteOrigin origin)
    {
        WriteOrigin? previous = CurrentOrigin.Value;
        CurrentOrigin.Value = origin;
        return new Scope(previous);
    }

    private sealed class Scope(WriteOrigin? previous) : IDisposable
    {
        private WriteOrigin? previous = previous;
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            CurrentOrigin.Value = previous;
        }
    }
}
