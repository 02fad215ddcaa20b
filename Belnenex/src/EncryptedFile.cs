using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belnenex;

/// <summary>
/// Static helpers for reading/writing "encrypted-at-rest" files using Windows Data Protection (DPAPI).
/// Encrypts data with the current User or Local Machine scope, with an optional entropy blob to bind
/// the ciphertext to your app/config.
///
/// Works transparently regardless of encryption setting:
/// - Always reads both encrypted (NL01) and plaintext files
/// - Writes encrypted only if EnableEncryption setting is true
/// </summary>
public static class EncryptedFile
{

    /// <summary>
    /// Evaluated once on first write; only release builds (a release Branch) take the encrypted
    /// path, others write plaintext.
    /// </summary>
    private static readonly Lazy<bool> EnableEncryption = new(() =>
    {
        try
        {
            VersionInfo vInfo = new VersionInfo();
            return vInfo.IsReleaseBuild;
        }
        catch
        {
            // Any failure building VersionInfo falls back to encrypting.
            return true; // Default
        }
    });

    #region Public API (binary)
    // File format (little-endian):
    // [0..3] 4 bytes magic "NL01"
    // [4]    1 byte: 0 = DataProtectionScope.CurrentUser
    //             1 = DataProtectionScope.LocalMachine
    // [5..8] Int32: entropy length (0 if none)
    // [9..]  Raw entropy bytes (optional)
    // [next 4 bytes] Int32: ciphertext length
    // [next ..]  Ciphertext produced by ProtectedData.Protect(plainBytes, entropy, scope)

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("NL01");

