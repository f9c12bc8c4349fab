// Stand-in (SIPSorcery / SIPSorceryMedia.Encoders / libvpx are not served): a plain video codec under the VP8
// names EVTAREL.Screencast calls. Frames carry the VP8 frame tag and, on keyframes, the VP8 start code and
// 14-bit width/height, so the engine's VP8 checks and RTP reassembly see what they expect; the picture data
// is the I420 frame (keyframe) or its XOR with the previous one (inter frame), deflated. Only this stand-in
// decodes it. TargetKbps picks how many low bits are dropped before coding. The encoder keeps its lock in
// _encoderLock and its codec in _vp8Encoder (the engine looks both up by reflection); there is no native
// libvpx context, so the engine's libvpx tuning finds none and is skipped, as the engine allows for.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders.Codecs;

namespace SIPSorceryMedia.Encoders
{
    public class VpxVideoEncoder : IDisposable
    {
        private readonly object _encoderLock = new();
        private Vp8Codec? _vp8Encoder;
        private Vp8Codec? _vp8Decoder;
        private bool _forceKeyFrame;

        public uint? TargetKbps { get; set; }

        public void ForceKeyFrame()
        {
            lock (_encoderLock) _forceKeyFrame = true;
        }

        public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
        {
            if (codec != VideoCodecsEnum.VP8) throw new ArgumentException($"Codec {codec} is not supported.");
            byte[] i420 = pixelFormat switch
            {
                VideoPixelFormatsEnum.I420 => sample,
                VideoPixelFormatsEnum.Bgra => PixelConverter.ToI420(sample, width, height, 4),
                _ => PixelConverter.ToI420(sample, width, height, 3),
            };
            lock (_encoderLock)
            {
                if (_vp8Encoder == null || _vp8Encoder.EncodeWidth != width || _vp8Encoder.EncodeHeight != height)
                {
                    _vp8Encoder?.Dispose();
                    _vp8Encoder = new Vp8Codec();
                    _vp8Encoder.InitialiseEncoder((uint)width, (uint)height, TargetKbps ?? 0);
                }
                if (TargetKbps.HasValue) _vp8Encoder.TargetKbps = TargetKbps.Value;
                bool key = _forceKeyFrame;
                _forceKeyFrame = false;
                return _vp8Encoder.Encode(i420, key);
            }
        }

        /// <summary>Decodes one whole frame; an inter frame with no picture before it gives nothing.</summary>
        public IEnumerable<VideoSample> DecodeVideo(byte[] frame, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
        {
            if (codec != VideoCodecsEnum.VP8) throw new ArgumentException($"Codec {codec} is not supported.");
            lock (_encoderLock)
            {
                _vp8Decoder ??= new Vp8Codec();
                byte[]? i420 = _vp8Decoder.Decode(frame, out int width, out int height);
                if (i420 == null) return Array.Empty<VideoSample>();
                int bytesPerPixel = pixelFormat == VideoPixelFormatsEnum.Bgra ? 4 : 3;
                byte[] picture = pixelFormat == VideoPixelFormatsEnum.I420
                    ? i420
                    : PixelConverter.FromI420(i420, width, height, bytesPerPixel);
                return new[] { new VideoSample { Width = (uint)width, Height = (uint)height, Sample = picture } };
            }
        }

        public void Dispose()
        {
            lock (_encoderLock)
            {
                _vp8Encoder?.Dispose();
                _vp8Decoder?.Dispose();
                _vp8Encoder = null;
                _vp8Decoder = null;
            }
        }
    }

    /// <summary>BT.601 conversions between packed BGR(A) and I420 (even sizes, 2x2 chroma).</summary>
    internal static class PixelConverter
    {
        internal static byte[] ToI420(byte[] packed, int width, int height, int bytesPerPixel)
        {
            int ySize = width * height;
            byte[] i420 = new byte[ySize * 3 / 2];
            int uOffset = ySize, vOffset = ySize + ySize / 4, cw = width / 2;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = (y * width + x) * bytesPerPixel;
                    int b = packed[p], g = packed[p + 1], r = packed[p + 2];
                    i420[y * width + x] = Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    if ((x & 1) == 0 && (y & 1) == 0)
                    {
                        int c = (y / 2) * cw + x / 2;
                        i420[uOffset + c] = Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                        i420[vOffset + c] = Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                    }
                }
            }
            return i420;
        }

        internal static byte[] FromI420(byte[] i420, int width, int height, int bytesPerPixel)
        {
            int ySize = width * height;
            int uOffset = ySize, vOffset = ySize + ySize / 4, cw = width / 2;
            byte[] packed = new byte[ySize * bytesPerPixel];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int c = (y / 2) * cw + x / 2;
                    int yy = 298 * (i420[y * width + x] - 16);
                    int u = i420[uOffset + c] - 128, v = i420[vOffset + c] - 128;
                    int p = (y * width + x) * bytesPerPixel;
                    packed[p] = Clamp((yy + 516 * u + 128) >> 8);
                    packed[p + 1] = Clamp((yy - 100 * u - 208 * v + 128) >> 8);
                    packed[p + 2] = Clamp((yy + 409 * v + 128) >> 8);
                    if (bytesPerPixel == 4) packed[p + 3] = 255;
                }
            }
            return packed;
        }

        private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
    }
}

