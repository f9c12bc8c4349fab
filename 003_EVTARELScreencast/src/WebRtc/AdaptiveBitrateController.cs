/*
 * Turns RTCP receiver report fields into smoothed loss, round-trip and jitter figures, a Good,
 * Fair or Poor rating, and a position on a fixed ladder of encoder tiers. IngestReceiverReport
 * blends each report into the averages, rates them, and moves the tier index under cooldown rules.
 * Reset starts a share at the top tier, and SetMode carries the relative position across when the
 * ladder switches between screen and webcam. Every public member holds one lock and returns an
 * immutable snapshot built from that shared state.
 */
using System;
using System.Linq;

namespace EVTAREL.Screencast.WebRtc;

public sealed record CallNetworkQualitySnapshot(
    CallSignalQuality Quality,
    int TargetBitrateKbps,
    int TargetFps,
    int MaxQuantizer,
    double PacketLossPercent,
    int RttMs,
    double JitterMs,
    bool IsWebcam,
    long UpdatedAtTickMs)
{
    public string QualityLabel => Quality switch
    {
        CallSignalQuality.Good => "Good",
        CallSignalQuality.Fair => "Fair",
        _ => "Poor"
    };

    /// <summary>
    /// The 0.# format drops a zero fraction, so 3500 shows as "3.5 Mbps", 6000 as "6 Mbps" and 600
    /// as "600 kbps".
    /// </summary>
    public string BitrateLabel => TargetBitrateKbps >= 1000
        ? $"{TargetBitrateKbps / 1000d:0.#} Mbps"
        : $"{TargetBitrateKbps} kbps";

    public string TooltipText =>
        $"Signal: {QualityLabel} • {BitrateLabel} • {TargetFps} FPS • Loss {PacketLossPercent:0.0}% • RTT {RttMs} ms • Jitter {JitterMs:0.0} ms";
}

public sealed record AbrAdjustmentResult(
    CallNetworkQualitySnapshot Snapshot,
    bool TierChanged,
    bool QualityChanged);

internal sealed class AdaptiveBitrateController
{
    /// <summary>
    /// Each sample gets weight 0.35 and the old average 0.65: from 0% loss, one 10% report gives
    /// 3.5%.
    /// </summary>
    private const double EwmaAlpha = 0.35;
    /// <summary>
    /// Stepping down waits 2.5 s after any tier change, while stepping up waits 6 s and also needs
    /// two clean reports in a row.
    /// </summary>
    private const long StepDownCooldownMs = 2500;
    private const long StepUpCooldownMs = 6000;
    private const int RequiredCleanReportsForStepUp = 2;

    private readonly object _sync = new();
    private bool _isWebcam;
    private int _tierIndex;
    private bool _hasSamples;
    private double _ewmaLossPct;
    private double _ewmaRttMs;
    private double _ewmaJitterMs;
    private CallSignalQuality _currentQuality;
    private int _consecutiveCleanReports;
    /// <summary>
    /// Zero means no change has happened yet, and the elapsed-time check then treats the cooldown
    /// as passed.
    /// </summary>
    private long _lastTierChangeTickMs;

    /// <summary>
    /// Index 0 is the best tier, and each higher index lowers bitrate and frame rate and raises the
    /// quantizer cap.
    /// </summary>
    private static readonly AbrTier[] ScreenTiers =
    [
        new(BitrateKbps: 6000, Fps: 30, MaxQ: 18),
        new(BitrateKbps: 3500, Fps: 30, MaxQ: 24),
        new(BitrateKbps: 2000, Fps: 24, MaxQ: 30),
        new(BitrateKbps: 1200, Fps: 20, MaxQ: 38),
        new(BitrateKbps: 600, Fps: 15, MaxQ: 48)
    ];

    private static readonly AbrTier[] WebcamTiers =
    [
        new(BitrateKbps: 1800, Fps: 30, MaxQ: 32),
        new(BitrateKbps: 1100, Fps: 24, MaxQ: 38),
        new(BitrateKbps: 650, Fps: 20, MaxQ: 44),
        new(BitrateKbps: 350, Fps: 15, MaxQ: 52)
    ];

    public CallNetworkQualitySnapshot CurrentSnapshot
    {
        get
        {
            lock (_sync)
                return BuildSnapshotLocked(Environment.TickCount64);
        }
    }

