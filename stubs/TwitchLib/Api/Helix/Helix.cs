// Part of the TwitchLib replacement written for Twitch Switch: the Helix endpoints it calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using TwitchLib.Api.Core;
using TwitchLib.Api.Core.Enums;
using TwitchLib.Api.Helix.Models.Bits;
using TwitchLib.Api.Helix.Models.Channels.GetChannelFollowers;
using TwitchLib.Api.Helix.Models.Channels.GetChannelInformation;
using TwitchLib.Api.Helix.Models.Channels.ModifyChannelInformation;
using TwitchLib.Api.Helix.Models.Channels.StartCommercial;
using TwitchLib.Api.Helix.Models.Chat.Badges.GetChannelChatBadges;
using TwitchLib.Api.Helix.Models.Chat.Badges.GetGlobalChatBadges;
using TwitchLib.Api.Helix.Models.Chat.Emotes.GetGlobalEmotes;
using TwitchLib.Api.Helix.Models.Chat.GetChatters;
using TwitchLib.Api.Helix.Models.Clips.GetClips;
using TwitchLib.Api.Helix.Models.EventSub;
using TwitchLib.Api.Helix.Models.Games.GetGames;
using TwitchLib.Api.Helix.Models.Moderation.BanUser;
using TwitchLib.Api.Helix.Models.Search;
using TwitchLib.Api.Helix.Models.Streams.CreateStreamMarker;
using TwitchLib.Api.Helix.Models.Streams.GetFollowedStreams;
using TwitchLib.Api.Helix.Models.Streams.GetStreams;
using TwitchLib.Api.Helix.Models.Subscriptions;
using TwitchLib.Api.Helix.Models.Users.GetUsers;

namespace TwitchLib.Api.Helix
{
    /// <summary>
    /// Only twelve endpoint groups are exposed, far fewer than TwitchLib's Helix. Apart from
    /// GetUsersAsync, no method takes the optional accessToken argument that TwitchLib's methods
    /// offer.
    /// </summary>
    public class Helix
    {
        public Users Users { get; }
        public Channels Channels { get; }
        public Games Games { get; }
        public Streams Streams { get; }
        public Raids Raids { get; }
        public Search Search { get; }
        public Chat Chat { get; }
        public Bits Bits { get; }
        public Clips Clips { get; }
        public Subscriptions Subscriptions { get; }
        public EventSub EventSub { get; }
        public Moderation Moderation { get; }

        internal Helix(ApiBase api)
        {
            Users = new Users(api);
            Channels = new Channels(api);
            Games = new Games(api);
            Streams = new Streams(api);
            Raids = new Raids(api);
            Search = new Search(api);
            Chat = new Chat(api);
            Bits = new Bits(api);
            Clips = new Clips(api);
            Subscriptions = new Subscriptions(api);
            EventSub = new EventSub(api);
            Moderation = new Moderation(api);
        }
    }

    public class Users
    {
        private readonly ApiBase _api;
        internal Users(ApiBase api) => _api = api;

        /// <summary>No ids and no logins: the user of the access token.</summary>
        public Task<GetUsersResponse> GetUsersAsync(List<string> ids = null, List<string> logins = null, string accessToken = null)
            => _api.SendAsync<GetUsersResponse>(HttpMethod.Get, "users", null, accessToken, ("id", ids), ("login", logins));
    }

    public class Channels
    {
        private readonly ApiBase _api;
        internal Channels(ApiBase api) => _api = api;

        public Task<GetChannelInformationResponse> GetChannelInformationAsync(string broadcasterId)
            => _api.GetAsync<GetChannelInformationResponse>("channels", ("broadcaster_id", broadcasterId));

        public Task ModifyChannelInformationAsync(string broadcasterId, ModifyChannelInformationRequest request)
            => _api.SendAsync<object>(HttpMethod.Patch, "channels", request, null, ("broadcaster_id", broadcasterId));

        public Task<StartCommercialResponse> StartCommercialAsync(StartCommercialRequest request)
            => _api.FirstAsync<StartCommercialResponse>(HttpMethod.Post, "channels/commercial", request);

