/*
 * Rebuilds whole VP8 frames from RTP packets and hands each one to the decode callback. Push is
 * the only entry point. Under a lock on the frame buffer it tracks the sync source, sequence and
 * timestamp, strips each payload descriptor with DataOffset, and appends the rest until a marker
 * bit closes the frame. Any gap, bad packet, oversized frame or failed decode goes through
 * LosePicture, which clears the buffer and fires the picture request at most once per 1000 units
 * of now. PictureLoss builds the RTCP PLI message a caller can send for that request.
 */
using System;
using System.Buffers;
using System.IO;
using SIPSorcery.Net;

namespace EVTAREL.Screencast.WebRtc
{
    // Reassembles VP8 RTP packets into frames. VP8 spreads one frame over
    // several packets and decoding can only start from a keyframe, so this
    // drops everything until a parseable keyframe and drops frames that
    // arrive incomplete. After a lost packet it drops frames until the next
    // keyframe and asks the sender for one, with PLI.
    internal sealed class Vp8FrameReceiver
    {
        /// <summary>
        /// Cap of 4,194,304 bytes per frame; a frame that would grow past it is dropped.
        /// </summary>
        private const int MaxBytes = 1024 * 1024 * 4;

        private readonly Func<byte[], bool> _decode;
        private readonly Action<uint> _requestPicture;
        private readonly MemoryStream _frame = new();
        private bool _received;
        private bool _ready;   // decoder has emitted a picture; inter frames may use it
        private uint _ssrc;
        private uint _timestamp;
        private ushort _sequence;
        private long? _lastRequest;   // lock (_frame)

        internal Vp8FrameReceiver(Func<byte[], bool> decode, Action<uint> requestPicture)
        {
            _decode = decode;
            _requestPicture = requestPicture;
        }

        /// <summary>
        /// Payload-specific RTCP feedback of type PLI, addressed from the local to the remote sync
        /// source.
        /// </summary>
        internal static RTCPFeedback PictureLoss(uint local, uint remote) =>
            new(local, remote, PSFBFeedbackTypesEnum.PLI);

        private void LosePicture(long now)
        {
            _frame.SetLength(0);
            _ready = false;
            // No request is made while _ssrc is 0. Example: a request at now 5000 means a loss at
            // 5600 sends nothing and one at 6000 sends again.
            if (_ssrc == 0 || _lastRequest.HasValue && now - _lastRequest.Value < 1000)
                return;   // within a second of one we already sent; that keyframe is the answer
            _lastRequest = now;
            _requestPicture(_ssrc);
        }

        // Offset of the VP8 data past the payload descriptor; -1 on a packet
        // too short to have one.
        private static int DataOffset(RTPPacket packet, int length)
        {
            // With the X bit clear, the descriptor is just the first byte.
            if ((packet.GetPayloadByteAt(0) & 0x80) == 0)
                return 1;   // no optional extension bytes
            if (length < 2)
                return -1;
            int extensions = packet.GetPayloadByteAt(1);
            int offset = 2;
            if ((extensions & 0x80) != 0)
            {
                if (offset >= length)
                    return -1;
                // The PictureID takes two bytes when its own top bit is set.
                offset += (packet.GetPayloadByteAt(offset) & 0x80) == 0 ? 1 : 2;
            }
            if ((extensions & 0x40) != 0)
                offset += 1;
            // TID and KEYIDX share one byte, so either flag adds one.
            if ((extensions & 0x30) != 0)
                offset += 1;
            return offset;
        }

        internal void Push(RTPPacket packet, long now)
        {
            lock (_frame)
            {
                RTPHeader header = packet.Header;

                // A new ssrc starts a new stream.
                if (!_received || header.SyncSource != _ssrc)
                {
                    // The first packet of a stream skips the gap check and becomes the sequence
                    // baseline.
                    _received = true;
                    _ssrc = header.SyncSource;
                    _frame.SetLength(0);
                    _ready = false;
                }
                else
                {
                    // The short cast handles wraparound: last 65535, new 0 gives 0 - 65535 =
                    // -65535, which becomes 1 and counts as in order. A duplicate gives 0.
                    int gap = (short)(header.SequenceNumber - _sequence);
                    if (gap <= 0)
                        return;   // behind us, too late
                    if (gap > 1)
                        LosePicture(now);
                }
                _sequence = header.SequenceNumber;

                int length = (int)packet.GetPayloadLength();
                if (length == 0)
                    return;   // empty payload, nothing to add
                int data = DataOffset(packet, length);
                // An offset at or past the length leaves no VP8 bytes.
                if (data < 0 || data >= length)
                {
                    LosePicture(now);
                    return;
                }

                // Mask 0x17 keeps the S bit and partition index, so a start is S set on partition
                // 0.
                bool start = (packet.GetPayloadByteAt(0) & 0x17) == 0x10;
                if (_frame.Length > 0 && (header.Timestamp != _timestamp || start))
                    LosePicture(now);   // lost the end of the previous one
                if (_frame.Length == 0)
                {
                    // Bit 0 of the first VP8 byte set marks an inter frame, which needs a decoded
                    // picture first.
                    if (!start || (!_ready && (packet.GetPayloadByteAt(data) & 1) != 0))
                    {
                        LosePicture(now);
                        return;
                    }
                    _timestamp = header.Timestamp;
                }

                int bytes = length - data;
                if (_frame.Length + bytes > MaxBytes)
                {
                    LosePicture(now);
                    return;
                }
                _frame.Write(packet.GetPayloadSegment(data, bytes));

                if (header.MarkerBit != 1)
                    return;
                // ToArray copies the bytes, so the buffer can be emptied and reused at once.
                byte[] frame = _frame.ToArray();
                _frame.SetLength(0);
                // A successful decode lets later inter frames start.
                if (_decode(frame))
                    _ready = true;
                else
                    LosePicture(now);
            }
        }
    }
}