namespace SIPSorceryMedia.Encoders.Codecs
{
    /// <summary>
    /// One coding state: the encoder's or the decoder's reference picture. Frame layout: 3-byte VP8 frame
    /// tag (bit 0 set on inter frames, bit 4 show_frame, bits 5-23 data size), then on keyframes 9d 01 2a
    /// and the 14-bit width and height, then the deflated picture data.
    /// </summary>
    public class Vp8Codec : IDisposable
    {
        private uint _encodeWidth;
        private uint _encodeHeight;
        private byte[]? _reference;
        private int _referenceWidth;
        private int _referenceHeight;

        internal int EncodeWidth => (int)_encodeWidth;
        internal int EncodeHeight => (int)_encodeHeight;
        internal uint TargetKbps { get; set; }

        public void InitialiseEncoder(uint width, uint height, uint targetKbps)
        {
            _encodeWidth = width;
            _encodeHeight = height;
            TargetKbps = targetKbps;
            _reference = null;
        }

        internal byte[] Encode(byte[] i420, bool forceKeyFrame)
        {
            int width = (int)_encodeWidth, height = (int)_encodeHeight;
            int size = width * height * 3 / 2;
            if (i420.Length < size) throw new ArgumentException("I420 buffer is smaller than the frame.");
            // Lower targets drop more low bits: 2000 kbps and up keep all, 800 and up drop one, below drop two.
            byte mask = TargetKbps == 0 || TargetKbps >= 2000 ? (byte)0xFF : TargetKbps >= 800 ? (byte)0xFE : (byte)0xFC;
            byte[] picture = new byte[size];
            for (int i = 0; i < size; i++) picture[i] = (byte)(i420[i] & mask);

            bool key = forceKeyFrame || _reference == null;
            byte[] data = new byte[size];
            for (int i = 0; i < size; i++) data[i] = key ? picture[i] : (byte)(picture[i] ^ _reference![i]);
            _reference = picture;

            using var output = new MemoryStream();
            output.Write(new byte[3]);
            if (key)
            {
                output.Write(new byte[] { 0x9d, 0x01, 0x2a, (byte)width, (byte)((width >> 8) & 0x3F), (byte)height, (byte)((height >> 8) & 0x3F) });
            }
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
            {
                deflate.Write(data);
            }
            byte[] frame = output.ToArray();
            int partition = Math.Min(frame.Length - 3, 0x7FFFF);
            int tag = (key ? 0 : 1) | 0x10 | (partition << 5);
            frame[0] = (byte)tag;
            frame[1] = (byte)(tag >> 8);
            frame[2] = (byte)(tag >> 16);
            return frame;
        }

        internal byte[]? Decode(byte[] frame, out int width, out int height)
        {
            width = _referenceWidth;
            height = _referenceHeight;
            if (frame == null || frame.Length < 3) return null;
            bool key = (frame[0] & 1) == 0;
            int offset = 3;
            if (key)
            {
                if (frame.Length < 10 || frame[3] != 0x9d || frame[4] != 0x01 || frame[5] != 0x2a) return null;
                width = (frame[6] | (frame[7] << 8)) & 0x3FFF;
                height = (frame[8] | (frame[9] << 8)) & 0x3FFF;
                offset = 10;
            }
            else if (_reference == null)
            {
                return null;
            }
            int size = width * height * 3 / 2;
            if (size <= 0) return null;
            byte[] data = new byte[size];
            try
            {
                using var deflate = new DeflateStream(new MemoryStream(frame, offset, frame.Length - offset), CompressionMode.Decompress);
                deflate.ReadExactly(data);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException)
            {
                _reference = null;
                return null;
            }
            if (!key)
            {
                for (int i = 0; i < size; i++) data[i] ^= _reference![i];
            }
            _reference = data;
            _referenceWidth = width;
            _referenceHeight = height;
            return data;
        }

        public void Dispose()
        {
            _reference = null;
        }
    }
}

namespace vpxmd
{
    /// <summary>Encoder settings of a libvpx context (plain values; no libvpx is behind them).</summary>
    public class VpxCodecEncCfg
    {
        public uint RcTargetBitrate { get; set; }
        public uint RcMinQuantizer { get; set; }
        public uint RcMaxQuantizer { get; set; }
        public uint GThreads { get; set; }
        public uint RcUndershootPct { get; set; }
        public uint RcOvershootPct { get; set; }
        public uint RcBufSz { get; set; }
        public uint RcBufInitialSz { get; set; }
        public uint RcBufOptimalSz { get; set; }
        public uint KfMaxDist { get; set; }
    }

    public class VpxCodecConfig
    {
        public VpxCodecEncCfg Enc { get; set; } = new();
    }

    /// <summary>A libvpx codec context: the native handle and its configuration.</summary>
    public class VpxCodecCtx
    {
        public IntPtr __Instance { get; set; }
        public VpxCodecConfig config { get; set; } = new();
    }

    public static class vpx_encoder
    {
        /// <summary>Stores the configuration on the context; returns 0 (no error).</summary>
        public static int VpxCodecEncConfigSet(VpxCodecCtx ctx, VpxCodecEncCfg cfg)
        {
            ctx.config.Enc = cfg;
            return 0;
        }
    }
}