        /// <summary>
        /// There is no after cursor, unlike TwitchLib, so only the first page of followers can be
        /// asked for.
        /// </summary>
        public Task<GetChannelFollowersResponse> GetChannelFollowersAsync(string broadcasterId, string userId = null, int first = 20)
            => _api.GetAsync<GetChannelFollowersResponse>("channels/followers", ("broadcaster_id", broadcasterId), ("user_id", userId), ("first", first));

        public Task AddChannelVIPAsync(string broadcasterId, string userId)
            => _api.SendAsync<object>(HttpMethod.Post, "channels/vips", null, null, ("broadcaster_id", broadcasterId), ("user_id", userId));

        public Task RemoveChannelVIPAsync(string broadcasterId, string userId)
            => _api.SendAsync<object>(HttpMethod.Delete, "channels/vips", null, null, ("broadcaster_id", broadcasterId), ("user_id", userId));
    }

    public class Games
    {
        private readonly ApiBase _api;
        internal Games(ApiBase api) => _api = api;

        public Task<GetGamesResponse> GetGamesAsync(List<string> names = null)
            => _api.GetAsync<GetGamesResponse>("games", ("name", names));
    }

    public class Streams
    {
        private readonly ApiBase _api;
        internal Streams(ApiBase api) => _api = api;

        public Task<GetStreamsResponse> GetStreamsAsync(string after = null, int first = 20, List<string> gameIds = null, List<string> languages = null, List<string> userIds = null)
            => _api.GetAsync<GetStreamsResponse>("streams", ("after", after), ("first", first), ("game_id", gameIds), ("language", languages), ("user_id", userIds));

        /// <summary>
        /// As with followers, no after cursor is taken, unlike TwitchLib, so only the first page of
        /// followed streams comes back.
        /// </summary>
        public Task<GetFollowedStreamsResponse> GetFollowedStreamsAsync(string userId, int first = 100)
            => _api.GetAsync<GetFollowedStreamsResponse>("streams/followed", ("user_id", userId), ("first", first));

        public Task<CreateStreamMarkerResponse> CreateStreamMarkerAsync(CreateStreamMarkerRequest request)
            => _api.SendAsync<CreateStreamMarkerResponse>(HttpMethod.Post, "streams/markers", request, null);
    }

    public class Raids
    {
        private readonly ApiBase _api;
        internal Raids(ApiBase api) => _api = api;

        /// <summary>
        /// Nothing comes back, whereas TwitchLib's StartRaidAsync returns a StartRaidResponse.
        /// </summary>
        public Task StartRaidAsync(string fromBroadcasterId, string toBroadcasterId)
            => _api.SendAsync<object>(HttpMethod.Post, "raids", null, null, ("from_broadcaster_id", fromBroadcasterId), ("to_broadcaster_id", toBroadcasterId));
    }

    public class Search
    {
        private readonly ApiBase _api;
        internal Search(ApiBase api) => _api = api;

        public Task<SearchCategoriesResponse> SearchCategoriesAsync(string encodedSearchQuery, string after = null, int first = 20)
            => _api.GetAsync<SearchCategoriesResponse>("search/categories", ("query", encodedSearchQuery), ("after", after), ("first", first));
    }

    public class Chat
    {
        private readonly ApiBase _api;
        internal Chat(ApiBase api) => _api = api;

        public Task<GetChattersResponse> GetChattersAsync(string broadcasterId, string moderatorId, int first = 100)
            => _api.GetAsync<GetChattersResponse>("chat/chatters", ("broadcaster_id", broadcasterId), ("moderator_id", moderatorId), ("first", first));

        public Task<GetChannelChatBadgesResponse> GetChannelChatBadgesAsync(string broadcasterId)
            => _api.GetAsync<GetChannelChatBadgesResponse>("chat/badges", ("broadcaster_id", broadcasterId));

        public Task<GetGlobalChatBadgesResponse> GetGlobalChatBadgesAsync()
            => _api.GetAsync<GetGlobalChatBadgesResponse>("chat/badges/global");