    /// <summary>
    /// Writes plaintext bytes to a file.
    /// Encrypts with DPAPI only if EnableEncryption setting is true.
    /// </summary>
    public static void WriteBytes(string path, byte[] plaintext,
                                  DataProtectionScope scope = DataProtectionScope.CurrentUser,
                                  byte[]? optionalEntropy = null)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));

        // GetDirectoryName returns null for a root path and an empty string for a bare file name,
        // so "." keeps CreateDirectory from throwing in both cases.
        var dir = Path.GetDirectoryName(path);
        Directory.CreateDirectory(string.IsNullOrEmpty(dir) ? "." : dir);

        // CHECK THE SETTING
        if (!EnableEncryption.Value)
        {
            // Write plaintext directly (no encryption)
            var tmp = path + ".tmp";
            // Plain writes still go through a temp file so a crash mid-write leaves the old file
            // intact.
            File.WriteAllBytes(tmp, plaintext);
            ReplaceFile(tmp, path);
            return;
        }

        // Encrypt with DPAPI
        byte[] cipher = ProtectedData.Protect(plaintext, optionalEntropy, scope);

        // Write to a temp file then atomically replace
        var tmpEncrypted = path + ".tmp";
        using (var fs = new FileStream(tmpEncrypted, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false))
        {
            // Header
            bw.Write(Magic);
            // Any scope other than CurrentUser is stored as 1; ReadBytes maps 1 back to
            // LocalMachine and everything else to CurrentUser.
            bw.Write((byte)(scope == DataProtectionScope.CurrentUser ? 0 : 1));

            // Entropy
            int eLen = (optionalEntropy != null) ? optionalEntropy.Length : 0;
            // Entropy is stored in the clear next to the ciphertext, so it binds the blob to the
            // caller's value but is readable by anyone who can read the file.
            bw.Write(eLen);
            if (eLen > 0) bw.Write(optionalEntropy!);

            // Ciphertext
            bw.Write(cipher.Length);
            bw.Write(cipher);

            bw.Flush();
            // Forces the bytes to disk before the rename, so the replaced file is never an empty
            // or partial temp.
            fs.Flush(flushToDisk: true);
        }

        ReplaceFile(tmpEncrypted, path);
    }

    /// <summary>
    /// Reads bytes from a file.
    /// Handles both encrypted (NL01 format) and plaintext files transparently.
    /// If file is plaintext, returns as-is.
    /// If file is encrypted (NL01), decrypts with DPAPI.
    /// </summary>
    public static byte[] ReadBytes(string path,
                                   DataProtectionScope? expectedScope = null,
                                   byte[]? expectedEntropy = null)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));

        // Throws FileNotFoundException if the path is missing; callers that may see a missing file
        // check first.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Check file size
        if (fs.Length < 4)
        {
            // Too small to be encrypted, assume plaintext
            fs.Position = 0;
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }

        using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

        // Peek the magic
        var pos0 = fs.Position;
        var m = br.ReadBytes(4);
        // A plaintext file that happens to begin with "NL01" is treated as encrypted and will fail
        // to parse or decrypt.
        bool isEncrypted = (m.Length == 4 && m[0] == Magic[0] && m[1] == Magic[1] && m[2] == Magic[2] && m[3] == Magic[3]);

        // If NOT encrypted, return plaintext bytes as-is
        if (!isEncrypted)
        {
            // Rewinds past the 4 peeked bytes so the whole plaintext is returned.
            fs.Position = 0;
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }

        // ENCRYPTED FILE: Parse header
        var scopeByte = br.ReadByte();
        var fileScope = (scopeByte == 1) ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

        // Only checked when the caller passes a scope; null accepts either.
        if (expectedScope.HasValue && expectedScope.Value != fileScope)
            throw new InvalidDataException($"Unexpected DPAPI scope. File uses {fileScope}.");

        int entropyLen = br.ReadInt32();
        // Caps guard against allocating huge buffers from a corrupt length field: 1 MiB for
        // entropy, 256 MiB for ciphertext.
        if (entropyLen < 0 || entropyLen > 1024 * 1024)
            throw new InvalidDataException("Invalid entropy length.");

        var fileEntropy = (entropyLen == 0) ? Array.Empty<byte>() : br.ReadBytes(entropyLen);
        // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so
        // short reads are caught here.
        if (fileEntropy.Length != entropyLen)
            throw new EndOfStreamException("Unexpected end of file reading entropy.");

        // Validate provided entropy
        if (expectedEntropy != null)
        {
            // With expectedEntropy null the stored entropy is used as is; an empty expected array
            // only matches a file with no entropy.
            if (expectedEntropy.Length != fileEntropy.Length)
                throw new InvalidDataException("Entropy mismatch.");
            for (int i = 0; i < fileEntropy.Length; i++)
                if (fileEntropy[i] != expectedEntropy[i])
                    throw new InvalidDataException("Entropy mismatch.");
        }

        int cipherLen = br.ReadInt32();
        if (cipherLen < 0 || cipherLen > 256 * 1024 * 1024)
            throw new InvalidDataException("Invalid ciphertext length.");

        var cipher = br.ReadBytes(cipherLen);
        if (cipher.Length != cipherLen)
            throw new EndOfStreamException("Unexpected end of file reading ciphertext.");

        // DECRYPT
        return ProtectedData.Unprotect(cipher, entropyLen == 0 ? null : fileEntropy, fileScope);
    }
    #endregion

    #region Convenience Wrappers (alias the old File.* APIs)

    public static void WriteAllText(string path, string contents,
                                    DataProtectionScope scope = DataProtectionScope.CurrentUser,
                                    byte[]? optionalEntropy = null,
                                    Encoding? encoding = null)
        => WriteString(path, contents, scope, optionalEntropy, encoding);

    /// <summary>
    /// Encrypts an EXISTING file in place with DPAPI.
    /// The file is always written in the NL01 format, regardless of the EnableEncryption setting.
    /// </summary>
    public static void EncryptFileInPlace(string path,
                                         DataProtectionScope scope = DataProtectionScope.CurrentUser,
                                         byte[]? optionalEntropy = null)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found.", path);

        // Reads through the normal path so an already-encrypted file is decrypted first,
        // re-encrypting the plaintext rather than wrapping ciphertext twice.
        var bytes = ReadBytes(path, null, optionalEntropy);

        // Unlike WriteBytes, this ignores EnableEncryption and always writes the NL01 format.
        var cipher = ProtectedData.Protect(bytes, optionalEntropy, scope);
        var tmp = path + ".tmp";

        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false))
        {
            bw.Write(Magic);
            bw.Write((byte)(scope == DataProtectionScope.CurrentUser ? 0 : 1));

            int eLen = optionalEntropy != null ? optionalEntropy.Length : 0;
            bw.Write(eLen);
            if (eLen > 0) bw.Write(optionalEntropy!);

            bw.Write(cipher.Length);
            bw.Write(cipher);

            bw.Flush();
            fs.Flush(flushToDisk: true);
        }

        ReplaceFile(tmp, path);
    }

    /// <summary>
    /// Detects if a file is encrypted (has NL01 magic bytes).
    /// </summary>
    public static bool IsEncryptedFile(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // A missing file reports false instead of throwing.
        if (!File.Exists(path)) return false;

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (fs.Length < 4) return false;

        Span<byte> hdr = stackalloc byte[4];
        int n = fs.Read(hdr);
        return n == 4 &&
               hdr[0] == Magic[0] && hdr[1] == Magic[1] &&
               hdr[2] == Magic[2] && hdr[3] == Magic[3];
    }


    public static bool DecryptFileInPlace(string path, DataProtectionScope? expectedScope = null,
                                      byte[]? expectedEntropy = null)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("File not found.", path);

        // Quick opt-out
        if (!IsEncryptedFile(path))
            return false;

        var bytes = ReadBytes(path, expectedScope, expectedEntropy);

        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        ReplaceFile(tmp, path);
        return true;
    }

    /// <summary>
    /// Text is decoded with the given encoding after decryption; a UTF-8 BOM, if present, is kept
    /// in the result rather than stripped.
    /// </summary>
    public static string ReadAllText(string path,
                                     DataProtectionScope? expectedScope = null,
                                     byte[]? expectedEntropy = null,
                                     Encoding? encoding = null)
        => ReadString(path, expectedScope, expectedEntropy, encoding);

    public static void WriteString(string path, string text,
                                   DataProtectionScope scope = DataProtectionScope.CurrentUser,
                                   byte[]? optionalEntropy = null,
                                   Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        // Null text is written as an empty file.
        WriteBytes(path, encoding.GetBytes(text ?? ""), scope, optionalEntropy);
    }

    public static string ReadString(string path,
                                    DataProtectionScope? expectedScope = null,
                                    byte[]? expectedEntropy = null,
                                    Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        var bytes = ReadBytes(path, expectedScope, expectedEntropy);
        return encoding.GetString(bytes);
    }
    #endregion

    #region JSON helpers (optional but handy)
    // JSON encode/decode will automatically handle both encrypted and plaintext

    public static void WriteJson<T>(string path, T value,
                                    DataProtectionScope scope = DataProtectionScope.CurrentUser,
                                    byte[]? optionalEntropy = null,
                                    JsonSerializerOptions? jsonOptions = null)
    {
        var options = jsonOptions ?? new JsonSerializerOptions { WriteIndented = false };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, options);
        WriteBytes(path, bytes, scope, optionalEntropy);
    }

    public static T? ReadJson<T>(string path,
                                 DataProtectionScope? expectedScope = null,
                                 byte[]? expectedEntropy = null,
                                 JsonSerializerOptions? jsonOptions = null)
    {
        var options = jsonOptions ?? new JsonSerializerOptions();
        var bytes = ReadBytes(path, expectedScope, expectedEntropy);
        var obj = JsonSerializer.Deserialize<T>(bytes, options);
        // A JSON literal null is rejected, so callers never get null back despite the nullable
        // return type.
        return obj ?? throw new InvalidDataException("JSON decrypted but deserialized to null.");
    }
    #endregion

    #region File system helpers

    /// <summary>
    /// Temp file is always moved over dest, either by File.Replace or by delete then move.
    /// </summary>
    private static void ReplaceFile(string tmp, string dest)
    {
        if (File.Exists(dest))
        {
            var bak = dest + ".bak";
            try
            {
                // File.Replace needs a backup name on some volumes; the backup is removed after
                // success.
                File.Replace(tmp, dest, bak, ignoreMetadataErrors: true);
                TryDelete(bak);
            }
            catch
            {
                TryDelete(bak);
                // Fallback for volumes where Replace fails; between Delete and Move the
                // destination briefly does not exist.
                File.Delete(dest);
                File.Move(tmp, dest);
            }
        }
        else
        {
            File.Move(tmp, dest);
        }
    }

    private static void TryDelete(string path)
    {
        // Best-effort cleanup; failures are swallowed so a locked backup does not fail the write.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* ignore */ }
    }


    #endregion
}
