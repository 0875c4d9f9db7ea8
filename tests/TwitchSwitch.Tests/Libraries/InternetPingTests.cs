using System.Collections.Concurrent;
using Xunit;

namespace TwitchSwitch.Tests.Libraries;

public class InternetPingTests
{
    // The constructor pings at once, so events are recorded from fields that exist before the base constructor runs.
    private sealed class RecordingPing : InternetPing.InternetPing
    {
        public readonly BlockingCollection<bool> Connected = new();
        public readonly ManualResetEventSlim Retried = new();

        public RecordingPing(string address) : base(address) { }

        protected override void OnInternet(bool connected) => Connected.Add(connected);

        protected override void OnRetry(bool canRetry)
        {
            if (canRetry) Retried.Set();
        }
    }

    [Fact]
    public void ReachableAddressRaisesInternetTrue()
    {
        var ping = new RecordingPing("127.0.0.1");

        Assert.True(ping.Connected.TryTake(out var connected, TimeSpan.FromSeconds(10)));
        Assert.True(connected);
    }

    [Fact]
    public void UnreachableAddressRaisesFalseAndTheThirdFailureAllowsRetry()
    {
        // A name that cannot be resolved makes the ping throw, as a missing connection does.
        var ping = new RecordingPing("unreachable.invalid");

        for (int failure = 1; failure <= 3; failure++)
        {
            Assert.True(ping.Connected.TryTake(out var connected, TimeSpan.FromSeconds(15)));
            Assert.False(connected);
            if (failure < 3)
            {
                Assert.False(ping.Retried.IsSet);
                // Let the failed ping finish counting before the next one starts.
                Thread.Sleep(200);
                ping.Reconnect();
            }
        }

        Assert.True(ping.Retried.Wait(TimeSpan.FromSeconds(5)));
    }
}
