using System;

namespace Connector.Shared.Utils;

/// <summary>
/// Exponential backoff policy for cloud retries
/// Schedule: 5s → 10s → 30s → 60s → 5min (capped)
/// </summary>
public static class BackoffPolicy
{
    private static readonly int[] BackoffSeconds = new[] { 5, 10, 30, 60, 300 };

    public static TimeSpan GetDelay(int attemptNumber)
    {
        // The attempt number is zero-based: 0 gives 5 s, and 4 or more gives 300 s. A negative
        // value throws.
        var index = Math.Min(attemptNumber, BackoffSeconds.Length - 1);
        return TimeSpan.FromSeconds(BackoffSeconds[index]);
    }
}
