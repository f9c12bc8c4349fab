// Screencast (003) SC-6/SC-8/SC-12: signaling frames from the call server, as SignalingClient's receive
// loop hands them to HandleIncomingMessage and the engine listens to its per-peer events.
using EVTAREL.Screencast.WebRtc;
using Xunit;

namespace EVTAREL.Screencast.Tests;

/// <summary>
/// Drives SignalingClient without a socket: each test feeds raw JSON frames to
/// HandleIncomingMessage and records what the client's events raise.
/// </summary>
public class SignalingMessageTests
{
    /// <summary>
    /// Only the call id varies between tests, and it is the id every incoming frame's call_id is
    /// checked against.
    /// </summary>
    private static SignalingClient Client(string callId = "call_1") =>
        new("https://app.example", "token", callId, "alice", "bob");

    [Fact]
    public void Offers_AnswersAndCandidates_ReachThePeerEvents_OnlyForThisCall()
    {
        using var client = Client();
        // Each event appends to its own list, and the lists are compared as whole sequences, so a
        // second or missing raise fails the test as surely as a wrong value.
        var offers = new List<(string From, string Sdp)>();
        var answers = new List<(string From, string Sdp)>();
        var candidates = new List<(string From, string Candidate, string Mid, int? Index)>();
        client.OnPeerOfferReceived += (f, s) => offers.Add((f, s));
        client.OnPeerAnswerReceived += (f, s) => answers.Add((f, s));
        client.OnPeerIceCandidateReceived += (f, c, m, i) => candidates.Add((f, c, m, i));

        // Call ids compare trimmed and case-insensitively; the sender loses its '@'.
        client.HandleIncomingMessage("""{"type":"webrtc_sdp_offer","call_id":" CALL_1 ","from_username":"@bob","sdp":{"type":"offer","sdp":"v=0 offer"}}""");
        // The answer carries a plain string sdp and names its sender in "username", and it still
        // reaches the answer event just like the nested sdp object of the offer above.
        client.HandleIncomingMessage("""{"type":"call_answer","call_id":"call_1","username":"bob","sdp":"v=0 answer"}""");
        // The nested candidate object is split into the event's candidate, mid and index
        // arguments; sdpMLineIndex 1 arrives as int? 1.
        client.HandleIncomingMessage("""{"type":"webrtc_ice_candidate","call_id":"call_1","from_username":"bob","candidate":{"candidate":"candidate:1 1 udp 1 10.0.0.2 5000 typ host","sdpMid":"0","sdpMLineIndex":1}}""");
        // Another call's frame and a frame without a call id are dropped.
        client.HandleIncomingMessage("""{"type":"webrtc_offer","call_id":"call_2","from_username":"mallory","sdp":"v=0 other"}""");
        client.HandleIncomingMessage("""{"type":"webrtc_offer","from_username":"mallory","sdp":"v=0 none"}""");

        // Single-element sequences show each event fired once, so neither the other call's offer
        // nor the id-less one got through.
        Assert.Equal(new[] { ("bob", "v=0 offer") }, offers);
        Assert.Equal(new[] { ("bob", "v=0 answer") }, answers);
        Assert.Equal(new[] { ("bob", "candidate:1 1 udp 1 10.0.0.2 5000 typ host", "0", (int?)1) }, candidates);
    }

    [Fact]
    public void GroupRoster_JoinsAndToggles_AreParsed()
    {
        using var client = Client("group_site_ab12cd");
        string? canonical = null;
        List<string>? roster = null;
        (string User, List<string> All)? joined = null;
        var cameras = new List<(bool, string)>();
        var keyframeRequests = new List<string>();
        client.OnCanonicalSelfUsernameReceived += s => canonical = s;
        client.OnGroupCallRosterReceived += r => roster = r;
        client.OnGroupParticipantJoined += (u, all) => joined = (u, all);
        client.OnRemoteCameraToggled += (on, from) => cameras.Add((on, from));
        client.OnPeerKeyFrameRequested += from => keyframeRequests.Add(from);

        // The expected roster at the end shows participants trimmed and the empty entry dropped,
        // and self_username trimmed with its case kept.
        client.HandleIncomingMessage("""{"type":"group_call_roster","call_id":"group_site_ab12cd","self_username":" Alice ","participants":[" bob ","carol",""]}""");
        // The join event passes the whole participant list, and the asserts below count all three
        // names.
        client.HandleIncomingMessage("""{"type":"group_call_participant_joined","call_id":"group_site_ab12cd","username":"dave","participants":["bob","carol","dave"]}""");
        client.HandleIncomingMessage("""{"type":"camera_toggle","call_id":"group_site_ab12cd","from_username":"carol","is_active":true}""");
        // A pli frame raises the key-frame request with the '@' removed from the sender.
        client.HandleIncomingMessage("""{"type":"pli","call_id":"group_site_ab12cd","from_username":"@dave"}""");

        Assert.Equal("Alice", canonical);
        Assert.Equal(new[] { "bob", "carol" }, roster);
        Assert.Equal("dave", joined!.Value.User);
        Assert.Equal(3, joined.Value.All.Count);
        Assert.Equal(new[] { (true, "carol") }, cameras);
        Assert.Equal(new[] { "dave" }, keyframeRequests);
    }

    [Fact]
    public void CallEnd_IsRaisedOnlyWhenTheAuthorizerAccepts()
    {
        using var client = Client();
        int ended = 0;
        client.OnCallEnded += () => ended++;
        var seen = new List<(string Type, string From, string? Caller, string? Callee)>();
        // Records every call it gets and accepts only one sender, so the counter shows whether
        // OnCallEnded depends on this answer.
        client.CallEndAuthorizer = (type, from, caller, callee) =>
        {
            seen.Add((type, from, caller, callee));
            return from == "bob";
        };

        // The authorizer refuses this sender, so the counter stays at zero.
        client.HandleIncomingMessage("""{"type":"end_call","call_id":"call_1","from_username":"mallory"}""");
        Assert.Equal(0, ended);
        // Both end_call and call_ended pass through the authorizer; the last call it saw shows the
        // '@' removed from the sender and the caller.
        client.HandleIncomingMessage("""{"type":"call_ended","call_id":"call_1","from_username":"@bob","caller_username":"@alice","callee_username":"bob"}""");
        Assert.Equal(1, ended);
        Assert.Equal(("call_ended", "bob", "alice", "bob"), seen[^1]);
    }
}
