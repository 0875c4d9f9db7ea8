using System.Collections.Concurrent;
using Xunit;

namespace TwitchSwitch.Tests.Libraries;

public class InternetPingTests
{
    [Fact]
    public void ReachableAddressRaisesInternetTrue()
    {
        var seen = new BlockingCollection<bool>();
        var ping = new InternetPing.InternetPing("127.0.0.1");
        ping.Internet += seen.Add;

        Assert.True(seen.TryTake(out var connected, TimeSpan.FromSeconds(10)));
        Assert.True(connected);
    }

    [Fact]
    public void UnreachableAddressRaisesFalseAndTheThirdFailureAllowsRetry()
    {
        var internet = new BlockingCollection<bool>();
        var retried = new ManualResetEventSlim();
        // A name that cannot be resolved makes the ping throw, as a missing connection does.
        var ping = new InternetPing.InternetPing("unreachable.invalid");
        ping.Internet += internet.Add;
        ping.Retry += canRetry => { if (canRetry) retried.Set(); };

        for (int failure = 1; failure <= 3; failure++)
        {
            Assert.True(internet.TryTake(out var connected, TimeSpan.FromSeconds(15)));
            Assert.False(connected);
            if (failure < 3)
            {
                Assert.False(retried.IsSet);
                // Let the failed ping finish counting before the next one starts.
                Thread.Sleep(200);
                ping.Reconnect();
            }
        }

        Assert.True(retried.Wait(TimeSpan.FromSeconds(5)));
    }
}
