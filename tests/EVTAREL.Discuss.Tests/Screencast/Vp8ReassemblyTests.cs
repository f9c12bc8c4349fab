// Screencast (003) SC-5: remote video. RTP packets from the SIPSorcery stand-in's peer connection are
// reassembled by Vp8FrameReceiver and decoded, as ScreencastEngine.CreateConfiguredPeerConnection
// joins them; a lost packet drops pictures until the next keyframe and sends one PLI back.
using System.Collections.Concurrent;
using EVTAREL.Screencast.WebRtc;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using Xunit;

namespace EVTAREL.Screencast.Tests;

public class Vp8ReassemblyTests
{
    private const int W = 64, H = 48;

    internal static RTCPeerConnection NewVideoPeer()
    {
        var pc = new RTCPeerConnection(new RTCConfiguration(), 0, null, false);
        pc.addTrack(new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.VP8, 96, 90000, string.Empty), MediaStreamStatusEnum.SendRecv));
        return pc;
    }

    internal static async Task ConnectAsync(RTCPeerConnection caller, RTCPeerConnection callee)
    {
        var offer = caller.createOffer();
        await caller.setLocalDescription(offer);
        Assert.Equal(SetDescriptionResultEnum.OK, callee.setRemoteDescription(offer));
        var answer = callee.createAnswer();
        await callee.setLocalDescription(answer);
        Assert.Equal(SetDescriptionResultEnum.OK, caller.setRemoteDescription(answer));
        Assert.Equal(RTCPeerConnectionState.connected, caller.connectionState);
    }

    private static byte[] NoiseFrame(int seed)
    {
        var bgra = new byte[W * H * 4];
        new Random(seed).NextBytes(bgra);
        return bgra;
    }

    /// <summary>Encodes one frame on the sender and returns the RTP packets the receiver got for it.</summary>
    private static List<RTPPacket> Send(RTCPeerConnection sender, VpxVideoEncoder encoder, List<RTPPacket> received, int seed, bool key = false)
    {
        if (key) encoder.ForceKeyFrame();
        byte[] frame = encoder.EncodeVideo(W, H, NoiseFrame(seed), VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
        received.Clear();
        sender.SendVideo(3000, frame);
        return new List<RTPPacket>(received);
    }

    [Fact]
    public async Task LostPacket_DropsPicturesUntilKeyframe_AndSendsOnePictureLossToTheSender()
    {
        using var sender = NewVideoPeer();
        using var receiver = NewVideoPeer();
        await ConnectAsync(sender, receiver);

        var received = new List<RTPPacket>();
        receiver.OnRtpPacketReceived += (_, media, packet) => { if (media == SDPMediaTypesEnum.video) received.Add(packet); };
        var senderFeedback = new ConcurrentQueue<RTCPFeedback>();
        sender.OnReceiveReport += (_, _, report) => { if (report.Feedback != null) senderFeedback.Enqueue(report.Feedback); };

        using var encoder = new VpxVideoEncoder { TargetKbps = 6000 };
        using var decoder = new VpxVideoEncoder();
        var pictures = new List<VideoSample>();
        var pliFor = new List<uint>();
        var vp8 = new Vp8FrameReceiver(
            frame =>
            {
                var samples = decoder.DecodeVideo(frame, VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8).ToList();
                pictures.AddRange(samples);
                return samples.Count > 0;
            },
            source =>
            {
                pliFor.Add(source);
                receiver.SendRtcpFeedback(SDPMediaTypesEnum.video, Vp8FrameReceiver.PictureLoss(receiver.VideoLocalTrack!.Ssrc, source));
            });

        // Keyframe, whole: one picture of the sent size.
        var key = Send(sender, encoder, received, 1, key: true);
        Assert.True(key.Count > 1, "a frame of this size spans several RTP packets");
        foreach (var p in key) vp8.Push(p, 1000);
        Assert.Single(pictures);
        Assert.Equal((uint)W, pictures[0].Width);
        Assert.Equal(W * H * 3, pictures[0].Sample.Length);

        // Inter frame with its second packet lost: no picture, one PLI for the sender's stream.
        var inter = Send(sender, encoder, received, 2);
        Assert.True(inter.Count > 2);
        inter.RemoveAt(1);
        foreach (var p in inter) vp8.Push(p, 2000);
        // The next inter frame is whole but cannot be decoded without its reference; no second PLI within a second.
        foreach (var p in Send(sender, encoder, received, 3)) vp8.Push(p, 2100);
        Assert.Single(pictures);
        Assert.Equal(new[] { sender.VideoLocalTrack!.Ssrc }, pliFor);

        // The sender gets the PLI as RTCP feedback, addressed to its video stream.
        for (int i = 0; i < 100 && senderFeedback.IsEmpty; i++) await Task.Delay(20);
        Assert.True(senderFeedback.TryDequeue(out var pli));
        Assert.Equal(PSFBFeedbackTypesEnum.PLI, pli!.PayloadFeedbackMessageType);
        Assert.Equal(sender.VideoLocalTrack!.Ssrc, pli.MediaSSRC);

        // The keyframe it answers with restores the picture, and inter frames decode again after it.
        foreach (var p in Send(sender, encoder, received, 4, key: true)) vp8.Push(p, 2200);
        foreach (var p in Send(sender, encoder, received, 5)) vp8.Push(p, 2300);
        Assert.Equal(3, pictures.Count);
    }

    [Fact]
    public async Task LateOrDuplicatePacketsAreIgnored_AndFramesStartOnlyAtAKeyframe()
    {
        using var sender = NewVideoPeer();
        using var receiver = NewVideoPeer();
        await ConnectAsync(sender, receiver);
        var received = new List<RTPPacket>();
        receiver.OnRtpPacketReceived += (_, _, packet) => received.Add(packet);

        using var encoder = new VpxVideoEncoder();
        using var decoder = new VpxVideoEncoder();
        int decoded = 0, plis = 0;
        var vp8 = new Vp8FrameReceiver(f => { bool ok = decoder.DecodeVideo(f, VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8).Any(); if (ok) decoded++; return ok; }, _ => plis++);

        // Joining mid-stream: the first packets belong to an inter frame, so nothing decodes until a keyframe.
        Send(sender, encoder, received, 1, key: true);
        foreach (var p in Send(sender, encoder, received, 2)) vp8.Push(p, 1000);
        Assert.Equal(0, decoded);
        Assert.Equal(1, plis);

        var key = Send(sender, encoder, received, 3, key: true);
        foreach (var p in key) vp8.Push(p, 5000);
        // A repeated packet of the frame just completed is behind the sequence and changes nothing.
        vp8.Push(key[^1], 5001);
        Assert.Equal(1, decoded);
        Assert.Equal(1, plis);
    }
}
