// Stand-in (SIPSorcery is not served): the SIPSorceryMedia.Abstractions format and sample types that
// EVTAREL.Screencast calls, written from its callers. default(AudioFormat).IsEmpty() is true.
using System;

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum
    {
        G722,
        OPUS,
    }

    public enum VideoCodecsEnum
    {
        VP8,
    }

    public enum VideoPixelFormatsEnum
    {
        Bgr,
        Bgra,
        I420,
    }

    /// <summary>An audio codec offered on the audio track: its SDP name, payload type and clock rates.</summary>
    public struct AudioFormat
    {
        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int rtpClockRate)
        {
            Codec = codec;
            FormatName = codec.ToString();
            FormatID = formatID;
            ClockRate = clockRate;
            RtpClockRate = rtpClockRate;
        }

        public AudioCodecsEnum Codec { get; }
        public string FormatName { get; }
        /// <summary>RTP payload type.</summary>
        public int FormatID { get; }
        /// <summary>Sample rate of the PCM the codec takes and gives.</summary>
        public int ClockRate { get; }
        /// <summary>Rate of the RTP timestamp (G.722 keeps 8000 for historical reasons).</summary>
        public int RtpClockRate { get; }

        public bool IsEmpty() => string.IsNullOrEmpty(FormatName);

        public override string ToString() => $"{FormatName}/{RtpClockRate} (PT {FormatID})";
    }

    /// <summary>The video codec offered on the video track.</summary>
    public struct VideoFormat
    {
        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string parameters)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters ?? string.Empty;
        }

        public VideoCodecsEnum Codec { get; }
        public int FormatID { get; }
        public int ClockRate { get; }
        /// <summary>SDP fmtp parameters, e.g. "x-google-start-bitrate=1800".</summary>
        public string Parameters { get; }
    }

    /// <summary>One decoded picture.</summary>
    public class VideoSample
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public byte[] Sample { get; set; } = Array.Empty<byte>();
    }
}
