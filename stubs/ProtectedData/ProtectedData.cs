// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into
// BridaLin.Core only when it is built outside Windows. It encrypts with AES-GCM under a random
// per-user key kept in the user's profile folder (never in the database), so protected text
// round-trips for this user and any other text is refused with a CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bridalin-dpapi.key");
        if (!File.Exists(path))
        {
            // Written aside and moved in, so a concurrent reader never sees a half-written key.
            var tmp = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(tmp, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            try { File.Move(tmp, path); }
            catch (IOException) { File.Delete(tmp); }
        }
        return File.ReadAllBytes(path);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Dados protegidos invalidos.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }
}
