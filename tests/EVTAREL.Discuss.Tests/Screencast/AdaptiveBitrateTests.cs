// Screencast (003) SC-7: adaptive bitrate tiers, signal quality and per-peer ABR coordination,
// through AdaptiveBitrateController and PeerAbrCoordinator as the engine feeds them from RTCP.
using EVTAREL.Screencast.WebRtc;
using SIPSorcery.Net;
using Xunit;

namespace EVTAREL.Screencast.Tests;

public class AdaptiveBitrateTests
{
    private const byte Loss25Pct = 64;   // 64/256

    [Fact]
    public void ScreenLadder_SevereLossDropsTwoTiersPerCooldown_AndRecoversOneTierAtATime()
    {
        var abr = new AdaptiveBitrateController();
        Assert.Equal(6000, abr.Reset(isWebcam: false).TargetBitrateKbps);

        var r = abr.IngestReceiverReport(Loss25Pct, 0, 40, nowTickMs: 10_000);
        Assert.True(r.TierChanged);
        Assert.Equal((2000, 24), (r.Snapshot.TargetBitrateKbps, r.Snapshot.TargetFps));
        Assert.Equal(CallSignalQuality.Poor, r.Snapshot.Quality);

        // Inside the 2.5 s cooldown the tier holds; after it, severe loss goes on down to the floor.
        Assert.Equal(2000, abr.IngestReceiverReport(Loss25Pct, 0, 40, 11_000).Snapshot.TargetBitrateKbps);
        Assert.Equal(600, abr.IngestReceiverReport(Loss25Pct, 0, 40, 13_000).Snapshot.TargetBitrateKbps);
        Assert.Equal(600, abr.IngestReceiverReport(Loss25Pct, 0, 40, 16_000).Snapshot.TargetBitrateKbps);

        // Clean reports: the loss average decays, then each step up is one tier, 6 s or more apart.
        var ladder = new List<(long Tick, int Kbps)>();
        int last = 600;
        for (long t = 17_000; t <= 60_000; t += 1000)
        {
            int kbps = abr.IngestReceiverReport(0, 0, 40, t).Snapshot.TargetBitrateKbps;
            if (kbps != last) ladder.Add((t, kbps));
            last = kbps;
        }
        Assert.Equal(new[] { 1200, 2000, 3500, 6000 }, ladder.Select(s => s.Kbps));
        for (int i = 1; i < ladder.Count; i++)
            Assert.True(ladder[i].Tick - ladder[i - 1].Tick >= 6000);
        Assert.Equal(CallSignalQuality.Good, abr.CurrentSnapshot.Quality);
    }

    [Fact]
    public void CameraLadder_ModerateLossDropsOneTier_AndModeSwitchKeepsRelativePosition()
    {
        var abr = new AdaptiveBitrateController();
        Assert.Equal(1800, abr.Reset(isWebcam: true).TargetBitrateKbps);
        // 13/256 = 5.1 % loss is moderate: one tier.
        var r = abr.IngestReceiverReport(13, 0, 40, 5_000);
        Assert.Equal((1100, 24), (r.Snapshot.TargetBitrateKbps, r.Snapshot.TargetFps));
        Assert.Equal(CallSignalQuality.Fair, r.Snapshot.Quality);

        // Camera index 1 of 3 maps to screen index round(1/3*4) = 1: 3500 kbps.
        Assert.True(abr.SetMode(isWebcam: false));
        Assert.Equal(3500, abr.CurrentSnapshot.TargetBitrateKbps);
    }

    [Fact]
    public void Jitter_IsReadInTheReportsOwnRtpClock()
    {
        // 3840 RTP units are 80 ms at the 48 kHz audio clock (Poor) but 42.7 ms at the 90 kHz video clock (Fair).
        var audio = new AdaptiveBitrateController();
        audio.Reset(false);
        Assert.Equal(CallSignalQuality.Poor, audio.IngestReceiverReport(0, 3840, 40, 1000, rtpClockRateHz: 48000).Snapshot.Quality);

        var video = new AdaptiveBitrateController();
        video.Reset(false);
        Assert.Equal(CallSignalQuality.Fair, video.IngestReceiverReport(0, 3840, 40, 1000, rtpClockRateHz: 90000).Snapshot.Quality);
    }

    [Theory]
    [InlineData(0.0, 100.0, 10.0, CallSignalQuality.Good)]
    [InlineData(2.5, 0.0, 0.0, CallSignalQuality.Fair)]
    [InlineData(0.0, 220.0, 0.0, CallSignalQuality.Fair)]
    [InlineData(0.0, 0.0, 35.0, CallSignalQuality.Fair)]
    [InlineData(8.0, 0.0, 0.0, CallSignalQuality.Poor)]
    [InlineData(0.0, 450.0, 0.0, CallSignalQuality.Poor)]
    [InlineData(0.0, 0.0, 80.0, CallSignalQuality.Poor)]
    public void SignalQuality_Thresholds(double lossPct, double rttMs, double jitterMs, CallSignalQuality expected)
    {
        Assert.Equal(expected, AdaptiveBitrateController.ClassifyQuality(lossPct, rttMs, jitterMs));
    }

