/*
 * Checks that ValueObject<T> compares and hashes by private fields. Two Channels with equal name
 * and viewer count match under ==, Equals and GetHashCode. A different count makes them unequal,
 * and Equals(null) is false.
 */
using ValueObject;
using Xunit;

namespace TwitchSwitch.Tests.Libraries;

public class ValueObjectTests
{
    private sealed class Channel : ValueObject<Channel>
    {
        private readonly string name;
        private readonly int viewers;

        public Channel(string name, int viewers)
        {
            this.name = name;
            this.viewers = viewers;
        }
    }

    [Fact]
    public void EqualityAndHashFollowThePrivateFields()
    {
        var a = new Channel("streamer", 10);
        var same = new Channel("streamer", 10);
        var other = new Channel("streamer", 11);

        Assert.True(a == same);
        Assert.Equal(a.GetHashCode(), same.GetHashCode());
        Assert.True(a != other);
        Assert.False(a.Equals(other));
        Assert.False(a.Equals(null));
    }
}
