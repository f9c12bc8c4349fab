// Stand-in (SIPSorcery is not served): the SIPSorcery.Net RTP and RTCP packet types EVTAREL.Screencast reads,
// carried in memory between RTCPeerConnection stand-ins (no wire format).
using System;
using System.Collections.Generic;

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum
    {
        audio,
        video,
    }

    public enum PSFBFeedbackTypesEnum
    {
        PLI,
    }

    public class RTPHeader
    {
        public uint SyncSource { get; set; }
        public ushort SequenceNumber { get; set; }
        public uint Timestamp { get; set; }
        public int MarkerBit { get; set; }
        public int PayloadType { get; set; }
    }

    public class RTPPacket
    {
        public RTPPacket(RTPHeader header, byte[] payload)
        {
            Header = header;
            Payload = payload;
        }

        public RTPHeader Header { get; }
        public byte[] Payload { get; }

        public uint GetPayloadLength() => (uint)Payload.Length;
        public byte GetPayloadByteAt(int index) => Payload[index];
        public ArraySegment<byte> GetPayloadSegment(int offset, int count) => new(Payload, offset, count);
    }

    /// <summary>One reception report block: what the receiver of the stream SSRC saw.</summary>
    public class ReceptionReportSample
    {
        public ReceptionReportSample(uint ssrc, byte fractionLost, uint jitter, uint lastSenderReportTimestamp, uint delaySinceLastSenderReport)
        {
            SSRC = ssrc;
            FractionLost = fractionLost;
            Jitter = jitter;
            LastSenderReportTimestamp = lastSenderReportTimestamp;
            DelaySinceLastSenderReport = delaySinceLastSenderReport;
        }

        public uint SSRC { get; }
        /// <summary>Share of packets lost since the last report, in 1/256.</summary>
        public byte FractionLost { get; }
        /// <summary>Interarrival jitter in RTP timestamp units.</summary>
        public uint Jitter { get; }
        /// <summary>Middle 32 bits of the NTP time of the last sender report received (0: none yet).</summary>
        public uint LastSenderReportTimestamp { get; }
        /// <summary>Time since that sender report arrived, in 1/65536 s.</summary>
        public uint DelaySinceLastSenderReport { get; }
    }

    public class RTCPReceiverReport
    {
        public RTCPReceiverReport(uint ssrc, List<ReceptionReportSample> reports)
        {
            SSRC = ssrc;
            ReceptionReports = reports;
        }

        public uint SSRC { get; }
        public List<ReceptionReportSample> ReceptionReports { get; }
    }

    public class RTCPSenderReport
    {
        public RTCPSenderReport(uint ssrc, ulong ntpTimestamp, uint rtpTimestamp, List<ReceptionReportSample> reports)
        {
            SSRC = ssrc;
            NtpTimestamp = ntpTimestamp;
            RtpTimestamp = rtpTimestamp;
            ReceptionReports = reports;
        }

        public uint SSRC { get; }
        public ulong NtpTimestamp { get; }
        public uint RtpTimestamp { get; }
        public List<ReceptionReportSample> ReceptionReports { get; }
    }

    /// <summary>Payload-specific feedback, such as a picture loss indication.</summary>
    public class RTCPFeedback
    {
        public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType)
        {
            SenderSSRC = senderSsrc;
            MediaSSRC = mediaSsrc;
            PayloadFeedbackMessageType = feedbackMessageType;
        }

        public uint SenderSSRC { get; }
        public uint MediaSSRC { get; }
        public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; }
    }

    public class RTCPCompoundPacket
    {
        public RTCPReceiverReport? ReceiverReport { get; set; }
        public RTCPSenderReport? SenderReport { get; set; }
        public RTCPFeedback? Feedback { get; set; }
    }
}
