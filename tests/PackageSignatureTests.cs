/*
 * Checks package signature verification against a detached CMS signature made here over the
 * package identity, which is built from the file name and its content. xUnit builds a new instance
 * for each test, so every test gets its own package file in a fresh temporary folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class PackageSignatureTests {
    const string Name = "ixvetor-OpsLinX-1.5.3-ixvetor.70.20161-install.msi";
    readonly string package = Path.Combine(Repository.TempFolder(), "download.msi");

    public PackageSignatureTests() {
        File.WriteAllText(package, "package content");
    }

    byte[] Sign(string pfx) {
        // The true argument makes the signature detached, so it holds none of the identity bytes
        // it signs.
        var message = new SignedCms(new ContentInfo(OpsLinXPackageSignature.PackageIdentity(package, Name)), true);
        // The pfx opens with an empty password, and the digest OID is SHA-256.
        message.ComputeSignature(new CmsSigner(new X509Certificate2(pfx, "")) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") });
        return message.Encode();
    }

    [Fact]
    public void PackageIdentityRefusesANameWithAFolderOrAnInvalidCharacter() {
        Assert.Throws<CryptographicException>(() => OpsLinXPackageSignature.PackageIdentity(package, "releases/" + Name));
        // A NUL is refused already by Path.GetFileName, on Windows as under Mono.
        Assert.Throws<ArgumentException>(() => OpsLinXPackageSignature.PackageIdentity(package, "ixvetor\0.msi"));
    }

    [Fact]
    public void VerifyAcceptsTheReleaseSignerOverTheRightNameAndContent() {
        OpsLinXPackageSignature.Verify(package, Name, Sign(Repository.File("stubs/signing/codesign.pfx")));
    }

    [Fact]
    public void VerifyRefusesAnotherNameChangedContentAndAMissingOrOversizedSignature() {
        byte[] signature = Sign(Repository.File("stubs/signing/codesign.pfx"));
        Assert.Throws<CryptographicException>(() => OpsLinXPackageSignature.Verify(package, "ixvetor-OpsLinX-other-install.msi", signature));
        Assert.Throws<CryptographicException>(() => OpsLinXPackageSignature.Verify(package, Name, new byte[0]));
        // Both an empty array and one byte past MaximumSignatureSize must fail.
        Assert.Throws<CryptographicException>(() => OpsLinXPackageSignature.Verify(package, Name, new byte[OpsLinXPackageSignature.MaximumSignatureSize + 1]));
        // Appending to the file after signing changes the content the signature covers.
        File.AppendAllText(package, "changed");
        Assert.Throws<CryptographicException>(() => OpsLinXPackageSignature.Verify(package, Name, signature));
    }

    [Fact]
    public void VerifyRefusesASignerOutsideTheBuiltInCa() {
        // A signer from tests/foreign-codesign.pfx, outside the built-in CA, must be refused even
        // over the right name and content.
        Assert.Throws<CryptographicException>(() => OpsLinXPackageSignature.Verify(package, Name, Sign(Repository.File("tests/foreign-codesign.pfx"))));
    }
}
