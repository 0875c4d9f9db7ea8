// Part of the TwitchLib replacement written for Twitch Switch: the Helix answers and requests it reads
// and sends. Names map to Helix's snake_case JSON (DisplayName = display_name); "data" arrays carry
// their name in JsonProperty.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TwitchLib.Api.Helix.Models.Users.GetUsers
{
    public class GetUsersResponse
    {
        [JsonProperty("data")]
        public User[] Users { get; set; }
    }

    /// <summary>
    /// Only these fields are kept in this stub; TwitchLib's User also has Type, Description,
    /// OfflineImageUrl, Email and CreatedAt, so those parts of the Helix answer are dropped here.
    /// </summary>
    public class User
    {
        public string Id { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public string BroadcasterType { get; set; }
        public long ViewCount { get; set; }
        public string ProfileImageUrl { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Channels.GetChannelInformation
{
    public class GetChannelInformationResponse
    {
        public ChannelInformation[] Data { get; set; }
    }

    public class ChannelInformation
    {
        public string BroadcasterLogin { get; set; }
        public string BroadcasterName { get; set; }
        public string GameId { get; set; }
        public string GameName { get; set; }
        public string Title { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Channels.ModifyChannelInformation
{
    /// <summary>A value left null is not sent, so Twitch keeps it.</summary>
    public class ModifyChannelInformationRequest
    {
        public string GameId { get; set; }
        public string Title { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Channels.StartCommercial
{
    public class StartCommercialRequest
    {
        public string BroadcasterId { get; set; }
        public int Length { get; set; }
    }

    public class StartCommercialResponse
    {
        public string Message { get; set; }
        public int RetryAfter { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Channels.GetChannelFollowers
{
    public class GetChannelFollowersResponse
    {
        public ChannelFollower[] Data { get; set; }
        public int Total { get; set; }
    }

    public class ChannelFollower
    {
        public string UserName { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Games
{
    public class Game
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Holds "-{width}x{height}" for the size.</summary>
        public string BoxArtUrl { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Games.GetGames
{
    public class GetGamesResponse
    {
        [JsonProperty("data")]
        public Game[] Games { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Search
{
    public class SearchCategoriesResponse
    {
        [JsonProperty("data")]
        public Games.Game[] Games { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Streams.GetStreams
{
    public class GetStreamsResponse
    {
        [JsonProperty("data")]
        public Stream[] Streams { get; set; }
    }

    public class Stream
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string GameName { get; set; }
        /// <summary>"live" while the stream runs.</summary>
        public string Type { get; set; }
        public int ViewerCount { get; set; }
        public DateTime StartedAt { get; set; }
        public string ThumbnailUrl { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Streams.GetFollowedStreams
{
    public class GetFollowedStreamsResponse
    {
        public GetStreams.Stream[] Data { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Streams.CreateStreamMarker
{
    public class CreateStreamMarkerRequest
    {
        public string UserId { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Empty in this stub, so the marker Helix creates is not read back; TwitchLib's response
    /// carries it in a Data array.
    /// </summary>
    public class CreateStreamMarkerResponse
    {
    }
}

namespace TwitchLib.Api.Helix.Models.Chat.GetChatters
{
    public class GetChattersResponse
    {
        public Chatter[] Data { get; set; }
    }

    public class Chatter
    {
        public string UserLogin { get; set; }
        public string UserName { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Chat.Badges
{
    public class BadgeEmoteSet
    {
        public BadgeVersion[] Versions { get; set; }
    }

    public class BadgeVersion
    {
        [JsonProperty("image_url_4x")]
        public string ImageUrl4x { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Chat.Badges.GetChannelChatBadges
{
    public class GetChannelChatBadgesResponse
    {
        [JsonProperty("data")]
        public BadgeEmoteSet[] EmoteSet { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Chat.Badges.GetGlobalChatBadges
{
    public class GetGlobalChatBadgesResponse
    {
        [JsonProperty("data")]
        public BadgeEmoteSet[] EmoteSet { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Chat.Emotes.GetGlobalEmotes
{
    public class GetGlobalEmotesResponse
    {
        [JsonProperty("data")]
        public GlobalEmote[] GlobalEmotes { get; set; }
    }

    public class GlobalEmote
    {
        public string Name { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Bits
{
    public class GetCheermotesResponse
    {
        [JsonProperty("data")]
        public Cheermote[] Listings { get; set; }
    }

    /// <summary>
    /// Empty in this stub, so each listing keeps none of its JSON fields, unlike TwitchLib's
    /// Cheermote, which holds the prefix, tiers and other details.
    /// </summary>
    public class Cheermote
    {
    }

    public class GetBitsLeaderboardResponse
    {
        [JsonProperty("data")]
        public Listing[] Listings { get; set; }
    }

    public class Listing
    {
        public string UserName { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Clips.GetClips
{
    public class GetClipsResponse
    {
        [JsonProperty("data")]
        public Clip[] Clips { get; set; }
    }

    public class Clip
    {
        public string Url { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Clips.CreateClip
{
    /// <summary>Also read by the program straight from Helix JSON, so the names are given here.</summary>
    public class CreatedClipResponse
    {
        [JsonProperty("data")]
        public CreatedClip[] CreatedClips { get; set; }
    }

    public class CreatedClip
    {
        [JsonProperty("edit_url")]
        public string EditUrl { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Subscriptions
{
    public class GetBroadcasterSubscriptionsResponse
    {
        public Subscription[] Data { get; set; }
        public int Total { get; set; }
    }

    public class Subscription
    {
        public string UserName { get; set; }
        /// <summary>"1000", "2000" or "3000".</summary>
        public string Tier { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.EventSub
{
    /// <summary>
    /// Empty in this stub; TwitchLib's response carries the created subscriptions along with their
    /// totals and costs.
    /// </summary>
    public class CreateEventSubSubscriptionResponse
    {
    }
}

namespace TwitchLib.Api.Helix.Models.Moderation.BanUser
{
    public class BanUserRequest
    {
        public string UserId { get; set; }
        public int? Duration { get; set; }
        public string Reason { get; set; }
    }
}

namespace TwitchLib.Api.Helix.Models.Soundtrack.GetCurrentTrack
{
    /// <summary>The answer of Helix "Get Soundtrack Current Track" (the program imports this namespace).</summary>
    public class GetCurrentTrackResponse
    {
        public CurrentTrack[] Data { get; set; }
    }

    public class CurrentTrack
    {
        public JObject Track { get; set; }
    }
}
