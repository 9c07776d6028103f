/*
 * Encrypts and decrypts strings, and JSON-serialized objects, with AES-GCM under a 256-bit key
 * that is fetched again on every call. Encrypt adds a random 12-byte nonce in front and the
 * 16-byte tag behind, producing base64(nonce | ciphertext | tag). Decrypt slices the same three
 * parts back out and authenticates them before returning text. The key comes from a 64-hex-digit
 * environment variable when one is set, and otherwise from a SHA-256 hash of a fixed prefix plus
 * the machine name. Both sides must resolve the same key for decryption to succeed.
 */
using System.Security.Cryptography;
using System.Text;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Helper class for encrypting/decrypting sensitive configuration values
/// using AES-256-GCM (authenticated encryption).
/// The master key comes from an environment variable or is derived from the machine name.
/// </summary>
public static class EncryptionHelper
{
    private const int NonceSize = 12;  // 96-bit nonce for GCM
    private const int TagSize = 16;    // 128-bit tag

    /// <summary>
    /// Gets the encryption master key from environment variable or derives a default key.
    /// In production, set MELNEVEX_ROOT_MASTER_KEY to a 256-bit hex string.
    /// </summary>
    public static byte[] GetMasterKey()
    {
        var envKey = Environment.GetEnvironmentVariable("MELNEVEX_ROOT_MASTER_KEY");
        if (string.IsNullOrEmpty(envKey))
        {
            // Fallback: derive a key from a machine-specific seed.
            var machineSeed = (Environment.MachineName ?? "melnevex-default");
            // SHA-256 output is exactly 32 bytes, the size AES-256 needs. The same machine name
            // always yields the same key, so data written under this fallback decrypts only where
            // the machine name matches and the variable is still unset.
            var derived = SHA256.HashData(
                Encoding.UTF8.GetBytes("melnevex-encryption-key-" + machineSeed));
            return derived;
        }

        // The length is checked before parsing. A non-hex pair then fails inside Convert.ToByte
        // with a FormatException.
        if (envKey.Length != 64)
            throw new InvalidOperationException(
                "MELNEVEX_ROOT_MASTER_KEY must be a 64-character hex string (256 bits)");

        var keyBytes = new byte[32];
        // Each pair of hex digits becomes one byte, in order: characters 0-1 give byte 0, and
        // characters 62-63 give byte 31.
        for (int i = 0; i < 32; i++)
            keyBytes[i] = Convert.ToByte(envKey.Substring(i * 2, 2), 16);

        return keyBytes;
    }

    /// <summary>
    /// Encrypts plaintext using AES-256-GCM.
    /// Output format: base64(nonce + ciphertext + tag).
    /// </summary>
    public static string Encrypt(string plaintext)
    {
        // Null and empty input are returned as-is, without encryption. Decrypt does the same, so
        // both round-trip unchanged.
        if (string.IsNullOrEmpty(plaintext))
            return plaintext;

        var key = GetMasterKey();
        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        var nonce = new byte[NonceSize];
        // A fresh random nonce on every call means that encrypting the same text twice gives
        // different outputs. GCM requires that a nonce never repeat under the same key.
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);

        // Worked size: "abc" is 3 UTF-8 bytes, so the buffer is 12 + 3 + 16 = 31 bytes, which
        // base64 renders as 44 characters.
        var result = new byte[NonceSize + ciphertext.Length + TagSize];
        Buffer.BlockCopy(nonce, 0, result, 0, NonceSize);
        Buffer.BlockCopy(ciphertext, 0, result, NonceSize, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, NonceSize + ciphertext.Length, TagSize);

        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Decrypts base64(nonce + ciphertext + tag) back to plaintext.
    /// </summary>
    public static string Decrypt(string encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
            return encryptedBase64;

        var key = GetMasterKey();
        var encryptedBytes = Convert.FromBase64String(encryptedBase64);

        // 28 bytes is the minimum: the nonce plus the tag, with an empty ciphertext. Shorter input
        // cannot hold both parts and is rejected before any slicing.
        if (encryptedBytes.Length < NonceSize + TagSize)
            throw new InvalidOperationException("Encrypted data is too short");

        var nonce = new byte[NonceSize];
        var ciphertext = new byte[encryptedBytes.Length - NonceSize - TagSize];
        var tag = new byte[TagSize];

        Buffer.BlockCopy(encryptedBytes, 0, nonce, 0, NonceSize);
        Buffer.BlockCopy(encryptedBytes, NonceSize, ciphertext, 0, ciphertext.Length);
        Buffer.BlockCopy(encryptedBytes, NonceSize + ciphertext.Length, tag, 0, TagSize);

        var plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSize);
        // Decrypt checks the tag and throws a CryptographicException if the key, nonce, ciphertext
        // or tag do not match, so altered data never produces plaintext.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return Encoding.UTF8.GetString(plaintext);
    }

    /// <summary>
    /// Encrypts an object's JSON serialization.
    /// </summary>
    public static string EncryptObject<T>(T obj)
    {
        // A null object serializes to the text null, which is non-empty and is therefore still
        // encrypted.
        var json = System.Text.Json.JsonSerializer.Serialize(obj);
        return Encrypt(json);
    }

    /// <summary>
    /// Decrypts and deserializes a JSON-encrypted object.
    /// </summary>
    public static T DecryptObject<T>(string encryptedBase64)
    {
        var json = Decrypt(encryptedBase64);
        // The null-forgiving operator only silences the compiler. For a reference type T, an
        // encrypted JSON null still comes back as null.
        return System.Text.Json.JsonSerializer.Deserialize<T>(json)!;
    }
}
