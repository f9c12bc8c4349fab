/*
 * Checks a delta update plan against its signature and unpacks the plan's archive under a byte
 * cap. VerifyDeltaPlanSignatureV3 first requires every planned component to match a signed
 * component by name, hash and size. It then rebuilds the canonical text with
 * BuildCanonicalV3SignaturePayload and passes it to VerifyCanonicalPayloadWithKeyXmls, which tries
 * each key XML in turn and accepts the first valid RSA-SHA256 signature. ExtractZipEntryBounded
 * works on its own: callers pass one running total by ref across all entries, so the cap covers
 * the whole archive and not only one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace EVTAREL.Scheduler.Setup
{
    /// <summary>
    /// Delta plan v3 서명 검증/서명 페이로드 생성 및 ZIP 스트리밍 해제 시 용량 상한 가드.
    /// </summary>
    public static class DeltaPlanCryptoAndZipGuard
    {
        /// <summary>
        /// Builds the exact text the signature covers: seven fields joined by "|" in fixed order.
        /// The hash and component names are lowercased, other strings are only trimmed, so URL case
        /// still counts. For example, Version " 3.1 ", BuildId "42", hash "AB12", size 1000 gives
        /// "3.1|42|ab12|1000|" followed by the URL, the channel and the component list. A null plan
        /// gives an empty string, which the verifier rejects.
        /// </summary>
        public static string BuildCanonicalV3SignaturePayload(DeltaUpdatePlanRecord plan)
        {
            if (plan == null)
            {
                return string.Empty;
            }

            string targetHashNormalized = (plan.TargetSetupSha256 ?? string.Empty).Trim().ToLowerInvariant();
            string signedManifestCanonical = string.Empty;
            if (plan.SignedComponents != null && plan.SignedComponents.Count > 0)
            {
                // Sorting by lowercased name with ordinal comparison makes the text independent of
                // list order. Components "B" and "a" always come out as "a=…;b=…". Invalid entries
                // are dropped here, but the verifier has already rejected any plan that contains
                // one. Duplicate names are both kept.
                signedManifestCanonical = string.Join(";", plan.SignedComponents
                    .Where(c => c != null
                        && !string.IsNullOrWhiteSpace(c.Name)
                        && !string.IsNullOrWhiteSpace(c.Sha256)
                        && c.SizeBytes > 0
                        && !string.IsNullOrWhiteSpace(c.DownloadUrl))
                    .OrderBy(c => c.Name.Trim().ToLowerInvariant(), StringComparer.Ordinal)
                    .Select(c => string.Concat(c.Name.Trim().ToLowerInvariant(), "=",
                        c.Sha256.Trim().ToLowerInvariant(), ":", c.SizeBytes.ToString(), ":", c.DownloadUrl.Trim()))
                    .ToArray());
            }

            return (plan.Version ?? string.Empty).Trim()
                + "|" + (plan.BuildId ?? string.Empty).Trim()
                + "|" + targetHashNormalized
                + "|" + plan.ManifestSizeBytes.ToString()
                + "|" + (plan.ManifestDownloadUrl ?? string.Empty).Trim()
                + "|" + (plan.ManifestChannel ?? string.Empty).Trim()
                + "|" + signedManifestCanonical;
        }

        /// <summary>
        /// v3 서명 검증(키 목록 중 하나라도 성공하면 true).
        /// 레거시 PSv2 서명은 보안 다운그레이드 방지로 검증하지 않음.
        /// </summary>
        public static bool VerifyDeltaPlanSignatureV3(DeltaUpdatePlanRecord plan, IReadOnlyList<string> keyXmls)
        {
            // Missing or empty input makes the check fail rather than throw, so callers treat a
            // bad plan like a bad signature.
            if (plan == null
                || keyXmls == null
                || keyXmls.Count == 0
                || string.IsNullOrWhiteSpace(plan.SignatureV3)
                || plan.ManifestSizeBytes <= 0
                || plan.Components == null
                || plan.Components.Count == 0
                || plan.SignedComponents == null
                || plan.SignedComponents.Count == 0)
            {
                return false;
            }

            // Keys are trimmed names compared case-insensitively. A later duplicate name replaces
            // an earlier one in this lookup.
            var signedComponents = new Dictionary<string, SignedManifestComponentItem>(StringComparer.OrdinalIgnoreCase);
            foreach (SignedManifestComponentItem component in plan.SignedComponents)
            {
                if (component == null
                    || string.IsNullOrWhiteSpace(component.Name)
                    || string.IsNullOrWhiteSpace(component.Sha256)
                    || component.SizeBytes <= 0
                    || string.IsNullOrWhiteSpace(component.DownloadUrl))
                {
                    return false;
                }

                signedComponents[component.Name.Trim()] = component;
            }

            // Each planned component must have a signed entry with the same trimmed hash (any
            // letter case) and exactly the same size. Signed entries that no planned component
            // uses are allowed.
            foreach (DeltaComponentPlanItem component in plan.Components)
            {
                if (component == null || string.IsNullOrWhiteSpace(component.Name))
                {
                    return false;
                }

                SignedManifestComponentItem signedComponent;
                if (!signedComponents.TryGetValue(component.Name.Trim(), out signedComponent))
                {
                    return false;
                }

                if (!string.Equals(signedComponent.Sha256.Trim(), (component.Sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    || signedComponent.SizeBytes != component.SizeBytes)
                {
                    return false;
                }
            }

            // The canonical text is built only after the cross-check, so a valid signature also
            // vouches for the hashes and sizes the planned components were matched against.
            string canonical = BuildCanonicalV3SignaturePayload(plan);
            return VerifyCanonicalPayloadWithKeyXmls(canonical, plan.SignatureV3, keyXmls);
        }

        /// <summary>
        /// ZIP 엔트리 스트리밍 추출 후 실제 쓴 바이트 수 누적 상한(헤더 위조 방어). 상한 초과 시 부분 파일 삭제 후 예외.
        /// </summary>
        public static void ExtractZipEntryBounded(
            ZipArchiveEntry entry,
            string destinationPath,
            ref long totalBytesWritten,
            long maxTotalBytes)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("Destination path is required.", "destinationPath");
            }

            if (maxTotalBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maxTotalBytes");
            }

            // Snapshot of the running total, restored if this entry fails, so the caller's count
            // covers only completed entries.
            long totalAtEntryStart = totalBytesWritten;
            try
            {
                using (Stream input = entry.Open())
                using (var output = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: false))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The counter grows before the write, so the chunk that crosses the cap
                        // never reaches disk. With max 100, total 90 and a read of 20, the total
                        // becomes 110, the check throws, and the partial file is deleted below.
                        // The cap counts decompressed bytes actually read, not the size the entry
                        // declares.
                        totalBytesWritten += read;
                        if (totalBytesWritten > maxTotalBytes)
                        {
                            throw new InvalidDataException(
                                string.Format(
                                    "Delta archive stream exceeded maximum uncompressed limit ({0} bytes).",
                                    maxTotalBytes));
                        }

                        output.Write(buffer, 0, read);
                    }

                    output.Flush();
                }
            }
            catch
            {
                // A failed deletion is ignored so that the rethrow below keeps the first
                // exception.
                totalBytesWritten = totalAtEntryStart;
                try
                {
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Returns true on the first key that verifies; an unparseable key, a key under 2048 bits
        /// or any exception moves on to the next key. A malformed base64 signature fails at once.
        /// The payload is hashed as UTF-8 bytes with SHA-256 and checked with PKCS#1 v1.5 by
        /// RSACryptoServiceProvider.VerifyData.
        /// </summary>
        private static bool VerifyCanonicalPayloadWithKeyXmls(string canonicalPayload, string signatureBase64, IReadOnlyList<string> keyXmls)
        {
            if (string.IsNullOrWhiteSpace(canonicalPayload)
                || string.IsNullOrWhiteSpace(signatureBase64)
                || keyXmls == null
                || keyXmls.Count == 0)
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64.Trim());
            }
            catch
            {
                return false;
            }

            byte[] payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
            foreach (string keyXml in keyXmls)
            {
                RSAParameters parameters;
                if (!TryParseRsaParametersFromXml(keyXml, out parameters))
                {
                    continue;
                }

                try
                {
                    using (var provider = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            // Keeps the imported public key out of a persisted key container. A
                            // failure to set the flag is ignored, and verification goes on.
                            provider.PersistKeyInCsp = false;
                        }
                        catch
                        {
                        }

                        provider.ImportParameters(parameters);
                        // The continue leaves the using block, so the provider is disposed before
                        // the next key is tried.
                        if (provider.KeySize < 2048)
                        {
                            continue;
                        }

                        using (var sha256 = new SHA256CryptoServiceProvider())
                        {
                            if (provider.VerifyData(payloadBytes, sha256, signatureBytes))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Reads only the Modulus and Exponent elements at any depth; if either appears twice, the
        /// last one wins, and any other elements are ignored. The input is capped at 8192
        /// characters both here and in the reader settings. Because DTDs are prohibited and no
        /// resolver is set, entity declarations and external references make the read throw, and
        /// the method returns false.
        /// </summary>
        private static bool TryParseRsaParametersFromXml(string keyXml, out RSAParameters parameters)
        {
            parameters = new RSAParameters();
            if (string.IsNullOrWhiteSpace(keyXml) || keyXml.Length > 8192)
            {
                return false;
            }

            try
            {
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8192
                };

                using (var stringReader = new StringReader(keyXml.Trim()))
                using (XmlReader reader = XmlReader.Create(stringReader, settings))
                {
                    string modulusBase64 = null;
                    string exponentBase64 = null;
                    // ReadElementContentAsString already moves the reader past the element.
                    // Calling Read again would skip the next node, for example an Exponent that
                    // directly follows Modulus, so the loop only checks EOF after such a read.
                    bool readNext = true;
                    while (readNext ? reader.Read() : !reader.EOF)
                    {
                        readNext = true;
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        if (reader.Name == "Modulus")
                        {
                            modulusBase64 = reader.ReadElementContentAsString();
                            readNext = false;
                        }
                        else if (reader.Name == "Exponent")
                        {
                            exponentBase64 = reader.ReadElementContentAsString();
                            readNext = false;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(modulusBase64) || string.IsNullOrWhiteSpace(exponentBase64))
                    {
                        return false;
                    }

                    byte[] modulus = Convert.FromBase64String(modulusBase64.Trim());
                    byte[] exponent = Convert.FromBase64String(exponentBase64.Trim());
                    // 256 modulus bytes are 2048 bits, the same floor that the KeySize check
                    // applies after import.
                    if (modulus.Length < 256 || exponent.Length == 0)
                    {
                        return false;
                    }

                    parameters = new RSAParameters { Modulus = modulus, Exponent = exponent };
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