    [Fact]
    public void Rtt_FromSenderReportTimestamps()
    {
        DateTime now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // LSR = middle 32 bits of the NTP time 250 ms ago; the receiver held the report 100 ms (DLSR).
        double ntp = (now.AddMilliseconds(-250) - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        uint lsr = (uint)((((ulong)Math.Floor(ntp) & 0xFFFF) << 16) | ((ulong)((ntp - Math.Floor(ntp)) * 65536) & 0xFFFF));
        uint dlsr = 65536 / 10;
        int? rtt = AdaptiveBitrateController.TryComputeRttMs(lsr, dlsr, now);
        Assert.NotNull(rtt);
        Assert.InRange(rtt!.Value, 148, 152);
        Assert.Null(AdaptiveBitrateController.TryComputeRttMs(0, dlsr, now));
    }

    [Fact]
    public async Task Rtt_FromThePeersReceiverReport()
    {
        using var sender = Vp8ReassemblyTests.NewVideoPeer();
        using var receiver = Vp8ReassemblyTests.NewVideoPeer();
        await Vp8ReassemblyTests.ConnectAsync(sender, receiver);
        var reports = new System.Collections.Concurrent.ConcurrentQueue<(ReceptionReportSample Sample, int? RttMs)>();
        // As HandleRtcpReceiveReport reads each block when the report arrives.
        sender.OnReceiveReport += (_, _, rr) =>
        {
            foreach (var s in rr.ReceiverReport?.ReceptionReports ?? new())
                reports.Enqueue((s, AdaptiveBitrateController.TryComputeRttMs(s.LastSenderReportTimestamp, s.DelaySinceLastSenderReport, DateTime.UtcNow)));
        };

        // A receiver reports once a second, against the sender report that came with the stream.
        sender.SendVideo(3000, new byte[100]);
        await Task.Delay(1100);
        sender.SendVideo(3000, new byte[100]);
        for (int i = 0; i < 100 && reports.IsEmpty; i++) await Task.Delay(20);
        Assert.True(reports.TryDequeue(out var report));
        Assert.NotEqual(0u, report.Sample.LastSenderReportTimestamp);
        Assert.InRange(report.RttMs!.Value, 0, 500);
    }

    [Fact]
    public void PeerCoordinator_SplitsWeakPeerIntoLowTier_SummaryFollowsThePeers_AndMergesWhenItLeaves()
    {
        var abr = new PeerAbrCoordinator();
        abr.ResetAll(isWebcam: false);
        abr.EnsurePeerRegistered("alice", false);
        abr.EnsurePeerRegistered("bob", false);

        // Keys are trimmed and case-insensitive: " BOB " is bob.
        var r = abr.IngestReport(" BOB ", Loss25Pct, 0, 40, 10_000, isWebcam: false);
        Assert.True(r.HasSplitEncoding);
        Assert.Equal(6000, r.HighTierSnapshot.TargetBitrateKbps);
        Assert.Equal(2000, r.LowTierSnapshot!.TargetBitrateKbps);
        Assert.Equal(new[] { "alice" }, r.HighTierPeers);
        Assert.Equal(new[] { "bob" }, r.LowTierPeers);
        Assert.Equal(2, r.TotalPeerCount);

        // With both peers losing, the group summary (the badge) follows them down.
        var both = abr.IngestReport("alice", Loss25Pct, 0, 40, 10_000, isWebcam: false);
        Assert.False(both.HasSplitEncoding);
        Assert.Equal(2000, both.HighTierSnapshot.TargetBitrateKbps);
        Assert.Equal(CallSignalQuality.Poor, abr.GetCurrentSummarySnapshot().Quality);

        var afterLeave = abr.RemovePeer("Bob");
        Assert.False(afterLeave.HasSplitEncoding);
        Assert.Null(afterLeave.LowTierSnapshot);
        Assert.Equal(new[] { "alice" }, afterLeave.HighTierPeers);
    }

    [Fact]
    public void PeerCoordinator_FirstNamedReportReplacesTheSeededPrimary()
    {
        var abr = new PeerAbrCoordinator();
        abr.ResetAll(isWebcam: false);

        var r = abr.IngestReport("alice", Loss25Pct, 0, 40, 10_000, isWebcam: false);
        Assert.False(r.HasSplitEncoding);
        Assert.Equal(new[] { "alice" }, r.HighTierPeers);
        Assert.Equal(2000, abr.GetCurrentSummarySnapshot().TargetBitrateKbps);
    }

    [Fact]
    public void PeerCoordinator_SinglePeerNeverSplits_AndUiSummaryIsTheBestPeer()
    {
        var abr = new PeerAbrCoordinator();
        abr.ResetAll(isWebcam: false);
        var r = abr.IngestReport(null, Loss25Pct, 0, 40, 10_000, isWebcam: false);
        Assert.False(r.HasSplitEncoding);
        Assert.Equal(new[] { PeerAbrCoordinator.PrimaryPeerKey }, r.HighTierPeers);
        Assert.Equal(2000, abr.GetCurrentSummarySnapshot().TargetBitrateKbps);

        // Low-tier pacing: at 12 fps frames go out at least 83 ms apart; the first one at once.
        Assert.True(PeerAbrCoordinator.ShouldSendLowTierFrame(0, 5, 12));
        Assert.False(PeerAbrCoordinator.ShouldSendLowTierFrame(1000, 1082, 12));
        Assert.True(PeerAbrCoordinator.ShouldSendLowTierFrame(1000, 1083, 12));
    }
}
