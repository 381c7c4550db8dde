/*
 * Keeps the current WriteOrigin in an AsyncLocal, which flows into awaited continuations. Push
 * swaps in a new value and returns a handle that puts the previous one back, so nested pushes must
 * be disposed innermost first.
 */
using PrideRen.Core.Models;
using System;
using System.Threading;

namespace PrideRen.Core.Services;

/// <summary>
/// Carries the origin of the Activity-producing action on the async-local
/// continuation path without changing shared service signatures. Call sites
/// that never push an origin behave exactly as before.
/// </summary>
public static class WriteOriginContext
{
    private static readonly AsyncLocal<WriteOrigin?> CurrentOrigin =
        new();

    public static WriteOrigin Current => CurrentOrigin.Value ?? default;

    public static IDisposable Push(WriteOrigin origin)
    {
        var previous = CurrentOrigin.Value;
        CurrentOrigin.Value = origin;
        return new Restorer(previous);
    }

    private sealed class Restorer(WriteOrigin? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose restore, so a repeated Dispose
            // cannot overwrite a later push.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                CurrentOrigin.Value = previous;
            }
        }
    }
}
