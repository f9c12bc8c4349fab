/*
 * Tests for the chunked vault encryption, the link and markup helpers used for Telegram messages,
 * and the translation tier and text hash. The vault tests build keys from a seed, so two different
 * seeds act as a right key and a wrong key. They check round trips, rejection of changed or
 * cut-off data, randomised output and argument limits. The formatter tests pair each safe or
 * unsafe URL with its expected verdict and its normalized form.
 */
using System.Security.Cryptography;
using EVTAREL.Discuss.Services;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Services;

public class MediaVaultCryptoTests
{
    /// <summary>
    /// The key has KeySizeBytes bytes counting up from the seed; for example, seed 1 gives 1, 2, 3
    /// and so on.
    /// </summary>
    private static byte[] Key(byte seed) => Enumerable.Range(0, MediaVaultCrypto.KeySizeBytes).Select(i => (byte)(i + seed)).ToArray();

    [Fact]
    public void Round_trip_over_several_chunks_with_magic_header()
    {
        // Three full minimum-size chunks plus 17 bytes make the last chunk partial.
        var plain = RandomNumberGenerator.GetBytes(3 * MediaVaultCrypto.MinChunkSizeBytes + 17);
        var vault = MediaVaultCrypto.EncryptBytes(plain, Key(1), MediaVaultCrypto.MinChunkSizeBytes);
        Assert.True(MediaVaultCrypto.HasMagicHeader(vault));
        // A three-byte slice of plaintext is not taken for the vault header.
        Assert.False(MediaVaultCrypto.HasMagicHeader(plain.AsSpan(0, 3)));
        Assert.Equal(plain, MediaVaultCrypto.DecryptBytes(vault, Key(1)));
    }

    [Fact]
    public void Empty_plaintext_round_trips()
    {
        // Empty input still yields a vault that decrypts back to nothing.
        var vault = MediaVaultCrypto.EncryptBytes(ReadOnlySpan<byte>.Empty, Key(2));
        Assert.Empty(MediaVaultCrypto.DecryptBytes(vault, Key(2)));
    }

    [Fact]
    public void Tampered_byte_wrong_key_and_truncation_are_refused()
    {
        var plain = RandomNumberGenerator.GetBytes(10_000);
        var vault = MediaVaultCrypto.EncryptBytes(plain, Key(3), MediaVaultCrypto.MinChunkSizeBytes);

        var tampered = (byte[])vault.Clone();
        // This flips the lowest bit of the byte 20 positions from the end.
        tampered[^20] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => MediaVaultCrypto.DecryptBytes(tampered, Key(3)));
        // Key(4) differs from the Key(3) that encrypted the data, so it acts as a wrong key.
        Assert.ThrowsAny<CryptographicException>(() => MediaVaultCrypto.DecryptBytes(vault, Key(4)));
        // Cutting off one tag length plus 100 bytes must fail; any exception type is accepted
        // here.
        Assert.ThrowsAny<Exception>(() => MediaVaultCrypto.DecryptBytes(vault.AsSpan(0, vault.Length - MediaVaultCrypto.TagSizeBytes - 100), Key(3)));
    }

    [Fact]
    public void Same_plaintext_encrypts_differently_each_time()
    {
        var plain = new byte[100];
        // Two encryptions of the same 100 zero bytes under one key differ, so the output does not
        // depend on the key and plaintext alone.
        Assert.NotEqual(MediaVaultCrypto.EncryptBytes(plain, Key(5)), MediaVaultCrypto.EncryptBytes(plain, Key(5)));
    }

    [Fact]
    public void Bad_key_length_and_chunk_size_are_rejected()
    {
        // A 16-byte key is refused.
        Assert.ThrowsAny<ArgumentException>(() => MediaVaultCrypto.EncryptBytes(new byte[1], new byte[16]));
        // A chunk size one below the minimum is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => MediaVaultCrypto.EncryptBytes(new byte[1], Key(6), MediaVaultCrypto.MinChunkSizeBytes - 1));
    }

    [Fact]
    public void Plaintext_cap_is_enforced_on_decrypt()
    {
        var vault = MediaVaultCrypto.EncryptBytes(new byte[5000], Key(7));
        // A 5000-byte plaintext against a cap of 4999 is one byte over the limit.
        Assert.ThrowsAny<Exception>(() => MediaVaultCrypto.DecryptBytes(vault, Key(7), maxPlainBytes: 4999));
    }
}

