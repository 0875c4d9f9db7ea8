using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace Twitch_Switch.Remote
{
    /// <summary>
    /// SignalR retry policy: returns a delay for every attempt and never null, so the client keeps
    /// reconnecting indefinitely.
    /// </summary>
    public class RemoteRetryPolicy : IRetryPolicy
    {
        // Cap the maximum reconnect interval at 2 minutes
        private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(2);

        // Shared RNG so simultaneous reconnects don't synchronize (Random.Shared is thread-safe)
        private static readonly Random _rng = Random.Shared;

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // - attempt 0 (first retry, PreviousRetryCount==0): immediate retry
            // - attempt 1: fixed short wait
            // - attempt 2+: exponential backoff capped at MaxDelay
            double baseSeconds;
            long n = retryContext.PreviousRetryCount;
            if (n == 0)
            {
                // retry immediately on the first attempt
                baseSeconds = 0.0;
            }
            else if (n == 1)
            {
                baseSeconds = 2.0; // 2s for the second attempt
            }
            else
            {
                // Attempt 2 gives 4s, 3 gives 8s, 6 gives 64s; from attempt 7 (128s) the 120s cap
                // applies.
                baseSeconds = Math.Min(MaxDelay.TotalSeconds, Math.Pow(2.0, n));
            }

            // jitter 0.8 .. 1.2
            var jitter = 1.0 + (_rng.NextDouble() * 0.4 - 0.2);
            // Jitter scales the base, so attempt 0 still yields zero and a capped delay ranges
            // from 96s to 144s.
            var delaySeconds = baseSeconds * jitter;
            return TimeSpan.FromSeconds(delaySeconds);
        }
    }
}
