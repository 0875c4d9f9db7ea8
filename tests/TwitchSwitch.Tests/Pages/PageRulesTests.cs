using Twitch_Switch.ViewModels;
using TwitchLib.Api.Helix.Models.Subscriptions;
using Xunit;

namespace TwitchSwitch.Tests.Pages;

/// <summary>
/// The rules behind the dashboard's statistics; the pages themselves need WPF.
/// </summary>
public class PageRulesTests
{
    private static Subscription Sub(string name, string tier) => new() { UserName = name, Tier = tier };

    [Fact]
    public void SubPointsCountTiersAndAHiddenValueShowsTheMarker()
    {
        // The channel's own tier-3 entry (name compared in lower case) adds nothing.
        var settings = typeof(DashboardPageViewModel).Assembly.GetType("Twitch_Switch.Properties.Settings", true);
        var self = (string)settings.GetProperty("Username").GetValue(settings.GetProperty("Default").GetValue(null));
        var subs = new GetBroadcasterSubscriptionsResponse
        {
            Data = [Sub("a", "1000"), Sub("b", "1000"), Sub("c", "2000"), Sub("d", "3000"), Sub(self.ToUpperInvariant(), "3000"), Sub("e", "4000")]
        };

        Assert.Equal("7", DashboardPageViewModel.MakeHidden(false, DashboardPageViewModel.GetSubPoints(subs)));
        Assert.Equal("-", DashboardPageViewModel.MakeHidden(true, DashboardPageViewModel.GetSubPoints(subs)));
    }
}