    public CallNetworkQualitySnapshot Reset(bool isWebcam)
    {
        lock (_sync)
        {
            _isWebcam = isWebcam;
            _tierIndex = 0;
            _hasSamples = false;
            _ewmaLossPct = 0;
            _ewmaRttMs = 0;
            _ewmaJitterMs = 0;
            _currentQuality = CallSignalQuality.Good;
            _consecutiveCleanReports = 0;
            _lastTierChangeTickMs = 0;
            return BuildSnapshotLocked(Environment.TickCount64);
        }
    }

    /// <summary>
    /// Returns false when the mode is unchanged. Averages, clean count and cooldown carry over.
    /// Example: screen index 1 of max 4 gives ratio 0.25, and 0.25 × 3 rounds to webcam index 1.
    /// </summary>
    public bool SetMode(bool isWebcam)
    {
        lock (_sync)
        {
            if (_isWebcam == isWebcam)
                return false;

            var oldMax = (_isWebcam ? WebcamTiers : ScreenTiers).Length - 1;
            var newMax = (isWebcam ? WebcamTiers : ScreenTiers).Length - 1;
            var ratio = oldMax > 0 ? (double)_tierIndex / oldMax : 0;
            _isWebcam = isWebcam;
            _tierIndex = Math.Clamp((int)Math.Round(ratio * newMax), 0, newMax);
            return true;
        }
    }

    public AbrAdjustmentResult IngestReceiverReport(
        byte fractionLost,
        uint jitterRtpUnits,
        int? rttMs,
        long nowTickMs,
        int rtpClockRateHz = 90000)
    {
        lock (_sync)
        {
            // fractionLost is a fraction of 256, so 64 gives 25%.
            var lossPct = fractionLost / 256.0 * 100.0;
            // Jitter arrives in RTP clock ticks: 900 at 90 kHz is 10 ms. The floor of 1000 Hz
            // keeps a zero clock rate from dividing by zero.
            var jitterMs = jitterRtpUnits * 1000.0 / Math.Max(1000, rtpClockRateHz);
            var clampedRtt = rttMs.HasValue ? Math.Clamp(rttMs.Value, 0, 10000) : _ewmaRttMs;

            // The first report seeds the averages directly, so they don't start by blending with
            // zeros. A missing RTT seeds 0.
            if (!_hasSamples)
            {
                _hasSamples = true;
                _ewmaLossPct = lossPct;
                _ewmaJitterMs = jitterMs;
                _ewmaRttMs = rttMs.HasValue ? Math.Clamp(rttMs.Value, 0, 10000) : 0;
            }
            else
            {
                _ewmaLossPct = EwmaAlpha * lossPct + (1 - EwmaAlpha) * _ewmaLossPct;
                _ewmaJitterMs = EwmaAlpha * jitterMs + (1 - EwmaAlpha) * _ewmaJitterMs;
                if (rttMs.HasValue)
                    _ewmaRttMs = EwmaAlpha * clampedRtt + (1 - EwmaAlpha) * _ewmaRttMs;
            }

            var previousQuality = _currentQuality;
            _currentQuality = ClassifyQuality(_ewmaLossPct, _ewmaRttMs, _ewmaJitterMs);
            var qualityChanged = _currentQuality != previousQuality;

            var tiers = _isWebcam ? WebcamTiers : ScreenTiers;
            var oldTierIndex = _tierIndex;
            // Math.Max(0, …) keeps a tick value earlier than the last change from producing a
            // negative elapsed time.
            var elapsedSinceChange = _lastTierChangeTickMs <= 0
                ? long.MaxValue
                : Math.Max(0, nowTickMs - _lastTierChangeTickMs);

            var severeDegradation = _ewmaLossPct >= 10.0 || _ewmaRttMs >= 500.0;
            var moderateDegradation = _ewmaLossPct >= 3.0 || _ewmaRttMs >= 260.0 || _ewmaJitterMs >= 45.0;
            var clean = _ewmaLossPct < 1.0 && _ewmaRttMs < 160.0 && _ewmaJitterMs < 25.0;

            // Severe is tested first because it always implies moderate. Severe drops two tiers
            // and moderate drops one. Any report that is neither degraded nor clean holds the tier
            // and resets the clean count.
            if (severeDegradation)
            {
                _consecutiveCleanReports = 0;
                // At the bottom tier, or inside the cooldown, the tier stays but the clean count
                // is still reset.
                if (_tierIndex < tiers.Length - 1 && elapsedSinceChange >= StepDownCooldownMs)
                {
                    _tierIndex = Math.Min(tiers.Length - 1, _tierIndex + 2);
                    _lastTierChangeTickMs = nowTickMs;
                }
            }
            else if (moderateDegradation)
            {
                _consecutiveCleanReports = 0;
                if (_tierIndex < tiers.Length - 1 && elapsedSinceChange >= StepDownCooldownMs)
                {
                    _tierIndex = Math.Min(tiers.Length - 1, _tierIndex + 1);
                    _lastTierChangeTickMs = nowTickMs;
                }
            }
            else if (clean)
            {
                _consecutiveCleanReports++;
                // Two clean reports in a row, 6 s or more after the last change, raise the tier by
                // one. The counter then restarts, so the next step up needs two more clean
                // reports.
                if (_tierIndex > 0 && _consecutiveCleanReports >= RequiredCleanReportsForStepUp && elapsedSinceChange >= StepUpCooldownMs)
                {
                    _tierIndex--;
                    _consecutiveCleanReports = 0;
                    _lastTierChangeTickMs = nowTickMs;
                }
            }
            else
            {
                _consecutiveCleanReports = 0;
            }

            var tierChanged = _tierIndex != oldTierIndex;
            var snapshot = BuildSnapshotLocked(nowTickMs);
            return new AbrAdjustmentResult(snapshot, tierChanged, qualityChanged);
        }
    }

