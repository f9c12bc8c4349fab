/*
 * Encrypts and decrypts media into a self-describing chunked AES-GCM format. A fixed file header
 * holds the magic, chunk size, total plaintext length and a random base nonce. Each chunk follows
 * as a 5-byte length/flags header, its ciphertext and a 16-byte tag. Every public entry point only
 * validates its inputs and wraps buffers or files in streams, then calls EncryptStream or
 * DecryptStream, so both directions share one format. Each chunk's nonce mixes in its index, and
 * its associated data binds the magic, the index and the final flag, so reordered, dropped or
 * relabelled chunks fail authentication.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Chunked AES-256-GCM encryption for media stored under <c>MediaVault</c>.
    /// Each chunk is independently authenticated; nonces are derived per-chunk from a
    /// fresh random per-file base nonce so that distinct chunks never reuse a counter.
    /// </summary>
    public static class MediaVaultCrypto
    {
        // Versioned magic + parameters; format is part of the contract with on-disk vault files.
        private static readonly byte[] MagicBytes = { 0x50, 0x4D, 0x44, 0x4D, 0x56, 0x31, 0x00 }; // "PMDMV1\0"

        /// <summary>
        /// ValidateKey accepts only this length, so every key used with this format is 256-bit even
        /// though AesGcm itself also takes 16- or 24-byte keys.
        /// </summary>
        public const int KeySizeBytes = 32;
        /// <summary>
        /// Used by EncryptBytes and EncryptFileToFile when no size is given; 64 KiB lies inside the
        /// Min/Max range below.
        /// </summary>
        public const int DefaultChunkSizeBytes = 64 * 1024;
        /// <summary>
        /// Min and Max bound the chunk size on encrypt (ArgumentOutOfRangeException) and again when
        /// it is read back from a header (CryptographicException), which caps each of
        /// DecryptStream's two per-call buffers at 1 MiB.
        /// </summary>
        public const int MinChunkSizeBytes = 4096;
        public const int MaxChunkSizeBytes = 1024 * 1024;
        /// <summary>
        /// The GCM nonce length; DeriveChunkNonce relies on it by writing indices 8 through 11.
        /// </summary>
        public const int NonceSizeBytes = 12;
        /// <summary>
        /// Passed to the AesGcm constructor and written after every chunk's ciphertext, including
        /// empty chunks.
        /// </summary>
        public const int TagSizeBytes = 16;

        // Header layout (little-endian where multi-byte):
        //   [0..7]   magic         "PMDMV1\0"
        //   [7..11]  chunkSize int32
        //   [11..19] plaintext length int64
        //   [19..31] nonce base (12 bytes)
        public const int FileHeaderSizeBytes = 7 + 4 + 8 + NonceSizeBytes; // = 31

        // Per-chunk header layout: [0..3] length int32, [4] flags (bit0: is-final-chunk).
        public const int ChunkHeaderSizeBytes = 5;
        /// <summary>
        /// Only bit0 is defined; DecryptStream rejects a chunk header that has any other flag bit
        /// set.
        /// </summary>
        private const byte ChunkFlagFinal = 0x01;

        /// <summary>
        /// Compares only the leading magic bytes, so true does not mean the data will decrypt;
        /// input shorter than the magic returns false.
        /// </summary>
        public static bool HasMagicHeader(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length < MagicBytes.Length)
            {
                return false;
            }

            return bytes.Slice(0, MagicBytes.Length).SequenceEqual(MagicBytes);
        }

        /// <summary>True when the file starts with the vault magic (a missing or unreadable file gives false).</summary>
        public static bool IsEncryptedVaultFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                Span<byte> head = stackalloc byte[MagicBytes.Length];
                return fs.Read(head) == head.Length && HasMagicHeader(head);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Encrypt an in-memory plaintext buffer into the self-describing vault format.</summary>
        public static byte[] EncryptBytes(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, int chunkSize = DefaultChunkSizeBytes)
        {
            ValidateKeyAndChunkSize(key, chunkSize);

            // Capacity is plaintext plus header plus 64 bytes of slack; each chunk adds 21 bytes
            // (5 header plus 16 tag), so 200 KiB in 64 KiB chunks (4 chunks, 84 bytes) still grows
            // the stream once; checked turns an overflowing size into OverflowException instead of
            // a negative capacity.
            using var ms = new MemoryStream(checked(plaintext.Length + FileHeaderSizeBytes + 64));
            // MemoryStream cannot wrap a span, hence the copy; src.Length then gives the exact
            // plaintext length written into the header.
            using var src = new MemoryStream(plaintext.ToArray(), writable: false);
            EncryptStream(src, src.Length, ms, key, chunkSize);
            return ms.ToArray();
        }

        /// <summary>Decrypt a vault buffer entirely into memory. Suitable only for small payloads (e.g. avatars).</summary>
        public static byte[] DecryptBytes(ReadOnlySpan<byte> vaultBytes, ReadOnlySpan<byte> key, long maxPlainBytes = long.MaxValue)
        {
            // Only the key is checked here; the chunk size comes from the vault header and is
            // validated inside DecryptStream.
            ValidateKey(key);

            using var src = new MemoryStream(vaultBytes.ToArray(), writable: false);
            using var dst = new MemoryStream();
            // maxPlainBytes is compared with the header's declared length before any chunk is
            // read, so an oversized entry throws before any output grows.
            DecryptStream(src, dst, key, maxPlainBytes);
            return dst.ToArray();
        }

        /// <summary>Encrypt a plaintext file at <paramref name="sourcePlainPath"/> into <paramref name="destVaultPath"/>, streaming.</summary>
        public static void EncryptFileToFile(string sourcePlainPath, string destVaultPath, ReadOnlySpan<byte> key, int chunkSize = DefaultChunkSizeBytes)
        {
            ValidateKeyAndChunkSize(key, chunkSize);

            // src.Length is captured before reading and recorded in the header; because other
            // writers may share the file, a file that shrinks mid-read makes the encrypt loop
            // throw EndOfStreamException.
            using var src = new FileStream(sourcePlainPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 64 * 1024);
            // FileMode.Create truncates any existing file at the destination path.
            using var dst = new FileStream(destVaultPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024);
            EncryptStream(src, src.Length, dst, key, chunkSize);
            dst.Flush();
        }

        /// <summary>Decrypt a vault file at <paramref name="sourceVaultPath"/> to <paramref name="destPlainPath"/>, streaming.</summary>
        public static void DecryptFileToFile(string sourceVaultPath, string destPlainPath, ReadOnlySpan<byte> key, long maxPlainBytes = long.MaxValue)
        {
            ValidateKey(key);

            using var src = new FileStream(sourceVaultPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 64 * 1024);
            // Plaintext is written chunk by chunk as each tag verifies, so when a later chunk
            // fails the destination already holds the authenticated chunks before it.
            using var dst = new FileStream(destPlainPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024);
            DecryptStream(src, dst, key, maxPlainBytes);
            dst.Flush();
        }

        /// <summary>Decrypt a (small) vault file into memory — used for avatars, thumbnails, and preview detections.</summary>
        public static byte[] DecryptFileToBytesBounded(string filePath, ReadOnlySpan<byte> key, long maxPlainBytes)
        {
            ValidateKey(key);

            // maxPlainBytes bounds the declared length and therefore the size the in-memory result
            // can reach.
            using var src = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 64 * 1024);
            using var dst = new MemoryStream();
            DecryptStream(src, dst, key, maxPlainBytes);
            return dst.ToArray();
        }

        /// <summary>
        /// Returns up to maxBytes of leading plaintext, decrypting only as many chunks as needed to
        /// reach that count; maxBytes of zero or less returns an empty array without opening the
        /// file, and any failure (wrong key size, missing file, bad header, tag mismatch) returns
        /// null.
        /// </summary>
        public static byte[]? ReadDecryptedHeaderBytes(string filePath, ReadOnlySpan<byte> key, int maxBytes = 4096)
        {
            if (maxBytes <= 0)
            {
                return Array.Empty<byte>();
            }

            try
            {
                ValidateKey(key);
                using var src = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 64 * 1024);
                // Initial capacity never exceeds one default chunk, even when maxBytes is larger.
                using var dst = new MemoryStream(Math.Min(maxBytes, DefaultChunkSizeBytes));
                // long.MaxValue lifts the declared-length cap, while maxBytes makes DecryptStream
                // return once that much is written; with 4096 and 64 KiB chunks only the first
                // chunk is read and verified, and the final-length and trailing-byte checks are
                // not reached.
                DecryptStream(src, dst, key, long.MaxValue, maxBytes);
                return dst.ToArray();
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Internal streaming primitives
        // ------------------------------------------------------------------

        private static void EncryptStream(Stream source, long plainTotalLength, Stream destination, ReadOnlySpan<byte> key, int chunkSize)
        {
            // The header is built on the stack and written before any chunk; the base nonce is
            // filled in place inside it, so the bytes written to disk are the same ones that seed
            // every chunk nonce.
            Span<byte> fileHeader = stackalloc byte[FileHeaderSizeBytes];
            MagicBytes.CopyTo(fileHeader);
            WriteInt32LittleEndian(fileHeader.Slice(7, 4), chunkSize);
            WriteInt64LittleEndian(fileHeader.Slice(11, 8), plainTotalLength);
            Span<byte> baseNonce = fileHeader.Slice(19, NonceSizeBytes);
            // A fresh random base for each encryption keeps nonces distinct across files encrypted
            // under the same key.
            RandomNumberGenerator.Fill(baseNonce);
            destination.Write(fileHeader);

            // Both buffers are sized to one chunk and reused for every chunk; only the first
            // totalRead bytes of each are meaningful.
            var plainBuf = new byte[chunkSize];
            var cipherBuf = new byte[chunkSize];
            Span<byte> chunkHeader = stackalloc byte[ChunkHeaderSizeBytes];
            Span<byte> chunkNonce = stackalloc byte[NonceSizeBytes];
            Span<byte> aad = stackalloc byte[7 + 4 + 1]; // magic (7) + chunk index (4) + flags (1) = 12
            Span<byte> tag = stackalloc byte[TagSizeBytes];

            // A single AesGcm instance serves all chunks and is disposed when the loop ends or
            // throws.
            using var gcm = new AesGcm(key, TagSizeBytes);
            long remaining = plainTotalLength;
            uint chunkIndex = 0;

            // The loop always runs at least once, so an empty plaintext still produces one
            // zero-length chunk flagged final with its tag, which DecryptStream needs in order to
            // finish.
            while (true)
            {
                // Example: 150,000 bytes in 65,536-byte chunks gives 65,536, 65,536 and 18,928;
                // the third leaves remaining at 0 and is flagged final; an exact multiple makes
                // the last full chunk final with no empty chunk after it.
                int thisLen = (int)Math.Min(chunkSize, remaining);
                int totalRead = 0;
                while (totalRead < thisLen)
                {
                    // Read may return fewer bytes than requested, so this loops until the chunk is
                    // full or the source ends early.
                    int n = source.Read(plainBuf, totalRead, thisLen - totalRead);
                    if (n <= 0)
                    {
                        throw new EndOfStreamException("Unexpected end of plaintext stream while encrypting media vault entry.");
                    }
                    totalRead += n;
                }

                remaining -= totalRead;
                bool isFinal = remaining == 0;
                byte flags = isFinal ? ChunkFlagFinal : (byte)0x00;

                WriteInt32LittleEndian(chunkHeader.Slice(0, 4), totalRead);
                chunkHeader[4] = flags;

                // Nonce and AAD both depend on chunkIndex, which must advance exactly as
                // DecryptStream's counter does.
                DeriveChunkNonce(baseNonce, chunkIndex, chunkNonce);
                BuildChunkAad(chunkIndex, flags, aad);

                var plainSpan = plainBuf.AsSpan(0, totalRead);
                var cipherSpan = cipherBuf.AsSpan(0, totalRead);
                // GCM ciphertext is the same length as the plaintext, so a cipher buffer of one
                // chunk is enough.
                gcm.Encrypt(chunkNonce, plainSpan, cipherSpan, tag, aad);

                // The order header, ciphertext, tag is the order DecryptStream reads them in.
                destination.Write(chunkHeader);
                // A zero-length chunk writes no ciphertext but still writes its header and tag.
                if (totalRead > 0)
                {
                    destination.Write(cipherSpan);
                }
                destination.Write(tag);

                if (isFinal)
                {
                    break;
                }
                chunkIndex++;
            }
        }

        /// <summary>
        /// Validates the header, then reads chunks in order, decrypting each only after its length,
        /// ciphertext and tag are read in full; maxPlainBytes caps the declared total, and
        /// maxBytesToCollect caps how much plaintext is written, ending the call early once
        /// reached.
        /// </summary>
        private static void DecryptStream(Stream source, Stream destination, ReadOnlySpan<byte> key, long maxPlainBytes, long maxBytesToCollect = long.MaxValue)
        {
            Span<byte> fileHeader = stackalloc byte[FileHeaderSizeBytes];
            // A short or mismatched header is reported as CryptographicException like every other
            // format error, so callers can catch a single exception type.
            int headerRead = ReadExactOrEof(source, fileHeader);
            if (headerRead != FileHeaderSizeBytes || !HasMagicHeader(fileHeader))
            {
                throw new CryptographicException("Invalid media vault header.");
            }

            int chunkSize = ReadInt32LittleEndian(fileHeader.Slice(7, 4));
            long declaredPlainLength = ReadInt64LittleEndian(fileHeader.Slice(11, 8));
            ReadOnlySpan<byte> baseNonce = fileHeader.Slice(19, NonceSizeBytes);

            // The chunk size is checked before it sizes the buffers below, so a header value
            // cannot force a large allocation.
            if (chunkSize < MinChunkSizeBytes || chunkSize > MaxChunkSizeBytes)
            {
                throw new CryptographicException("Invalid media vault chunk size.");
            }

            // A stored int64 with its top bit set reads as negative and is rejected here together
            // with lengths above the caller's cap.
            if (declaredPlainLength < 0 || declaredPlainLength > maxPlainBytes)
            {
                throw new CryptographicException("Invalid or oversized media vault payload length.");
            }

            var cipherBuf = new byte[chunkSize];
            var plainBuf = new byte[chunkSize];
            Span<byte> chunkHeader = stackalloc byte[ChunkHeaderSizeBytes];
            Span<byte> chunkNonce = stackalloc byte[NonceSizeBytes];
            Span<byte> aad = stackalloc byte[7 + 4 + 1];
            Span<byte> tag = stackalloc byte[TagSizeBytes];

            using var gcm = new AesGcm(key, TagSizeBytes);
            long actualPlainRead = 0;
            long bytesCollected = 0;
            uint chunkIndex = 0;

            while (true)
            {
                int chunkHeaderRead = ReadExactOrEof(source, chunkHeader);
                if (chunkHeaderRead != ChunkHeaderSizeBytes)
                {
                    throw new CryptographicException("Truncated media vault chunk header.");
                }

                int thisLen = ReadInt32LittleEndian(chunkHeader.Slice(0, 4));
                byte flags = chunkHeader[4];
                // A length above chunkSize would overrun the buffers, and any flag bit other than
                // the final flag marks the chunk header as corrupt.
                if (thisLen < 0 || thisLen > chunkSize || (flags & ~ChunkFlagFinal) != 0)
                {
                    throw new CryptographicException("Corrupted media vault chunk metadata.");
                }

                // The running total may never pass the declared length; example: declared 100 and
                // a first chunk claiming 120 is rejected before its ciphertext is read.
                if (actualPlainRead + thisLen > declaredPlainLength)
                {
                    throw new CryptographicException("Media vault length exceeds header declaration.");
                }

                var cipherSpan = cipherBuf.AsSpan(0, thisLen);
                if (thisLen > 0)
                {
                    int cipherRead = ReadExactOrEof(source, cipherSpan);
                    if (cipherRead != thisLen)
                    {
                        throw new CryptographicException("Truncated media vault chunk ciphertext.");
                    }
                }

                int tagRead = ReadExactOrEof(source, tag);
                if (tagRead != TagSizeBytes)
                {
                    throw new CryptographicException("Truncated media vault authentication tag.");
                }

                DeriveChunkNonce(baseNonce, chunkIndex, chunkNonce);
                BuildChunkAad(chunkIndex, flags, aad);
                var plainSpan = plainBuf.AsSpan(0, thisLen);
                // Decrypt throws AuthenticationTagMismatchException, a CryptographicException,
                // when the key, bytes, chunk index or flags differ from encryption, so nothing
                // from a failing chunk is written.
                gcm.Decrypt(chunkNonce, cipherSpan, tag, plainSpan, aad);
                actualPlainRead += thisLen;

                // Writes at most the remaining allowance; example: limit 4096 with a 65,536-byte
                // first chunk writes 4096 bytes, and the check below then returns.
                if (bytesCollected < maxBytesToCollect && thisLen > 0)
                {
                    var collect = (int)Math.Min(thisLen, maxBytesToCollect - bytesCollected);
                    destination.Write(plainBuf, 0, collect);
                    bytesCollected += collect;
                }

                // The early return applies only when a limit was passed; with the default
                // long.MaxValue decryption always continues to the final chunk.
                if (maxBytesToCollect < long.MaxValue && bytesCollected >= maxBytesToCollect)
                {
                    return;
                }

                if ((flags & ChunkFlagFinal) != 0)
                {
                    // The final chunk must bring the total exactly to the declared length; fewer
                    // bytes mean chunks were missing.
                    if (actualPlainRead != declaredPlainLength)
                    {
                        throw new CryptographicException("Media vault final chunk length mismatch.");
                    }
                    // Ensure no trailing data after final chunk; this is a defense against truncation/extension attacks.
                    int trailing = source.ReadByte();
                    if (trailing != -1)
                    {
                        throw new CryptographicException("Unexpected trailing bytes after media vault final chunk.");
                    }
                    break;
                }

                // The index counts chunks as uint, matching the counter EncryptStream used.
                chunkIndex++;
            }
        }

        /// <summary>
        /// Rejects any key that is not exactly KeySizeBytes long with ArgumentException before any
        /// stream is opened.
        /// </summary>
        private static void ValidateKey(ReadOnlySpan<byte> key)
        {
            if (key.Length != KeySizeBytes)
            {
                throw new ArgumentException($"AES-256-GCM key must be {KeySizeBytes} bytes.", nameof(key));
            }
        }

        /// <summary>
        /// Used only on encrypt paths, where the caller chooses the chunk size; decrypt paths take
        /// it from the header.
        /// </summary>
        private static void ValidateKeyAndChunkSize(ReadOnlySpan<byte> key, int chunkSize)
        {
            ValidateKey(key);
            if (chunkSize < MinChunkSizeBytes || chunkSize > MaxChunkSizeBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkSize));
            }
        }

        /// <summary>
        /// Copies the base and then XORs the chunk index big-endian into bytes 8 to 11; example:
        /// index 1 flips only the lowest bit of byte 11, so distinct indices give distinct nonces
        /// within one file.
        /// </summary>
        private static void DeriveChunkNonce(ReadOnlySpan<byte> baseNonce, uint chunkIndex, Span<byte> destination)
        {
            baseNonce.CopyTo(destination);
            // XOR chunk index into the last four bytes — gives every chunk a unique 12-byte nonce.
            destination[8] ^= (byte)(chunkIndex >> 24);
            destination[9] ^= (byte)(chunkIndex >> 16);
            destination[10] ^= (byte)(chunkIndex >> 8);
            destination[11] ^= (byte)chunkIndex;
        }

        /// <summary>
        /// The index is stored little-endian here but big-endian in the nonce; encrypt and decrypt
        /// share these helpers, so neither order can change without breaking existing files.
        /// </summary>
        private static void BuildChunkAad(uint chunkIndex, byte flags, Span<byte> aad)
        {
            // Layout: magic [0..7] + chunk index int32 [7..11] + chunk flags [11].
            MagicBytes.CopyTo(aad);
            WriteInt32LittleEndian(aad.Slice(7, 4), (int)chunkIndex);
            aad[11] = flags;
        }

        /// <summary>
        /// Keeps reading until the buffer is full or the stream ends and returns the count actually
        /// read, so callers detect truncation by comparing it with the buffer length.
        /// </summary>
        private static int ReadExactOrEof(Stream stream, Span<byte> buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int n = stream.Read(buffer.Slice(total));
                if (n <= 0)
                {
                    break;
                }
                total += n;
            }
            return total;
        }

        /// <summary>
        /// Assembles a little-endian int32; a top byte of 0x80 or more gives a negative value,
        /// which the range checks in DecryptStream reject.
        /// </summary>
        private static int ReadInt32LittleEndian(ReadOnlySpan<byte> src)
        {
            return src[0] | (src[1] << 8) | (src[2] << 16) | (src[3] << 24);
        }

        /// <summary>
        /// Each byte is widened to long before shifting so that bytes 4 to 7 are not lost to 32-bit
        /// shift wrap-around.
        /// </summary>
        private static long ReadInt64LittleEndian(ReadOnlySpan<byte> src)
        {
            return (long)src[0]
                | ((long)src[1] << 8)
                | ((long)src[2] << 16)
                | ((long)src[3] << 24)
                | ((long)src[4] << 32)
                | ((long)src[5] << 40)
                | ((long)src[6] << 48)
                | ((long)src[7] << 56);
        }

        /// <summary>
        /// Mirrors ReadInt32LittleEndian, lowest byte first.
        /// </summary>
        private static void WriteInt32LittleEndian(Span<byte> dst, int value)
        {
            dst[0] = (byte)value;
            dst[1] = (byte)(value >> 8);
            dst[2] = (byte)(value >> 16);
            dst[3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Mirrors ReadInt64LittleEndian; a round trip returns the same value, including negative
        /// ones.
        /// </summary>
        private static void WriteInt64LittleEndian(Span<byte> dst, long value)
        {
            dst[0] = (byte)value;
            dst[1] = (byte)(value >> 8);
            dst[2] = (byte)(value >> 16);
            dst[3] = (byte)(value >> 24);
            dst[4] = (byte)(value >> 32);
            dst[5] = (byte)(value >> 40);
            dst[6] = (byte)(value >> 48);
            dst[7] = (byte)(value >> 56);
        }
    }
}
