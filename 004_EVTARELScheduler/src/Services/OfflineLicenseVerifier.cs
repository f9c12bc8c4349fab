/*
 * Decides whether offline licences and update manifests can be trusted. VerifyToken passes a
 * licence token, the stored server URL and this computer's identifier to SuiteSessionVault, then
 * maps the outcome and claims into a VerificationResult. The manifest methods build a pipe-joined
 * canonical string. They accept it if an RSA SHA-256 signature verifies under any candidate key,
 * tried as compiled primary, per-user cached, then compiled backup. The cache is encrypted with
 * DPAPI using entropy tied to the machine identifier. A key is only written or read back if its
 * fingerprint matches one of the compiled keys, whose fingerprints are computed once when the
 * class is first used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Outcome of VerifyToken: the mapped status, the claims as a LicensePayload when present, and
    /// the message passed through from the vault.
    /// </summary>
    public class VerificationResult
    {
        public TokenVerificationStatus Status { get; set; }
        /// <summary>
        /// The grace period counts as authorised; every other status, Corrupted included, does not.
        /// </summary>
        public bool IsAuthorized => Status == TokenVerificationStatus.Valid || Status == TokenVerificationStatus.GracePeriod;
        public LicensePayload Payload { get; set; }
        public string Message { get; set; }
    }

    public static class OfflineLicenseVerifier
    {
        /// <summary>
        /// Computed once at type initialisation from the compiled primary and backup keys. A key
        /// that fails parsing or is under 2048 bits is simply absent from the set. If both are
        /// absent, no cached key is ever saved or loaded.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> PinnedServerKeyFingerprints =
            BuildPinnedServerKeyFingerprints();

        private static string CachedKeyFilePath => Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChatGlue"),
            "cached_server_key.dat");

        private static string LegacyPlaintextKeyFilePath => Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChatGlue"),
            "cached_server_key.xml");

        private static byte[] GetCachedKeyEntropy()
        {
            // The fallback text applies only if GetMachineId returns null. Because the entropy
            // includes the machine identifier, a different identifier makes Unprotect fail on an
            // existing cache file.
            string machineId = MachineFingerprintService.GetMachineId() ?? "evtarel-cache-key";
            return Encoding.UTF8.GetBytes("ChatGlue-key-cache-v2|" + machineId);
        }

        private static System.Collections.Generic.HashSet<string> BuildPinnedServerKeyFingerprints()
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (TryComputePublicKeyFingerprint(CloudConstants.PublicKeyXml, out string primary))
                set.Add(primary);

            if (TryComputePublicKeyFingerprint(CloudConstants.BackupPublicKeyXml, out string backup))
                set.Add(backup);

            return set;
        }

        private static bool TryParseRsaPublicKeyXml(string publicKeyXml, out RSAParameters parameters)
        {
            parameters = default;
            // Rejects blank input and anything over 8192 characters before parsing. The reader
            // settings below repeat that cap and refuse DTDs and external resolution.
            if (string.IsNullOrWhiteSpace(publicKeyXml) || publicKeyXml.Length > 8192) return false;

            try
            {
                var readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8192
                };

                using (var sr = new StringReader(publicKeyXml.Trim()))
                using (var xr = XmlReader.Create(sr, readerSettings))
                {
                    string modulus = null;
                    string exponent = null;
                    bool readNext = true;

                    // ReadElementContentAsString already leaves the reader on the node after the
                    // end tag, so the next pass must not call Read. Example: with Modulus followed
                    // directly by Exponent, reading Modulus leaves the reader on the Exponent
                    // start tag, and a Read would step into its text so Exponent would never be
                    // seen. Names are matched at any depth, and a later element overwrites an
                    // earlier one.
                    while (readNext ? xr.Read() : !xr.EOF)
                    {
                        readNext = true;
                        if (xr.NodeType != XmlNodeType.Element)
                            continue;

                        if (xr.Name == "Modulus")
                        {
                            modulus = xr.ReadElementContentAsString();
                            readNext = false;
                            continue;
                        }

                        if (xr.Name == "Exponent")
                        {
                            exponent = xr.ReadElementContentAsString();
                            readNext = false;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(modulus) || string.IsNullOrWhiteSpace(exponent))
                        return false;

                    byte[] modulusBytes = Convert.FromBase64String(modulus.Trim());
                    byte[] exponentBytes = Convert.FromBase64String(exponent.Trim());

                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(new RSAParameters { Modulus = modulusBytes, Exponent = exponentBytes });
                        // Keys under 2048 bits are refused here, so they can neither be pinned nor
                        // cached.
                        if (rsa.KeySize < 2048) return false;
                        // The public parameters are read back from the provider, and these, not
                        // the XML text, are what the fingerprint hashes.
                        parameters = rsa.ExportParameters(false);
                        return parameters.Modulus != null && parameters.Exponent != null;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool TryComputePublicKeyFingerprint(string publicKeyXml, out string fingerprint)
        {
            fingerprint = string.Empty;
            RSAParameters parameters;
            if (!TryParseRsaPublicKeyXml(publicKeyXml, out parameters))
                return false;

            // Hashes the modulus bytes, a single pipe byte, then the exponent bytes, in a buffer
            // sized for exactly that. Since only decoded values are hashed, the same key written
            // with different surrounding whitespace or element order gets the same fingerprint.
            using (var keyMaterial = new MemoryStream(parameters.Modulus.Length + parameters.Exponent.Length + 1))
            using (var sha256 = SHA256.Create())
            {
                keyMaterial.Write(parameters.Modulus, 0, parameters.Modulus.Length);
                keyMaterial.WriteByte((byte)'|');
                keyMaterial.Write(parameters.Exponent, 0, parameters.Exponent.Length);

                byte[] hash = sha256.ComputeHash(keyMaterial.ToArray());
                // BitConverter gives uppercase pairs separated by dashes; dropping the dashes and
                // lowering the case yields 64 lowercase hex characters.
                fingerprint = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                return true;
            }
        }

        public static void SaveCachedPublicKeyXml(string publicKeyXml)
        {
            if (string.IsNullOrWhiteSpace(publicKeyXml))
                return;

            try
            {
                string normalized = publicKeyXml.Trim();
                string fingerprint;
                // Only a key matching a pinned fingerprint is stored, so the cache can hold
                // nothing but the primary or backup key, possibly formatted differently.
                if (!TryComputePublicKeyFingerprint(normalized, out fingerprint) ||
                    !PinnedServerKeyFingerprints.Contains(fingerprint))
                    return;

                string dir = Path.GetDirectoryName(CachedKeyFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                byte[] data = Encoding.UTF8.GetBytes(normalized);
                // CurrentUser scope ties the file to this Windows user, and the entropy ties it to
                // the current machine identifier; both must match again when loading.
                byte[] protectedBytes = ProtectedData.Protect(
                    data,
                    GetCachedKeyEntropy(),
                    DataProtectionScope.CurrentUser);

                // Atomic replace.
                SuiteAuthCoordinator.WriteFileAtomic(CachedKeyFilePath, protectedBytes);

                // The plain-text file is removed only after the protected file has been written.
                if (File.Exists(LegacyPlaintextKeyFilePath))
                {
                    try { File.Delete(LegacyPlaintextKeyFilePath); } catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        public static string LoadCachedPublicKeyXml()
        {
            try
            {
                // Clean up legacy plaintext cache residue if any.
                if (File.Exists(LegacyPlaintextKeyFilePath))
                {
                    try { File.Delete(LegacyPlaintextKeyFilePath); } catch { }
                }

                if (File.Exists(CachedKeyFilePath))
                {
                    byte[] protectedBytes = File.ReadAllBytes(CachedKeyFilePath);
                    // Decryption throws for another user or a changed machine identifier. The
                    // catch then returns null and leaves the file in place.
                    byte[] clearBytes = ProtectedData.Unprotect(
                        protectedBytes,
                        GetCachedKeyEntropy(),
                        DataProtectionScope.CurrentUser);

                    string cachedKey = Encoding.UTF8.GetString(clearBytes).Trim();
                    string fingerprint;
                    // The decrypted key is checked against the pins again on every load; one that
                    // does not match is deleted and null is returned.
                    if (TryComputePublicKeyFingerprint(cachedKey, out fingerprint) &&
                        PinnedServerKeyFingerprints.Contains(fingerprint))
                    {
                        return cachedKey;
                    }

                    try { File.Delete(CachedKeyFilePath); } catch { }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Order sets priority: compiled primary, then cached, then compiled backup. Duplicates are
        /// dropped by exact ordinal text, so each distinct text appears once.
        /// </summary>
        private static System.Collections.Generic.List<string> GetAllPossibleKeys()
        {
            var keys = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            if (!string.IsNullOrEmpty(CloudConstants.PublicKeyXml) && seen.Add(CloudConstants.PublicKeyXml))
                keys.Add(CloudConstants.PublicKeyXml);

            string cachedKey = LoadCachedPublicKeyXml();
            if (!string.IsNullOrEmpty(cachedKey) && seen.Add(cachedKey))
                keys.Add(cachedKey);

            if (!string.IsNullOrEmpty(CloudConstants.BackupPublicKeyXml) && seen.Add(CloudConstants.BackupPublicKeyXml))
                keys.Add(CloudConstants.BackupPublicKeyXml);

            return keys;
        }

        public static VerificationResult VerifyToken(string token)
        {
            // The server URL is null when SuiteSessionVault.Read returns null; the machine
            // identifier is the process-wide cached value.
            SuiteLicenseVerifyResult verifyResult = SuiteSessionVault.VerifySignedDesktopLicense(
                token,
                SuiteSessionVault.Read()?.ServerUrl,
                MachineFingerprintService.GetMachineId(),
                null);

            LicensePayload payload = null;
            // Payload is filled whenever claims exist, regardless of status, and stays null when
            // they do not, so authorisation must be read from Status.
            if (verifyResult.Claims != null)
            {
                payload = new LicensePayload
                {
                    lic_id = verifyResult.Claims.LicId,
                    u = verifyResult.Claims.Username,
                    role = verifyResult.Claims.Role,
                    mid = verifyResult.Claims.MachineId,
                    type = verifyResult.Claims.LicenseType,
                    company_name = verifyResult.Claims.CompanyName,
                    iat = verifyResult.Claims.IssuedAtUnix,
                    exp = verifyResult.Claims.ExpiresAtUnix,
                    lease_exp = verifyResult.Claims.LeaseExpiresAtUnix,
                    grace_days = verifyResult.Claims.GraceDays
                };
            }

            TokenVerificationStatus status;
            switch (verifyResult.Status)
            {
                case SuiteLicenseVerifyStatus.Valid:
                    status = TokenVerificationStatus.Valid;
                    break;
                case SuiteLicenseVerifyStatus.GracePeriod:
                    status = TokenVerificationStatus.GracePeriod;
                    break;
                case SuiteLicenseVerifyStatus.ExpiredLease:
                    status = TokenVerificationStatus.ExpiredLease;
                    break;
                case SuiteLicenseVerifyStatus.ExpiredLicense:
                    status = TokenVerificationStatus.ExpiredLicense;
                    break;
                case SuiteLicenseVerifyStatus.MachineMismatch:
                    status = TokenVerificationStatus.MachineMismatch;
                    break;
                case SuiteLicenseVerifyStatus.InvalidSignature:
                    status = TokenVerificationStatus.InvalidSignature;
                    break;
                // Any other SuiteLicenseVerifyStatus value maps to Corrupted, which IsAuthorized
                // treats as unauthorised.
                default:
                    status = TokenVerificationStatus.Corrupted;
                    break;
            }

            return new VerificationResult
            {
                Status = status,
                Payload = payload,
                Message = verifyResult.Message
            };
        }

        /// <summary>
        /// Xác thực chữ ký hồ sơ cập nhật (manifest). Chữ ký rỗng → trả về false.
        /// </summary>
        public static bool VerifyManifestSignature(
            string version,
            string buildId,
            string sha256Hex,
            long sizeBytes,
            string signatureBase64,
            bool allowFallbackDevKey = false)
        {
            // A blank signature, version or hash, or a size of zero or less, fails before any key
            // is tried; a null buildId is allowed.
            if (string.IsNullOrWhiteSpace(signatureBase64) ||
                string.IsNullOrWhiteSpace(version) ||
                string.IsNullOrWhiteSpace(sha256Hex) ||
                sizeBytes <= 0)
            {
                return false;
            }

            // Canonical string: version|buildId|sha256|size
            string canonical = $"{version.Trim()}|{(buildId ?? string.Empty).Trim()}|{sha256Hex.Trim().ToLowerInvariant()}|{sizeBytes}";
            // Example: version 1.2.0 with surrounding spaces, a null buildId, hash AB12 and size
            // 2048 give 1.2.0||ab12|2048. The hash is lowercased, but version and buildId keep
            // their case, so the signed text must match exactly.
            return VerifyRsaSignature(canonical, signatureBase64, allowFallbackDevKey);
        }

        /// <summary>
        /// Xác thực chữ ký manifest v2 — buộc cả downloadUrl + channel.
        /// Canonical: version|buildId|sha256|size|downloadUrl|channel.
        /// </summary>
        public static bool VerifyManifestSignatureV2(
            string version,
            string buildId,
            string sha256Hex,
            long sizeBytes,
            string downloadUrl,
            string channel,
            string signatureV2Base64,
            bool allowFallbackDevKey = false)
        {
            if (string.IsNullOrWhiteSpace(signatureV2Base64) ||
                string.IsNullOrWhiteSpace(version) ||
                string.IsNullOrWhiteSpace(sha256Hex) ||
                sizeBytes <= 0)
            {
                return false;
            }

            // A null downloadUrl or channel becomes empty. Example: 1.2.0, build b7, hash ab12,
            // size 2048, no URL and channel beta give 1.2.0|b7|ab12|2048||beta. Because URL and
            // channel are part of the signed text, a signature over the shorter first-form string
            // does not verify here.
            string canonical =
                $"{version.Trim()}|{(buildId ?? string.Empty).Trim()}|{sha256Hex.Trim().ToLowerInvariant()}|{sizeBytes}|{(downloadUrl ?? string.Empty).Trim()}|{(channel ?? string.Empty).Trim()}";
            return VerifyRsaSignature(canonical, signatureV2Base64, allowFallbackDevKey);
        }

        /// <summary>
        /// Xác thực chữ ký RSA tách rời. Khóa dev chỉ được dùng khi bật allowFallbackDevKey.
        /// </summary>
        private static bool VerifyRsaSignature(string canonicalString, string signatureBase64, bool allowFallbackDevKey)
        {
            byte[] signatureBytes;
            // Malformed Base64 fails the check rather than throwing.
            try { signatureBytes = Convert.FromBase64String(signatureBase64.Trim()); }
            catch { return false; }

            byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonicalString);

            // The compiled primary key goes first, then the candidates from GetAllPossibleKeys in
            // their order; Contains keeps each exact text once.
            var availableKeys = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(CloudConstants.PublicKeyXml))
                availableKeys.Add(CloudConstants.PublicKeyXml);

            foreach (string key in GetAllPossibleKeys())
            {
                if (string.IsNullOrEmpty(key)) continue;
                // The dev key is skipped only when its text matches a candidate exactly and
                // allowFallbackDevKey is false.
                if (!allowFallbackDevKey &&
                    !string.IsNullOrEmpty(CloudConstants.DevPublicKeyXml) &&
                    string.Equals(key, CloudConstants.DevPublicKeyXml, StringComparison.Ordinal))
                    continue;
                if (!availableKeys.Contains(key))
                    availableKeys.Add(key);
            }

            foreach (string keyXml in availableKeys)
            {
                // A key that fails to load or verify throws only into this catch, so the loop
                // moves on to the next key.
                try
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        // Keeps the temporary provider's key from being kept in the key container
                        // store; a failure setting it is ignored.
                        try { rsa.PersistKeyInCsp = false; } catch { }
                        rsa.FromXmlString(keyXml);
                        // Keys under 2048 bits are skipped rather than failing the whole check.
                        if (rsa.KeySize < 2048) continue;
                        using (var sha256 = new SHA256CryptoServiceProvider())
                        {
                            // VerifyData checks a PKCS#1 v1.5 signature over the SHA-256 of the
                            // canonical bytes; the first key that verifies ends the search.
                            if (rsa.VerifyData(canonicalBytes, sha256, signatureBytes))
                                return true;
                        }
                    }
                }
                catch { }
            }
            // Reached when no candidate verified the signature, including when there were no
            // usable keys.
            return false;
        }
    }
}
