/*
 * Reads claims out of dot-separated tokens and checks stored session, refresh and signed license
 * tokens. Each payload is found by base64url-decoding a segment into JSON, then reading named
 * claims. Signed license checks go to SuiteSessionVault first. If that fails, the server's public
 * key ring is fetched over HTTPS, only keys that pass the vault's pin check are cached and used,
 * and verification is tried once more. The file also holds RSA key import from XML, key
 * fingerprints, size-bounded stream reading, and the shared static state: the HTTP client, the
 * settings cache, and disposable scopes that swap the test path overrides.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussAuthService
{
    /// <summary>
    /// Fills only session fields that are still empty, so values set earlier are never overwritten.
    /// The exception is PlanTier, which is also replaced when it is "free". For example, with
    /// Username empty and a payload of {"u":" alice ","uid":7}, Username becomes "alice" and UserId
    /// becomes 7. A null token or malformed JSON lands in the catch, which logs only the exception
    /// type.
    /// </summary>
    private void ParseClaimsFromToken(string token)
    {
        try
        {
            // A token with fewer than two segments has no payload to read, so the method returns
            // without logging.
            var parts = token.Split('.');
            if (parts.Length < 2)
                return;

            if (!TryExtractPayloadJson(parts, out var json))
                return;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Username is taken from the first usable claim in the order u, sub, username. A claim
            // that is blank or not a string falls through to the next one. TryExtractTokenSubject
            // checks username before sub.
            if (string.IsNullOrWhiteSpace(Username))
            {
                if (root.TryGetProperty("u", out var uEl) && uEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(uEl.GetString()))
                    Username = uEl.GetString()!.Trim();
                else if (root.TryGetProperty("sub", out var subEl) && subEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(subEl.GetString()))
                    Username = subEl.GetString()!.Trim();
                else if (root.TryGetProperty("username", out var usernameEl) && usernameEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(usernameEl.GetString()))
                    Username = usernameEl.GetString()!.Trim();
            }
            if (string.IsNullOrWhiteSpace(Role))
            {
                if (root.TryGetProperty("role", out var roleEl) && roleEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(roleEl.GetString()))
                    Role = roleEl.GetString()!.Trim();
                else if (root.TryGetProperty("r", out var rEl) && rEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(rEl.GetString()))
                    Role = rEl.GetString()!.Trim();
            }

            // Only a JSON number that fits in Int32 is accepted, so a uid of 7.5 or "7" leaves
            // UserId null.
            if (!UserId.HasValue && root.TryGetProperty("uid", out var uidEl)
                && uidEl.ValueKind == JsonValueKind.Number
                && uidEl.TryGetInt32(out var uid))
                UserId = uid;

            // "free" counts as upgradeable here, and the new tier is trimmed and lowercased. For
            // example, PlanTier "Free" with plan_tier " Pro " gives "pro". If neither plan_tier
            // nor tier is usable, the current value stays.
            if (string.IsNullOrWhiteSpace(PlanTier) || string.Equals(PlanTier, "free", StringComparison.OrdinalIgnoreCase))
            {
                if (root.TryGetProperty("plan_tier", out var planTierEl)
                    && planTierEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(planTierEl.GetString()))
                    PlanTier = planTierEl.GetString()!.Trim().ToLowerInvariant();
                else if (root.TryGetProperty("tier", out var tierEl2)
                    && tierEl2.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(tierEl2.GetString()))
                    PlanTier = tierEl2.GetString()!.Trim().ToLowerInvariant();
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("auth", $"Token plan-tier claim parse skipped: {ex.GetType().Name}");
        }
    }
    /// <summary>
    /// Segment 0 is accepted as the payload when it decodes to text starting with "{" and contains
    /// the quoted text "u" or "sub". This is a plain text search, not a parsed key lookup.
    /// Otherwise, and only when there are three or more segments, segment 1 replaces it. A
    /// two-segment token whose first segment is JSON without those keys is still returned.
    /// </summary>
    private static bool TryExtractPayloadJson(string[] parts, out string json)
    {
        json = string.Empty;
        if (parts.Length < 2) return false;

        const string wanted = "u";
        var tryFirst = PadBase64Url(parts[0]);
        json = TryDecodeBase64Json(tryFirst);
        if (!json.TrimStart().StartsWith("{", StringComparison.Ordinal)
            || (!json.Contains($"\"{wanted}\"") && !json.Contains("\"sub\"")))
        {
            // Hybrid / DPAPI-only tokens may carry the user object in segment 2.
            if (parts.Length >= 3)
            {
                var trySecond = PadBase64Url(parts[1]);
                json = TryDecodeBase64Json(trySecond);
            }
        }

        // On the fallback path json holds the decode of segment 1, even when that is empty. In
        // that case the result is false.
        return !string.IsNullOrWhiteSpace(json) && json.TrimStart().StartsWith("{", StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps the base64url alphabet to standard base64 and restores padding. For example, a
    /// 10-character segment has 10 % 4 = 2 and gets "==" to reach 12. A remainder of 1 is left as
    /// is; it cannot be valid base64, so decoding fails later and yields an empty string.
    /// </summary>
    private static string PadBase64Url(string segment)
    {
        var b64 = (segment ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
        }
        return b64;
    }

    /// <summary>
    /// Any base64 error gives an empty string, which callers read as "not JSON". Bytes that are not
    /// valid UTF-8 are turned into replacement characters rather than causing an error.
    /// </summary>
    private static string TryDecodeBase64Json(string paddedB64)
    {
        try
        {
            var raw = Convert.FromBase64String(paddedB64);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Tries the vault's own verification first, with no extra keys. Only if that fails does it go
    /// to the network. The returned user may be null even when Ok is true, if the claims carry no
    /// username.
    /// </summary>
    internal async Task<(bool Ok, string? User)> VerifyLoopbackLicenseTokenAsync(string token, string baseUrl, string expectedMachineId, CancellationToken ct)
    {
        var roundTrip = Scheduler.Services.SuiteSessionVault.VerifySignedDesktopLicense(token, baseUrl, expectedMachineId, null);
        if (roundTrip.IsAuthorized)
            return (true, roundTrip.Claims?.Username);

        // An empty key list covers every fetch failure: a non-HTTPS URL, an error status, an
        // oversized or malformed body.
        var remoteKeys = await FetchRemotePublicKeysXmlAsync(baseUrl, ct).ConfigureAwait(false);
        if (remoteKeys.Count == 0)
            return (false, null);

        var pinned = new List<string>();
        foreach (var xml in remoteKeys)
        {
            if (!Scheduler.Services.SuiteSessionVault.IsPinnedServerKeyXml(xml))
                continue;

            // Each pinned key is cached before the second verification runs, so it stays cached
            // even if that verification then fails.
            Scheduler.Services.SuiteSessionVault.SaveCachedPublicKeyXml(xml);
            pinned.Add(xml);
        }

        if (pinned.Count == 0)
            return (false, null);

        // Only keys that passed the pin check are passed in. Unpinned keys from the response are
        // dropped entirely.
        var remoteVerify = Scheduler.Services.SuiteSessionVault.VerifySignedDesktopLicense(
            token,
            baseUrl,
            expectedMachineId,
            pinned);
        return remoteVerify.IsAuthorized
            ? (true, remoteVerify.Claims?.Username)
            : (false, null);
    }

    /// <summary>
    /// Same local-only verification as the first step of the loopback check, but returns only the
    /// authorization flag.
    /// </summary>
    internal static bool VerifySignedLicenseTokenSync(string token, string baseUrl, string expectedMachineId)
        => Scheduler.Services.SuiteSessionVault.VerifySignedDesktopLicense(token, baseUrl, expectedMachineId, null).IsAuthorized;

    private static (bool Ok, string? User) VerifySignedLicenseTokenInternal(string token, string baseUrl, string expectedMachineId)
    {
        var result = Scheduler.Services.SuiteSessionVault.VerifySignedDesktopLicense(token, baseUrl, expectedMachineId, null);
        return result.IsAuthorized ? (true, result.Claims?.Username) : (false, null);
    }

    /// <summary>
    /// Verifies against DefaultServerUrl rather than a caller-supplied URL, using only the given
    /// key XML strings.
    /// </summary>
    private static (bool Ok, string? User) VerifySignedLicenseTokenWithKeys(
        string token, string expectedMachineId, IEnumerable<string> keyXmls)
    {
        var result = Scheduler.Services.SuiteSessionVault.VerifySignedDesktopLicense(
            token, DefaultServerUrl, expectedMachineId, keyXmls);
        return result.IsAuthorized ? (true, result.Claims?.Username) : (false, null);
    }

    /// <summary>
    /// Checks exp and lease_exp. A claim that is present but not a number, or is negative, fails
    /// the whole check. Zero means that claim sets no limit. A positive value fails once the
    /// current Unix second is past it, and a value equal to now still passes. At least one
    /// positive, unexpired claim is needed. For example, exp 0 alone returns false, while exp = now
    /// + 60 returns true.
    /// </summary>
    internal static bool ValidateLicenseExpiryClaims(JsonElement root)
    {
        var nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var hasExpiry = false;

        if (root.TryGetProperty("exp", out var expEl))
        {
            if (expEl.ValueKind != JsonValueKind.Number || !expEl.TryGetDouble(out var expClaim))
                return false;
            if (expClaim < 0)
                return false;
            if (expClaim > 0)
            {
                if (nowSec > expClaim)
                    return false;
                hasExpiry = true;
            }
        }

        if (root.TryGetProperty("lease_exp", out var leaseEl))
        {
            if (leaseEl.ValueKind != JsonValueKind.Number || !leaseEl.TryGetDouble(out var leaseClaim))
                return false;
            if (leaseClaim < 0)
                return false;
            if (leaseClaim > 0)
            {
                if (nowSec > leaseClaim)
                    return false;
                hasExpiry = true;
            }
        }

        return hasExpiry;
    }

    /// <summary>
    /// Two blank subjects never match. Otherwise subjects are compared after trimming, ignoring
    /// case, so "Alice" and " alice" match.
    /// </summary>
    internal static bool TokensShareSubject(string tokenA, string tokenB)
    {
        var a = TryExtractTokenSubject(tokenA);
        var b = TryExtractTokenSubject(tokenB);
        return !string.IsNullOrWhiteSpace(a)
            && !string.IsNullOrWhiteSpace(b)
            && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Claim order here is u, username, sub. Every failure path returns an empty string, never
    /// null, and only parse exceptions are logged.
    /// </summary>
    internal static string TryExtractTokenSubject(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return string.Empty;
        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length < 2) return string.Empty;
            if (!TryExtractPayloadJson(parts, out var json)) return string.Empty;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("u", out var uEl) && uEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(uEl.GetString()))
                return uEl.GetString()!.Trim();
            if (root.TryGetProperty("username", out var usernameEl) && usernameEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(usernameEl.GetString()))
                return usernameEl.GetString()!.Trim();
            if (root.TryGetProperty("sub", out var subEl) && subEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(subEl.GetString()))
                return subEl.GetString()!.Trim();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("auth", $"Token subject claim parse skipped: {ex.GetType().Name}");
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// exp must be a positive number. Fractional seconds are floored, so 12.9 becomes 12. A value
    /// outside the range DateTimeOffset supports throws inside the try and gives false.
    /// </summary>
    internal static bool TryGetTokenExpiryUtc(string token, out DateTimeOffset expUtc)
    {
        expUtc = default;
        if (string.IsNullOrWhiteSpace(token))
            return false;

        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length < 2)
                return false;
            if (!TryExtractPayloadJson(parts, out var json))
                return false;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("exp", out var expEl)
                || expEl.ValueKind != JsonValueKind.Number
                || !expEl.TryGetDouble(out var expSec)
                || expSec <= 0)
                return false;

            expUtc = DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(expSec));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A token passes only if typ is exactly "refresh" (case-sensitive), the expiry is strictly in
    /// the future, and a subject is present. The helper calls split and decode the token again on
    /// their own.
    /// </summary>
    private static bool ValidateStoredRefreshToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length < 2)
                return false;

            if (!TryExtractPayloadJson(parts, out var json))
                return false;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("typ", out var typEl)
                || typEl.ValueKind != JsonValueKind.String
                || !string.Equals(typEl.GetString(), "refresh", StringComparison.Ordinal))
                return false;

            if (!TryGetTokenExpiryUtc(token, out var expUtc) || expUtc <= DateTimeOffset.UtcNow)
                return false;

            return !string.IsNullOrWhiteSpace(TryExtractTokenSubject(token));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles two token shapes. A two-segment payload with a mid claim is treated as a signed
    /// license and checked by the vault. Anything else must carry a positive, unexpired exp and a
    /// username. The machine ID callback is invoked only on the license branch.
    /// </summary>
    private static bool ValidateStoredSessionOrLicenseToken(
        string token,
        string baseUrl,
        Func<string> getExpectedMachineId)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length < 2)
                return false;

            if (!TryExtractPayloadJson(parts, out var json))
                return false;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (parts.Length == 2 && root.TryGetProperty("mid", out _))
                return VerifySignedLicenseTokenSync(token, baseUrl, getExpectedMachineId());

            if (!root.TryGetProperty("exp", out var expEl)
                || expEl.ValueKind != JsonValueKind.Number
                || !expEl.TryGetDouble(out var expSec)
                || expSec <= 0)
                return false;

            // The current second equal to exp still counts as valid; one second later does not.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expSec)
                return false;

            string username = string.Empty;
            // The choice between claims depends only on the JSON kind. So a u that is an empty
            // string stops the search, and the token fails even if sub is present.
            if (root.TryGetProperty("u", out var uEl)
                && uEl.ValueKind == JsonValueKind.String)
                username = uEl.GetString() ?? "";
            else if (root.TryGetProperty("sub", out var subEl)
                     && subEl.ValueKind == JsonValueKind.String)
                username = subEl.GetString() ?? "";
            else if (root.TryGetProperty("username", out var usernameEl)
                     && usernameEl.ValueKind == JsonValueKind.String)
                username = usernameEl.GetString() ?? "";

            return !string.IsNullOrWhiteSpace(username);
        }
        catch
        {
            return false;
        }
    }

    // Returns true if at least one known key in the rotation ring successfully verifies
    // the RSA-PKCS1-SHA256 signature over the SHA-256 of raw payloadBytes.
    private static bool VerifyWithKeyList(
        byte[] payloadBytes, byte[] sigBytes, IEnumerable<string> keyXmls)
    {
        // Tries keys in order and stops at the first that verifies. An empty list gives false. A
        // key that fails to import, or is under 2048 bits, is skipped. An exception from one key
        // is logged and the next key is tried. Each imported RSA instance is disposed at the end
        // of its iteration.
        foreach (var keyXml in keyXmls)
        {
            using var rsa = TryImportRsaPublicKeyFromXml(keyXml);
            if (rsa is null || rsa.KeySize < 2048) continue;
            try
            {
                // Use HashAlgorithmName.SHA256 so .NET hashes the payload before verifying.
                if (rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("auth", $"RSA signature verify threw: {ex.GetType().Name}");
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null for blank input, input over 8192 characters, any parse or base64 error, or a
    /// key under 2048 bits. DTDs are refused and no external resolver is used. The caller owns and
    /// must dispose the RSA object returned.
    /// </summary>
    internal static RSA? TryImportRsaPublicKeyFromXml(string keyXml)
    {
        if (string.IsNullOrWhiteSpace(keyXml) || keyXml.Length > 8192)
            return null;
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 8192
            };

            using var sr = new StringReader(keyXml.Trim());
            using var reader = XmlReader.Create(sr, settings);

            string? modulus = null;
            string? exponent = null;

            // ReadElementContentAsString already moves the reader to the node after the element.
            // Calling Read again would skip that node, possibly a following Exponent, so the next
            // check tests EOF instead of reading. Modulus and Exponent are matched at any depth,
            // and a later occurrence overwrites an earlier one.
            bool advance = true;
            while (advance ? reader.Read() : !reader.EOF)
            {
                advance = true;
                if (reader.NodeType != XmlNodeType.Element)
                    continue;
                if (reader.Name == "Modulus")
                {
                    modulus = reader.ReadElementContentAsString();
                    advance = false;
                }
                else if (reader.Name == "Exponent")
                {
                    exponent = reader.ReadElementContentAsString();
                    advance = false;
                }
            }

            if (string.IsNullOrWhiteSpace(modulus) || string.IsNullOrWhiteSpace(exponent))
                return null;

            var mod = Convert.FromBase64String(modulus.Trim());
            var exp = Convert.FromBase64String(exponent.Trim());
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = mod, Exponent = exp });
            if (rsa.KeySize < 2048)
            {
                rsa.Dispose();
                return null;
            }
            return rsa;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Holds at most two lowercase hex fingerprints, for the current and previous built-in keys.
    /// Keys that fail import are left out, so the set can be empty.
    /// </summary>
    private static HashSet<string> BuildPinnedKeyFingerprints()
    {
        var fingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (TryComputeRsaKeyFingerprint(ServerPublicKeyXml, out var primaryFp))
            fingerprints.Add(primaryFp);
        if (TryComputeRsaKeyFingerprint(PreviousServerPublicKeyXml, out var previousFp))
            fingerprints.Add(previousFp);
        return fingerprints;
    }

    /// <summary>
    /// Hashes the modulus bytes, one '|' byte, then the exponent bytes with SHA-256. The result is
    /// a 64-character lowercase hex string. Only public parameters are exported.
    /// </summary>
    private static bool TryComputeRsaKeyFingerprint(string keyXml, out string fingerprintHex)
    {
        fingerprintHex = string.Empty;
        using var rsa = TryImportRsaPublicKeyFromXml(keyXml);
        if (rsa is null)
            return false;
        var rp = rsa.ExportParameters(false);
        if (rp.Modulus is null || rp.Exponent is null)
            return false;
        using var ms = new MemoryStream(rp.Modulus.Length + rp.Exponent.Length + 1);
        ms.Write(rp.Modulus, 0, rp.Modulus.Length);
        ms.WriteByte((byte)'|');
        ms.Write(rp.Exponent, 0, rp.Exponent.Length);
        fingerprintHex = Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant();
        return true;
    }

    private static async Task<List<string>> FetchRemotePublicKeysXmlAsync(string baseUrl, CancellationToken ct)
    {
        var keys = new List<string>();
        try
        {
            var safeBaseUrl = SanitizeTrustedServerUrl(baseUrl);
            if (!Uri.TryCreate(safeBaseUrl, UriKind.Absolute, out var baseUri))
                return keys;
            // This local is always false, so any scheme other than https returns an empty list.
            var allowHttpScheme = false;
            if (!baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !allowHttpScheme)
                return keys;

            using var resp = await _http.GetAsync(safeBaseUrl + "/api/desktop/v1/license/public-key", ct);
            if (!resp.IsSuccessStatusCode)
                return keys;

            // The body is capped at 64 KiB. Going over that throws, which the catch below logs.
            using var doc = JsonDocument.Parse(await ReadBoundedResponseStringAsync(resp.Content, 64 * 1024, ct));
            if (doc.RootElement.TryGetProperty("xml", out var xmlEl)
                && xmlEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(xmlEl.GetString()))
            {
                keys.Add(xmlEl.GetString()!);
            }

            // Keys from previous_keys follow the primary xml key in array order. An item that is
            // not an object makes TryGetProperty throw, and the catch then returns the keys
            // collected up to that point.
            if (doc.RootElement.TryGetProperty("previous_keys", out var previousKeysEl)
                && previousKeysEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in previousKeysEl.EnumerateArray())
                {
                    if (item.TryGetProperty("xml", out var itemXmlEl)
                        && itemXmlEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(itemXmlEl.GetString()))
                    {
                        keys.Add(itemXmlEl.GetString()!);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("auth", $"Public key ring parse failed: {ex.GetType().Name}");
        }

        return keys;
    }

    /// <summary>
    /// ContentLength64 is -1 when the length is unknown, which the &gt; 0 pattern skips. UTF-8 is
    /// used when the request names no encoding.
    /// </summary>
    internal static Task<(bool TooLarge, string Text)> ReadBoundedRequestBodyAsync(
        System.Net.HttpListenerRequest request,
        int maxBytes,
        CancellationToken ct)
        => ReadBoundedStreamStringAsync(request.InputStream, request.ContentEncoding ?? Encoding.UTF8, maxBytes, ct, request.ContentLength64);

    /// <summary>
    /// Returns TooLarge with empty text if the declared length, or the running byte count, passes
    /// maxBytes. The count is checked before each chunk is stored. For example, with maxBytes 10000
    /// and full 4096-byte reads, the totals are 4096, 8192, then 12288, which trips the limit. The
    /// stream is not disposed here.
    /// </summary>
    internal static async Task<(bool TooLarge, string Text)> ReadBoundedStreamStringAsync(
        Stream stream,
        Encoding encoding,
        int maxBytes,
        CancellationToken ct,
        long? declaredLength = null)
    {
        if (declaredLength is > 0 && declaredLength.Value > maxBytes)
            return (true, string.Empty);

        using var ms = new MemoryStream();
        var buffer = new byte[4096];
        var total = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
            if (read <= 0)
                break;
            total += read;
            if (total > maxBytes)
                return (true, string.Empty);
            ms.Write(buffer, 0, read);
        }

        // GetBuffer avoids a copy. The explicit length keeps the unused capacity at the end of the
        // buffer out of the decoded text.
        return (false, encoding.GetString(ms.GetBuffer(), 0, (int)ms.Length));
    }

    /// <summary>
    /// Same bounded loop as the stream reader, but going over the limit throws
    /// InvalidOperationException. The text is always decoded as UTF-8, whatever the response
    /// headers say.
    /// </summary>
    private static async Task<string> ReadBoundedResponseStringAsync(
        HttpContent content,
        int maxBytes,
        CancellationToken ct)
    {
        if (content.Headers.ContentLength is > 0 and var declared && declared > maxBytes)
            throw new InvalidOperationException("Server response exceeded maximum allowed size.");
        using var stream = await content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        var total = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
            if (read <= 0)
                break;
            total += read;
            if (total > maxBytes)
                throw new InvalidOperationException("Server response exceeded maximum allowed size.");
            ms.Write(buffer, 0, read);
        }
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>
    /// Built once when the type initializes, from the built-in current and previous key XML.
    /// </summary>
    private static readonly HashSet<string> PinnedServerKeyFingerprints = BuildPinnedKeyFingerprints();
    private static readonly HttpClient _http = CreateSecureHttpClient();
    private static readonly object _settingsIoLock = new();
    /// <summary>
    /// Settings JSON binds properties regardless of the case of their names.
    /// </summary>
    private static readonly JsonSerializerOptions _settingsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");
    /// <summary>
    /// Keeps a parsed settings store together with the file's existence, last write time and
    /// length. The init-only properties are fixed at creation; only ValidatedAtTickMs can change
    /// afterwards.
    /// </summary>
    private sealed class CachedSettingsEntry
    {
        public required DiscussSettingsStore Store { get; init; }
        public required bool FileExists { get; init; }
        public required DateTime LastWriteUtc { get; init; }
        public required long FileLength { get; init; }
        public long ValidatedAtTickMs;
    }

    /// <summary>
    /// Keys compare ignoring case, so two paths that differ only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedSettingsEntry> _settingsCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _appearanceWriteLock = new();
    /// <summary>
    /// Keys compare ignoring case, as in the settings cache.
    /// </summary>
    private static readonly Dictionary<string, Action<DiscussSettingsStore>> _pendingAppearanceWrites =
        new(StringComparer.OrdinalIgnoreCase);
    private static string _activeTranslateAccountKey = string.Empty;
    /// <summary>
    /// Points the static settings path override at another location. The cache is cleared on entry
    /// and on exit, so entries loaded under one path do not carry over to the other. Nested scopes
    /// must be disposed in reverse order, or the restored value will be stale. A second Dispose
    /// does nothing.
    /// </summary>
    private sealed class SettingsPathOverrideScope : IDisposable
    {
        private readonly string? _previous;
        private bool _disposed;

        public SettingsPathOverrideScope(string overridePath)
        {
            _previous = _testSettingsPathOverride;
            _testSettingsPathOverride = overridePath;
            _settingsCache.Clear();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _testSettingsPathOverride = _previous;
            _settingsCache.Clear();
        }
    }

    /// <summary>
    /// Swaps the static auth directory override and opens the vault's own directory override for
    /// the same directory. Dispose restores the previous value and disposes the vault scope, only
    /// once.
    /// </summary>
    private sealed class AuthDirOverrideScope : IDisposable
    {
        private readonly string? _previous;
        private readonly IDisposable _vaultScope;
        private bool _disposed;

        public AuthDirOverrideScope(string overrideDir)
        {
            _previous = _testAuthDirOverride;
            _testAuthDirOverride = overrideDir;
            _vaultScope = Scheduler.Services.SuiteSessionVault.BeginDirOverrideForTests(overrideDir);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _testAuthDirOverride = _previous;
            _vaultScope.Dispose();
        }
    }

    /// <summary>
    /// Owns an HttpListener. Disposal stops it if it is listening and then closes it. Each step
    /// swallows and traces its own exception, so Close still runs if Stop throws.
    /// </summary>
    private sealed class BoundLoopbackListener : IDisposable
    {
        public HttpListener Listener { get; }

        public BoundLoopbackListener(HttpListener listener)
        {
            Listener = listener;
        }

        public void Dispose()
        {
            try
            {
                if (Listener.IsListening)
                    Listener.Stop();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("auth", "fixed_time_equals_ascii_dispose", ex);
            }

            try
            {
                Listener.Close();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("auth", "fixed_time_equals_ascii_dispose_2", ex);
            }
        }
    }
}
