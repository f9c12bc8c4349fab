/*
 * Keeps one adaptive bitrate controller per remote peer in a case-insensitive concurrent map,
 * keyed by the trimmed peer key, with blank keys folded into a shared primary key. Every call that
 * changes state (ingest, reset, remove, mode change) runs under one lock, updates the affected
 * controllers and then rebuilds an evaluation from all current snapshots. The evaluation ranks
 * snapshots by bitrate, then frame rate. With two or more peers, it moves those at or below 55% of
 * the best bitrate into a low tier whose target is the weakest of them. A static pacing check
 * limits how often low-tier frames go out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace EVTAREL.Screencast.WebRtc;

/// <summary>
/// PeerSnapshot is the reporting peer's own state, HighTierSnapshot is the best across all peers,
/// and LowTierSnapshot stays null unless a low tier exists.
/// </summary>
public sealed record PeerAbrUpdateResult(
    string ReportingPeer,
    CallNetworkQualitySnapshot PeerSnapshot,
    CallNetworkQualitySnapshot HighTierSnapshot,
    CallNetworkQualitySnapshot? LowTierSnapshot,
    IReadOnlyList<string> HighTierPeers,
    IReadOnlyList<string> LowTierPeers,
    bool HasSplitEncoding)
{
    /// <summary>
    /// Zero when no controllers are registered, since both lists are then empty.
    /// </summary>
    public int TotalPeerCount => HighTierPeers.Count + LowTierPeers.Count;
    public int ConstrainedPeerCount => LowTierPeers.Count;
}

/// <summary>
/// Owns one <see cref="AdaptiveBitrateController"/> per remote peer and aggregates the
/// results into (a) the summary snapshot surfaced to the UI and (b) the high/low tier
/// grouping consumed by the presenter-side split-encoding broadcaster.
/// </summary>
internal sealed class PeerAbrCoordinator
{
    /// <summary>
    /// Null or whitespace peer keys map here, and ResetAll seeds a controller under this key when
    /// none exist.
    /// </summary>
    public const string PrimaryPeerKey = "__primary__";

    /// <summary>
    /// OrdinalIgnoreCase makes "PeerA" and "peera" share one controller.
    /// </summary>
    private readonly ConcurrentDictionary<string, AdaptiveBitrateController> _controllers =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _evalLock = new();
    /// <summary>
    /// Remembered only so that a fallback snapshot in the right mode can be built when the map is
    /// empty.
    /// </summary>
    private bool _isWebcam;
    /// <summary>
    /// True while the primary controller exists only because ResetAll seeded it.
    /// </summary>
    private bool _primaryIsSeed;

    /// <summary>
    /// Runs without the lock and returns no evaluation; GetOrAdd leaves an existing controller
    /// untouched, so isWebcam only affects newly added peers. A named peer replaces the primary
    /// controller ResetAll seeded, so a group summary comes from the registered peers.
    /// </summary>
    public void EnsurePeerRegistered(string? peerKey, bool isWebcam)
    {
        var key = NormalizeKey(peerKey);
        if (!string.Equals(key, PrimaryPeerKey, StringComparison.OrdinalIgnoreCase))
            _controllers.TryRemove(PrimaryPeerKey, out _);
        _ = _controllers.GetOrAdd(key, _ =>
        {
            var c = new AdaptiveBitrateController();
            c.Reset(isWebcam);
            return c;
        });
    }

    public PeerAbrUpdateResult ResetAll(bool isWebcam)
    {
        lock (_evalLock)
        {
            _isWebcam = isWebcam;
            // Seeding the primary controller gives the summary a real source before any peer has
            // reported.
            if (_controllers.IsEmpty)
            {
                var c = new AdaptiveBitrateController();
                c.Reset(isWebcam);
                _controllers[PrimaryPeerKey] = c;
                _primaryIsSeed = true;
            }
            else
            {
                foreach (var c in _controllers)
                    c.Value.Reset(isWebcam);
            }
            // The best current snapshot stands in as the reporting peer's snapshot here.
            return BuildEvaluationLocked(PrimaryPeerKey, GetCurrentHighOrPrimaryLocked());
        }
    }

    /// <summary>
    /// Pushes encoding mode (webcam vs screen) into all per-peer controllers.
    /// </summary>
    public void SetMode(bool isWebcam)
    {
        lock (_evalLock)
        {
            _isWebcam = isWebcam;
            foreach (var c in _controllers)
                c.Value.SetMode(isWebcam);
        }
    }

    public PeerAbrUpdateResult RemovePeer(string? peerKey)
    {
        var key = NormalizeKey(peerKey);
        lock (_evalLock)
        {
            _controllers.TryRemove(key, out _);
            // Removing an unknown key changes nothing but still returns a fresh evaluation built
            // from the remaining peers or the fallback.
            return BuildEvaluationLocked(key, GetCurrentHighOrPrimaryLocked());
        }
    }

    /// <summary>
    /// Ingests a receiver report from a peer. Returns a tier grouping when ≥2 peers exist; otherwise
    /// one tier (all peers) with <see cref="PeerAbrUpdateResult.HasSplitEncoding"/> false.
    /// </summary>
    /// <param name="rttMs">Preferred RTT in ms (e.g. ICE pair). Pass null to use RR RTT.</param>
    /// <param name="rtpClockRateHz">Media sample rate for RR jitter (90000 video / 48000 audio).</param>
    public PeerAbrUpdateResult IngestReport(string? peerKey, byte fractionLost, uint jitterRtpUnits,
        int? rttMs, long nowTickMs, bool isWebcam, int rtpClockRateHz = 90000)
    {
        var key = NormalizeKey(peerKey);
        lock (_evalLock)
        {
            _isWebcam = isWebcam;
            if (_primaryIsSeed)
            {
                _primaryIsSeed = false;
                if (!string.Equals(key, PrimaryPeerKey, StringComparison.OrdinalIgnoreCase))
                    _controllers.TryRemove(PrimaryPeerKey, out _);
            }
            var controller = _controllers.GetOrAdd(key, _ =>
            {
                var c = new AdaptiveBitrateController();
                c.Reset(isWebcam);
                return c;
            });
            // Runs on every report because a controller created earlier may still be in the other
            // mode.
            controller.SetMode(isWebcam);
            var peerResult = controller.IngestReceiverReport(fractionLost, jitterRtpUnits, rttMs, nowTickMs, rtpClockRateHz);
            return BuildEvaluationLocked(key, peerResult.Snapshot);
        }
    }

    public CallNetworkQualitySnapshot GetCurrentSummarySnapshot()
    {
        lock (_evalLock)
        {
            return GetCurrentHighOrPrimaryLocked();
        }
    }

    public static bool ShouldSendLowTierFrame(long lastLowFrameTickMs, long nowTickMs, int lowTargetFps)
    {
        // Examples: 12 fps gives 1000/12 = 83 ms; 60 clamps to 30, giving 33 ms; 0 clamps to 5,
        // giving 200 ms.
        var minIntervalMs = 1000L / System.Math.Clamp(lowTargetFps, 5, 30);
        // A last tick of zero or less means no low-tier frame has been sent yet, so one is allowed
        // at once.
        return lastLowFrameTickMs <= 0L || nowTickMs - lastLowFrameTickMs >= minIntervalMs;
    }

    private CallNetworkQualitySnapshot GetCurrentHighOrPrimaryLocked()
    {
        // High tier = the healthiest (highest bitrate) aggregate, used as the UI summary.
        CallNetworkQualitySnapshot? high = null;
        foreach (var kv in _controllers)
        {
            var snap = kv.Value.CurrentSnapshot;
            if (high is null
                || snap.TargetBitrateKbps > high.TargetBitrateKbps
                || (snap.TargetBitrateKbps == high.TargetBitrateKbps
                    && snap.TargetFps > high.TargetFps))
            {
                high = snap;
            }
        }

        if (high is not null)
            return high;

        // With no controllers, a fresh controller's reset snapshot in the remembered mode serves
        // as the summary.
        var fallback = new AdaptiveBitrateController();
        return fallback.Reset(_isWebcam);
    }

    private PeerAbrUpdateResult BuildEvaluationLocked(string reportingPeer, CallNetworkQualitySnapshot peerSnap)
    {
        if (_controllers.IsEmpty)
        {
            // With an empty map, the reporting snapshot doubles as the high-tier snapshot and both
            // peer lists are empty.
            return new PeerAbrUpdateResult(
                reportingPeer,
                peerSnap,
                peerSnap,
                null,
                Array.Empty<string>(),
                Array.Empty<string>(),
                HasSplitEncoding: false);
        }

        var peersSnap = new List<(string Key, CallNetworkQualitySnapshot Snap)>(_controllers.Count);
        foreach (var kv in _controllers)
            peersSnap.Add((kv.Key, kv.Value.CurrentSnapshot));

        // Same ranking as GetCurrentHighOrPrimaryLocked; on a full tie the earlier entry wins.
        var bestSnap = peersSnap[0].Snap;
        for (var i = 1; i < peersSnap.Count; i++)
        {
            var snap = peersSnap[i].Snap;
            if (snap.TargetBitrateKbps > bestSnap.TargetBitrateKbps
                || (snap.TargetBitrateKbps == bestSnap.TargetBitrateKbps && snap.TargetFps > bestSnap.TargetFps))
            {
                bestSnap = snap;
            }
        }

        // Example: a best of 2000 kbps gives a threshold of 1100, so a peer at 1100 goes low and
        // one at 1101 stays high.
        var splitThreshold = (int)Math.Round(bestSnap.TargetBitrateKbps * 0.55);
        var highPeers = new List<string>(peersSnap.Count);
        var lowPeers = new List<string>();
        CallNetworkQualitySnapshot? lowSnap = null;

        if (peersSnap.Count >= 2)
        {
            foreach (var (peerKey, snap) in peersSnap)
            {
                if (snap.TargetBitrateKbps <= splitThreshold)
                {
                    lowPeers.Add(peerKey);
                    // The lowest bitrate among low peers becomes the low-tier target, so the
                    // lighter stream fits the weakest link.
                    if (lowSnap is null || snap.TargetBitrateKbps < lowSnap.TargetBitrateKbps)
                        lowSnap = snap;
                }
                else
                {
                    highPeers.Add(peerKey);
                }
            }
        }
        else
        {
            // A single peer is always high tier, with no split.
            highPeers.Add(peersSnap[0].Key);
        }

        // When every peer falls at or below the threshold (e.g. best bitrate 0, threshold 0), they
        // all go back to the high tier and the split is dropped.
        if (highPeers.Count == 0 && lowPeers.Count > 0)
        {
            highPeers.AddRange(lowPeers);
            lowPeers.Clear();
            lowSnap = null;
        }

        return new PeerAbrUpdateResult(
            reportingPeer,
            peerSnap,
            bestSnap,
            lowSnap,
            highPeers,
            lowPeers,
            HasSplitEncoding: lowSnap is not null && lowPeers.Count > 0);
    }

    private static string NormalizeKey(string? peerKey)
    {
        // Trimming makes " a " and "a" map to the same controller.
        return string.IsNullOrWhiteSpace(peerKey) ? PrimaryPeerKey : peerKey.Trim();
    }
}
