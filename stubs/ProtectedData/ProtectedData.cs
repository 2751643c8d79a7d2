// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows.
// NorroBex.Shared compiles this file in the package's place where the OS isn't Windows. Data is
// sealed with AES-GCM under a key derived from /etc/machine-id, so like DPAPI's LocalMachine scope
// it opens on this machine only.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { LocalMachine = 1 }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    // Only the LocalMachine scope is used, so the key depends on this machine alone.
    private static byte[] Key(DataProtectionScope scope) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(File.ReadAllText("/etc/machine-id").Trim() + "|" + scope));
}
