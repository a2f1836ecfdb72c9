using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Handoff.Core;

/// <summary>
/// This computer's identity: a self-signed ECDSA certificate kept as a protected PFX.
/// The file is sealed to this Windows user account.
/// </summary>
public sealed class Identity
{
    // The entropy is not a secret: it binds the sealed data to this application so other
    // software under the same account cannot casually unseal it.
    static readonly byte[] Entropy = Encoding.ASCII.GetBytes("handoff-identity-v1");

    private Identity(X509Certificate2 cert)
    {
        Cert = cert;
        Fingerprint = FingerprintOf(cert);
    }

    public X509Certificate2 Cert { get; }

    /// <summary>Lower-case hex SHA-256 of the public key info. Used on the wire and to key state.</summary>
    public string Fingerprint { get; }

    public static string FingerprintOf(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    public static Identity LoadOrCreate()
    {
        Paths.EnsureDataDir();
        // An unreadable file is moved aside, not deleted, and a new key is made in its place.
        if (File.Exists(Paths.IdentityFile))
        {
            try
            {
                var saved = ProtectedData.Unprotect(File.ReadAllBytes(Paths.IdentityFile), Entropy, DataProtectionScope.CurrentUser);
                var id = new Identity(Import(saved));
                // The decrypted PFX bytes are wiped once the certificate holds the key.
                CryptographicOperations.ZeroMemory(saved);
                return id;
            }
            catch (Exception ex)
            {
                // A key we cannot read is gone for good - continuing silently would pair with a new identity.
                Log.Write("The device key could not be read (" + ex.Message + "). A new one is being made; other PCs will have to verify this one again.");
                try { File.Move(Paths.IdentityFile, Paths.IdentityFile + ".unreadable", true); } catch { }
            }
        }

        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=Handoff device", ec, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") /* serverAuth */, new("1.3.6.1.5.5.7.3.2") /* clientAuth */ }, false));
        // Valid from two days back so a peer whose clock runs slow still accepts it.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(40));
        // Export yields a transient key handle; round-trip through a fresh import for a durable one.
        var pfx = cert.Export(X509ContentType.Pfx);
        var tmp = Paths.IdentityFile + ".new";
        // Written to .new and then moved, so a crash never leaves a half-written key file.
        File.WriteAllBytes(tmp, ProtectedData.Protect(pfx, Entropy, DataProtectionScope.CurrentUser));
        File.Move(tmp, Paths.IdentityFile, true);
        var made = new Identity(Import(pfx));
        CryptographicOperations.ZeroMemory(pfx);
        Log.Write("Made this installation's device key. Fingerprint " + made.Fingerprint[..16] + "…");
        return made;
    }

    static X509Certificate2 Import(byte[] pfx) =>
        new(pfx, (string?)null, X509KeyStorageFlags.UserKeySet);

    /// <summary>
    /// A six-digit code both sides compute from the two fingerprints and both handshake nonces.
    /// It authenticates pairing.
    /// </summary>
    public static string VerificationCode(string initiatorFp, string responderFp, byte[] initiatorNonce, byte[] responderNonce)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Fixed label and '|' separators keep the fields apart so different inputs cannot run
        // together into the same hashed text.
        h.AppendData(Encoding.ASCII.GetBytes("handoff-sas-v1|" + initiatorFp + "|" + responderFp + "|"));
        h.AppendData(initiatorNonce);
        h.AppendData(responderNonce);
        var d = h.GetHashAndReset();
        // First four hash bytes as a big-endian number, mod 1,000,000. E.g. 1234567890 gives
        // 567890, shown as "567 890".
        var v = ((uint)(d[0] << 24 | d[1] << 16 | d[2] << 8 | d[3])) % 1_000_000;
        return (v / 1000).ToString("000") + " " + (v % 1000).ToString("000");
    }
}