    /// <summary>
    /// These rating thresholds differ from the tier rules. At 2.6% loss the rating is Fair, yet the
    /// report is neither moderate nor clean, so the tier holds.
    /// </summary>
    internal static CallSignalQuality ClassifyQuality(double lossPct, double rttMs, double jitterMs)
    {
        if (lossPct >= 8.0 || rttMs >= 450.0 || jitterMs >= 80.0)
            return CallSignalQuality.Poor;
        if (lossPct >= 2.5 || rttMs >= 220.0 || jitterMs >= 35.0)
            return CallSignalQuality.Fair;
        return CallSignalQuality.Good;
    }

    /// <summary>
    /// Uses the middle 32 bits of an NTP time, 16 bits of seconds and 16 bits of fraction (1/65536
    /// s units), and subtracts LSR and DLSR as RFC 3550 defines. An LSR of 0 means no sender report
    /// has arrived yet.
    /// </summary>
    internal static int? TryComputeRttMs(uint lsr, uint dlsr, DateTime utcNow)
    {
        if (lsr == 0)
            return null;

        var ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var nowNtpUnits = (utcNow.ToUniversalTime() - ntpEpoch).TotalSeconds;
        if (nowNtpUnits <= 0)
            return null;

        var nowInt = (uint)Math.Floor(nowNtpUnits);
        var nowFrac = (uint)Math.Floor((nowNtpUnits - nowInt) * 65536.0);
        var nowShort = ((nowInt & 0xFFFF) << 16) | (nowFrac & 0xFFFF);
        // Unsigned subtraction wraps, so a result above 0x7FFFFFFF stands for a negative RTT and
        // is rejected. 65536 units equal 1000 ms.
        var rttUnits = nowShort - lsr - dlsr;
        if (rttUnits > 0x7FFF_FFFF)
            return null;

        var rttMs = rttUnits * 1000.0 / 65536.0;
        return Math.Clamp((int)Math.Round(rttMs), 0, 10000);
    }

    /// <summary>
    /// Callers must hold _sync. The loss, RTT and jitter values are rounded for display only and
    /// stay unrounded in the averages.
    /// </summary>
    private CallNetworkQualitySnapshot BuildSnapshotLocked(long nowTickMs)
    {
        var tiers = _isWebcam ? WebcamTiers : ScreenTiers;
        var tierIndex = Math.Clamp(_tierIndex, 0, tiers.Length - 1);
        var tier = tiers[tierIndex];
        return new CallNetworkQualitySnapshot(
            Quality: _currentQuality,
            TargetBitrateKbps: tier.BitrateKbps,
            TargetFps: tier.Fps,
            MaxQuantizer: tier.MaxQ,
            PacketLossPercent: Math.Round(_ewmaLossPct, 1),
            RttMs: (int)Math.Round(_ewmaRttMs),
            JitterMs: Math.Round(_ewmaJitterMs, 1),
            IsWebcam: _isWebcam,
            UpdatedAtTickMs: nowTickMs);
    }

    /// <summary>
    /// MaxQ is the quantizer cap copied into the snapshot's MaxQuantizer.
    /// </summary>
    private readonly record struct AbrTier(int BitrateKbps, int Fps, int MaxQ);
}
