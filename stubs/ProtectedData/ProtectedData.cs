// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on Linux, for the tests.
// It encrypts for real with AES-GCM under a key drawn from the user's name, the scope and the
// entropy, so data unprotected with other entropy fails with a CryptographicException as DPAPI's does.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] result = new byte[NonceSize + TagSize + userData.Length];
        Span<byte> nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not protected data.");
        }

        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        string owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName;
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(owner), .. entropy ?? []]);
    }
}
