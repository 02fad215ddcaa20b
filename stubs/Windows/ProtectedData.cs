// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled in off Windows
// where the real class throws PlatformNotSupportedException. It really encrypts: AES-GCM with a
// random 256-bit key kept in the user's profile ($HOME/.dpapi-standin/<scope>.key, mode 600),
// the scope and the optional entropy bound in as associated data. Data protected under one
// user's key cannot be read under another's, as with DPAPI.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12, TagSize = 16;

        private static byte[] Key(DataProtectionScope scope)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-standin");
            string path = Path.Combine(folder, scope + ".key");
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            Directory.CreateDirectory(folder);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }

        private static byte[] AssociatedData(byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] entropy = optionalEntropy ?? Array.Empty<byte>();
            byte[] data = new byte[entropy.Length + 1];
            data[0] = (byte)scope;
            entropy.CopyTo(data, 1);
            return data;
        }

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            byte[] result = new byte[NonceSize + TagSize + userData.Length];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key(scope), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), AssociatedData(optionalEntropy, scope));
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is invalid.");
            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(scope), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, AssociatedData(optionalEntropy, scope));
            return plain;
        }
    }
}
