// A stand-in for Twitch Switch's remote-control hub (hubapi/obs), part of the back-end stand-in; it is
// not the real hub. The program registers under its streamer name (one connection a name) and reports
// its OBS and channel state, which is printed; the commands go the other way, typed on the stand-in's
// console (BackendServer.Command).
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;

namespace BackendStandIn;

internal sealed class ObsHub(BackendServer backend) : Hub
{
    public void Register(string streamer)
    {
        if (string.IsNullOrWhiteSpace(streamer)) throw new HubException("streamer_name_empty");
        lock (backend.Streamers)
        {
            if (backend.Streamers.TryGetValue(streamer, out var holder) && holder != Context.ConnectionId)
                throw new HubException("streamer_name_taken");
            backend.Streamers[streamer] = Context.ConnectionId;
        }
        backend.Print(streamer, nameof(Register));
    }

    public void Unregister(string streamer) => Report(streamer, nameof(Unregister), () => backend.Streamers.Remove(streamer));

    public override Task OnDisconnectedAsync(Exception exception)
    {
        lock (backend.Streamers)
            foreach (var name in backend.Streamers.Where(s => s.Value == Context.ConnectionId).Select(s => s.Key).ToList())
            {
                backend.Streamers.Remove(name);
                backend.Print(name, "disconnected");
            }
        return base.OnDisconnectedAsync(exception);
    }

    // No controller is connected here but the console, so the access settings are only printed.
    public void SetRemoteAccess(string streamer, string password, bool allowed) =>
        Report(streamer, nameof(SetRemoteAccess), null, string.IsNullOrEmpty(password) ? "no password" : "password set", allowed);
    public void KickControllers(string streamer) => Report(streamer, nameof(KickControllers));
    public void ReportScenes(string streamer, string[] scenes, string active) => Report(streamer, nameof(ReportScenes), null, scenes, active);
    public void ReportActiveScene(string streamer, string scene) => Report(streamer, nameof(ReportActiveScene), null, scene);
    public void ReportSources(string streamer, string scene, JArray sources) => Report(streamer, nameof(ReportSources), null, scene, sources);
    public void ReportAudioInputs(string streamer, JArray inputs) => Report(streamer, nameof(ReportAudioInputs), null, inputs);
    public void ReportChannelInfo(string streamer, string title, string category, bool live) =>
        Report(streamer, nameof(ReportChannelInfo), null, title, category, live);
    public void ReportReplayBufferState(string streamer, bool active) => Report(streamer, nameof(ReportReplayBufferState), null, active);
    public void ReportOutputState(string streamer, bool streaming, bool recording) =>
        Report(streamer, nameof(ReportOutputState), null, streaming, recording);
    public void ReportPermissions(string streamer, bool channelEdit, bool raid, bool replay, bool streamControl, bool recordControl) =>
        Report(streamer, nameof(ReportPermissions), null, channelEdit, raid, replay, streamControl, recordControl);
    public void Ack(string streamer, string command, bool success, string message) => Report(streamer, nameof(Ack), null, command, success, message);

    // Answers to SearchCategories / RequestFollowedHosts, addressed to the asking controller (the console).
    public void ReportCategoriesResult(string callerId, string requestId, JArray categories) =>
        backend.Print(callerId, nameof(ReportCategoriesResult), requestId, categories);
    public void ReportFollowedHosts(string callerId, string requestId, JArray hosts) =>
        backend.Print(callerId, nameof(ReportFollowedHosts), requestId, hosts);

    /// <summary>Only the connection registered under the streamer name reports for it.</summary>
    private void Report(string streamer, string method, Action change = null, params object[] args)
    {
        lock (backend.Streamers)
        {
            if (!backend.Streamers.TryGetValue(streamer ?? "", out var holder) || holder != Context.ConnectionId)
                throw new HubException("not_registered");
            change?.Invoke();
        }
        backend.Print(streamer, method, args);
    }
}