        public Task<GetGlobalEmotesResponse> GetGlobalEmotesAsync()
            => _api.GetAsync<GetGlobalEmotesResponse>("chat/emotes/global");

        public Task SendShoutoutAsync(string fromBroadcasterId, string toBroadcasterId, string moderatorId)
            => _api.SendAsync<object>(HttpMethod.Post, "chat/shoutouts", null, null, ("from_broadcaster_id", fromBroadcasterId), ("to_broadcaster_id", toBroadcasterId), ("moderator_id", moderatorId));

        public Task SendChatMessage(string broadcasterId, string senderId, string message)
            => _api.SendAsync<object>(HttpMethod.Post, "chat/messages", new { broadcasterId, senderId, message }, null);
    }

    public class Bits
    {
        private readonly ApiBase _api;
        internal Bits(ApiBase api) => _api = api;

        public Task<GetCheermotesResponse> GetCheermotesAsync(string broadcasterId = null)
            => _api.GetAsync<GetCheermotesResponse>("bits/cheermotes", ("broadcaster_id", broadcasterId));

        public Task<GetBitsLeaderboardResponse> GetBitsLeaderboardAsync()
            => _api.GetAsync<GetBitsLeaderboardResponse>("bits/leaderboard");
    }

    public class Clips
    {
        private readonly ApiBase _api;
        internal Clips(ApiBase api) => _api = api;

        public Task<GetClipsResponse> GetClipsAsync(string broadcasterId = null, DateTime? startedAt = null, DateTime? endedAt = null)
            => _api.GetAsync<GetClipsResponse>("clips", ("broadcaster_id", broadcasterId), ("started_at", Rfc3339(startedAt)), ("ended_at", Rfc3339(endedAt)));

        private static string Rfc3339(DateTime? time)
            => time?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    public class Subscriptions
    {
        private readonly ApiBase _api;
        internal Subscriptions(ApiBase api) => _api = api;

        public Task<GetBroadcasterSubscriptionsResponse> GetBroadcasterSubscriptionsAsync(string broadcasterId, int first = 20)
            => _api.GetAsync<GetBroadcasterSubscriptionsResponse>("subscriptions", ("broadcaster_id", broadcasterId), ("first", first));
    }

    public class EventSub
    {
        private readonly ApiBase _api;
        internal EventSub(ApiBase api) => _api = api;

        public Task<CreateEventSubSubscriptionResponse> CreateEventSubSubscriptionAsync(string type, string version, Dictionary<string, string> condition, EventSubTransportMethod method, string websocketSessionId)
            => _api.SendAsync<CreateEventSubSubscriptionResponse>(HttpMethod.Post, "eventsub/subscriptions", new
            {
                type,
                version,
                condition,
                transport = new { method = method.ToString().ToLowerInvariant(), sessionId = websocketSessionId }
            }, null);
    }

    public class Moderation
    {
        private readonly ApiBase _api;
        internal Moderation(ApiBase api) => _api = api;

        /// <summary>A null Duration bans for good; seconds make it a timeout.</summary>
        public Task BanUserAsync(string broadcasterId, string moderatorId, BanUserRequest banUserRequest)
            => _api.SendAsync<object>(HttpMethod.Post, "moderation/bans", new { data = banUserRequest }, null, ("broadcaster_id", broadcasterId), ("moderator_id", moderatorId));

        public Task UnbanUserAsync(string broadcasterId, string moderatorId, string userId)
            => _api.SendAsync<object>(HttpMethod.Delete, "moderation/bans", null, null, ("broadcaster_id", broadcasterId), ("moderator_id", moderatorId), ("user_id", userId));

        public Task AddChannelModeratorAsync(string broadcasterId, string userId)
            => _api.SendAsync<object>(HttpMethod.Post, "moderation/moderators", null, null, ("broadcaster_id", broadcasterId), ("user_id", userId));

        public Task DeleteChannelModeratorAsync(string broadcasterId, string userId)
            => _api.SendAsync<object>(HttpMethod.Delete, "moderation/moderators", null, null, ("broadcaster_id", broadcasterId), ("user_id", userId));
    }
}
