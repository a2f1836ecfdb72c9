// Stand-in for Windows' per-user data protection (DPAPI, System.Security.Cryptography.ProtectedData), which
// throws off Windows. Compiled into Core only when the build is not on Windows. It seals for real: AES-GCM
// under a random key kept in ~/.handoff-protect.key (readable by this user only), with the entropy bound in
// as associated data, so data sealed under another key or entropy fails to open.
#pragma warning disable CA1416 // this file is only built off Windows
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static byte[] Key()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".handoff-protect.key");
        if (!File.Exists(file))
        {
            try
            {
                using var f = new FileStream(file, new FileStreamOptions
                    { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
                f.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(file)) { } // made by another process just now
        }
        return File.ReadAllBytes(file);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not sealed.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
