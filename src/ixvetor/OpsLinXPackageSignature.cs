/*
 * Checks that a detached CMS signature covers a short text made from a package's file name and
 * SHA-256 hash, and that the signer chains to a root and an issuer certificate stored as resources
 * in this assembly. Verify bounds the signature size, rebuilds the expected bytes through
 * PackageIdentity, decodes and checks the single signer, and then builds a chain using the
 * certificates ReadCertificate loads. Any failure throws CryptographicException, so returning
 * normally means the package is accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// Verifies a detached CMS signature over the release identity (file name and
/// SHA-256 hash) of one concrete package.
/// </summary>
internal static class OpsLinXPackageSignature
{
    private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    /// <summary>
    /// Verify rejects longer signatures before decoding them, which bounds the input handed to the
    /// CMS parser.
    /// </summary>
    internal const int MaximumSignatureSize = 4096;

    private static X509Certificate2 ReadCertificate(string resource)
    {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (MemoryStream image = new MemoryStream())
        {
            // A using statement accepts a null stream, so this check is reached and turns a
            // missing resource into an exception.
            if (source == null) throw new CryptographicException("Missing built-in CA certificate.");
            source.CopyTo(image);
            return new X509Certificate2(image.ToArray());
        }
    }

    /// <summary>Binds the exact package name and SHA-256 into the signature.</summary>
    internal static byte[] PackageIdentity(string file, string expectedName)
    {
        // Path.GetFileName drops any directory part, so a value such as "sub\a.msi" fails the
        // comparison. Invalid file name characters, newline among them, are also rejected, which
        // keeps the identity text to exactly three lines.
        if (string.IsNullOrEmpty(expectedName) || expectedName != Path.GetFileName(expectedName)
            || expectedName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new CryptographicException("Invalid package name.");
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha256 = SHA256.Create())
        {
            // BitConverter yields "AB-CD-…". Dropping the dashes and lowercasing gives 64 hex
            // digits.
            string hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // For a name "a.msi" this produces "opslinx-release-v1\na.msi\n<hash>\n". The signer
            // must have signed exactly these ASCII bytes.
            return Encoding.ASCII.GetBytes("opslinx-release-v1\n" + expectedName + "\n" + hash + "\n");
        }
    }

    /// <summary>Checks chain, embedded trust anchor, code-signing policy and content hash.</summary>
    internal static void Verify(string file, string expectedName, byte[] signature)
    {
        if (signature == null || signature.Length == 0 || signature.Length > MaximumSignatureSize)
            throw new CryptographicException("Missing or oversized OpsLinX signature.");
        // Marking the content as detached makes CheckSignature compare against the identity
        // computed here, not against content carried in the blob.
        SignedCms verifiedMessage = new SignedCms(new ContentInfo(PackageIdentity(file, expectedName)), true);
        verifiedMessage.Decode(signature);
        if (!verifiedMessage.Detached || verifiedMessage.SignerInfos.Count != 1)
            throw new CryptographicException("Expected one detached OpsLinX signer.");
        SignerInfo signer = verifiedMessage.SignerInfos[0];
        X509Certificate2 leaf = signer.Certificate;
        // The leaf certificate must be embedded in the message, the digest must be SHA-256, and an
        // enhanced key usage extension must list code signing.
        if (leaf == null || signer.DigestAlgorithm.Value != Sha256Oid || !leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(
            extension => extension.EnhancedKeyUsages.Cast<Oid>().Any(oid => oid.Value == CodeSigningOid)))
            throw new CryptographicException("Invalid OpsLinX signing certificate.");
        // Passing true verifies only the signature; chain trust is checked below against the
        // built-in certificates.
        signer.CheckSignature(true);
        using (X509Certificate2 root = ReadCertificate("ixvetor.signing.root"))
        using (X509Certificate2 issuer = ReadCertificate("ixvetor.signing.issuer"))
        using (X509Chain chain = new X509Chain())
        {
            chain.ChainPolicy.ExtraStore.Add(root);
            chain.ChainPolicy.ExtraStore.Add(issuer);
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid(CodeSigningOid));
            // The root is supplied through ExtraStore, not the machine trust store, so an unknown
            // authority is allowed here and pinned by the checks that follow.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(1);
            // The chain must be exactly leaf, issuer, root, with byte-identical copies of the
            // built-in certificates. Any status other than UntrustedRoot fails the check, for
            // example an expired certificate or one not valid for code signing.
            if (!chain.Build(leaf) || chain.ChainElements.Count != 3
                || !chain.ChainElements[1].Certificate.RawData.SequenceEqual(issuer.RawData)
                || !chain.ChainElements[2].Certificate.RawData.SequenceEqual(root.RawData)
                || chain.ChainStatus.Any(status => (status.Status & ~X509ChainStatusFlags.UntrustedRoot) != 0))
                throw new CryptographicException("OpsLinX signer does not chain to the built-in CA.");
        }
    }
}