public class TelegramFormatterTests
{
    [Theory]
    [InlineData("https://example.com", "https://example.com")]
    [InlineData("https://example.com/a?b=1", "https://example.com/a?b=1")]
    [InlineData("mailto:a@example.com", "mailto:a@example.com")]
    public void Safe_urls_are_accepted_and_normalized(string raw, string expected)
    {
        Assert.True(TelegramMessageFormatter.TryValidateSafeExternalUrl(raw, out var n));
        Assert.Equal(expected, n);
    }

    /// <summary>
    /// The refused forms are: script and file schemes, ftp, userinfo before the host, a U+202E
    /// right-to-left override inside the host, a mailto with two addresses, and a bare host with no
    /// scheme.
    /// </summary>
    [Theory]
    [InlineData("javascript:alert(1)")]
    [InlineData("file:///c:/x")]
    [InlineData("https://user@evil.example")]
    [InlineData("ftp://example.com")]
    [InlineData("https://exa\u202Emple.com")]
    [InlineData("mailto:a@example.com,b@example.com")]
    [InlineData("example.com")]
    public void Unsafe_or_relative_urls_are_refused(string raw)
    {
        Assert.False(TelegramMessageFormatter.TryValidateSafeExternalUrl(raw, out _));
    }

    [Fact]
    public void Implicit_https_only_when_asked()
    {
        Assert.True(TelegramMessageFormatter.TryValidateSafeExternalUrl("example.com", out var n, allowImplicitHttps: true));
        Assert.Equal("https://example.com", n);
    }

    [Fact]
    public void Plain_text_drops_markup()
    {
        Assert.Equal("bold and code", TelegramMessageFormatter.ToPlainText("**bold** and `code`"));
    }

    [Fact]
    public void Bold_toggle_wraps_then_unwraps_the_selection()
    {
        // Start 4 and length 2 select "hi". The returned selection is fed into the second call, so
        // it must still cover the text the markers were added to.
        var on = TelegramMessageFormatter.ApplyMarkdownWrapToSelection("say hi now", 4, 2, TelegramTextEntityType.Bold);
        Assert.Equal("say **hi** now", on.Content);
        var off = TelegramMessageFormatter.ApplyMarkdownWrapToSelection(on.Content, on.SelectionStart, on.SelectionLength, TelegramTextEntityType.Bold);
        Assert.Equal("say hi now", off.Content);
    }

    [Fact]
    public void First_http_url_is_extracted()
    {
        // The earlier https link wins, and the space after it ends the URL.
        Assert.True(TelegramMessageFormatter.TryExtractFirstHttpUrl("see https://a.example/x and http://b.example", out var url));
        Assert.Equal("https://a.example/x", url);
    }
}

public class ChatTranslationServiceTests
{
    [Fact]
    public void Paid_tier_and_text_hash_rules()
    {
        Assert.False(ChatTranslationService.IsPaidChatTranslationTier("free"));
        Assert.False(ChatTranslationService.IsPaidChatTranslationTier(null));
        // The hash is stable for equal text and changes when a single character differs.
        Assert.Equal(ChatTranslationService.ComputeSourceTextHash("abc"), ChatTranslationService.ComputeSourceTextHash("abc"));
        Assert.NotEqual(ChatTranslationService.ComputeSourceTextHash("abc"), ChatTranslationService.ComputeSourceTextHash("abd"));
    }
}
