using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quaberia.Update;

/// <summary>
/// Verifies a downloaded installer is byte-identical to what was published —
/// SHA-256 integrity plus an Authenticode signature from the expected
/// publisher.
/// </summary>
internal static class UpdateVerifier
{
    /// <summary>
    /// Validates the file. Throws <see cref="UpdateVerificationException"/> on any
    /// mismatch.
    /// </summary>
    public static void Verify(string installerPath, string expectedSha256, string expectedSignerSubject)
    {
        X509Certificate signer;
        // The file is hashed and closed before the signature is read, so any hash mismatch is
        // reported before signature checks run.
        using (FileStream stream = File.OpenRead(installerPath))
        {
            byte[] hash = SHA256.HashData(stream);
            // ToHexString yields uppercase hex, so the manifest digest is compared ignoring case.
            string actual = Convert.ToHexString(hash);

            if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateVerificationException(
                    $"Installer SHA256 {actual} does not match manifest {expectedSha256}.");
            }
        }

        try
        {
            // Throws CryptographicException when the file carries no Authenticode signature.
            signer = X509Certificate.CreateFromSignedFile(installerPath);
        }
        catch (CryptographicException ex)
        {
            throw new UpdateVerificationException("Installer is not Authenticode signed: " + ex.Message);
        }

        using (signer)
        {
            using var certificate = new X509Certificate2(signer);
            using var chain = new X509Chain();
            // Restricts the chain to certificates valid for code signing.
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));

            if (!chain.Build(certificate))
            {
                // ChainStatus lists each reason the chain failed, joined into one message.
                string status = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
                throw new UpdateVerificationException(
                    $"Installer signing certificate '{certificate.Subject}' is not trusted: {status}");
            }

            // The certificate's CN (or equivalent) must be the expected publisher name, ignoring
            // case; a subject that merely contains that text belongs to someone else.
            string subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
            if (!subject.Equals(expectedSignerSubject, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateVerificationException(
                    $"Installer is signed by '{subject}', expected '{expectedSignerSubject}'.");
            }
        }
    }
}
