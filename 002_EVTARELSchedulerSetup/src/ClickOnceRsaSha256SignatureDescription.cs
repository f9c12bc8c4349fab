/*
 * Signature description that pairs RSA keys with SHA-256 and PKCS#1 v1.5 formatting. The
 * constructor records the type names, and CryptoConfig later creates the formatter or deformatter
 * from them. Each one gets the key and SHA256 as its hash. No key size is checked here.
 */
using System.Security.Cryptography;

namespace EVTAREL.Scheduler.Setup
{
    /// <summary>
    /// ClickOnce 매니페스트(.application / .exe.manifest) 는 SignatureMethod 로
    /// 'http://www.w3.org/2001/04/xmldsig-more#rsa-sha256' 를 사용한다.
    /// 본 클래스는 이 URI 에 대한 RSA PKCS#1 + SHA256 SignatureDescription 을 구현한다.
    /// 키 길이는 호출자가 반드시 ≥ 2048 비트로 검증해야 한다.
    /// </summary>
    public sealed class ClickOnceRsaSha256SignatureDescription : SignatureDescription
    {
        public ClickOnceRsaSha256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            // SHA256Managed is only recorded as a name; CreateDigest returns SHA256.Create(),
            // which also computes SHA-256.
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override HashAlgorithm CreateDigest()
        {
            return SHA256.Create();
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            // CreateFromName resolves the full type name stored in the constructor. The cast
            // assumes that type is a deformatter, as RSAPKCS1SignatureDeformatter is.
            var formatter = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            formatter.SetKey(key);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            formatter.SetKey(key);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }
    }
}
