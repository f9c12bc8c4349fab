// Stand-in (SIPSorcery is not served): SIPSorcery.Media.AudioEncoder with the two formats EVTAREL.Screencast
// negotiates. OPUS (48 kHz mono, 20 ms frames) is handed on to the served Concentus package; the Concentus
// encoder sits in the private field _opusEncoder, which the engine's Opus tuning finds by reflection.
// "G722" here is a plain 4-bit ADPCM of 16 kHz PCM (320 samples -> 160 bytes -> 320 samples, 64 kbit/s),
// not the ITU sub-band codec: only this stand-in decodes it.
using System;
using System.Collections.Generic;
using Concentus;
using Concentus.Enums;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media
{
    public class AudioEncoder : IDisposable
    {
        private const int OpusSampleRate = 48000;
        private const int OpusMaxPacket = 1275;
        private const int OpusMaxFrame = 5760;   // 120 ms at 48 kHz

        private static readonly AudioFormat s_opus = new(AudioCodecsEnum.OPUS, 111, 48000, 48000);
        private static readonly AudioFormat s_g722 = new(AudioCodecsEnum.G722, 9, 16000, 8000);

        private readonly object _sync = new();
        private IOpusEncoder? _opusEncoder;
        private IOpusDecoder? _opusDecoder;
        private readonly AdpcmState _adpcmEncodeState = new();
        private readonly AdpcmState _adpcmDecodeState = new();

        /// <summary>
        /// The formats this encoder offers, Opus first when asked for. Linear formats are not part of
        /// this stand-in, so includeLinearFormats adds nothing.
        /// </summary>
        public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
        {
            SupportedFormats = new List<AudioFormat>();
            if (includeOpus) SupportedFormats.Add(s_opus);
            SupportedFormats.Add(s_g722);
        }

        public List<AudioFormat> SupportedFormats { get; }

        public byte[] EncodeAudio(short[] pcm, AudioFormat format)
        {
            lock (_sync)
            {
                if (format.Codec == AudioCodecsEnum.OPUS)
                {
                    _opusEncoder ??= OpusCodecFactory.CreateEncoder(OpusSampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                    byte[] packet = new byte[OpusMaxPacket];
                    int length = _opusEncoder.Encode(pcm, pcm.Length, packet, packet.Length);
                    return packet.AsSpan(0, length).ToArray();
                }
                if (format.Codec == AudioCodecsEnum.G722)
                {
                    return _adpcmEncodeState.Encode(pcm);
                }
                throw new ArgumentException($"Audio format {format.FormatName} is not supported by this encoder.");
            }
        }

        public short[] DecodeAudio(byte[] encoded, AudioFormat format)
        {
            lock (_sync)
            {
                if (format.Codec == AudioCodecsEnum.OPUS)
                {
                    _opusDecoder ??= OpusCodecFactory.CreateDecoder(OpusSampleRate, 1);
                    short[] pcm = new short[OpusMaxFrame];
                    int samples = _opusDecoder.Decode(encoded, pcm, OpusMaxFrame, false);
                    return pcm.AsSpan(0, samples).ToArray();
                }
                if (format.Codec == AudioCodecsEnum.G722)
                {
                    return _adpcmDecodeState.Decode(encoded);
                }
                throw new ArgumentException($"Audio format {format.FormatName} is not supported by this encoder.");
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                (_opusEncoder as IDisposable)?.Dispose();
                (_opusDecoder as IDisposable)?.Dispose();
                _opusEncoder = null;
                _opusDecoder = null;
            }
        }

        /// <summary>
        /// IMA-style ADPCM: each sample becomes a 4-bit code of the difference to the prediction, two
        /// codes a byte (low nibble first). Encoder and decoder each keep their predictor between frames.
        /// </summary>
        private sealed class AdpcmState
        {
            private static readonly int[] s_indexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
            private static readonly int[] s_stepTable =
            {
                7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80,
                88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544,
                598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749,
                3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635,
                13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767,
            };

            private int _predicted;
            private int _index;

            internal byte[] Encode(short[] pcm)
            {
                byte[] output = new byte[(pcm.Length + 1) / 2];
                for (int i = 0; i < pcm.Length; i++)
                {
                    int step = s_stepTable[_index];
                    int diff = pcm[i] - _predicted;
                    int code = 0;
                    if (diff < 0) { code = 8; diff = -diff; }
                    if (diff >= step) { code |= 4; diff -= step; }
                    if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
                    if (diff >= step >> 2) { code |= 1; }
                    Apply(code);
                    output[i >> 1] |= (byte)((i & 1) == 0 ? code : code << 4);
                }
                return output;
            }

            internal short[] Decode(byte[] encoded)
            {
                short[] pcm = new short[encoded.Length * 2];
                for (int i = 0; i < pcm.Length; i++)
                {
                    int code = (i & 1) == 0 ? encoded[i >> 1] & 0x0F : encoded[i >> 1] >> 4;
                    pcm[i] = (short)Apply(code);
                }
                return pcm;
            }

            private int Apply(int code)
            {
                int step = s_stepTable[_index];
                int delta = step >> 3;
                if ((code & 4) != 0) delta += step;
                if ((code & 2) != 0) delta += step >> 1;
                if ((code & 1) != 0) delta += step >> 2;
                _predicted = Math.Clamp((code & 8) != 0 ? _predicted - delta : _predicted + delta, short.MinValue, short.MaxValue);
                _index = Math.Clamp(_index + s_indexTable[code], 0, s_stepTable.Length - 1);
                return _predicted;
            }
        }
    }
}
